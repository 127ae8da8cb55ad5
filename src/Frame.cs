using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace GravityGloves;

/// <summary>
/// A position and an orientation, in one piece.
/// </summary>
internal readonly struct Frame
{
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }

    public Frame(Vector3 position, Quaternion rotation)
    {
        Position = position;
        Rotation = rotation;
    }

    /// <summary>Poses can hold garbage, so they get checked before anything gets built on them: a finite position, and a rotation
    /// whose squared length doesn't sit more than a little out of 1.</summary>
    public bool IsValid
    {
        get
        {
            if (!float.IsFinite(Position.x) || !float.IsFinite(Position.y) || !float.IsFinite(Position.z)) return false;
            Quaternion q = Rotation;
            float length = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            // Anything between 0.8 and 1.2 passes, so a slightly unnormalised rotation is still
            // accepted.
            return float.IsFinite(length) && length > 0.8f && length < 1.2f;
        }
    }

    public static Frame Of(Transform transform) => new(transform.position, transform.rotation);

    public static Frame Of(SimpleTransform transform) => new(transform.position, transform.rotation);

    /// <summary>This frame with another nested inside it: "stand here, then this far along over here."</summary>
    public Frame Then(Frame local) => new(Position + Rotation * local.Position, Rotation * local.Rotation);

    /// <summary>The frame that undoes this one.</summary>
    public Frame Inverse()
    {
        // For a unit rotation the inverse rotation also undoes the offset, so Then(Inverse())
        // returns the identity frame.
        Quaternion inverse = Quaternion.Inverse(Rotation);
        return new Frame(inverse * -Position, inverse);
    }

    /// <summary>Where a point sits, as carried by this frame.</summary>
    public Vector3 TransformPoint(Vector3 point) => Position + Rotation * point;

    public override string ToString()
    {
        Vector3 cm = Position * 100f;       // metres to readable centimetres
        Vector3 angles = Rotation.eulerAngles;
        return $"({cm.x:0}, {cm.y:0}, {cm.z:0}) cm / ({angles.x:0}, {angles.y:0}, {angles.z:0}) deg";
    }
}
