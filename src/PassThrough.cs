using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace GravityGloves;

/// <summary>
/// Lets the player's body pass through a carried object's colliders while they overlap, and gives the
/// collisions back once the body has been clear of them for a moment.
/// </summary>
internal static class PassThrough
{
    private const float ClearTime = 0.1f;
    private const int NamedParts = 4;

    private sealed class Passing
    {
        public Target Target;
        public string Name;
        public List<Collider> Colliders;
        public bool Started;
        public float Start;
        public bool Lost;
        public readonly List<Pair> Pairs = new();
    }

    private sealed class Pair
    {
        public Collider Part;
        public Collider Body;
        public Hand Hand;
        public float ClearSince = -1f;
    }

    private static readonly List<Passing> Active = new();
    private static readonly List<Collider> Inside = new();

    /// <summary>
    /// Collects the solid colliders of the carried object's entities; the passing itself starts on the
    /// next physics step.
    /// </summary>
    public static void Begin(Target target, List<MarrowEntity> entities)
    {
        var parts = new List<Collider>();
        // Colliders shared between entities are ignored once only, keyed by native pointer.
        var seen = new HashSet<nint>();
        foreach (var entity in entities)
        {
            if (entity == null) continue;
            foreach (var collider in entity.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger) continue;
                if (seen.Add(collider.Pointer)) parts.Add(collider);
            }
        }

        if (parts.Count > 0)
        {
            Active.Add(new Passing { Target = target, Name = target.Name, Colliders = parts });
        }
    }

    /// <summary>Starts new passings and steps the running ones, once per physics step.</summary>
    public static void FixedUpdate()
    {
        // Walked backwards so removing a finished passing doesn't skip the next one.
        for (var i = Active.Count - 1; i >= 0; i -= 1)
        {
            var passing = Active[i];
            if (!passing.Started)
            {
                StartPassing(passing);
                // A passing that found no overlap when it started has nothing to give back and
                // ends at once.
                if (passing.Pairs.Count == 0) Active.RemoveAt(i);
            }
            else if (!Step(passing))
            {
                Active.RemoveAt(i);
            }
        }
    }

    /// <summary>Gives back every ignored pair whose hand isn't holding the object, and ends all passings.</summary>
    public static void Clear()
    {
        foreach (var passing in Active)
        {
            foreach (var pair in passing.Pairs)
            {
                var part = pair.Part;
                // A pair whose hand holds this object is left ignored, so the held object doesn't
                // collide with the hand holding it.
                if (pair.Hand != null && HeldObjects.KeyOf(pair.Hand) == passing.Target.Key
                    || !Usable(part) || !Usable(pair.Body))
                {
                    continue;
                }

                Physics.IgnoreCollision(part, pair.Body, false);
            }
        }

        Active.Clear();
    }

    private static void StartPassing(Passing passing)
    {
        passing.Started = true;
        passing.Start = UnityEngine.Time.time;

        foreach (var part in passing.Colliders)
        {
            if (!Usable(part)) continue;

            Inside.Clear();
            PlayerBody.Inside(part, Inside);
            foreach (var body in Inside)
            {
                // A pair already ignored elsewhere is not recorded, so ending this passing never
                // restores a collision that other code turned off.
                if (Physics.GetIgnoreCollision(part, body)) continue;

                Physics.IgnoreCollision(part, body, true);
                passing.Pairs.Add(new Pair
                {
                    Part = part,
                    Body = body,
                    Hand = body.GetComponentInParent<Hand>(),
                });
            }
        }
    }

    /// <summary>
    /// False once no pair is left. A pair is only given back once it has stayed clear for
    /// <see cref="ClearTime"/>, so a body brushing in and out keeps passing.
    /// </summary>
    private static bool Step(Passing passing)
    {
        var now = UnityEngine.Time.time;
        for (var i = passing.Pairs.Count - 1; i >= 0; i -= 1)
        {
            var pair = passing.Pairs[i];
            if (!Usable(pair.Part) || !Usable(pair.Body))
            {
                // A destroyed or disabled collider can't be restored; the passing notes the loss
                // and drops it.
                passing.Pairs.RemoveAt(i);
                passing.Lost = true;
                continue;
            }

            var held = pair.Hand != null && HeldObjects.KeyOf(pair.Hand) == passing.Target.Key;
            if (PlayerBody.Penetrates(pair.Part, pair.Body))
            {
                // Any overlap restarts the clear timer.
                pair.ClearSince = -1f;
                if (!held && !Physics.GetIgnoreCollision(pair.Part, pair.Body))
                {
                    // Ignoring is reapplied in case other code restored the collision during the
                    // passing.
                    Physics.IgnoreCollision(pair.Part, pair.Body, true);
                }

                continue;
            }

            if (pair.ClearSince < 0f)
            {
                pair.ClearSince = now;
            }
            else if (now - pair.ClearSince >= ClearTime)
            {
                // A pair whose hand is holding the object is left as it is.
                if (!held) Physics.IgnoreCollision(pair.Part, pair.Body, false);
                passing.Pairs.RemoveAt(i);
            }
        }

        return passing.Pairs.Count > 0;
    }

    private static bool Usable(Collider collider) =>
        collider != null && collider.enabled && collider.gameObject.activeInHierarchy;
}
