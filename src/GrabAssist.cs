using System;
using System.Collections.Generic;
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace GravityGloves;

// Grabs a pulled object for the hand once it arrives. When the object's main grip is a handle or a
// fixed point and gives a hold, the object is brought into that hold; otherwise it is brought to
// where it touches the palm, by the grip nearest that point. The object is moved over to the hand
// for a short while, then put where the hand holds it and the grab is confirmed on the grip.
internal static partial class GrabAssist
{
    // How long the object is moved over to the hand.
    private const float MoveTime = 0.1f;

    // The fastest an object is turned as it comes in, in radians a second.
    private const float MaxTurnSpeed = 30f;

    // The largest distance between the grip's own hold and the hand that still counts as the grip
    // being where the hand is.
    private const float MaxHoldOffset = 0.08f;

    // When to look at where the object came to after a grab, to check whether the glove reached
    // what it touched.
    private const float CheckDelay = 0.4f;

    // How far outside the object the hand's palm is put.
    private const float PalmClearance = 0.01f;

    // How long a grab handed to the game's hold is watched before it is given up on.
    private const float GameGrabFinishTime = 1f;

    // The largest angle between the grip's own hold and the hand that still counts as the grip
    // being where the hand is, in degrees.
    private const float MaxHoldAngle = 30f;

    // Set once an unexpected error has been logged, to say so once rather than once a frame.
    private static bool _loggedError;

    public static bool IsGrabbing(Target target)
    {
        // A target counts as in progress while any pending grab holds it, so a second pull can't
        // queue it twice.
        foreach (var grab in Pending) if (grab.Target == target) return true;
        return false;
    }

    // Moves the object to meet the hand. The main grip is used when it is not a surface and gives
    // a hold; otherwise the object is held where it touches the palm.
    public static bool Start(Target target, Hand hand, bool mainGrip, out string description)
    {
        description = null;
        // A hand that already holds something is left alone, and a target already being grabbed
        // isn't queued again.
        if (IsGrabbing(target) || hand.HasAttachedObject()) return false;

        // Set once the hover is locked, so a failure after that point still unlocks it.
        var locked = false;
        try
        {
            var whyNotMainGrip = "";
            // Why the main grip wasn't used, for the description.
            if (mainGrip)
            {
                var grip = target.FindGrip();
                if (grip != null && GripKinds.Of(grip) != GripKind.Surface)
                {
                    // The hold is only tried for handles and fixed points; a surface grip can be
                    // held anywhere, so the palm contact is used for it.
                    var pose = HoldPose.TryCreate(target, hand, grip, out var problem);
                    if (pose != null)
                    {
                        LockHover(hand);
                        locked = true;
                        description = Queue(target, hand, pose.Grip, pose.HostBody, pose.HostInHand,
                            "in the main grip's hold", false, MoveTime, false);
                        return true;
                    }
                    whyNotMainGrip = $" (the main grip gave no hold: {problem})";
                }
                else if (grip != null) whyNotMainGrip = $" (its main grip {grip.name} is a {GripKinds.TypeName(grip)}, which can be held anywhere)";
            }

            // Where the palm is now, and the point of the object nearest it.
            var palm = GloveHand.PalmPosition(hand);
            var holdPoint = target.ContactPoint(palm);
            // The grip nearest that point.
            var nearestGrip = target.FindGripNearest(holdPoint);
            if (nearestGrip == null) return false;
            var host = target.MainBody;
            var objectInWorld = Frame.Of(host.transform);
            // The object is moved so that the touched point lands just outside the palm.
            var towards = palm + PalmNormal(hand) * (PalmClearance * BodyScale.Value);
            // Only the position changes; the object keeps its rotation, so the touched point moves
            // by exactly towards - holdPoint.
            var goalInWorld = new Frame(objectInWorld.Position + (towards - holdPoint), objectInWorld.Rotation);
            var handInWorld = Frame.Of(hand.transform);
            // The object's pose in the hand.
            var hostInHand = handInWorld.Inverse().Then(goalInWorld);

            LockHover(hand);
            locked = true;
            description = Queue(target, hand, nearestGrip, host, hostInHand, "where it touches", true, MoveTime, false) + whyNotMainGrip;
            return true;
        }
        catch (Exception e)
        {
            LogErrorOnce(e);
            // Only unlock when this call locked, or it would release a lock some other grab holds.
            if (locked) Release(hand, null);
            return false;
        }
    }

