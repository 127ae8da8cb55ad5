using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace GravityGloves;

/// <summary>Every pulled object. They all share one physics step: while an object is in flight the
/// script sets its motion each tick, and once it nears the hand the float holds it there for a while.</summary>
internal static class Flights
{
    private sealed class Flight
    {
        public Target Target = null!;
        public GloveHand Glove = null!;
        public float StartTime;
        public float Duration;

        /// <summary>Where the object should arrive relative to the palm. Zero when it is fitted to the
        /// hand, which places it by its grip instead.</summary>
        public Vector3 ArrivalOffset;

        /// <summary>Where it launched from: its centre of mass.</summary>
        public Vector3 Start;

        public Vector3 LaunchVelocity;
        public Vector3 PathGravity;

        /// <summary>Where the ballistic path ends, in the world as it was at launch.</summary>
        public Vector3 Destination;
        public Vector3 Gravity;
        public Vector3 ExtraGravity;

        /// <summary>Steered along its path each tick rather than left to fly a plain arc.</summary>
        public bool Guided;

        /// <summary>The rig's position at launch. The player can move after pulling, and the path
        /// moves with them from here.</summary>
        public Vector3 Origin;

        /// <summary>Steering has stopped: the object flies on by itself.</summary>
        public bool Released;

        /// <summary>How far along the path the steered object is, in path seconds: slowing it down is
        /// stretching this rather than a second timer.</summary>
        public float PathTime;

        /// <summary>Where the path ends, eased towards where the hand is now as the flight goes on.</summary>
        public Vector3 TrackedEnd;

        /// <summary>Null when the object could not be fitted to the hand.</summary>
        public HoldPose? Hold;

        /// <summary>How much of the hand's turning an object that is not fitted to the hand follows.</summary>
        public float Follow;

        /// <summary>Set once the wait is over: from then on the object turns with the hand.</summary>
        public bool Following;

        /// <summary>The hand and object at the start of Following: only the hand's movement after that
        /// point turns the object.</summary>
        public Quaternion HandReference;

        public Quaternion ObjectReference;

        /// <summary>Null until Settings.DebugView draws the path.</summary>
        public LineRenderer? PathLine;

        /// <summary>Where the centre last was, so a catch can be read even when the object is gone by
        /// the time the next tick runs.</summary>
        public Vector3 LastCenter;

        public bool Caught;

        /// <summary>Whether the reach tick has fired for this flight, so it fires only once.</summary>
        public bool ReachTicked;

        /// <summary>Where the palm was at launch, to tell how far the hand moved since.</summary>
        public Vector3 LaunchPalm;

        /// <summary>Why steering stopped early; null if it ran to the end of its path.</summary>
        public string? EndReason;

        public bool EndLogged;

        /// <summary>How it arrived, held until the flight is over. Null if nothing was noted.</summary>
        public string? ArrivalNote;

        public FloatPhase Float;

        /// <summary>Where the float holds the object, in world space.</summary>
        public Vector3 FloatPoint;

        /// <summary>The hold point relative to the player when the float began.</summary>
        public Vector3 FloatBase;

        /// <summary>The arrival point relative to the player when the float began: only the movement
        /// since then is followed.</summary>
        public Vector3 FloatAnchor;

        /// <summary>The hold point relative to the player now, smoothed (FloatFollowSmoothing) towards
        /// FloatBase plus Settings.FloatFollow of the hand's movement since the float began.</summary>
        public Vector3 FloatOffset;

        /// <summary>The velocity the float carries the object with: the player's, plus the hold point's
        /// own movement.</summary>
        public Vector3 FloatCarry;

        /// <summary>Arrived slowly enough to be sprung onto its point rather than damped.</summary>
        public bool Settles;

        public float FloatBrake;
        public float PhaseStart;

        /// <summary>When braking gives up and the float takes over regardless.</summary>
        public float BrakeUntil;

        /// <summary>The speed being brought down.</summary>
        public float BrakeSpeed;

        /// <summary>How fast and how far from the hand it was when the float took hold.</summary>
        public float ArriveSpeed;

        public float ArriveDistance;

        public float FloatEnd;

        /// <summary>When the object stopped being steered, or -1 while it still is: a new pull waits
        /// Settings.PullAgainAfter from then.</summary>
        public float LetGoAt = -1f;

        /// <summary>Where the planned ballistic path puts the object at a given flight time.</summary>
        public Vector3 PathPoint(float time) => Start + LaunchVelocity * time + 0.5f * time * time * PathGravity;
    }

    private enum FloatPhase
    {
        None,
        Braking,
        Floating,
        Done,
    }

    private static readonly List<Flight> Active = new();

    /// <summary>Objects whose flight has ended, with the time from which they can be pulled again.</summary>
    private static readonly Dictionary<Target, float> Resting = new();
    private static readonly List<Target> Rested = new();
    private static readonly float[] ArcTries = { 1f, 0.6f, 0.3f, 0f, 1.6f, 2f * 1.2f };

    /// <summary>A grab can come out differently once the object is in the hand than it did mid-flight.
    /// Some time after the attach, see what actually happened and log it.</summary>
    private sealed class FitCheck
    {
        public Hand Hand = null!;
        public Target Target = null!;
        public HoldPose Hold = null!;

        /// <summary>When to read the pose.</summary>
        public float Time;
    }

    private static readonly List<FitCheck> FitChecks = new();

    /// <summary>How long after the attach to read it: long enough for the object to be settled in the
    /// hand.</summary>
    private const float FitCheckDelay = 0.4f;

    /// <summary>How many planned points to draw when Settings.DebugView is on: enough that the curve
    /// reads as a curve.</summary>
    private const int PathPoints = 24;

    /// <summary>Seconds past the end of a flight, or of a float, before the object is let go for good.</summary>
    private const float GracePeriod = 0.75f;

    /// <summary>How far an object may be knocked off its path before steering gives up on it.</summary>
    private const float MaxPathError = 0.5f;

    /// <summary>Seconds for the tracked end of the path to close in on the hand, early in the flight
    /// and near its end.</summary>
    private const float FarSmoothing = 0.3f;
    private const float NearSmoothing = 0.03f;

