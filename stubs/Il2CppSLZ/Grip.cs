// Stand-in for the game's grips (Il2CppSLZ.Marrow): a place on an object a hand can hover and hold.
// A grip's target is where it holds a hand, kept per hand in the grip's own frame (its base); its
// force-pull hand transform is the target seen from the hand, the palm's offset. A grab confirm
// attaches the object to the hand; the force-pull grip pulls its object toward a hand.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class HandReciever : MarrowBehaviour
{
    public virtual void OnHandHoverEnd(Hand hand)
    {
        if (hand._mHoveringReceiver == this) hand._mHoveringReceiver = null;
    }
}

/// <summary>What a grip keeps about one hand's hold on it.</summary>
public class HandGripState
{
    public bool isZFlipped;
    public float posInFlippedBase;
    public float rotInFlippedBase;
    public float dynamicFloat;
    public Quaternion targetRotationInBase = Quaternion.identity;
}

public class Grip : HandReciever
{
    private readonly Dictionary<Hand, HandGripState> _states = new();
    private readonly Dictionary<Hand, SimpleTransform> _targetsInBase = new();

    public Transform targetTransform;
    public Il2CppReferenceArray<Collider> gripColliders;
    public bool IsInteractionDisabled { get; set; }

    /// <summary>The last score of a hand's pose against this grip: 1 at its target, less further away.</summary>
    internal float Score { get; private set; }

    private Transform Target => targetTransform != null ? targetTransform : transform;

    public SimpleTransform GetNeutralTargetInWorld(Hand hand) => SimpleTransform.Create(Target);

    public SimpleTransform GetForcePullHandTransform(Hand hand)
    {
        Transform palm = hand.palmPositionTransform;
        return palm == null ? SimpleTransform.Of(Vector3.zero, Quaternion.identity)
            : SimpleTransform.Of(hand.transform.InverseTransformPoint(palm.position), Quaternion.identity);
    }

    public SimpleTransform GetTargetInBase(Hand hand)
        => _targetsInBase.TryGetValue(hand, out SimpleTransform target) ? target
            : SimpleTransform.Of(transform.InverseTransformPoint(Target.position), Quaternion.Inverse(transform.rotation) * Target.rotation);

    public void SetTargetInBase(Hand hand, Vector3 position, Quaternion rotation)
        => _targetsInBase[hand] = SimpleTransform.Of(position, rotation);

    public SimpleTransform GetTargetInWorld(Hand hand)
    {
        SimpleTransform inBase = GetTargetInBase(hand);
        return SimpleTransform.Of(transform.TransformPoint(inBase.position), transform.rotation * inBase.rotation);
    }

    public void SetTargetInWorld(Hand hand, Vector3 position, Quaternion rotation)
        => SetTargetInBase(hand, transform.InverseTransformPoint(position), Quaternion.Inverse(transform.rotation) * rotation);

    public HandGripState GetHandState(Hand hand) => _states.TryGetValue(hand, out HandGripState state) ? state : null;

    public void ValidateGripScore(Hand hand, SimpleTransform handTransform)
        => Score = 1f / (1f + Vector3.Distance(GetTargetInWorld(hand).position, handTransform.position));

    public void OnHandHoverBegin(Hand hand, bool isInstant)
    {
        _states.TryAdd(hand, new HandGripState());
        if (hand.HoverLocks == 0) hand._mHoveringReceiver = this;
    }

    public override void OnHandHoverEnd(Hand hand)
    {
        base.OnHandHoverEnd(hand);
        if (hand.AttachedReceiver != this) _states.Remove(hand);
    }

    /// <summary>The hand takes what it hovers: this grip's object is held where it is now.</summary>
    public void OnGrabConfirm(Hand hand, bool isInstant)
    {
        if (hand._mHoveringReceiver != this) return;
        _states.TryAdd(hand, new HandGripState());
        hand.Attach(this, GetComponentInParent<Rigidbody>());
    }

    /// <summary>The hold is rebuilt from the target and state as they are now.</summary>
    public void UpdateJointConfiguration(Hand hand)
    {
        if (hand.AttachedReceiver == this) hand.Attach(this, GetComponentInParent<Rigidbody>());
    }

    internal void OnHandDetached(Hand hand)
    {
        _states.Remove(hand);
        _targetsInBase.Remove(hand);
    }
}

public class CylinderGrip : Grip
{
}

public class BoxGrip : Grip
{
}

public class SphereGrip : Grip
{
}

public class BarrelGrip : Grip
{
}

public class TargetGrip : Grip
{
}

public class ForcePullGrip : MonoBehaviour
{
    /// <summary>How fast a pull sends the object toward the hand.</summary>
    private const float PullSpeed = 6f;

    public Grip _grip;

    /// <summary>A hand hovers the grip from afar: unless its hover is locked, it hovers this grip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFarHandHoverUpdate(Hand hand)
    {
        if (hand.HoverLocks == 0) hand._mHoveringReceiver = _grip;
    }

    /// <summary>The game's own force pull: the object flies straight toward the hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pull(Hand hand)
    {
        Rigidbody body = GetComponentInParent<Rigidbody>();
        if (body == null || hand == null) return;
        body.velocity = (hand.transform.position - body.position).normalized * PullSpeed;
    }
}
