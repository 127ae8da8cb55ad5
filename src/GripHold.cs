using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace GravityGloves;

// What a cylinder grip, a handle, keeps for a hand beyond its target: whether it is held the way
// round it was aligned to or the other way round (z-flipped), its position and rotation in the
// flipped base, its dynamic value and its target rotation in base. Captured while the object is
// held and put back on a later grab, so the handle is held the same way round as before.
internal sealed class GripHold
{
    private Vector3 _targetPosition;
    private Quaternion _targetRotation;

    private bool _zFlipped;
    private float _posInFlippedBase;
    private float _rotInFlippedBase;
    private float _dynamicFloat;
    private Quaternion _targetRotationInBase;

    private GripHold()
    {
    }

    // Null when the grip isn't a cylinder grip, or the hand doesn't have a hold on it yet.
    public static GripHold Capture(Grip grip, Hand hand)
    {
        // Only cylinder grips keep a hand state of this kind.
        if (grip == null || hand == null || grip.TryCast<CylinderGrip>() == null) return null;
        try
        {
            var state = grip.GetHandState(hand);
            if (state == null) return null;
            var target = grip.GetTargetInBase(hand);
            return new GripHold
            {
                _targetPosition = target.position,
                _targetRotation = target.rotation,
                _zFlipped = state.isZFlipped,
                _posInFlippedBase = state.posInFlippedBase,
                _rotInFlippedBase = state.rotInFlippedBase,
                _dynamicFloat = state.dynamicFloat,
                _targetRotationInBase = state.targetRotationInBase
            };
        }
        catch (Exception)
        {
            // Any failure to read the state is treated as having no hold to keep.
            return null;
        }
    }

    // What was captured, put back where it came from, with the grip's joint configuration
    // rebuilt to match. The descriptions say which way round the grip is held.
    public string Apply(Grip grip, Hand hand)
    {
        var state = grip.GetHandState(hand);
        if (state == null) return "the grip had no state for the hand";
        // A hold captured one way round is never put on a grab that holds the grip the other way
        // round.
        if (state.isZFlipped != _zFlipped)
            return $"the handle's hold not put back: the grab holds it {Way(state.isZFlipped)}, but it was noted " +
                   $"as held {Way(_zFlipped)}";

        grip.SetTargetInBase(hand, _targetPosition, _targetRotation);
        // The captured state is put back after the target, and the joint rebuilt from it.
        state.posInFlippedBase = _posInFlippedBase;
        state.rotInFlippedBase = _rotInFlippedBase;
        state.dynamicFloat = _dynamicFloat;
        state.targetRotationInBase = _targetRotationInBase;
        // The joint is rebuilt only after every state field has been written.
        grip.UpdateJointConfiguration(hand);
        return "the handle's hold put back, held " + Way(_zFlipped);
    }

    private static string Way(bool zFlipped) => zFlipped ? "the other way round (z-flipped)" : "the handle's own way round";
}