    /// <summary>Seconds after the launch before an object that is not fitted to the hand starts to turn
    /// with it.</summary>
    private const float FollowDelay = 0.12f;

    /// <summary>Seconds over which such an object catches up with the hand's turning.</summary>
    private const float FollowResponse = 0.1f;

    /// <summary>The shortest time a fitted object is given to turn into its grip.</summary>
    private const float MinTurnTime = 0.1f;

    /// <summary>The fastest an object is turned, in radians per second.</summary>
    private const float MaxTurnSpeed = 15f;

    /// <summary>How close the hand's palm has to be to the object's centre before it counts as caught
    /// when the object is gone.</summary>
    private const float CollectReach = 0.35f;

    /// <summary>How much of the flight has to be over before the float can take the object.</summary>
    private const float MinFloatProgress = 0.5f;

    /// <summary>Seconds over which the floating force dies away once its time is up. Without it the
    /// object would drop the instant the clock ran out.</summary>
    private const float FloatFade = 0.2f;

    /// <summary>A float entered this close to Settings.FloatStopSpeed counts as settling.</summary>
    private const float SettleMargin = 1.25f;

    /// <summary>The rate of the critically damped spring that holds a settling object on its point.</summary>
    private const float SettleRate = 10f;

    /// <summary>Seconds for the float's hold point to follow the hand's movement (exp blend).</summary>
    private const float FloatFollowSmoothing = 0.1f;

    /// <summary>Seconds for the drift of an object that does not settle to die away (exp damping).</summary>
    private const float FloatDamping = 0.1f;

    /// <summary>Seconds for a floating object's spin to settle (exp decay).</summary>
    private const float FloatSpinSettle = 0.25f;

    /// <summary>Below this speed an arriving object is already coming to rest.</summary>
    private const float StoppedSpeed = 0.1f;

    /// <summary>Above this it is rushing past: too fast to count as at rest.</summary>
    private const float PassedSpeed = 0.5f;

    /// <summary>The longest braking may run before the float takes over.</summary>
    private const float MaxBrakeTime = 1f;

    /// <summary>Margin and slack on the planned braking time.</summary>
    private const float BrakeTimeMargin = 1.2f;
    private const float BrakeTimeSlack = 0.05f;

    /// <summary>The fastest a steered object is pulled back onto its path.</summary>
    private const float MaxCatchUpSpeed = 4f;

    /// <summary>A floating object inside this distance of its point stays in the float.</summary>
    private const float MinFloatZone = 0.25f;

    /// <summary>World geometry only: what an arc has to be lifted to clear.</summary>
    private const int WorldMask = 65;

    /// <summary>Spacing between the samples of an arc when checking it for obstacles.</summary>
    private const float CheckStep = 0.3f;

    /// <summary>Obstacles this close to the end of an arc do not count: they are around the hand.</summary>
    private const float HandClearance = 0.3f;

    /// <summary>Everything the sphere cast needs to write into, allocated once.</summary>
    private static readonly Il2CppStructArray<RaycastHit> Hits = new(16);

    /// <summary>The debug line's points, allocated once.</summary>
    private static Il2CppStructArray<Vector3>? _pathBuffer;

    /// <summary>How much the hand's movement since the launch moves the end of the path.</summary>
    private static float Tracking => Settings.HandTracking.Value / 100f;

    /// <summary>How much a steered flight slows down towards its end.</summary>
    private static float SlowdownAmount => Settings.SlowdownAmount.Value / 100f;

    /// <summary>Where along the flight the slow-down starts.</summary>
    private static float SlowdownStart => Settings.SlowdownStart.Value / 100f;

    /// <summary>Seconds a caught object floats before it falls.</summary>
    private static float FloatTime => Settings.FloatTime.Value;

    /// <summary>Seconds to bring the object to rest.</summary>
    private static float FloatBrakeTime => Settings.FloatBrakeTime.Value;

    /// <summary>The strongest deceleration the float applies.</summary>
    private static float MaxFloatBrake => Settings.FloatStopSpeed.Value / FloatBrakeTime;

    /// <summary>How far from its point the float can take or keep an object.</summary>
    private static float FloatZone => Settings.FloatStopSpeed.Value * FloatBrakeTime / 2f;

    /// <summary>Sends the object along an arc to the hand.</summary>
    public static LaunchResult Launch(Target target, GloveHand glove, Hand hand, Vector3 palm, Vector3 arrivalOffset = default, float extraTime = 0, bool main = true)
    {
        var hold = HoldPose.TryCreate(target, hand, out var problem);
        var fit = hold != null ? "fitted to hand" : $"couldn't fit to hand: {problem}";
        if (hold == null && Settings.FollowHand.Value > 0) fit += $", follows hand {Settings.FollowHand.Value}%";

        // The object flies from its centre of mass.
        var start = target.CenterOfMass;
        var heldCenter = hold != null ? hold.HeldCenter(hand.transform) : palm + arrivalOffset;

        var distance = Vector3.Distance(start, heldCenter);
        var heaviness = Heaviness.Of(target.Mass);
        var timeScale = Heaviness.TimeScale(heaviness);
        // Flight time grows with distance divided by body scale and is then stretched by
        // heaviness. For example, a base of 0.5 s plus 200 ms per metre over 3 m at scale 1 gives
        // 1.1 s, before the time scale and extraTime are applied.
        var time = (Settings.FlightTime.Value + Settings.ExtraTimePerMetre.Value / 1000f * distance / BodyScale.Value) * timeScale + extraTime;
        var guided = Tracking > 0 || SlowdownAmount > 0;

        // An unguided flight aims where the hand will be, extrapolated from the player's velocity at
        // launch. A guided flight follows the live hand instead.
        var handVelocity = glove.PlayerVelocity;
        var destination = guided ? heldCenter : heldCenter + handVelocity * (time * Settings.HandPrediction.Value / 100);

        var gravity = target.UsesGravity ? Physics.gravity : Vector3.zero;
        // Dividing by the square of the time scale keeps the arc's peak height steady when a heavy
        // object flies longer. Path gravity scaled by arc, over a time stretched by k, lifts the
        // peak by k squared.
        var arc = Settings.ArcHeight.Value * Heaviness.ArcScale(heaviness) / (timeScale * timeScale);
        string? arcNote = null;
        if (Settings.AvoidObstacles.Value) arc = ClearArc(target, start, destination, gravity, arc, time, out arcNote);
        // The path's curvature is gravity scaled by the arc, so an arc of 0 plans a straight line
        // and an arc of 1 plans plain gravity.
        var pathGravity = gravity * arc;

        var launch = Ballistics.LaunchVelocity(start, destination, pathGravity, time);

        // A guided path moves with the player, so it carries the player's velocity too.
        target.SetVelocity(guided ? launch + handVelocity : launch, false);
        // Any earlier flight of this target is dropped first, so each target has at most one entry
        // in Active.
        RemoveFlightOf(target);
        target.SetFastCollision(true);
        // A fresh pull clears the wait, so Rest can record a new one when this flight ends.
        Resting.Remove(target);
        Active.Add(new Flight
        {
            Target = target,
            Glove = glove,
            StartTime = Time.time,
            Duration = time,
            ArrivalOffset = hold != null ? Vector3.zero : arrivalOffset,
            Start = start,
            LaunchVelocity = launch,
            PathGravity = pathGravity,
            Destination = destination,
            Gravity = gravity,
            ExtraGravity = pathGravity - gravity,
            Guided = guided,
            Origin = PlayerOrigin(),
            TrackedEnd = destination,

            Hold = hold,
            Follow = hold == null ? Settings.FollowHand.Value / 100f : 0,
            LastCenter = start,
            LaunchPalm = palm,
        });
        if (main) FlightSounds.Start(target);

        var notes = "";
        // Objects with next to no heaviness are left out of the weight note.
        if (heaviness > 0.005f) notes = $", weight {target.Mass:0} kg: {timeScale:0.00}x the time, arc {Heaviness.ArcScale(heaviness):0%} as high";
        if (arcNote != null) notes += ", " + arcNote;
        return new LaunchResult(distance, time, launch.magnitude, fit, notes);
    }

