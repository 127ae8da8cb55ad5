// Stand-in for UnityEngine.Physics and QueryTriggerInteraction: gravity, queries answered by the
// colliders' world bounds (overlap, raycast, sphere cast, penetration), pairs of colliders told to
// ignore each other, and Simulate, which moves bodies by velocity and gravity and then lets joints hold them. No solver.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    Ignore = 1,
}

public static class Physics
{
    private static readonly HashSet<(IntPtr, IntPtr)> Ignored = [];

    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

    /// <summary>One physics step: every awake, active, non-kinematic body moves by its velocity and gravity.</summary>
    public static void Simulate(float step)
    {
        foreach (Rigidbody body in Rigidbody.All.ToArray())
            if (body != null) body.Step(step, gravity);
        foreach (Joint joint in Joint.All.ToArray())
            if (joint != null) joint.Hold();
    }

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        => Fill(results, layerMask, queryTriggerInteraction,
            box => (Nearest(box, position) - position).sqrMagnitude <= radius * radius);

    /// <summary>The turned box against each collider's bounds, exactly (separating axes).</summary>
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Il2CppReferenceArray<Collider> results,
        Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        => Fill(results, mask, queryTriggerInteraction, box => BoxOverlaps(center, halfExtents, orientation, box));

    /// <summary>The capsule (the segment point0-point1 grown by radius) against each collider's bounds, exactly.</summary>
    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius,
        Il2CppReferenceArray<Collider> results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        => Fill(results, layerMask, queryTriggerInteraction,
            box => SegmentDistanceSquared(box, point0, point1) <= radius * radius);

    /// <summary>Every collider the ray enters within maxDistance; one it starts inside is not hit.</summary>
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
        float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        => Fill(results, layerMask, queryTriggerInteraction,
            (Collider collider, out RaycastHit hit) => RayHit(collider, collider.bounds, origin, direction, maxDistance, out hit));

