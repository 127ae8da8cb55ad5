using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.Pool;

namespace GravityGloves;

/// <summary>
/// One thing the glove can pull: every rigidbody of a MarrowEntity, or a lone rigidbody when it belongs to none.
/// </summary>
internal sealed class Target
{
    readonly MarrowEntity _entity;
    List<Collider> _surfaces;
    bool _surfacesStale;
    bool? _isWeapon;
    string _weaponKind;
    bool? _isItem;
    bool? _isGrabbable;
    AmmoPickup _ammoPickup;
    bool _searchedAmmoPickup;

    public Target(Rigidbody mainBody, MarrowEntity entity)
    {
        _entity = entity;
        MainBody = mainBody;
        // The key matches the one TargetCache uses, so one entity maps to one wrapper whichever of
        // its bodies was hit.
        Key = entity != null ? entity.Pointer : mainBody.Pointer;
        Name = entity != null ? entity.name : mainBody.name;

        var bodies = entity != null ? entity.Bodies : null;
        if (bodies != null)
            for (int i = 0; i < bodies.Length; i++)
            {
                var marrowBody = bodies[i];
                if (marrowBody != null && marrowBody.HasRigidbody) Add(marrowBody._rigidbody);
            }
        // The hit body is added even when the entity lists no Rigidbody for it; Add ignores
        // duplicates.
        Add(mainBody);

        float mass = 0f;
        // Mass is summed once here and does not follow later changes to the bodies.
        foreach (var rb in _bodies) mass += rb.mass;
        Mass = mass;
    }

    public Rigidbody MainBody { get; }
    public MarrowEntity Entity => _entity;
    public bool IsOnPlayer => MainBody.GetComponentInParent<RigManager>() != null;
    public nint Key { get; }
    public string Name { get; }
    public float Mass { get; }
    public bool IsAlive => MainBody != null;
    public bool IsActive => MainBody.gameObject.activeInHierarchy;
    public bool IsKinematic => MainBody.isKinematic;
    public bool UsesGravity => MainBody.useGravity;
    public float Speed => MainBody.velocity.magnitude;

    /// <summary>A gun, a melee weapon, or something that fits a holster.</summary>
    public bool IsWeapon => _isWeapon ?? (_isWeapon = HasWeaponComponent()).Value;

    /// <summary>A weapon, or ammunition: pickups, magazines, or anything named as ammo.</summary>
    public bool IsItem =>
        _isItem ?? (_isItem = IsWeapon || HasAmmoComponent() || Name.IndexOf("ammo", System.StringComparison.OrdinalIgnoreCase) >= 0).Value;

    /// <summary>Something with a grip the hand can take.</summary>
    public bool IsGrabbable => _isGrabbable ?? (_isGrabbable = FindGrip() != null).Value;

    /// <summary>Selection rank: items first, then anything grabbable, then the rest.</summary>
    public int Rank => IsItem ? 2 : (IsGrabbable ? 1 : 0);

    public AmmoPickup AmmoPickup
    {
        get
        {
            if (_searchedAmmoPickup) return _ammoPickup;
            _searchedAmmoPickup = true;
            var root = RootObject;
            _ammoPickup = root.GetComponentInChildren<AmmoPickup>(true);
            if (_ammoPickup == null)
            {
                var proxy = root.GetComponentInChildren<AmmoPickupProxy>(true);
                if (proxy != null) _ammoPickup = proxy.ammoPickup;
            }
            return _ammoPickup;
        }
    }

    public GameObject RootObject => _entity != null ? _entity.gameObject : MainBody.gameObject;

    /// <summary>Mass-weighted center of the whole entity, and its motion.</summary>
    public Vector3 CenterOfMass =>
        WeightedAverage(rb => rb.worldCenterOfMass, MainBody.worldCenterOfMass);

    public Vector3 Velocity =>
        WeightedAverage(rb => rb.velocity, MainBody.velocity);

    /// <summary>True for every physics body that belongs to this entity.</summary>
    public bool Contains(Rigidbody rb) => rb != null && _bodyPointers.Contains(rb.Pointer);

