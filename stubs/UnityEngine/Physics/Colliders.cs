// Stand-in for UnityEngine's BoxCollider, SphereCollider and MeshCollider: the collider kinds a
// host makes, each giving its world bounds from its own shape values.
using System;

namespace UnityEngine;

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }

    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds BoundsAt(Vector3 position, Quaternion rotation) => BoxAt(position, rotation, center, size);
}

public sealed class SphereCollider : Collider
{
    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    /// <summary>The radius grows with the largest axis of the scale, as the engine's does.</summary>
    internal override Bounds BoundsAt(Vector3 position, Quaternion rotation)
    {
        Vector3 scale = transform.lossyScale;
        float largest = Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
        float reach = 2f * radius * largest;
        return new Bounds(position + rotation * Vector3.Scale(scale, center), new Vector3(reach, reach, reach));
    }
}

/// <summary>There is no mesh here: the mesh is stood in for by a box (center, size) the host sets.</summary>
public sealed class MeshCollider : Collider
{
    public bool convex { get; set; }

    public Vector3 center { get; set; }

    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds BoundsAt(Vector3 position, Quaternion rotation) => BoxAt(position, rotation, center, size);
}
