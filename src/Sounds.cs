using BoneLib;
using UnityEngine;

namespace GravityGloves;

/// <summary>
/// Plays the mod's sounds, and synthesizes the ones that aren't recordings.
/// </summary>
internal static class Sounds
{
    private const float SelectLevel  = 0.35f;
    private const float LockLevel    = 0.5f;
    private const float ReleaseLevel = 0.5f;
    private const float FlickLevel   = 0.6f;
    private const float CatchLevel   = 0.6f;

    private static readonly Dictionary<string, AudioClip> Clips = [];
    private static bool _loggedError;

    /// <summary>
    /// How loud everything is, after accounting for the mod's own volume slider.
    /// Since it's driven by <see cref="Settings.Sound"/> too, turning sound off really is turning it all off.
    /// </summary>
    public static float Volume
        => Settings.Sound.Value ? Settings.Volume.Value / 100f : 0f;

    /// <summary>The rumbling that runs along the beam while an object is with the hand. Synthesized.</summary>
    public static AudioClip Whoosh
        => Clip(nameof(Whoosh), SoundSynth.Whoosh);

    /// <summary>Plays the sound for a piece of feedback, seemingly from this point in space.</summary>
    public static void Play(FeedbackKind kind, Vector3 position)
    {
        switch (kind)
        {
            case FeedbackKind.Select:
                PlayAt(Clip(nameof(FeedbackKind.Select), SoundSynth.Select), position, SelectLevel, 1f);
                break;

            case FeedbackKind.Lock:
                PlayRecording(SoundKind.Lock, position, LockLevel);
                break;

            case FeedbackKind.Launch:
                PlayRecording(SoundKind.Flick, position, FlickLevel);
                break;
        }
    }

    /// <summary>
    /// Plays the catch. Louder the further it got pulled in, and heavier (deeper, and a little louder)
    /// the more the object weighs.
    /// </summary>
    public static void PlayCatch(Vector3 position, float amount, float heaviness)
    {
        // For example, amount 1 and heaviness 1 give 0.6 × 1.5 = 0.9 before the mod's volume
        // scales it.
        float volume = CatchLevel * amount * (1f + 0.5f * heaviness);
        // Heaviness 1 gives a pitch of 1 / 1.35, about 0.74, which plays deeper and slower.
        float pitch  = 1f / (1f + 0.35f * heaviness);
        PlayAt(Clip("Catch", SoundSynth.Catch), position, volume, pitch);
    }

    /// <summary>Plays the release, seemingly from this point in space.</summary>
    public static void PlayRelease(Vector3 position)
        => PlayRecording(SoundKind.Release, position, ReleaseLevel);

    /// <summary>
    /// Plays one of the recordings for that sound, seemingly from this point in space.
    ///
    /// Does nothing when there's no recording for it.
    /// </summary>
    private static void PlayRecording(SoundKind kind, Vector3 position, float level)
    {
        // A sound with no recording stays silent rather than throwing.
        if (GloveRecordings.Pick(kind) is not { } sound)
        {
            return;
        }

        PlayAt(sound.Clip, position, level * sound.Volume, 1f);
    }

    /// <summary>Plays a clip at this point in space, scaled by the mod's volume.</summary>
    private static void PlayAt(AudioClip clip, Vector3 position, float volume, float pitch)
    {
        volume *= Volume;

        // Checked after scaling, so a zero level or sound turned off never reaches the audio call.
        if (volume <= 0f || clip == null)
        {
            return;
        }

        try
        {
            // The clamp keeps a boosted catch level at or below 1.
            Audio.PlayAtPoint(clip, position, Audio.SoftInteraction,
                Mathf.Clamp01(volume), pitch, 1f);
        }
        catch (Exception e)
        {
            // A sound is never worth throwing in an Update loop over
            LogErrorOnce(e);
        }
    }

    /// <summary>Logs a failure to play a sound once, rather than complaining every single frame after it.</summary>
    public static void LogErrorOnce(Exception e)
    {
        // Only the first failure is logged; later ones are dropped for the rest of the session.
        if (_loggedError)
        {
            return;
        }

        _loggedError = true;
        Mod.Log.Error($"Couldn't play a sound: {e}");
    }

    private static AudioClip Clip(string kind, Func<float[]> samples)
    {
        // The null check matters because a Unity clip can be destroyed while the dictionary still
        // holds it; it is then rebuilt.
        if (Clips.TryGetValue(kind, out var clip) && clip != null)
        {
            return clip;
        }

        float[] data = samples();

        // Mono and not streamed, at the synth's own sample rate, so the sample count equals the
        // clip length.
        clip = AudioClip.Create($"Gravity Gloves {kind}", data.Length, 1, SoundSynth.SampleRate, false);
        clip.SetData(data, 0);
        // Cached clips are reused across scenes, so they must survive unused-asset cleanup.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset; // Keep it from being unloaded as unused

        Clips[kind] = clip;
        return clip;
    }
}