    const float SurfaceGripPenalty = 0.06f; // metres added to a surface grip's distance when choosing the nearest grip

    readonly List<Rigidbody> _bodies = new List<Rigidbody>();
    readonly HashSet<nint> _bodyPointers = new HashSet<nint>();

    /// <summary>
    /// The closest point on the entity's surface to <paramref name="from"/>; the center of mass when no surface gives one.
    /// </summary>
    public Vector3 SurfacePointToward(Vector3 from)
    {
        var best = CenterOfMass;
        var bestSqr = float.MaxValue;
        foreach (var collider in Surfaces)
        {
            if (!IsSurface(collider)) continue;
            var point = collider.ClosestPoint(from);

            // Skip points that fall outside the collider's own bounds.
            var bounds = collider.bounds;
            // A 2 cm margin keeps points on a collider's edge from failing the containment test
            // through rounding.
            bounds.Expand(0.02f);
            if (!bounds.Contains(point)) continue;

            var sqr = (point - from).sqrMagnitude;
            if (sqr >= bestSqr) continue;
            best = point;
            bestSqr = sqr;
        }
        return best;
    }

    /// <summary>
    /// The surface point nearest <paramref name="palm"/>. When the palm is already inside the entity, the point where a ray
    /// cast back along the entity's motion (or from the palm toward its center) meets its surface.
    /// </summary>
    public Vector3 ContactPoint(Vector3 palm)
    {
        var contact = SurfacePointToward(palm);
        // Only a palm sitting on or inside the surface, within 1 mm, needs the raycast; likewise
        // an entity with no usable colliders keeps the first answer.
        if ((contact - palm).sqrMagnitude > 1e-6f || !TryGetBounds(out var bounds)) return contact;

        var direction = Velocity;
        // Below 0.1 m/s the motion direction is too noisy, so the ray direction comes from the
        // center toward the palm instead.
        if (direction.sqrMagnitude < 0.01f) direction = palm - CenterOfMass;
        if (direction.sqrMagnitude < 1e-6f) return contact;
        direction.Normalize();

        // Cast back from outside the bounds so the first hit is the surface.
        var reach = bounds.size.magnitude + 0.1f;
        var ray = new Ray(palm + direction * reach, -direction);
        float nearest = float.MaxValue;
        foreach (var collider in Surfaces)
        {
            if (IsSurface(collider) && collider.Raycast(ray, out var hit, reach) && hit.distance < nearest)
            {
                nearest = hit.distance;
                contact = hit.point;
            }
        }
        return contact;
    }

    /// <summary>The bounds of the entity's colliders. False when it has none.</summary>
    public bool TryGetBounds(out Bounds bounds)
    {
        bounds = default;
        bool any = false;
        foreach (var collider in Surfaces)
        {
            if (!IsSurface(collider)) continue;
            if (any) bounds.Encapsulate(collider.bounds);
            else { bounds = collider.bounds; any = true; }
        }
        return any;
    }

    /// <summary>How the entity's colliders are proportioned: long, flat or compact; for the log.</summary>
    public string Shape
    {
        get
        {
            if (!TryGetBounds(out var bounds)) return "no colliders";
            var size = bounds.size;
            float[] sides = { size.x, size.y, size.z };
            System.Array.Sort(sides);
            if (sides[2] > 2f * sides[1]) return "long";
            return sides[0] < 0.5f * sides[1] ? "flat" : "compact";
        }
    }

    /// <summary>Half the diagonal of the colliders' bounds, in metres; 0 with no colliders.</summary>
    public float Radius => TryGetBounds(out var bounds) ? bounds.extents.magnitude : 0f;

    /// <summary>The mass and how heavy it counts in flight, for the log.</summary>
    public string Weight => $"{Mass:0.0} kg, heaviness {Heaviness.Of(Mass):0.00}";

    List<Collider> Surfaces
    {
        get
        {
            // An empty list counts as stale too, so a target whose colliders were not yet active
            // gets rescanned on every access instead of staying empty.
            if (_surfaces != null && !_surfacesStale && _surfaces.Count > 0) return _surfaces;
            _surfacesStale = false;
            _surfaces = new List<Collider>();
            foreach (var collider in RootObject.GetComponentsInChildren<Collider>())
            {
                if (collider != null && !collider.isTrigger && Contains(collider.attachedRigidbody))
                    _surfaces.Add(collider);
            }
            return _surfaces;
        }
    }