    public static void FixedUpdate()
    {
        // Walked backwards so RemoveAt doesn't skip the next grab.
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            var grab = Pending[i];
            bool done;
            try
            {
                done = Step(grab);
            }
            catch (Exception e)
            {
                LogErrorOnce(e);
                Abort(grab);
                done = true;
            }
            // A grab that threw is dropped too, having already been aborted, so it isn't retried
            // every frame.
            if (done) Pending.RemoveAt(i);
        }
        if (Checks.Count > 0) RunChecks();
        if (Finishing.Count > 0) WatchGameGrabs();
    }

    // Gives up on every grab in progress.
    public static void Clear()
    {
        // Each pending grab unlocks its hand's hover before the lists are emptied.
        foreach (var grab in Pending) Abort(grab);
        Pending.Clear();
        Checks.Clear();
        Finishing.Clear();
    }

    private sealed class Grab
    {
        public Target Target;
        public Hand Hand;
        public Grip Grip;
        public Rigidbody Host;
        public Frame HostInHand;
        public Vector3 CenterInHost;
        /// <summary>
        /// The time by which the object should be in the hand; at or within one physics step of it,
        /// the grab is finished.
        /// </summary>
        public float EndTime;
        public bool Touching;
        public bool KeepHold;
        public GripHold Hold;
    }

    private static readonly List<Grab> Pending = new();

    private sealed class CatchCheck
    {
        public Target Target;
        public Hand Hand;
        public Rigidbody Host;
        public string GripName;
        public Vector3 PalmInHost;
        public float Time;
    }

    private static readonly List<CatchCheck> Checks = new();

    private sealed class GameGrab
    {
        public Hand Hand;
        public Target Target;
        public float Start;
        public bool Logged;
    }

    // Grabs handed to the game's hold, watched until the hand holds the object or they time out.
    private static readonly List<GameGrab> Finishing = new();

    private static void WatchGameGrabs()
    {
        // Walked backwards, since entries are removed as they finish.
        for (var i = Finishing.Count - 1; i >= 0; i--)
        {
            var grab = Finishing[i];
            try
            {
                var elapsed = Time.time - grab.Start;
                // The grab counts as done only when the hand holds this very object and has a
                // receiver; anything else waits until the time runs out.
                var holding = grab.Hand != null && HeldObjects.KeyOf(grab.Hand) == grab.Target.Key;
                var gameGrip = holding ? grab.Hand.AttachedReceiver : null;
                if (holding && gameGrip != null)
                {
                    if (!grab.Logged) grab.Logged = true;
                    Finishing.RemoveAt(i);
                }
                else if (elapsed >= GameGrabFinishTime) Finishing.RemoveAt(i);
            }
            catch (Exception e)
            {
                LogErrorOnce(e);
                Finishing.RemoveAt(i);
            }
        }
    }

    // Grabs an object at once in a grip and hold that are already known, keeping the hold it was
    // put away in.
    public static bool StartInPlace(Target target, Hand hand, Grip grip, Rigidbody host, Frame hostInHand, GripHold hold, out string description)
    {
        description = null;
        if (grip == null || host == null || IsGrabbing(target) || hand.HasAttachedObject()) return false;
        try
        {
            LockHover(hand);
            // A move time of zero makes the first Step finish the grab at once, with keepHold
            // always resetting the grip's target to the hand.
            description = Queue(target, hand, grip, host, hostInHand, "in the hold it was put away in", false, 0f, true);
            // Queue has just appended this grab, so it is the last one in the list.
            Pending[^1].Hold = hold;
            return true;
        }
        catch (Exception e)
        {
            LogErrorOnce(e);
            Release(hand, null);
            return false;
        }
    }

    private static string Queue(Target target, Hand hand, Grip grip, Rigidbody host, Frame hostInHand, string how, bool touching, float moveTime = MoveTime, bool keepHold = false)
    {
        var hostInWorld = Frame.Of(host.transform);
        var goalInWorld = Frame.Of(hand.transform).Then(hostInHand);

        Pending.Add(new Grab
        {
            Target = target,
            Hand = hand,
            Grip = grip,
            Host = host,
            HostInHand = hostInHand,
            CenterInHost = hostInWorld.Inverse().TransformPoint(target.CenterOfMass),
            EndTime = Time.time + moveTime,
            Touching = touching,
            KeepHold = keepHold
        });

        // The distance is in centimetres, from the object's position now to its goal in the hand;
        // 0.34 m shows as "34 cm".
        return $"{how}, by {grip.name} ({GripKinds.TypeName(grip)}), moving it {Vector3.Distance(goalInWorld.Position, hostInWorld.Position) * 100:0} cm";
    }

    // Moves one pending grab on. Returns true when it is over: it finished, or it was given up on.
    private static bool Step(Grab grab)
    {
        var target = grab.Target;
        // Given up on when the object can no longer be moved, or the hand or body are gone.
        if (!target.IsAlive || !target.IsActive || grab.Hand == null || grab.Host == null)
        {
            Abort(grab);
            return true;
        }

        // The hand already holds something: the game's hold is watched, and the catch felt when it
        // is this object.
        if (grab.Hand.HasAttachedObject())
        {
            // Something else may have been picked up meanwhile; the catch is only felt when it is
            // this object.
            var holdsTarget = HeldObjects.KeyOf(grab.Hand) == target.Key;
            Finishing.Add(new GameGrab { Hand = grab.Hand, Target = target, Start = Time.time,
                Logged = grab.Hand.AttachedReceiver != null });
            if (holdsTarget) Feedback.Catch(grab.Hand, target);
            return true;
        }

        // The pose the object is held in, at the hand's pose now.
        var handNow = Frame.Of(grab.Hand.transform);
        var goal = handNow.Then(grab.HostInHand);

        var remaining = grab.EndTime - Time.time;
        // With no more than one step left, the object is snapped into place rather than given a
        // velocity that would divide by a near-zero time.
        if (remaining <= Time.fixedDeltaTime)
        {
            grab.Host.transform.SetPositionAndRotation(goal.Position, goal.Rotation);
            var handBody = grab.Hand.rb;
            // The object is given the hand's motion, so it doesn't lag or jump once held.
            target.SetMotion(handBody != null ? handBody.velocity : Vector3.zero, handBody != null ? handBody.angularVelocity : Vector3.zero);
            // The hover must begin before the hold is settled and the grab confirmed, since both
            // act on the hand's hover state.
            BeginHover(grab.Hand, grab.Grip);
            // Where the grip's hold came out relative to the hand, read before confirming.
            var fixedGrip = GripKinds.Of(grab.Grip) == GripKind.Fixed;
            // A fixed grip's hold isn't adjusted; a null result is simply concatenated as empty
            // below.
            var settled = fixedGrip ? null : SettleHold(grab.Hand, grab.Grip, grab.KeepHold);
            Confirm(grab.Hand, grab.Grip, isInstant: true);
            // The handle's hold, put back now that the grab is confirmed.
            if (grab.Hold != null)
            {
                // The handle's saved hold is applied only after Confirm, once the grip has a state
                // for the hand.
                try { settled += "; " + grab.Hold.Apply(grab.Grip, grab.Hand); }
                catch (Exception e) { settled += $"; couldn't put the handle's hold back ({e.Message})"; }
            }
            Feedback.Catch(grab.Hand, target);
            if (grab.Touching) QueueCheck(grab, grab.Grip.name);
            if (!fixedGrip)
                Finishing.Add(new GameGrab { Hand = grab.Hand, Target = target, Start = Time.time,
                    Logged = true });
            return true;
        }

        // The velocity that takes the object to the goal over the time left.
        var goalCenter = goal.TransformPoint(grab.CenterInHost);
        // The velocity that covers the rest of the distance in the remaining time; 0.2 m left with
        // 0.05 s to go gives 4 m/s.
        var velocity = (goalCenter - target.CenterOfMass) / remaining;
        var offset = goal.Rotation * Quaternion.Inverse(grab.Host.rotation);
        // Degrees turned into radians a second, then clamped to MaxTurnSpeed, so a large turn left
        // for a short time doesn't spin the object wildly.
        var angular = RotationMath.ToAngleAxis(offset) * Mathf.Deg2Rad / remaining;
        target.SetMotion(velocity, Vector3.ClampMagnitude(angular, MaxTurnSpeed));
        // Gravity is cancelled while the object is moved over.
        if (target.UsesGravity) target.AddAcceleration(-Physics.gravity);
        return false;
    }

    // Compares the grip's own hold with where the hand is. When it is close enough and the hold
    // need not be kept (keepHold), it is left as it is; otherwise the grip's target is set so
    // that it holds the object where the hand is now.
    private static string SettleHold(Hand hand, Grip grip, bool keepHold)
    {
        var handInWorld = Frame.Of(hand.transform);
        var targetInWorld = Frame.Of(grip.GetTargetInWorld(hand));
        var forceInner = Frame.Of(grip.GetForcePullHandTransform(hand)).Inverse();
        if (!targetInWorld.IsValid || !forceInner.IsValid) return "the grip gave no hold to check";
        // Where the grip's current target would put the hand.
        var heldAt = targetInWorld.Then(forceInner);
        var gap = Vector3.Distance(heldAt.Position, handInWorld.Position);
        var angle = Quaternion.Angle(heldAt.Rotation, handInWorld.Rotation);
        // Both gap and angle must be within their limits to leave the grip's own hold.
        if (!keepHold && gap <= MaxHoldOffset && angle <= MaxHoldAngle)
            return $"its own hold, {gap * 100:0} cm and {angle:0} deg from the hand";

        // The grip's target is put where the hand is now.
        var goalInWorld = handInWorld.Then(forceInner.Inverse());
        grip.SetTargetInWorld(hand, goalInWorld.Position, goalInWorld.Rotation);
        if (!keepHold)
            return $"its own hold was {gap * 100:0} cm and {angle:0} deg from the hand, so it holds where the hand is";
        return $"held as it was put away (its own hold was {gap * 100:0} cm and {angle:0} deg from that)";
    }

    // Locks the hand's hover, so it doesn't act on other grips while the grab runs.
    private static void LockHover(Hand hand)
    {
        // The grab lock is cleared before the hover is locked, and the inventory is told to let
        // the unlock through.
        hand.GrabLock = false;
        var inventory = hand.GetComponent<InventoryHand>();
        if (inventory != null) inventory.IgnoreUnlock();
        hand.HoverLock();
    }

    // Begins the hover on the grip directly, since the hover lock keeps the hand from doing it,
    // with the grip's score checked at the hand's pose on both sides of it.
    private static void BeginHover(Hand hand, Grip grip)
    {
        var handTransform = SimpleTransform.Create(hand.transform);
        // The score is checked both before and after the hover begins.
        grip.ValidateGripScore(hand, handTransform);
        grip.OnHandHoverBegin(hand, true);
        grip.ValidateGripScore(hand, handTransform);
    }

    private static Vector3 PalmNormal(Hand hand)
    {
        var left = Player.LeftHand;
        // The palm faces the hand's right on the left hand and its left on the right hand; hands
        // are matched by pointer, not by reference.
        return left != null && left.Pointer == hand.Pointer ? hand.transform.right : -hand.transform.right;
    }

    // Confirms a grab on the grip: the hand reads what it is hovering when the grab resolves,
    // which there is none of while the hover is locked.
    private static void Confirm(Hand hand, Grip grip, bool isInstant)
    {
        // Set first, since the grip's confirm reads what the hand is hovering.
        hand._mHoveringReceiver = grip;
        grip.OnGrabConfirm(hand, isInstant);
    }

    // A grab that is given up on releases the hand's hover lock.
    private static void Abort(Grab grab) => Release(grab.Hand, null);

    private static void Release(Hand hand, Grip hovered)
    {
        try
        {
            if (hovered != null && hand != null) hovered.OnHandHoverEnd(hand);
            if (hand != null) hand.HoverUnlock();
        }
        catch (Exception e)
        {
            LogErrorOnce(e);
        }
    }

    // Runs the checks that are due, once each: where the palm is on the object now against where
    // it touched at the catch, written to the testing build's log.
    private static void RunChecks()
    {
        for (var i = Checks.Count - 1; i >= 0; i--)
        {
            var check = Checks[i];
            if (Time.time < check.Time) continue;
            Checks.RemoveAt(i);

            // Skipped when the hand no longer holds the object: the palm would be somewhere else.
            if (!check.Target.IsAlive || check.Hand == null || check.Host == null
                || HeldObjects.KeyOf(check.Hand) != check.Target.Key) continue;
            var palmInHost = Frame.Of(check.Host.transform).Inverse().TransformPoint(GloveHand.PalmPosition(check.Hand));
            Mod.Trace($"{check.Target.Name}, caught by {check.GripName}: the palm came to " +
                $"{Vector3.Distance(palmInHost, check.PalmInHost) * 100:0} cm from where it touched");
        }
    }

    // Queues a check, made CheckDelay later, of where the palm came to on the object.
    private static void QueueCheck(Grab grab, string gripName)
    {
        Checks.Add(new CatchCheck
        {
            Target = grab.Target,
            Hand = grab.Hand,
            Host = grab.Host,
            GripName = gripName,
            PalmInHost = Frame.Of(grab.Host.transform).Inverse().TransformPoint(GloveHand.PalmPosition(grab.Hand)),
            Time = Time.time + CheckDelay
        });
    }

    private static void LogErrorOnce(Exception e)
    {
        if (_loggedError) return;
        // Set before logging, so every error after the first is swallowed silently.
        _loggedError = true;
        Mod.Log.Error($"Grabbing a pulled object failed: {e}");
    }
}