    /// <summary>Whether the target is being pulled right now.</summary>
    public static bool IsFlying(Target target) => FindFlightOf(target) != null;

    /// <summary>Whether the target may be pulled again: not while it is steered or floating, and not
    /// until Settings.PullAgainAfter has passed since it was let go.</summary>
    public static bool CanPull(Target target)
    {
        var flying = FindFlightOf(target);
        if (flying != null)
        {
            // Not while it is still steered, and not while the float holds it.
            return flying.LetGoAt >= 0 && !InFloat(flying)
                && Time.time >= flying.LetGoAt + Settings.PullAgainAfter.Value;
        }

        if (!Resting.TryGetValue(target, out var readyAt)) return true;
        // Once the wait has run out, the entry is dropped here rather than left for Rest to sweep.
        if (Time.time < readyAt) return false;
        Resting.Remove(target);
        return true;
    }

    /// <summary>Whether this glove is still sending any object towards its hand.</summary>
    public static bool HasFlightFrom(GloveHand glove)
    {
        foreach (var flight in Active)
            if (flight.Glove == glove) return true;
        return false;
    }

    /// <summary>Objects flying towards this glove's hand that still glow, and the strongest glow: 1 at
    /// launch, fading out once Settings.GlowInFlight of the flight is over. The caller keeps the same
    /// list between ticks.</summary>
    public static float AirborneGlowFrom(GloveHand glove, List<Target> targets)
    {
        targets.Clear();
        var range = Settings.GlowInFlight.Value / 100f;
        var strongest = 0f;
        if (range <= 0) return strongest;

        // The loop walks the flights newest first; the order only affects the order of the filled
        // list.
        for (var i = Active.Count - 1; i >= 0; i--)
        {
            var flight = Active[i];
            if (flight.Glove != glove || !flight.Target.IsAlive) continue;

            // Progress divided by range reaches 1 once that share of the flight is over. For
            // example, with range 0.5 at progress 0.25 the glow is 1 - Smooth(0.5) = 0.5.
            var glow = 1 - Smooth(Progress(flight) / range);
            if (glow <= 0) continue;
            targets.Add(flight.Target);
            if (glow > strongest) strongest = glow;
        }
        return strongest;
    }

    /// <summary>Called when a grab has not caught anything that was in reach: if a target is still
    /// flying close enough to the hand, the hand takes it instead.</summary>
    public static bool TryAssistGrab(Hand hand, float reach, out string? caught)
    {
        caught = null;
        var from = GloveHand.PalmPosition(hand);
        Flight? best = null;
        // Starting from reach means only flights within reach can be chosen, and the nearest
        // surface wins. Ties go to the later flight because the comparison is <=.
        var bestDistance = reach;
        foreach (var flight in Active)
        {
            if (!flight.Target.IsAlive || !flight.Target.IsActive) continue;
            var closest = Vector3.Distance(flight.Target.SurfacePointToward(from), from);
            if (closest <= bestDistance) { best = flight; bestDistance = closest; }
        }
        if (best == null || !GrabAssist.Start(best.Target, hand, UsesMainGrip(best), out var how)) return false;

        caught = $"{best.Target.Name} from {bestDistance * 100:0} cm away {how}";
        // This is logged before the flight is removed, while its float phase can still be read.
        LogCatchInFloat(best, "was caught by grab assist");
        QueueFitCheck(best, hand);
        FlightSounds.Stop(best.Target, true);
        // Removing the flight here, outside FixedUpdate's loop, skips Rest, so a caught object
        // gets no wait.
        RemoveFlightOf(best.Target);
        return true;
    }

    public static void Clear()
    {
        // Fast collision is turned off again for every flight, because nothing else resets it once
        // the list is cleared.
        foreach (var flight in Active) { LineFactory.Destroy(flight.PathLine); flight.Target.SetFastCollision(false); }
        Active.Clear();
        FitChecks.Clear();
        Resting.Clear();
    }