    /// <summary>
    /// A sphere swept along the ray against each collider's bounds grown by the radius. A sweep that
    /// starts overlapping a collider hits it at distance 0; the point is the nearest of its bounds.
    /// </summary>
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction,
        Il2CppStructArray<RaycastHit> results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        Vector3 unit = direction.normalized;
        if (unit.sqrMagnitude == 0f) return 0;
        return Fill(results, layerMask, queryTriggerInteraction, (Collider collider, out RaycastHit hit) =>
        {
            hit = default;
            Bounds box = collider.bounds;
            Bounds grown = box;
            grown.Expand(2f * radius);
            float distance;
            if (grown.Contains(origin)) distance = 0f;
            else if (!Enters(grown, origin, unit, out distance) || distance > maxDistance) return false;
            hit = new RaycastHit { collider = collider, point = Nearest(box, origin + unit * distance), distance = distance };
            return true;
        });
    }

    /// <summary>
    /// The two colliders' bounds as if their transforms stood at the given poses. When they overlap:
    /// the axis of least overlap, pointing the way to move A out of B, and the overlap along it.
    /// </summary>
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
        Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        direction = Vector3.zero;
        distance = 0f;
        if (colliderA == null || colliderB == null) return false;
        Bounds a = colliderA.BoundsAt(positionA, rotationA);
        Bounds b = colliderB.BoundsAt(positionB, rotationB);
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            float apart = Get(a.center, i) - Get(b.center, i);
            float overlap = Get(a.extents, i) + Get(b.extents, i) - Math.Abs(apart);
            if (overlap <= 0f) return false;
            if (axis >= 0 && overlap >= distance) continue;
            axis = i;
            distance = overlap;
            direction = Unit(i, apart < 0f ? -1f : 1f);
        }
        return true;
    }

    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (collider1 == null || collider2 == null) return;
        if (ignore) Ignored.Add(Pair(collider1, collider2));
        else Ignored.Remove(Pair(collider1, collider2));
    }

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        => collider1 != null && collider2 != null && Ignored.Contains(Pair(collider1, collider2));

    private static (IntPtr, IntPtr) Pair(Collider a, Collider b)
        => a.Pointer.ToInt64() <= b.Pointer.ToInt64() ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);

    private static int Fill(Il2CppReferenceArray<Collider> results, int layerMask, QueryTriggerInteraction triggers,
        Func<Bounds, bool> touches)
        => Fill(results, layerMask, triggers, (Collider collider, out Collider found) => touches((found = collider).bounds));

    /// <summary>What a query finds on one collider, if it finds anything there.</summary>
    private delegate bool Finder<T>(Collider collider, out T found);

    /// <summary>Each collider the query sees, in turn, until the results are full: what is found on it.</summary>
    private static int Fill<T>(Il2CppArrayBase<T> results, int layerMask, QueryTriggerInteraction triggers, Finder<T> find)
    {
        int count = 0;
        foreach (Collider collider in Collider.All)
        {
            if (count >= results.Length) break;
            if (collider.Counts(layerMask, triggers) && find(collider, out T found)) results[count++] = found;
        }
        return count;
    }

    /// <summary>The point of the box nearest the given one.</summary>
    internal static Vector3 Nearest(Bounds box, Vector3 point)
    {
        Vector3 min = box.center - box.extents;
        Vector3 max = box.center + box.extents;
        return new Vector3(Math.Clamp(point.x, min.x, max.x), Math.Clamp(point.y, min.y, max.y), Math.Clamp(point.z, min.z, max.z));
    }

    /// <summary>A ray (any length of direction) against a box; a ray starting inside does not hit.</summary>
    internal static bool RayHit(Collider collider, Bounds box, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        Vector3 unit = direction.normalized;
        if (unit.sqrMagnitude == 0f || box.Contains(origin)) return false;
        if (!Enters(box, origin, unit, out float distance) || distance > maxDistance) return false;
        hit = new RaycastHit { collider = collider, point = origin + unit * distance, distance = distance };
        return true;
    }

    /// <summary>Slab test: the distance along the ray where it enters the box, if it does ahead of the origin.</summary>
    private static bool Enters(Bounds box, Vector3 origin, Vector3 unit, out float enter)
    {
        enter = 0f;
        float exit = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float from = Get(origin, i), along = Get(unit, i);
            float min = Get(box.center, i) - Get(box.extents, i), max = Get(box.center, i) + Get(box.extents, i);
            if (Math.Abs(along) < 1e-9f)
            {
                if (from < min || from > max) return false;
                continue;
            }
            float t1 = (min - from) / along, t2 = (max - from) / along;
            enter = Math.Max(enter, Math.Min(t1, t2));
            exit = Math.Min(exit, Math.Max(t1, t2));
        }
        return enter <= exit;
    }

    /// <summary>A turned box against an axis-aligned one, by the 15 separating axes.</summary>
    private static bool BoxOverlaps(Vector3 center, Vector3 half, Quaternion orientation, Bounds box)
    {
        Vector3[] sides = [orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward];
        Vector3[] halves = [sides[0] * half.x, sides[1] * half.y, sides[2] * half.z];
        List<Vector3> axes = [Vector3.right, Vector3.up, Vector3.forward, .. sides];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
            {
                Vector3 cross = Vector3.Cross(Unit(i, 1f), sides[j]);
                if (cross.sqrMagnitude > 1e-8f) axes.Add(cross);
            }
        Vector3 apart = center - box.center;
        foreach (Vector3 axis in axes)
        {
            float reachA = Math.Abs(Vector3.Dot(halves[0], axis)) + Math.Abs(Vector3.Dot(halves[1], axis)) + Math.Abs(Vector3.Dot(halves[2], axis));
            Vector3 e = box.extents;
            float reachB = e.x * Math.Abs(axis.x) + e.y * Math.Abs(axis.y) + e.z * Math.Abs(axis.z);
            if (Math.Abs(Vector3.Dot(apart, axis)) > reachA + reachB) return false;
        }
        return true;
    }

    /// <summary>The squared distance from a segment to a box: convex along the segment, so a ternary search finds it.</summary>
    private static float SegmentDistanceSquared(Bounds box, Vector3 from, Vector3 to)
    {
        float At(float t)
        {
            Vector3 point = from + (to - from) * t;
            return (Nearest(box, point) - point).sqrMagnitude;
        }
        float low = 0f, high = 1f;
        for (int step = 0; step < 60; step++)
        {
            float a = low + (high - low) / 3f, b = high - (high - low) / 3f;
            if (At(a) <= At(b)) high = b;
            else low = a;
        }
        return Math.Min(At((low + high) * 0.5f), Math.Min(At(0f), At(1f)));
    }

    private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

    private static Vector3 Unit(int axis, float sign)
        => axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
}
