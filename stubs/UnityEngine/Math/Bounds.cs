// Stand-in for UnityEngine's Bounds (an axis-aligned box), written from the mod's calls.
using System;

namespace UnityEngine;

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        extents = size * 0.5f;
    }

    public Vector3 center { get; private set; }

    /// <summary>Half the size.</summary>
    public Vector3 extents { get; private set; }

    /// <summary>The whole width, height and depth: twice the extents.</summary>
    public Vector3 size => extents * 2f;

    /// <summary>Grows the box just enough to hold the point.</summary>
    public void Encapsulate(Vector3 point)
    {
        Vector3 min = center - extents;
        Vector3 max = center + extents;
        SetMinMax(
            new Vector3(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z)),
            new Vector3(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z)));
    }

    /// <summary>Grows the box just enough to hold the other box.</summary>
    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.center - bounds.extents);
        Encapsulate(bounds.center + bounds.extents);
    }

    /// <summary>Grows the size by amount along every axis, half on each side.</summary>
    public void Expand(float amount)
    {
        float half = amount * 0.5f;
        extents = new Vector3(extents.x + half, extents.y + half, extents.z + half);
    }

    /// <summary>Whether the point is inside or on the box.</summary>
    public bool Contains(Vector3 point)
    {
        Vector3 min = center - extents;
        Vector3 max = center + extents;
        return point.x >= min.x && point.x <= max.x
            && point.y >= min.y && point.y <= max.y
            && point.z >= min.z && point.z <= max.z;
    }

    /// <summary>The box around this one's 8 corners, each carried by place (into another space).</summary>
    internal Bounds Through(Func<Vector3, Vector3> place)
    {
        Bounds around = new(place(center - extents), Vector3.zero);
        for (int i = 1; i < 8; i++)
            around.Encapsulate(place(center + new Vector3((i & 1) == 0 ? -extents.x : extents.x,
                (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z)));
        return around;
    }

    private void SetMinMax(Vector3 min, Vector3 max)
    {
        extents = (max - min) * 0.5f;
        center = min + extents;
    }
}