    /// <summary>Run before the physics step: this is where the objects are moved.</summary>
    public static void FixedUpdate()
    {
        // Fit checks run even when no flights are active, because they outlive the flight that
        // queued them.
        if (FitChecks.Count > 0) RunFitChecks();
        if (Active.Count == 0) return;

        // One read per tick instead of one per flight.
        var held = HeldObjects.Read();

        // The loop walks backwards so that RemoveAt(i) does not skip the next flight.
        for (var i = Active.Count - 1; i >= 0; i--)
        {
            var flight = Active[i];
            if (!Step(flight, held))
            {
                // Rest has to run before the flight leaves Active, because it reads Caught and
                // LetGoAt.
                Rest(flight);
                LogArrivalNote(flight);
                FlightSounds.Stop(flight.Target, flight.Caught);
                LineFactory.Destroy(flight.PathLine);
                flight.Target.SetFastCollision(false);
                Active.RemoveAt(i);
            }
        }
    }

    /// <summary>Drops expired waits and records how long the finished flight's object has to wait
    /// before it can be pulled again.</summary>
    private static void Rest(Flight flight)
    {
        var now = Time.time;

        // Sweeping expired entries here keeps the list from growing without bound.
        Rested.Clear();
        foreach (var pair in Resting)
            if (now >= pair.Value) Rested.Add(pair.Key);
        foreach (var target in Rested) Resting.Remove(target);

        // A caught object is in the hand: nothing to wait for.
        if (flight.Caught || !flight.Target.IsAlive) return;

        // Timed from when steering stopped, or from now if it never did.
        var until = (flight.LetGoAt >= 0 ? flight.LetGoAt : now) + Settings.PullAgainAfter.Value;
        // With PullAgainAfter at zero or less, no entry is written and the object can be pulled at
        // once.
        if (until > now) Resting[flight.Target] = until;
    }

    /// <summary>Fitted objects and weapons are grabbed by their main grip.</summary>
    private static bool UsesMainGrip(Flight flight) =>
        flight.Hold != null || flight.Target.IsWeapon;

    private static bool Step(Flight flight, HeldObjects held)
    {
        var target = flight.Target;
        var hand = flight.Glove.Hand;
        if (!target.IsAlive || !target.IsActive)
        {
            // The object is gone, so a catch is inferred from its last centre being near a palm.
            CheckCollected(flight);
            if (flight.Caught) LogCatchInFloat(flight, "was collected");
            return false;
        }
        // A kinematic body cannot be driven by velocity, so the flight ends.
        if (target.IsKinematic || hand == null) return false;

        if (held.Contains(target))
        {
            flight.Caught = true;
            LogCatchInFloat(flight, "was caught");
            Feedback.Catch(held.HandHolding(target), target);
            QueueFitCheck(flight, hand);
            return false;
        }

        var elapsed = Time.time - flight.StartTime;

        // A guided flight runs slower than its clock by up to the slow-down, so its time is stretched
        // by that before the flight is given up on.
        var stretchedDuration = flight.Guided ? flight.Duration / Mathf.Max(1 - SlowdownAmount, 0.1f) : flight.Duration;
        // The FloatEnd check keeps a flight whose float just ended alive for the grace period so
        // it can still be caught. FloatEnd is 0 when there was no float, which leaves that check
        // always true.
        if (!InFloat(flight) && elapsed > stretchedDuration + GracePeriod && Time.time > flight.FloatEnd + GracePeriod) return false;

        var wrist = hand.transform;
        var heldCenter = flight.Hold != null
            ? flight.Hold.HeldCenter(wrist)
            : GloveHand.PalmPosition(hand) + flight.ArrivalOffset;
        var center = target.CenterOfMass;
        flight.LastCenter = center;

        var distance = Vector3.Distance(heldCenter, center);
        // The reach tick is checked before the float so it can fire in any phase.
        if (!flight.ReachTicked) CheckInReach(flight, hand, center);

        // The float is checked first; once it holds the object, the flight clock and steering no
        // longer apply.
        if (InFloat(flight) || TryStartFloat(flight, center, heldCenter))
        {
            DrawPath(flight, -1);
            StepFloat(flight, wrist, elapsed, center, heldCenter);
            return true;
        }

        // A guided flight ends on path time, which the slow-down stretches; an unguided one ends
        // on the wall clock.
        var flying = !flight.Released && (flight.Guided ? flight.PathTime < flight.Duration : elapsed < flight.Duration);
        DrawPath(flight, flying
            ? flight.Guided ? flight.PathTime : elapsed
            : -1);
        if (!flying)
        {
            // LetGoAt is set only the first time, so the pull-again wait counts from when steering
            // stopped.
            if (flight.LetGoAt < 0) flight.LetGoAt = Time.time;
            if (!flight.EndLogged) NoteArrival(flight, hand, distance);
            return true;
        }

        var velocity = Vector3.zero;
        var steered = flight.Guided && TryGuide(flight, heldCenter, center, distance, out velocity);
        var turning = TryTurn(flight, wrist, elapsed, out var turnRate);
        if (steered || turning)
            target.SetMotion(steered ? velocity : target.Velocity, turning ? turnRate : (Vector3?)null);

        if (steered)
        {
            // Steering sets the velocity directly each tick, so the gravity the physics step would
            // add is cancelled.
            target.AddAcceleration(-flight.Gravity);
        }
        else if (!flight.Guided && flight.ExtraGravity != Vector3.zero)
            // The difference between the path's curvature and gravity, which the physics step adds.
            target.AddAcceleration(flight.ExtraGravity);
        return true;
    }