    bool IsSurface(Collider collider)
    {
        if (collider == null || !collider.gameObject.activeInHierarchy || !Contains(collider.attachedRigidbody))
        {
            // Marks the cached list for a rebuild on the next access; the current loop keeps using
            // the old list and just skips this collider.
            _surfacesStale = true;
            return false;
        }
        return collider.enabled;
    }

    public void SetVelocity(Vector3 velocity, bool dampSpin)
    {
        foreach (var rb in _bodies)
        {
            if (rb == null || rb.isKinematic) continue;
            rb.velocity = velocity;
            if (dampSpin) rb.angularVelocity = Vector3.zero;
            rb.WakeUp();
        }
    }

    /// <summary>
    /// Sets the linear velocity of every non-kinematic body, optionally spinning the whole entity too. With a spin, each
    /// body gets it about the entity's own center of mass, so the parts carry it together. Passing <c>null</c> leaves all
    /// spin alone.
    /// </summary>
    public void SetMotion(Vector3 velocity, Vector3? angularVelocity)
    {
        // The pivot is computed once before the loop so every body spins about the same point.
        var pivot = angularVelocity.HasValue ? CenterOfMass : Vector3.zero;
        foreach (var rb in _bodies)
        {
            if (rb == null || rb.isKinematic) continue;
            if (angularVelocity.HasValue)
            {
                var spin = angularVelocity.Value;
                rb.angularVelocity = spin;
                // Each body's linear velocity includes the tangential speed of its center about
                // the shared pivot; without it the parts would spin in place and pull apart at
                // their joints.
                rb.velocity = velocity + Vector3.Cross(spin, rb.worldCenterOfMass - pivot);
            }
            else
            {
                rb.velocity = velocity;
            }
        }
    }

    /// <summary>Changes velocity, not force, so the result does not depend on mass.</summary>
    public void AddAcceleration(Vector3 acceleration)
    {
        foreach (var rb in _bodies)
            if (rb != null && !rb.isKinematic)
                rb.AddForce(acceleration, ForceMode.Acceleration);
    }

    /// <summary>
    /// Switches every non-kinematic body that uses discrete collision detection to speculative continuous detection for
    /// the flight, and restores the saved modes when called with <c>false</c>.
    /// </summary>
    public void SetFastCollision(bool fast)
    {
        if (fast)
        {
            // A second switch-on is ignored so the saved list keeps the original modes; otherwise
            // it would save the already changed modes and never restore Discrete.
            if (_savedCollision != null) return;
            _savedCollision = new List<(Rigidbody, CollisionDetectionMode)>();
            foreach (var rb in _bodies)
            {
                if (rb == null || rb.isKinematic) continue;
                if (rb.collisionDetectionMode == CollisionDetectionMode.Discrete)
                {
                    // Only bodies that were Discrete are saved and changed; bodies already on a
                    // continuous mode are left untouched.
                    _savedCollision.Add((rb, rb.collisionDetectionMode));
                    rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                }
            }
            return;
        }

        if (_savedCollision == null) return;
        foreach (var (rb, mode) in _savedCollision)
            if (rb != null) rb.collisionDetectionMode = mode;
        _savedCollision = null;
    }

    List<(Rigidbody, CollisionDetectionMode)> _savedCollision;

    /// <summary>Wakes every non-kinematic body.</summary>
    public void WakeUp()
    {
        foreach (var rb in _bodies)
            if (rb != null && !rb.isKinematic) rb.WakeUp();
    }

