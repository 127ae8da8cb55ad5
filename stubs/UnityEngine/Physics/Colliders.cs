// Stand-in for UnityEngine's BoxCollider and MeshCollider: the collider kinds a host makes, each
// giving its world bounds from its own shape.

namespace UnityEngine;

public sealed class BoxCollider : Collider
{
    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds BoundsAt(Vector3 position, Quaternion rotation) => BoxAt(position, rotation, size);
}

/// <summary>There is no mesh here: a mesh collider answers as a one-metre box.</summary>
public sealed class MeshCollider : Collider
{
    public bool convex { get; set; }

    internal override Bounds BoundsAt(Vector3 position, Quaternion rotation) => BoxAt(position, rotation, Vector3.one);
}