    /// <summary>The velocity that keeps a guided object on its path for the next tick, slowed down
    /// towards the end and with the path's end eased towards the hand. False once steering stops.</summary>
    private static bool TryGuide(Flight flight, Vector3 arrival, Vector3 center, float distance, out Vector3 velocity)
    {
        velocity = Vector3.zero;
        // Inside the tracking stop, steering gives up and the object coasts the last stretch.
        if (distance <= Settings.TrackingStop.Value * BodyScale.Value)
        {
            flight.Released = true;
            flight.EndReason = "stopped steering inside the tracking stop";
            return false;
        }

        var dt = Time.fixedDeltaTime;
        var progress = flight.PathTime / flight.Duration;
        // The slow-down ramps smoothly from SlowdownStart up to the end of the path. The floor of
        // 0.01 avoids dividing by zero when the start is at 100%.
        var slowdown = Smooth((progress - SlowdownStart) / Mathf.Max(1 - SlowdownStart, 0.01f));
        var rate = 1 - SlowdownAmount * slowdown;
        // Path time advances by the rate each tick, and is capped at Duration so the path is never
        // sampled past its end.
        var next = Mathf.Min(flight.PathTime + rate * dt, flight.Duration);

        if (Tracking > 0)
        {
            // The wanted end is held in launch-time coordinates; PlayerShift is added back in
            // PathPointWithTracking.
            var wanted = arrival - PlayerShift(flight);
            var smoothing = Mathf.Lerp(FarSmoothing, NearSmoothing, Smooth(progress));
            // This is an exponential approach that does not depend on the frame rate. The time
            // constant shrinks from 0.3 s to 0.03 s as progress grows, so the end locks onto the
            // hand late in the flight.
            flight.TrackedEnd += (wanted - flight.TrackedEnd) * (1 - Mathf.Exp(-dt / smoothing));
        }

        var onPath = PathPointWithTracking(flight, flight.PathTime);
        var ahead = PathPointWithTracking(flight, next);
        var offPath = onPath - center;
        if (offPath.magnitude > MaxPathError)
        {
            flight.Released = true;
            flight.EndReason = $"was knocked {offPath.magnitude * 100:0} cm off its path";
            return false;
        }

        flight.PathTime = next;
        // The velocity is the path's own velocity plus the player's, plus a correction that closes
        // the off-path error within a tick, capped at 4 m/s.
        velocity = (ahead - onPath) / dt + flight.Glove.PlayerVelocity + Vector3.ClampMagnitude(offPath / dt, MaxCatchUpSpeed);
        return true;
    }

    /// <summary>Notes how the flight ended; the note is kept only while floating is on.</summary>
    private static void NoteArrival(Flight flight, Hand hand, float distance)
    {
        flight.EndLogged = true;
        var how = flight.EndReason ?? (flight.Guided ? "reached the end of its path" : "finished its arc");
        var handMoved = Vector3.Distance(GloveHand.PalmPosition(hand), flight.LaunchPalm);
        var note = $"{flight.Target.Name} {how} {distance * 100:0} cm from the hand, which moved {handMoved * 100:0} cm since the flick{PlayerMoved(flight)} (hand tracking {Settings.HandTracking.Value}%)";
        // With floating off, no note is kept.
        if (FloatTime > 0) flight.ArrivalNote = note;
    }

    private static void LogArrivalNote(Flight flight)
    {
        // Written once the flight is over, then cleared.
        if (flight.ArrivalNote != null) Mod.Trace(flight.ArrivalNote);
        flight.ArrivalNote = null;
    }

    /// <summary>True while the object is in the float phases: slowing down, or held in the world.</summary>
    private static bool InFloat(Flight flight) =>
        flight.Float is FloatPhase.Braking or FloatPhase.Floating;

    /// <summary>Hands the object to the float once it is far enough along and either closing in on its
    /// stop point within braking distance, or already slow and near it.</summary>
    private static bool TryStartFloat(Flight flight, Vector3 center, Vector3 arrival)
    {
        // Any float, including one that has finished, happens at most once per flight.
        if (flight.Float != FloatPhase.None) return false;
        if (FloatTime <= 0 || Progress(flight) < MinFloatProgress) return false;

        var stop = StopPoint(flight, center);
        var toStop = stop - center;
        var distance = toStop.magnitude;
        var playerVelocity = flight.Glove.PlayerVelocity;
        var relative = flight.Target.Velocity - playerVelocity;
        var speed = relative.magnitude;
        // Velocity is taken relative to the player, so a walking player does not make an object at
        // rest look like it is approaching.
        var approaching = speed > StoppedSpeed && Vector3.Dot(relative, toStop) > 0;
        if (!(approaching
            // Within the distance braking brings it to a stop.
            ? distance <= Mathf.Min(speed * FloatBrakeTime / 2, FloatZone)
            // Already as good as at rest and close to its point.
            : speed <= PassedSpeed && distance <= Mathf.Max(FloatZone, MinFloatZone)))
            return false;

        // From here on the flight's own clock has nothing to do with the outcome: the float holds the
        // object now, and it falls when the float says.
        flight.Float = FloatPhase.Braking;
        // The float resets LetGoAt so that CanPull refuses the object until EndFloat sets it
        // again.
        flight.LetGoAt = -1; // a trigger pull keeps it floating, not saves it from falling
        flight.Target.SetFastCollision(false);

        var origin = PlayerOrigin();
        flight.FloatPoint = stop;
        flight.FloatBase = stop - origin;
        // Only what the hand does from here is followed.
        flight.FloatAnchor = arrival - origin;
        flight.FloatOffset = flight.FloatBase;
        flight.FloatCarry = playerVelocity;

        // This is the deceleration that stops the object exactly at the point, v²/(2d), capped at
        // the strongest brake. The 0.01 floor keeps it finite when the object is right on the
        // point.
        flight.FloatBrake = Mathf.Min(speed * speed / (2 * Mathf.Max(distance, 0.01f)), MaxFloatBrake);
        flight.PhaseStart = Time.time;

        // How long bringing it to rest takes (nothing when it is not closing in), with a margin.
        var stopTime = approaching ? 2 * distance / Mathf.Max(speed, 0.1f) : 0f;
        flight.BrakeUntil = Time.time + Mathf.Min(stopTime * BrakeTimeMargin + BrakeTimeSlack, MaxBrakeTime);
        flight.BrakeSpeed = speed;

        flight.Settles = speed <= Settings.FloatStopSpeed.Value * SettleMargin;
        // Released ends steering, and EndLogged stops a plain arrival note from being written
        // later.
        flight.Released = true;
        flight.EndLogged = true;
        return true;
    }

    /// <summary>Where the object should stop: the end of its path, pulled back by how far the object's
    /// surface reaches ahead of its centre, unless it is fitted to the hand.</summary>
    private static Vector3 StopPoint(Flight flight, Vector3 center)
    {
        var point = PathPointWithTracking(flight, flight.Duration);
        var ahead = point - center;
        var distance = ahead.magnitude;

        if (flight.Hold != null || distance < 0.001f)
        {
            return point;
        }

        var towards = ahead / distance;
        var target = flight.Target;
        // The stop point is pulled back by how far the surface sits ahead of the centre, clamped
        // so it never passes behind the centre.
        return point - towards * Mathf.Clamp(Vector3.Dot(target.SurfacePointToward(point) - center, towards), 0, distance);
    }