    /// <summary>
    /// The active grip closest to <paramref name="point"/>, with surface grips slightly penalised. Falls back to
    /// <see cref="FindGrip"/> when no grip qualifies.
    /// </summary>
    public Grip FindGripNearest(Vector3 point)
    {
        Grip best = null;
        var bestDistance = float.MaxValue;
        foreach (var rb in _bodies)
        {
            if (rb == null) continue;
            var host = rb.GetComponent<InteractableHost>();
            var grips = host != null ? host._grips : null;
            if (grips == null) continue;

            for (int i = 0; i < grips.Count; i++)
            {
                var grip = grips[i];
                if (grip == null || !grip.isActiveAndEnabled || grip.IsInteractionDisabled) continue;

                var distance = Mathf.Sqrt(DistanceToGrip(grip, point));
                // 6 cm extra means a dedicated grip 5 cm further away still beats a surface grip.
                if (GripKinds.Of(grip) == GripKind.Surface) distance += SurfaceGripPenalty;
                if (distance < bestDistance) { best = grip; bestDistance = distance; }
            }
        }
        // When no grip is active, FindGrip may still return one that is inactive or disabled.
        return best ?? FindGrip();
    }

    /// <summary>Squared distance from the point to the grip's colliders.</summary>
    static float DistanceToGrip(Grip grip, Vector3 point)
    {
        var best = float.MaxValue;
        var colliders = grip.gripColliders;
        if (colliders != null)
        {
            for (int i = 0; i < colliders.Length; i++)
            {
                var collider = colliders[i];
                if (collider == null || !collider.enabled) continue;

                // ClosestPoint does not support concave mesh colliders; use their bounds instead.
                var mesh = collider.TryCast<MeshCollider>();
                var close = (mesh != null && !mesh.convex) ? collider.ClosestPointOnBounds(point) : collider.ClosestPoint(point);
                best = Mathf.Min(best, (close - point).sqrMagnitude);
            }
        }

        if (best < float.MaxValue) return best;

        // A grip without usable colliders is measured at its target transform.
        var target = grip.targetTransform != null ? grip.targetTransform : grip.transform;
        return (target.position - point).sqrMagnitude;
    }

    public Grip FindGrip()
    {
        Grip fallback = null;
        foreach (var rb in _bodies)
        {
            if (rb == null) continue;
            var host = rb.GetComponent<InteractableHost>();
            if (host == null) continue;

            var forcePullGrip = host.GetForcePullGrip();
            // A force-pull grip on any body wins at once; otherwise the first body's plain grip is
            // used.
            if (forcePullGrip != null && forcePullGrip._grip != null)
                return forcePullGrip._grip;

            if (fallback == null)
                fallback = host.GetGrip();
        }
        return fallback;
    }

    /// <summary>
    /// What this weapon is: <c>gun</c>, <c>melee</c>, or <c>fits a holster</c>. Null when it is not a weapon.
    /// </summary>
    public string WeaponKind => IsWeapon ? _weaponKind : null;

    bool HasWeaponComponent()
    {
        var root = RootObject;
        // Order sets the kind: something that is both a gun and a melee weapon counts as a gun.
        if (root.GetComponentInChildren<Gun>(true) != null) _weaponKind = "gun";
        else if (root.GetComponentInChildren<StabSlash>(true) != null) _weaponKind = "melee";
        else if (root.GetComponentInChildren<WeaponSlot>(true) != null) _weaponKind = "fits a holster";
        return _weaponKind != null;
    }

    bool HasAmmoComponent()
    {
        return AmmoPickup != null || RootObject.GetComponentInChildren<Magazine>(true) != null;
    }

    Vector3 WeightedAverage(System.Func<Rigidbody, Vector3> value, Vector3 fallback)
    {
        var sum = Vector3.zero;
        float total = 0f;
        foreach (var rb in _bodies)
        {
            if (rb == null) continue;
            sum += value(rb) * rb.mass;
            total += rb.mass;
        }
        return total > 0f ? sum / total : fallback;
    }

    void Add(Rigidbody rb)
    {
        if (rb == null || !_bodyPointers.Add(rb.Pointer)) return;
        _bodies.Add(rb);
    }
}

static class TargetCache
{
    const float CleanupInterval = 10f;

    static readonly Dictionary<nint, Target> ByBody = new Dictionary<nint, Target>();
    static readonly Dictionary<nint, Target> ByKey = new Dictionary<nint, Target>();
    static readonly List<nint> DeadKeys = new List<nint>();
    static float _nextCleanup;

