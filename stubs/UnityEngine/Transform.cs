// Stand-in for UnityEngine.Transform: a node's pose in its parent (position, rotation, scale), its
// world pose worked out through its parents, and its children, found by path.
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Transform : Component
{
    internal readonly List<Transform> Children = [];
    private Transform _parent;

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent
    {
        get => _parent;
        set => SetParent(value, true);
    }

    internal Transform root => _parent == null ? this : _parent.root;

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 right => rotation * Vector3.right;

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        if (newParent == _parent) return;
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        Vector3 worldScale = lossyScale;
        _parent?.Children.Remove(this);
        if (_parent == null && newParent != null) gameObject.scene = default;
        if (_parent != null && newParent == null) gameObject.scene = _parent.gameObject.scene;
        _parent = newParent;
        _parent?.Children.Add(this);
        if (!worldPositionStays) return;
        position = worldPosition;
        rotation = worldRotation;
        localScale = _parent == null ? worldScale : Vector3.Scale(worldScale, Inverse(_parent.lossyScale));
    }

    public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
    {
        position = newPosition;
        rotation = newRotation;
    }

    /// <summary>
    /// Unlike Unity, which works from the full matrix, this stub scales by lossyScale axis by axis
    /// and then rotates, and lossyScale multiplies the parents' scales without their rotations.
    /// Points under a rotated parent with uneven scale therefore land elsewhere than in Unity.
    /// </summary>
    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

    public Vector3 InverseTransformPoint(Vector3 point)
        => Vector3.Scale(Inverse(lossyScale), Quaternion.Inverse(rotation) * (point - position));

    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

    /// <summary>The child at a slash-separated path of names below this one, or null.</summary>
    public Transform Find(string path)
    {
        Transform at = this;
        foreach (string part in path.Split('/'))
        {
            at = at.Children.Find(child => child.name == part);
            if (at == null) return null;
        }
        return at;
    }

    private static Vector3 Inverse(Vector3 scale)
        => new(scale.x == 0 ? 0 : 1 / scale.x, scale.y == 0 ? 0 : 1 / scale.y, scale.z == 0 ? 0 : 1 / scale.z);

    protected override void OnDestroy() { }
}
