using BoneLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using System;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace GravityGloves;

// Where a hand must meet an object's grip for the grip to hold it as its hold lays out.
//
// A grip's pose to hold an object at is not its transform: it is the grip's neutral target put
// through the inverse of the hand's force pull transform, which gives where the hand is held.
// The object's pose in that hand is what it is put at when it is caught.
internal sealed class HoldPose
{
    // How far the hand may be from the object for it to count as gripping it.
    private const float MaxGripDistance = 1.5f;

    // The hand's pose in the grip's target frame.
    private readonly Frame _handInTarget;

    private HoldPose(Grip grip, Frame handInTarget, Rigidbody hostBody, Frame hostInHand, Vector3 centerInHost)
    {
        Grip = grip;
        _handInTarget = handInTarget;
        HostBody = hostBody;
        HostInHand = hostInHand;
        CenterInHost = centerInHost;
    }

    public Grip Grip { get; }
    public Rigidbody HostBody { get; }

    // The object's pose in the hand, when the hand is in this hold.
    public Frame HostInHand { get; }

    // Which point of the object is held, in the object's own frame.
    public Vector3 CenterInHost { get; }

    // The object's rotation with this hand holding it.
    public Quaternion HeldRotation(Transform hand) => hand.rotation * HostInHand.Rotation;

    // Which point of the object is held by the hand, now that the hand is in its hold.
    public Vector3 HeldCenter(Transform hand) => Frame.Of(hand).Then(HostInHand).TransformPoint(CenterInHost);

    // The hold to put an object in, or null, with why. The grip must be on one of the object's
    // own bodies, and the hand must meet it nearby.
    public static HoldPose TryCreate(Target target, Hand hand, out string problem) =>
        TryCreate(target, hand, target.FindGrip(), out problem);

    public static HoldPose TryCreate(Target target, Hand hand, Grip grip, out string problem)
    {
        if (grip == null)
        {
            problem = "no grip";
            return null;
        }
        // The host is the nearest rigidbody above the grip, and it must belong to the target.
        var host = grip.GetComponentInParent<Rigidbody>();
        if (host == null || !target.Contains(host))
        {
            problem = "the grip isn't on the object";
            return null;
        }

        Frame targetInWorld, forceInner;
        try
        {
            targetInWorld = Frame.Of(grip.GetNeutralTargetInWorld(hand));
            // Inverted so that the target frame followed by it gives the hand's pose.
            forceInner = Frame.Of(grip.GetForcePullHandTransform(hand)).Inverse();
        }
        catch (Exception e)
        {
            problem = $"the grip couldn't be read ({FirstLine(e)})";
            return null;
        }
        if (!targetInWorld.IsValid || !forceInner.IsValid)
        {
            problem = "the grip gave an invalid pose";
            return null;
        }

        var inWorld = Frame.Of(host.transform);
        var handInWorld = targetInWorld.Then(forceInner);
        var hostInHand = handInWorld.Inverse().Then(inWorld);
        // Guards against grips that report a hold far from the object, which would fling it in.
        if (hostInHand.Position.magnitude > MaxGripDistance)
        {
            problem = $"the grip put the hand {hostInHand.Position.magnitude:0.0} m from the object";
            return null;
        }

        problem = null;
        var centerInHost = inWorld.Inverse().TransformPoint(target.CenterOfMass);
        // The hand's pose in the target frame is this inverse, which LogCheck compares against.
        return new HoldPose(grip, forceInner, host, hostInHand, centerInHost);
    }

    // The angle and distance between the hand and the hold the grip reports.
    public void LogCheck(Hand hand, string name)
    {
        try
        {
            var inTarget = Frame.Of(Grip.GetNeutralTargetInWorld(hand)).Inverse().Then(Frame.Of(hand.transform));
            var angle = Quaternion.Angle(inTarget.Rotation, _handInTarget.Rotation);
            var distance = (inTarget.Position - _handInTarget.Position).magnitude;
            Mod.Trace($"{name}: the hand sits {angle:0} deg and {distance * 100:0} cm from the grip's hold");
        }
        catch (Exception) { }
    }

    // An exception message's first line.
    private static string FirstLine(Exception e)
    {
        // A null message falls back to the type's name.
        var text = e.Message ?? e.GetType().Name;
        var end = text.IndexOf('\n');
        return (end < 0 ? text : text[..end]).Trim();
    }
}