    public static Target Get(Rigidbody rb)
    {
        var bodyKey = rb.Pointer;
        // A body seen before returns its wrapper directly while that wrapper is alive, skipping
        // the component lookups.
        if (ByBody.TryGetValue(bodyKey, out var cached) && cached.IsAlive) return cached;

        var body = rb.GetComponent<MarrowBody>();
        var entity = body != null ? body.Entity : null;
        if (entity == null) entity = rb.GetComponentInParent<MarrowEntity>();

        var key = entity != null ? entity.Pointer : bodyKey;
        // A dead wrapper under the same key is replaced, so a pooled or respawned entity gets
        // fresh body lists.
        if (!ByKey.TryGetValue(key, out var target) || !target.IsAlive)
        {
            target = new Target(rb, entity);
            ByKey[key] = target;
        }
        ByBody[bodyKey] = target;
        return target;
    }

    public static void Clear()
    {
        ByBody.Clear();
        ByKey.Clear();
    }

    /// <summary>
    /// Removes dead wrappers from both caches at a fixed interval, so entries nobody looks up again do not pile up.
    /// </summary>
    public static void CleanupIfDue(float now)
    {
        if (now < _nextCleanup) return;
        // The next cleanup is scheduled from this call, so the ten second gap holds however often
        // the method is called.
        _nextCleanup = now + CleanupInterval;
        RemoveDead(ByBody);
        RemoveDead(ByKey);
    }

    static void RemoveDead(Dictionary<nint, Target> targets)
    {
        DeadKeys.Clear();
        // Keys are collected first because removing during enumeration would invalidate the
        // enumerator.
        foreach (var pair in targets)
            if (!pair.Value.IsAlive) DeadKeys.Add(pair.Key);
        foreach (var key in DeadKeys)
            targets.Remove(key);
    }
}

/// <summary>
/// Finds things for the glove and picks one. The scan is a capsule overlap from the glove along the aim; candidates are
/// scored by angle, distance and kind. Anything off-axis, out of view, blocked, held or on the player is refused here.
/// </summary>
internal sealed class Targeting
{
    /// <summary>At most this many candidates per scan get a line-of-sight raycast, best first.</summary>
    const int MaxSightChecks = 3;
    const float ScanInterval = 1f / 30f;   // about 30 scans a second
    const float DistanceWeight = 0.3f;     // degrees of score per metre, so aim wins over proximity

    /// <summary>Fraction of the item bonus that a grabbable non-item gets.</summary>
    const float GrabbablePriority = 0.25f;

    const int GatherMask = (1 << 10) | (1 << 15);

    const int SightMask = (1 << 0) | (1 << 6) | (1 << 10) | (1 << 12) | (1 << 15);

    readonly Il2CppReferenceArray<Collider> _overlaps = new Il2CppReferenceArray<Collider>(256);
    readonly Il2CppStructArray<RaycastHit> _hits = new Il2CppStructArray<RaycastHit>(16);

    // One candidate per Target, keeping the best-scoring collider of each.
    readonly List<Candidate> _candidates = new List<Candidate>();
    readonly Dictionary<Target, int> _candidateOf = new Dictionary<Target, int>();

    Target _current;
    float _outdoneSince = -1f;
    float _nextScan;

    /// <summary>The candidate ranked right after the last pick.</summary>
    public Target RunnerUp { get; private set; }
    public float RunnerUpGap { get; private set; }  // score gap to it: small means the choice is ambiguous

    public void Reset()
    {
        _current = null;
        _outdoneSince = -1f;
        _nextScan = 0f;
        RunnerUp = null;
    }

