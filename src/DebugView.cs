/*
 * Draws an aiming cone for each of two hands as one LineRenderer polyline, created on the first
 * ShowCone for that index and reused afterwards, while HideCone only disables it. Both hands share
 * one point buffer that is refilled before every SetPositions call.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace GravityGloves;

/// <summary>Debug rendering: per-hand aiming cone via LineFactory.</summary>
internal static class DebugView
{
    private static readonly LineRenderer[] Cones = new LineRenderer[2];

    private const int RimSegments = 24;
    /// <summary>
    /// One apex, 25 rim points with the first repeated to close the ring, and 4 apex-and-end pairs,
    /// giving 34.
    /// </summary>
    private const int ConePoints = 1 + (RimSegments + 1) + 4 * 2; // apex + closed rim + 4 spokes
    private const float Width = 0.015f;

    private static Il2CppStructArray<Vector3>? _conePoints;

    public static LineRenderer CreateLine(string name, int points, Color color)
    {
        var l = LineFactory.Create(name, points);
        if (l == null) return l!;
        l.startWidth = Width;
        l.endWidth = Width;
        l.startColor = color;
        l.endColor = color;
        return l;
    }

    public static void ShowCone(int index, Vector3 apex, Vector3 axis, float angle, float range)
    {
        if (Cones[index] == null) Cones[index] = CreateLine("Gravity Gloves Cone", ConePoints, new Color(0.2f, 0.8f, 1f));
        var cone = Cones[index];
        if (cone == null) return;

        _conePoints ??= new Il2CppStructArray<Vector3>(ConePoints);

        var side = Vector3.Cross(axis, Vector3.up);
        // When the axis is nearly vertical, its cross product with up is near zero, so the right
        // vector gives a usable perpendicular instead.
        if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(axis, Vector3.right);
        side.Normalize();
        var up = Vector3.Cross(side, axis);

        var center = apex + axis * range;
        // The angle is a half-angle in degrees, so a range of 2 at 45 degrees gives a radius of 2.
        var radius = range * Mathf.Tan(angle * Mathf.Deg2Rad);

        Vector3 Rim(int i)
        {
            var t = Mathf.PI * 2f * i / RimSegments;
            return center + (side * Mathf.Cos(t) + up * Mathf.Sin(t)) * radius;
        }

        var n = 0;
        _conePoints[n++] = apex;
        for (var i = 0; i <= RimSegments; i++) _conePoints[n++] = Rim(i);
        for (var s = 0; s < 4; s++)
        {
            _conePoints[n++] = apex;
            // The spokes end at rim points 6, 12 and 18 and at the center. The jump from the
            // closed rim back to the apex draws a fourth edge through point 0.
            _conePoints[n++] = s < 3 ? Rim((s + 1) * RimSegments / 4) : center;
        }

        cone.SetPositions(_conePoints);
        cone.enabled = true;
    }

    public static void HideCone(int index)
    {
        var cone = Cones[index];
        if (cone != null) cone.enabled = false;
    }
}
