// Stand-in for UnityEngine.Collider: a shape on a GameObject that queries find by its world
// bounds (an axis-aligned box). Every live collider is kept in a registry for Physics' queries.
using System.Collections.Generic;

namespace UnityEngine;

public class Collider : Component
{
    internal static readonly List<Collider> All = [];

    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    /// <summary>The Rigidbody on this GameObject or the nearest parent that has one.</summary>
    public Rigidbody attachedRigidbody
    {
        get
        {
            for (Transform at = transform; at != null; at = at.parent)
                if (at.gameObject.GetComponent<Rigidbody>() is { } body) return body;
            return null;
        }
    }

    /// <summary>The axis-aligned box around the shape at its transform's world pose and scale.</summary>
    public Bounds bounds => BoundsAt(transform.position, transform.rotation);

    /// <summary>The point of the bounds nearest the given one (the point itself when inside).</summary>
    public Vector3 ClosestPoint(Vector3 position) => Physics.Nearest(bounds, position);

    public Vector3 ClosestPointOnBounds(Vector3 position) => Physics.Nearest(bounds, position);

    /// <summary>The ray against this collider's bounds only; a ray starting inside does not hit it.</summary>
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        return IsLive && Physics.RayHit(this, bounds, ray.origin, ray.direction, maxDistance, out hitInfo);
    }

    /// <summary>The bounds around the shape as if the transform stood at this pose (own scale kept).</summary>
    internal virtual Bounds BoundsAt(Vector3 position, Quaternion rotation) => new(position, Vector3.zero);

    /// <summary>Not destroyed, enabled, and its GameObject active in the hierarchy.</summary>
    internal bool IsLive => this != null && enabled && gameObject.activeInHierarchy;

    /// <summary>Whether a query with this layer mask and trigger rule sees the collider.</summary>
    internal bool Counts(int layerMask, QueryTriggerInteraction triggers)
        => IsLive && (layerMask & (1 << gameObject.layer)) != 0 && !(isTrigger && triggers == QueryTriggerInteraction.Ignore);

    /// <summary>The bounds of a box of that size, centred on the transform, at the pose.</summary>
    internal Bounds BoxAt(Vector3 position, Quaternion rotation, Vector3 size)
    {
        Vector3 scale = transform.lossyScale;
        return new Bounds(Vector3.zero, size).Through(local => position + rotation * Vector3.Scale(scale, local));
    }

    protected internal override void Awake() => All.Add(this);

    protected override void OnDestroy()
    {
        // By reference: a destroyed object equals null, and so every other destroyed one.
        All.RemoveAll(c => ReferenceEquals(c, this));
        base.OnDestroy();
    }
}