    /// <summary>
    /// What to point at. <paramref name="head"/> is the view cone's apex and its forward is where that cone points;
    /// a null head disables the view check.
    /// </summary>
    public Target Select(Vector3 origin, Vector3 aim, Transform head, float now)
    {
        // Between scans the previous lock is returned without checking whether it is still usable;
        // callers that need that use CanStayLocked.
        if (now < _nextScan) return _current;
        _nextScan = now + ScanInterval;
        TargetCache.CleanupIfDue(now);

        var held = HeldObjects.Read();
        var best = FindBest(origin, aim, head, held);

        // Drop the lock once the current target is no longer usable.
        if (_current != null && !IsUsable(_current, origin, Settings.MaxRange.Value * BodyScale.Value, held))
            _current = null;

        // When the current target stays the best, any pending challenge is cancelled so the
        // stickiness timer starts over the next time it is outdone.
        if (best == _current)
            _outdoneSince = -1f;
        else if (_current == null || (best != null && best.Rank > _current.Rank))
        {
            // Nothing locked yet, or the challenger outranks the lock.
            _current = best;
            _outdoneSince = -1f;
        }
        else
        {
            // Hysteresis: a challenger has to be ahead of the lock for a moment before it takes over.
            if (_outdoneSince < 0f) _outdoneSince = now;
            // Only the time since the first challenge counts, not which challenger is ahead:
            // different challengers across scans share one timer, and whichever is best when it
            // runs out wins.
            if (now - _outdoneSince >= Settings.TargetStickiness.Value)
            {
                _current = best;
                _outdoneSince = -1f;
            }
        }

        return _current;
    }

    // Weight of the angle between the aim and the candidate's center of mass.
    const float CenterWeight = 0.2f;

    struct Candidate
    {
        public Target Target;
        public Vector3 Point;
        public float Score; // lower is better

        public Candidate(Target target, Vector3 point, float score)
        { Target = target; Point = point; Score = score; }
    }

    Target FindBest(Vector3 origin, Vector3 aim, Transform head, HeldObjects held)
    {
        float bodyScale = BodyScale.Value;
        float maxRange = Settings.MaxRange.Value * bodyScale;
        float minRange = Settings.MinRange * bodyScale;

        float minMass = Settings.MinMass.Value;
        float maxMass = Settings.MaxMass.Value;

        // The view cone from the head: candidates outside it are refused.
        float viewAngle = Settings.ViewAngle.Value / 2f;
        bool useView = viewAngle < 180f && head != null;
        Vector3 eye = useView ? head.position : Vector3.zero;
        Vector3 eyeAim = useView ? head.forward : Vector3.forward;

        float coneAngle = Settings.ConeAngle.Value;
        float itemBonus = coneAngle * Settings.ItemPriority.Value / 100f;

        // Capsule radius at the far end of the cone: 10 m range with a 30 degree cone gives about
        // 5.8 m. The capsule over-gathers near the glove; the angle test below trims it to the
        // cone.
        float capsuleRadius = maxRange * Mathf.Tan(coneAngle * Mathf.Deg2Rad);
        Vector3 capsuleStart = origin + aim * minRange;
        Vector3 capsuleEnd = origin + aim * maxRange;

        int count = UnityEngine.Physics.OverlapCapsuleNonAlloc(capsuleStart, capsuleEnd, capsuleRadius, _overlaps, GatherMask, QueryTriggerInteraction.Ignore);

        _candidates.Clear();
        _candidateOf.Clear();
        for (int i = 0; i < count; i++)
        {
            var collider = _overlaps[i];
            if (collider == null) continue;
            var rb = collider.attachedRigidbody;
            if (rb == null || rb.isKinematic) continue;

            var target = TargetCache.Get(rb);
            if (target.Mass > maxMass) continue;   // too big for the glove
            if (!Flights.CanPull(target)) continue;     // already flying somewhere
            if (GrabAssist.IsGrabbing(target)) continue;   // the palm already has it

            // Below the minimum mass, only something with a grip qualifies.
            if (target.Mass < minMass && !target.IsGrabbable) continue;

            // Project the collider's center onto the aim line (never behind the origin) and take the collider point closest to it.
            var aimPoint = origin + aim * Mathf.Max(Vector3.Dot(collider.bounds.center - origin, aim), 0f);
            var point = collider.ClosestPoint(aimPoint);
            var toPoint = point - origin;
            var distance = toPoint.magnitude;

            if (distance < minRange || distance > maxRange) continue;

            var angle = Vector3.Angle(aim, toPoint);
            if (angle > coneAngle) continue;

            // Outside the view cone.
            if (useView && Vector3.Angle(eyeAim, point - eye) > viewAngle) continue;

            var itemPriority = target.IsItem ? itemBonus
                : (target.IsGrabbable ? itemBonus * GrabbablePriority : 0f);

            // Score is in degrees, lower is better. With a 30 degree cone and ItemPriority 50,
            // itemBonus is 15: an item at 10 degrees and 2 m scores 10 + 0.6 - 15 = -4.4, a
            // grabbable non-item in the same place scores 10.6 - 3.75 = 6.85. Distance is divided
            // by body scale, so the weighting holds for any player size.
            var candidate = new Candidate(target, point, angle + DistanceWeight * distance / bodyScale - itemPriority);
            if (_candidateOf.TryGetValue(target, out var slot))
            {
                // Several colliders of one entity can overlap the capsule; only the best-scoring
                // one is kept, so its point is the one sight is checked against.
                if (candidate.Score < _candidates[slot].Score) _candidates[slot] = candidate;
            }
            else
            {
                _candidateOf[target] = _candidates.Count;
                _candidates.Add(candidate);
            }
        }

        // One center term per target.
        for (int i = 0; i < _candidates.Count; i++)
        {
            var c = _candidates[i];
            c.Score += CenterWeight * Vector3.Angle(aim, c.Target.CenterOfMass - origin);
            _candidates[i] = c;
        }

        _candidates.Sort((a, b) => a.Score.CompareTo(b.Score));

        // The best candidate that is not held, not on the player, and in sight; only the first few get a sight check.
        RunnerUp = null;
        var sightChecks = 0;
        for (int i = 0; i < _candidates.Count; i++)
        {
            var candidate = _candidates[i];
            if (held.Contains(candidate.Target)) continue;
            if (candidate.Target.IsOnPlayer) continue;
            // The counter rises only for candidates that reach a sight check, so held or on-player
            // candidates do not use up the budget; once three sight checks have failed the scan
            // returns null, even when candidates remain.
            if (sightChecks++ >= MaxSightChecks) break;

            if (!HasLineOfSight(origin, candidate.Point, candidate.Target)) continue;

            // The runner-up is simply the next entry in score order, even when it is held, on the
            // player or out of sight. When the pick is last in the list, RunnerUp stays null and
            // RunnerUpGap keeps its value from an earlier scan.
            if (i + 1 < _candidates.Count)
            {
                RunnerUp = _candidates[i + 1].Target;
                RunnerUpGap = _candidates[i + 1].Score - candidate.Score;
            }
            return candidate.Target;
        }
        return null;
    }

