using Il2CppSLZ.Marrow;
using UnityEngine;
using BoneLib;

namespace GravityGloves;

/// <summary>
/// The player rig's own hit colliders. They're found afresh now and then rather than once per rig,
/// because parts of the rig come and go underneath without the rig itself ever being rebuilt.
/// </summary>
internal static class PlayerBody
{
    private const float RefreshInterval = 5f;

    private static readonly HashSet<nint> Colliders = new();
    private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> Found =
        new(128);

    private static nint _rig;
    private static int _mask;
    private static float _nextRefresh;

    /// <summary>Whether a rotated box overlaps any of the rig's colliders.</summary>
    public static bool Overlaps(Vector3 center, Vector3 halfExtents, Quaternion rotation)
    {
        Refresh();
        // A zero mask means no rig or no solid rig collider, so nothing can overlap.
        if (_mask == 0) return false;

        // Results beyond the 128-slot buffer are silently dropped.
        var found = Physics.OverlapBoxNonAlloc(center, halfExtents, Found, rotation, _mask,
            QueryTriggerInteraction.Ignore);
        for (var i = 0; i < found; i += 1)
        {
            var collider = Found[i];
            if (collider != null && Colliders.Contains(collider.Pointer)) return true;
        }

        return false;
    }

    /// <summary>The rig colliders this collider is currently inside of.</summary>
    public static void Inside(Collider collider, List<Collider> into)
    {
        Refresh();
        if (_mask == 0) return;

        var bounds = collider.bounds;
        // The query uses the collider's world bounds as a coarse box; Penetrates then confirms
        // real overlap.
        var found = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, Found,
            Quaternion.identity, _mask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < found; i += 1)
        {
            var other = Found[i];
            if (other != null && Colliders.Contains(other.Pointer) && Penetrates(collider, other))
            {
                into.Add(other);
            }
        }
    }

    public static bool Penetrates(Collider a, Collider b)
    {
        var ta = a.transform;
        var tb = b.transform;
        return Physics.ComputePenetration(a, ta.position, ta.rotation, b, tb.position,
            tb.rotation, out _, out _);
    }

    public static void Clear()
    {
        Colliders.Clear();
        _rig = System.IntPtr.Zero;
        _mask = 0;
        _nextRefresh = 0f;
    }

    private static void Refresh()
    {
        var rig = Player.RigManager;
        var id = rig != null ? rig.Pointer : System.IntPtr.Zero;
        // Rescans on a rig change or every RefreshInterval seconds of unscaled time, so a paused
        // game still refreshes.
        if (id == _rig && UnityEngine.Time.unscaledTime < _nextRefresh) return;

        _rig = id;
        _nextRefresh = UnityEngine.Time.unscaledTime + RefreshInterval;
        Colliders.Clear();
        _mask = 0;
        if (rig == null) return;

        foreach (var collider in rig.GetComponentsInChildren<Collider>())
        {
            if (collider == null || collider.isTrigger || !collider.enabled) continue;

            Colliders.Add(collider.Pointer);
            // The mask holds every layer a rig collider sits on, so queries only look at those
            // layers.
            _mask |= 1 << collider.gameObject.layer;
        }
    }
}

internal static class RotationMath
{
    /// <summary>
    /// The rotation as its axis scaled by its angle in degrees, taking the shorter way round.
    /// No rotation gives zero.
    /// </summary>
    public static Vector3 ToAngleAxis(Quaternion rotation)
    {
        // Flipping to w of zero or more picks the shorter way round, so the angle is at most 180
        // degrees.
        var sign = rotation.w < 0f ? -1f : 1f;
        var axis = new Vector3(rotation.x, rotation.y, rotation.z) * sign;
        var length = axis.magnitude;
        if (length < 0.000001f) return Vector3.zero;

        // Atan2 stays accurate near 0 and 180 degrees, where acos of w would lose precision.
        var angle = 2f * Mathf.Atan2(length, rotation.w * sign) * Mathf.Rad2Deg;
        return axis / length * angle;
    }
}
