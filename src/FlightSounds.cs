/*
 * Keeps one looping whoosh for each carried target. Start adds a voice, or revives one that is
 * still fading, and Stop marks a voice as ending. Update runs once per frame: it follows each
 * target, sets pitch and volume from its speed, and ends voices whose target died or stopped
 * flying. Once an ending voice falls silent, its LoopSound goes back to Spare for reuse. Clear
 * silences everything and returns every sound to the pool at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GravityGloves;

/// <summary>
/// The whoosh that rides along with anything the gauntlets are carrying.
/// </summary>
internal static class FlightSounds
{
    private sealed class Voice
    {
        public Target Target;
        public LoopSound Sound;
        public Vector3 Position;
        public bool Ending;
        public float Release;
    }

    private static readonly List<Voice> Active = new();
    private static readonly Stack<LoopSound> Spare = new();

    private const float CaughtRelease = 0.04f;
    private const float EndRelease = 0.25f;
    private const float Smoothing = 0.08f;

    public static void Start(Target target)
    {
        // A zero whoosh setting or a zero master volume means no voice is created at all.
        if (Settings.FlightWhoosh.Value <= 0 || Sounds.Volume <= 0f) return;
        foreach (Voice voice in Active)
            if (voice.Target == target) { voice.Ending = false; return; }   // still riding from last time
        LoopSound sound = Spare.Count > 0 ? Spare.Pop()
            : new LoopSound("Gravity Gloves Whoosh", () => Sounds.Whoosh, 0.6f);
        Active.Add(new Voice { Target = target, Sound = sound, Position = target.CenterOfMass });
    }

    public static void Stop(Target target, bool caught)
    {
        foreach (Voice voice in Active)
            if (voice.Target == target && !voice.Ending)
            {
                voice.Ending = true;
                // A caught target cuts off in 0.04 s, while any other stop fades over 0.25 s.
                voice.Release = caught ? CaughtRelease : EndRelease;
            }
    }

    public static void Update()
    {
        // The loop walks backwards so that RemoveAt(i) does not skip the next voice.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            Voice v = Active[i];
            Target target = v.Target;
            bool alive = target.IsAlive && target.IsActive;
            if (!v.Ending && (!alive || !Flights.IsFlying(target)))
            {
                // The target is gone, or it is no longer in flight.
                v.Ending = true;
                v.Release = EndRelease;
            }

            float volume = 0f;
            float speedFactor = 1f;
            if (alive)
            {
                // If the target is dead, Position keeps its last value so the fade plays where the
                // target was.
                v.Position = target.CenterOfMass;
                // At 4.5 m/s, fast is 0.5, which makes speedFactor 1.05 and the base volume
                // 0.7·√0.5 ≈ 0.49.
                float fast = Mathf.Clamp01((target.Velocity.magnitude - 0.5f) / 8f);
                speedFactor = 0.8f + 0.5f * fast;
                if (!v.Ending)
                    volume = 0.7f * Mathf.Sqrt(fast)
                             * Settings.FlightWhoosh.Value / 100f * Sounds.Volume;
            }
            v.Sound.Update(v.Position, volume, speedFactor, v.Ending ? v.Release : Smoothing);
            if (v.Ending && v.Sound.IsSilent)
            {
                Active.RemoveAt(i);
                Spare.Push(v.Sound);
            }
        }
    }

    public static void Clear()
    {
        foreach (Voice v in Active)
        {
            v.Sound.Silence();
            Spare.Push(v.Sound);
        }
        Active.Clear();
    }
}