    /// <summary>Whether a locked target is still usable, with a quarter more range than selection allows.</summary>
    public bool CanStayLocked(Target target, Vector3 origin) =>
        IsUsable(target, origin, Settings.MaxRange.Value * BodyScale.Value * 1.25f, HeldObjects.Read());

    static bool IsUsable(Target target, Vector3 origin, float maxDistance, HeldObjects held)
    {
        if (!target.IsAlive || target.IsKinematic || held.Contains(target)) return false;
        if (!Flights.CanPull(target)) return false;
        if (GrabAssist.IsGrabbing(target)) return false;
        return (target.MainBody.worldCenterOfMass - origin).sqrMagnitude <= maxDistance * maxDistance;
    }

    /// <summary>True when the ray from the glove to the point is clear of everything but the target itself.</summary>
    bool HasLineOfSight(Vector3 origin, Vector3 point, Target target)
    {
        var toTarget = point - origin;
        var distance = toTarget.magnitude;
        // Within 1 cm there is nothing to block.
        if (distance < 0.01f) return true;

        // Iterate the returned hit count, not the array length: the reused buffer keeps stale hits beyond it.
        int hitCount = UnityEngine.Physics.RaycastNonAlloc(origin, toTarget / distance, _hits, distance, SightMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
        {
            // Anything else along the ray blocks the view.
            var collider = _hits[i].collider;
            if (collider == null) continue;
            // The first hit from anything other than the target blocks; the order of hits does not
            // matter since any one blocker is enough.
            if (!target.Contains(collider.attachedRigidbody)) return false;
        }

        return true;
    }
}