    private static void StepFloat(Flight flight, Transform wrist, float elapsed, Vector3 center, Vector3 arrival)
    {
        var target = flight.Target;
        var dt = Time.fixedDeltaTime;
        // No tick changes the velocity by more than the strongest brake allows in one step.
        var maxKick = MaxFloatBrake * dt;

        // The hold point follows Settings.FloatFollow of the hand's movement relative to the player.
        var origin = PlayerOrigin();
        // Only the hand's movement since the float began is followed, scaled by FloatFollow.
        var heldTarget = flight.FloatBase + (arrival - origin - flight.FloatAnchor) * (Settings.FloatFollow.Value / 100f);

        var lastOffset = flight.FloatOffset;
        flight.FloatOffset += (heldTarget - flight.FloatOffset) * (1 - Mathf.Exp(-dt / FloatFollowSmoothing));
        flight.FloatPoint = origin + flight.FloatOffset;
        var playerVelocity = flight.Glove.PlayerVelocity;
        // The hold point's own movement, carried along with the player's.
        var pointVelocity = (flight.FloatOffset - lastOffset) / dt;

        // The object's velocity relative to what the float carries it with.
        var velocity = target.Velocity - flight.FloatCarry;
        var toStop = flight.FloatPoint - center;
        var distance = toStop.magnitude;

        var weight = 1f;
        if (flight.Float == FloatPhase.Braking)
        {
            var along = distance > 0.0001f ? Vector3.Dot(velocity, toStop) / distance : 0;
            if (along > 0 && velocity.magnitude > StoppedSpeed && Time.time < flight.BrakeUntil)
            {
                var direction = toStop / distance;
                var lateral = velocity - direction * along;
                // The closing speed is capped at the speed from which FloatBrake can still stop
                // the object at the point, √(2ad). Each tick lowers it by at most maxKick.
                var closing = Mathf.Min(Mathf.Sqrt(2 * flight.FloatBrake * distance), along);
                velocity = direction * Mathf.Max(closing, along - maxKick)
                    + Vector3.MoveTowards(lateral, Vector3.zero, maxKick);
            }
            else
            {
                // Braking ends once the object stops closing in, is nearly stopped, or runs past
                // BrakeUntil.
                flight.Float = FloatPhase.Floating;
                flight.PhaseStart = Time.time;
                flight.ArriveSpeed = velocity.magnitude;
                flight.ArriveDistance = flight.Hold != null
                    ? Vector3.Distance(center, arrival)
                    : Vector3.Distance(target.SurfacePointToward(arrival), arrival);
            }
        }

        if (flight.Float == FloatPhase.Floating)
        {
            var floated = Time.time - flight.PhaseStart;
            // The weight is 1 until FloatTime has passed, then falls linearly to 0 over FloatFade.
            weight = 1 - Mathf.Clamp01((floated - FloatTime) / FloatFade);
            // A settling object gets twice the zone, so the spring's overshoot does not drop it.
            if (weight <= 0 || distance > Mathf.Max(FloatZone, MinFloatZone) * (flight.Settles ? 2f : 1f))
            {
                EndFloat(flight, weight <= 0 ? $"floated {FloatTime:0.00} s before it fell" : $"left the float after {floated:0.00} s");
                return;
            }

            var speed = velocity.magnitude;
            if (flight.Settles)
            {
                // A critically damped spring onto the point, no stronger than the brake.
                var spring = toStop * (SettleRate * SettleRate) - velocity * (2 * SettleRate);
                velocity += Vector3.ClampMagnitude(spring, MaxFloatBrake) * (dt * weight);
            }
            else if (speed > 0.0001f)
            {
                // The drift dies away, no faster than the brake allows.
                velocity *= 1 - Mathf.Min(1 - Mathf.Exp(-dt / FloatDamping), maxKick / speed) * weight;
            }
        }

        var turnRate = TryTurn(flight, wrist, elapsed, out var followTurn) ? followTurn
            : target.MainBody.angularVelocity * Mathf.Exp(-dt * weight / FloatSpinSettle);

        // The carry is written after SetMotion reads it, so the next tick measures velocity
        // against the same frame that was applied.
        flight.FloatCarry = playerVelocity + pointVelocity * weight;
        target.SetMotion(velocity + flight.FloatCarry, turnRate);

        // Gravity is cancelled while the float holds, and comes back as it fades.
        target.AddAcceleration(-flight.Gravity * weight);
    }

    /// <summary>Ends the float: the object falls, and can be pulled again.</summary>
    private static void EndFloat(Flight flight, string ending)
    {
        LogFloat(flight, ending);
        flight.Float = FloatPhase.Done;
        flight.FloatEnd = Time.time;
        flight.LetGoAt = Time.time;
        // The body is woken so that the returning gravity moves it even if it had gone to sleep.
        flight.Target.WakeUp();
        FlightSounds.Stop(flight.Target, false);
    }

    /// <summary>Reports a catch that happened while the float held the object.</summary>
    private static void LogCatchInFloat(Flight flight, string how)
    {
        if (flight.Float == FloatPhase.Floating)
            LogFloat(flight, $"{how} after floating {Time.time - flight.PhaseStart:0.00} s");
        else if (flight.Float == FloatPhase.Braking)
            LogFloat(flight, how + " while slowing down");
    }

    private static void LogFloat(Flight flight, string ending)
    {
        Mod.Trace($"{flight.Target.Name} {ending}");
    }

    /// <summary>How far the player has moved since the flight launched, for the arrival note; empty
    /// when it is too little to matter.</summary>
    private static string PlayerMoved(Flight flight)
    {
        var moved = PlayerShift(flight).magnitude;
        // Under 5 cm is too little to matter.
        return moved >= 0.05f ? $", the player {moved * 100:0} cm" : "";
    }

