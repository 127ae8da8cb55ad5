using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using MelonLoader;
using UnityEngine;

namespace GravityGloves;

// Which object is in each of the player's hands, keyed by the pointer of its entity, or of its
// rigidbody when it has no entity.
internal readonly struct HeldObjects
{
    private readonly IntPtr _left;
    private readonly IntPtr _right;

    private HeldObjects(IntPtr left, IntPtr right)
    {
        _left = left;
        _right = right;
    }

    public static HeldObjects Read() => new(KeyOf(Player.LeftHand), KeyOf(Player.RightHand));

    /// <summary>
    /// Empty hands have a zero key, which can't match a live target's key.
    /// </summary>
    public bool Contains(Target target) => target.Key == _left || target.Key == _right;

    // The hand that is holding the target, if either is.
    public Hand HandHolding(Target target)
    {
        // The right hand is checked first when both hold the same key.
        if (target.Key == _right) return Player.RightHand;
        return target.Key == _left ? Player.LeftHand : null;
    }

    public static IntPtr KeyOf(Hand hand)
    {
        if (hand == null) return IntPtr.Zero;
        var held = Player.GetObjectInHand(hand);
        if (held == null) return IntPtr.Zero;
        // The entity is preferred, so any part of a multi-body object gives the same key.
        var entity = held.GetComponentInParent<MarrowEntity>();
        if (entity != null) return entity.Pointer;
        var body = held.GetComponentInParent<Rigidbody>();
        return body != null ? body.Pointer : IntPtr.Zero;
    }
}