    /// <summary>Where the planned path says the object should be at a given flight time, with the
    /// player-movement and tracking corrections applied (see TrackedEnd). Everything that reads the
    /// path goes through this.</summary>
    private static Vector3 PathPointWithTracking(Flight flight, float time)
    {
        var point = flight.PathPoint(time);
        if (!flight.Guided) return point; // nothing tracks an unguided arc

        // Unlike the player shift, the tracking correction is weighted along the path, so the
        // start stays fixed and the end moves.
        return point + PlayerShift(flight) + (flight.TrackedEnd - flight.Destination) * TrackingWeight(flight, time);
    }

    /// <summary>How far the player has moved since the flight launched. Read live, so a player moving
    /// while the object flies carries the path with them.</summary>
    private static Vector3 PlayerShift(Flight flight) => PlayerOrigin() - flight.Origin;

    /// <summary>Where the player is: the rig's vrRoot, or the rig itself without one.</summary>
    private static Vector3 PlayerOrigin()
    {
        var rig = BoneLib.Player.ControllerRig;
        // With no rig, the origin is zero, so PlayerShift stays zero only as long as the rig is
        // still missing.
        if (rig == null) return Vector3.zero;
        var transform = rig.vrRoot != null ? rig.vrRoot : rig.transform;
        return transform.position;
    }

    /// <summary>How much of the tracking applies at a given point of the flight, as 0..1.</summary>
    private static float TrackingWeight(Flight flight, float time)
    {
        var begin = Settings.TrackingStart.Value / 100f;
        var t = time / Mathf.Max(flight.Duration, 0.01f);
        return Tracking * Smooth((t - begin) / Mathf.Max(1 - begin, 0.01f));
    }

    /// <summary>The world angular velocity that carries an object round to where it should point,
    /// spread over however long that will take; false when nothing should turn the object.</summary>
    private static bool TryTurn(Flight flight, Transform wrist, float elapsed, out Vector3 turnRate)
    {
        turnRate = default;

        Quaternion wanted, current;
        float remaining;
        if (flight.Hold != null)
        {
            // Fitted to the hand: turned into its grip by the end of the flight.
            wanted = flight.Hold.HeldRotation(wrist);
            current = flight.Hold.HostBody.rotation;
            var pathElapsed = flight.Guided ? flight.PathTime : elapsed;
            // The floor of MinTurnTime keeps the turn rate finite at the end.
            remaining = Mathf.Max(flight.Duration - pathElapsed, MinTurnTime);
        }
        else if (flight.Follow > 0 && elapsed >= FollowDelay)
        {
            if (!flight.Following)
            {
                // The references are taken once, so only the hand's turning after the delay is
                // followed.
                flight.Following = true;
                flight.HandReference = wrist.rotation;
                flight.ObjectReference = flight.Target.MainBody.rotation;
            }

            var handTurned = wrist.rotation * Quaternion.Inverse(flight.HandReference);
            // Partway (see Settings.FollowHand): 100% turns the object exactly as the hand has turned.
            wanted = Quaternion.Slerp(Quaternion.identity, handTurned, flight.Follow) * flight.ObjectReference;
            current = flight.Target.MainBody.rotation;
            remaining = FollowResponse;
        }
        else
        {
            return false;
        }

        // The angle is converted from degrees to radians for an angular velocity.
        var delta = RotationMath.ToAngleAxis(wanted * Quaternion.Inverse(current)) * Mathf.Deg2Rad;
        turnRate = Vector3.ClampMagnitude(delta / remaining, MaxTurnSpeed);
        return true;
    }

    /// <summary>An object that vanished next to a palm counts as caught by that hand.</summary>
    private static void CheckCollected(Flight flight)
    {
        var reach = CollectReach * BodyScale.Value;
        Hand? catcher = null;
        foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
        {
            if (hand == null) continue;
            var distance = Vector3.Distance(GloveHand.PalmPosition(hand), flight.LastCenter);
            // Shrinking reach to each match picks the nearer hand when both are close.
            if (distance <= reach) { catcher = hand; reach = distance; }
        }
        if (catcher == null) return;

        flight.Caught = true;
        Feedback.Catch(catcher, flight.Target);
    }

    /// <summary>Tries the arc heights in ArcTries in turn and returns the first that clears the world;
    /// when none does, the original arc is flown anyway.</summary>
    private static float ClearArc(Target target, Vector3 start, Vector3 end, Vector3 gravity, float arc, float time, out string? note)
    {
        note = null;
        // Without gravity or time there is no curve to adjust.
        if (gravity == Vector3.zero || time <= 0) return arc;

        // The sphere cast is sized by the object's thinnest extent, within limits.
        var radius = 0.03f;
        if (target.TryGetBounds(out var bounds))
        {
            var extents = bounds.extents;
            radius = Mathf.Clamp(Mathf.Min(extents.x, Mathf.Min(extents.y, extents.z)), 0.02f, 0.1f);
        }
        var clearance = HandClearance * BodyScale.Value;

        Collider? blocker = null;
        foreach (var factor in ArcTries)
        {
            var obstacle = FindObstacle(target, start, end, gravity * (arc * factor), time, radius, clearance);
            if (obstacle == null)
            {
                if (blocker != null) note = $"arc {(factor < 1 ? "lowered" : "raised")} to {factor:0%} to clear {blocker.name}";
                return arc * factor;
            }
            // The first blocker found is the one reported.
            blocker ??= obstacle;

            // Without an arc there is nothing to scale.
            if (arc <= 0) break;
        }

        note = $"arc blocked by {blocker!.name}, flying it anyway";
        return arc;
    }

    /// <summary>The first obstacle on a ballistic path from start to end that is not part of the
    /// flight's own target, or null when the path is clear.</summary>
    private static Collider? FindObstacle(Target target, Vector3 start, Vector3 end, Vector3 pathGravity, float time, float radius, float clearance)
    {
        var velocity = Ballistics.LaunchVelocity(start, end, pathGravity, time);
        // The sample count grows with the length of the straight line plus the sag the curvature
        // adds, and is kept between 4 and 32.
        var samples = Mathf.Clamp(Mathf.CeilToInt((Vector3.Distance(start, end) + 0.5f * pathGravity.magnitude * time * time * 0.25f) / CheckStep), 4, 32);

        var from = start;
        for (var i = 1; i <= samples; i++)
        {
            var t = time * i / samples;
            var to = start + velocity * t + 0.5f * t * t * pathGravity;
            var span = to - from;
            if (span.magnitude > 0.0001f)
            {
                var count = Physics.SphereCastNonAlloc(from, radius, span.normalized, Hits, span.magnitude, WorldMask, QueryTriggerInteraction.Ignore);
                for (var h = 0; h < count; h++)
                {
                    var hit = Hits[h];
                    var collider = hit.collider;
                    // A hit distance of 0 means the cast started inside the collider, so it is
                    // skipped along with the target's own bodies.
                    if (collider == null || hit.distance <= 0 || target.Contains(collider.attachedRigidbody)) continue;
                    // Hits near the hand are ignored, so the hand's surroundings do not force the
                    // arc to change.
                    if (Vector3.Distance(hit.point, end) <= clearance) continue;
                    return collider;
                }
            }
            from = to;
        }
        return null;
    }

    private static void DrawPath(Flight flight, float fromTime)
    {
        // Settings.DebugView off or the object no longer on its path: nothing left on screen.
        if (fromTime < 0 || !Settings.DebugView.Value)
        {
            if (flight.PathLine != null) flight.PathLine.enabled = false;
            return;
        }

        // Created only once it is actually shown.
        if (flight.PathLine == null) flight.PathLine = DebugView.CreateLine("Gravity Gloves Path", PathPoints, new Color(0.3f, 1, 0.3f));
        // Creation can fail; in that case the path is simply not drawn.
        if (flight.PathLine == null) return;

        // One buffer, allocated once: this runs every tick for every drawn flight.
        _pathBuffer ??= new Il2CppStructArray<Vector3>(PathPoints);

        for (var i = 0; i < PathPoints; i++)
        {
            // Points are spread from the current time to the end, so the line shows only what lies
            // ahead.
            var time = Mathf.Lerp(fromTime, flight.Duration, i / (PathPoints - 1f));
            _pathBuffer[i] = PathPointWithTracking(flight, time);
        }
        flight.PathLine.SetPositions(_pathBuffer);
        flight.PathLine.enabled = true;
    }

    /// <summary>How far along its path a flight is, as a fraction: path time for a guided flight (1 once
    /// it is released), the clock for an unguided one.</summary>
    private static float Progress(Flight flight)
    {
        if (flight.Guided)
        {
            return flight.Released ? 1f : flight.PathTime / flight.Duration;
        }

        return (Time.time - flight.StartTime) / flight.Duration;
    }

    /// <summary>Fires the reach tick once, when the hand is hovering the object or its surface is within
    /// the hover sphere.</summary>
    private static void CheckInReach(Flight flight, Hand hand, Vector3 center)
    {
        if (!HoversOver(hand, flight.Target) && !InHoverSphere(hand, flight.Target, center)) return;
        flight.ReachTicked = true;
        Feedback.ReachTick(hand.Controller);
    }

    /// <summary>Whether the hand's own hover receiver belongs to the target right now.</summary>
    private static bool HoversOver(Hand hand, Target target)
    {
        var receiver = hand.HoveringReceiver;
        if (receiver == null) return false;
        var rigidbody = receiver.GetComponentInParent<UnityEngine.Rigidbody>();
        return rigidbody != null && target.Contains(rigidbody);
    }

    /// <summary>How far out along the palm the hover sphere's centre sits, in sphere radii.</summary>
    private const float HoverSphereOut = 0.8f;

    /// <summary>How far past the hover sphere an object's centre may be before its surface is checked
    /// at all.</summary>
    private const float SurfaceCheckMargin = 1.5f;

    /// <summary>Whether the object's surface comes within the hand's hover sphere.</summary>
    private static bool InHoverSphere(Hand hand, Target target, Vector3 center)
    {
        var radius = hand.HoverSphereRadius;
        var palm = hand.palmPositionTransform;
        if (radius <= 0 || palm == null) return false;

        var sphereCenter = palm.position + palm.forward * (radius * HoverSphereOut);
        // Far from the sphere the surface cannot be in it, so the surface read stays off the common path.
        if (Vector3.Distance(center, sphereCenter) > radius + SurfaceCheckMargin) return false;
        // The surface point is compared with the radius, so large objects count even when their
        // centre is outside the sphere.
        return Vector3.Distance(target.SurfacePointToward(sphereCenter), sphereCenter) <= radius;
    }

    private static float Smooth(float t)
    {
        t = Mathf.Clamp01(t);
        // This smoothstep is clamped to 0..1 and has zero slope at both ends.
        return t * t * (3 - 2 * t);
    }

    /// <summary>The flight of a given target, if there is one.</summary>
    private static Flight? FindFlightOf(Target target)
    {
        foreach (var flight in Active)
            if (flight.Target == target) return flight;
        return null;
    }

    private static void RemoveFlightOf(Target target)
    {
        var flight = FindFlightOf(target);
        if (flight == null) return;

        // The flight leaves without Rest, so no pull-again wait is recorded.
        LogArrivalNote(flight);
        LineFactory.Destroy(flight.PathLine);
        flight.Target.SetFastCollision(false);
        Active.Remove(flight);
    }

    private static void QueueFitCheck(Flight flight, Hand hand)
    {
        // Only objects fitted to the hand have a pose to check.
        if (flight.Hold != null)
            FitChecks.Add(new FitCheck { Hand = hand, Target = flight.Target, Hold = flight.Hold, Time = Time.time + FitCheckDelay });
    }

    private static void RunFitChecks()
    {
        // The loop walks backwards so that RemoveAt is safe; each check runs at most once.
        for (var i = FitChecks.Count - 1; i >= 0; i--)
        {
            var check = FitChecks[i];
            if (Time.time < check.Time) continue;
            FitChecks.RemoveAt(i);

            // Skipped when the hand holds something else by now: the pose read would be another grip.
            if (check.Target.IsAlive && check.Hand != null && HeldObjects.KeyOf(check.Hand) == check.Target.Key)
                check.Hold.LogCheck(check.Hand, check.Target.Name);
        }
    }
}
