using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace GravityGloves;

/// <summary>
/// One gauntlet: picks a target in the aim cone, locks on when the button is pressed, and launches it toward the hand when the
/// wrist flicks.
/// </summary>
internal sealed class GloveHand
{
    /// <summary>
    /// A press needs 0.6 but a release needs to fall to 0.35, and between them the state stays as
    /// it was.
    /// </summary>
    private const float PressThreshold = 0.6f;
    private const float ReleaseThreshold = 0.35f;
    private const float MaxPullShare = 1.5f;        // how far past Max Range a locked target may sit when the flick lands
    private const float ShoulderDrop = 0.2f;        // metres below the headset
    private const float ShoulderOffset = 0.17f;     // metres out to this hand's side
    /// <summary>
    /// -0.57 is the sine of about -35 degrees, compared against the y of the unit direction to the
    /// target.
    /// </summary>
    private const float SteepBelow = -0.57f;        // about -35 degrees
    private const float HandAxisFrom = 60f;         // degrees below the hand where the flick spin starts to be the hand's own axis...
    private const float HandAxisTo = 80f;           // ...all of it from here down
    private const float BatchRefreshInterval = 0.25f;
    private const float BatchSpread = 0.07f;
    private const float BatchStagger = 0.05f;
    private const float HumRelease = 0.12f;
    private const float HumCut = 0.03f;             // the fast fade once launched
    private static bool _loggedRig;

    private readonly bool _isRight;
    private readonly Targeting _targeting = new();
    private readonly MotionTracker _controllerMotion = new();
    private readonly MotionTracker _rigMotion = new();
    private readonly AimLine _line = new();
    private Target _target;
    private Target _lineTarget;             // shown after losing lock, until the line finishes retracting
    /// <summary>
    /// The recording is picked at each lock, and the hum stays silent until then.
    /// </summary>
    private readonly LoopSound _hum = new("Gravity Gloves Hum", () => null, 0f);
    private float _humRelease = HumRelease;
    private bool _locked;
    private bool _gripHeld;
    private bool _waitForRelease;
    private float _cooldownUntil;
    private float _nextBatchRefresh;
    private readonly List<Target> _batch = new();
    private readonly List<Target> _launched = new();
    private readonly List<Target> _glowing = new();
    private float _peakFlickSpeed;
    private float _peakFlickAngle;

    public GloveHand(bool isRight) => _isRight = isRight;

    public Hand Hand => _isRight ? BoneLib.Player.RightHand : BoneLib.Player.LeftHand;
    public bool IsInputHeld { get; private set; }
    public Vector3 PlayerVelocity => _rigMotion.Velocity;
    private BaseController Controller => _isRight ? BoneLib.Player.RightController : BoneLib.Player.LeftController;
    private bool Enabled => HandChoices.Has(Settings.Gloves.Value, _isRight);
    private int Index => _isRight ? 1 : 0;
    private string Side => _isRight ? "Right" : "Left";

    /// <summary>The hand's palm, or the hand itself where it has no palm transform.</summary>
    public static Vector3 PalmPosition(Hand hand)
    {
        Transform palm = hand.palmPositionTransform;
        return palm != null ? palm.position : hand.transform.position;
    }

    /// <summary>Whether this glove has a reason to get between this hand and its force pull right now: it's enabled, it has a
    /// target or something in flight, and the hand is its own.</summary>
    public bool Blocks(Hand hand)
    {
        // With nothing targeted and nothing in flight from this glove, force pull is left alone.
        if (hand == null || !Enabled || (_target == null && !Flights.HasFlightFrom(this))) return false;
        Hand mine = Hand;
        // Compared by native pointer, since two wrappers may stand for the same native hand.
        return mine != null && mine.Pointer == hand.Pointer;
    }

    /// <summary>Drops the target, the line and the hum without any feedback: the hand was taken away by something else, not used.</summary>
    public void Reset()
    {
        _targeting.Reset();
        _controllerMotion.Clear();
        _rigMotion.Clear();
        HideVisuals();
        _target = null;
        _batch.Clear();
        _locked = false;
        _gripHeld = false;
        IsInputHeld = false;
        _waitForRelease = false;
    }

    public void Update()
    {
        OpenControllerRig rig = BoneLib.Player.ControllerRig;
        Hand hand = Hand;
        BaseController controller = Controller;
        Transform head = rig != null && rig.headset != null ? rig.headset : BoneLib.Player.Head;
        if (!Enabled || rig == null || hand == null || controller == null || head == null)
        {
            Reset();
            return;
        }
        LogRigOnce(rig, hand);

        // Track the controller relative to the rig, so the rig moving (on a platform, say) doesn't count as the hand's own motion.
        float now = Time.unscaledTime;
        // Samples are taken in the rig's space so that moving the rig doesn't show up as a flick.
        Transform space = rig.vrRoot != null ? rig.vrRoot : rig.transform;
        Transform pose = controller.transform;
        _controllerMotion.AddSample(now, space.InverseTransformPoint(pose.position),
                                    Quaternion.Inverse(space.rotation) * pose.rotation);
        // Only the rig's position is tracked, which gives PlayerVelocity.
        _rigMotion.AddSample(now, space.position, Quaternion.identity);
        float grip = controller.GetMiddleCurlAxis();
        float trigger = controller.GetIndexCurlAxis();
        bool gripHeld = IsHeld(grip, _gripHeld);
        bool gripPressedNow = gripHeld && !_gripHeld;       // true exactly on the press edge
        _gripHeld = gripHeld;
        float input = InputValue(grip, trigger);
        bool inputHeld = IsHeld(input, IsInputHeld);
        bool inputPressedNow = inputHeld && !IsInputHeld;  // true exactly on the press edge
        IsInputHeld = inputHeld;
        // Once the button is let go, a new press is allowed to lock again.
        if (!inputHeld) _waitForRelease = false;

        // A hand already holding something doesn't summon.
        if (hand.HasAttachedObject())
        {
            _target = null;
            _batch.Clear();
            _locked = false;
            HideVisuals();
            return;
        }

        // Nor does one busy with a wrist pocket.
        if (WristPockets.IsBusy(Index))
        {
            _target = null;
            _batch.Clear();
            _locked = false;
            HideVisuals();
            return;
        }

        // Grab assist takes the press, so something still in the air can be grabbed.
        if (gripPressedNow && Settings.GrabAssist.Value > 0f &&
            Flights.TryAssistGrab(hand, Settings.GrabAssist.Value * BodyScale.Value, out _))
        {
            _target = null;
            _batch.Clear();
            _locked = false;
            HideVisuals();
            return;
        }

        Vector3 palm = PalmPosition(hand);
        Vector3 aim = AimDirection(head, palm, pose);
        if (Settings.DebugView.Value) DebugView.ShowCone(Index, palm, aim, Settings.ConeAngle.Value, Settings.MaxRange.Value * BodyScale.Value);
        else DebugView.HideCone(Index);
        if (_locked) UpdateLocked(controller, hand, head, space, palm, inputHeld, now);
        else
        {
            Target next = _targeting.Select(palm, aim, head, now);
            if (next != _target)
            {
                _target = next;
                // Zero makes the batch search run this same frame.
                _nextBatchRefresh = 0f;         // the rest of the load may well have changed too
                if (next != null)
                {
                    Feedback.Play(FeedbackKind.Select, controller, palm);
                    _line.Flash(0.5f);
                }
            }
            if (now >= _nextBatchRefresh)
            {
                _nextBatchRefresh = now + BatchRefreshInterval;
                AmmoBatch.Find(_target, _batch);
            }
            // A lock needs a fresh press edge, the button let go since the last launch or drop,
            // and the cooldown over.
            if (inputPressedNow && _target != null && !_waitForRelease && now >= _cooldownUntil)
            {
                _locked = true;
                _humRelease = HumRelease;
                _peakFlickSpeed = 0f;           // measure this flick from the start of the lock
                _peakFlickAngle = 0f;
                _hum.Recording = GloveRecordings.Pick(SoundKind.Hum);
                Feedback.Play(FeedbackKind.Lock, controller, palm);
                _line.Flash(1f);
                string batchNote = _batch.Count > 0 ? $" with {_batch.Count} more ammo pickups" : "";
                string weaponNote = _target.WeaponKind != null ? $", weapon: {_target.WeaponKind}" : "";
                Target runnerUp = _targeting.RunnerUp;
                string gapNote = runnerUp != null && runnerUp != _target
                    ? $", next best {runnerUp.Name} by {_targeting.RunnerUpGap:0.0} deg"
                    : "";
                Mod.Trace($"{Side} glove locked onto {_target.Name} ({_target.Shape}, r {_target.Radius:0.00}, {_target.Weight})" +
                    batchNote + weaponNote + gapNote);
            }
        }

        // Squeeze is 0 at the release threshold and 1 at full press, so at an input of 0.675 it is
        // 0.5.
        float squeeze = Mathf.InverseLerp(ReleaseThreshold, 1f, input);
        UpdateVisuals(palm, aim, head.position, squeeze);
        UpdateHum(controller, palm, squeeze);
    }

    /// <summary>The lock hum, louder and higher as the button goes down, with a controller buzz to go with it.</summary>
    private void UpdateHum(BaseController controller, Vector3 palm, float squeeze)
    {
        float humVolume = _locked ? Settings.LockHum.Value / 100f * Sounds.Volume * _hum.RecordingVolume : 0f;
        // Even at no squeeze the hum plays at the 0.12 floor; a full squeeze takes it to 0.52 of
        // the volume and a pitch of 1.15.
        _hum.Update(palm, humVolume * (0.12f + 0.4f * squeeze), 0.9f + 0.25f * squeeze, _humRelease);
        if (_locked) Feedback.Buzz(Index, controller, squeeze);
    }

    /// <summary>The beam and the target glow, for the current hand state.</summary>
    private void UpdateVisuals(Vector3 palm, Vector3 aim, Vector3 eye, float squeeze)
    {
        BeamMode beam = Settings.Beam.Value;
        bool drawLine = _target != null && (beam == BeamMode.Always || beam == BeamMode.Locked && _locked);
        if (drawLine) _lineTarget = _target;
        // The line keeps pointing at the last target while it retracts, until that target is gone.
        Vector3? lineEnd = _lineTarget == null || !_lineTarget.IsAlive || !_lineTarget.IsActive
            ? null
            : _lineTarget.SurfacePointToward(palm);
        _line.Update(drawLine, palm, aim, lineEnd, _locked, eye, squeeze);
        if (!_line.IsShowing) _lineTarget = null;   // it retracted all the way in

        bool confirmed = true;
        float fade = 1f;
        if (_target != null)
        {
            // The target and the rest of its load glow together.
            _glowing.Clear();
            _glowing.Add(_target);
            _glowing.AddRange(_batch);
            confirmed = _locked;
        }
        else fade = Flights.AirborneGlowFrom(this, _glowing);
        if (Settings.Glow.Value && _glowing.Count > 0) ObjectGlow.Show(Index, _glowing, confirmed, fade);
        else ObjectGlow.Hide(Index);
    }

    /// <summary>Between the lock and the launch: the lock holds while the button is held, and the flick launches.</summary>
    private void UpdateLocked(BaseController controller, Hand hand, Transform head, Transform space, Vector3 palm, bool inputHeld, float now)
    {
        Vector3 toTarget = (_target.CenterOfMass - palm).normalized;

        // Letting go or losing the lock keeps the target, so pressing again can lock onto it again
        // at once.
        if (!inputHeld || !_targeting.CanStayLocked(_target, palm))
        {
            LogLockEnd(inputHeld, toTarget);
            Sounds.PlayRelease(palm);   // the lock came apart without a launch
            _locked = false;            // keep the current target; aiming stays unchanged while waiting
            return;
        }

        // The flick is the controller's spin about the axis that FlickAxis picks for this target.
        Vector3 spinAxis = FlickAxis(head, palm, toTarget, controller.transform);
        // A frame without a usable axis is skipped, and the lock holds.
        if (spinAxis == Vector3.zero) return;   // nothing to measure this frame, not a reason to let go
        Vector3 angular = space.TransformDirection(_controllerMotion.AngularVelocity);
        float flickSpeed = Vector3.Dot(angular, spinAxis);
        float flickAngle = Vector3.Angle(angular, spinAxis);
        // When the target is well below the hand, a spin either way counts, so the measured angle
        // is mirrored as well.
        if (toTarget.y < SteepBelow && flickSpeed < 0f)
        {
            // Steeply below the hand, a spin the other way round counts as the flick too.
            flickSpeed = -flickSpeed;
            flickAngle = 180f - flickAngle;
        }
        // The peak only feeds the logs; the launch below is judged on this frame alone.
        if (flickSpeed > _peakFlickSpeed)
        {
            _peakFlickSpeed = flickSpeed;
            _peakFlickAngle = flickAngle;
        }
        // Both the speed and the angle from the axis have to pass in the same frame.
        if (flickSpeed >= Settings.FlickSpeed.Value && flickAngle <= Settings.DirectionTolerance.Value)
            Launch(controller, hand, palm, flickSpeed, flickAngle, toTarget, now);
    }

    /// <summary>The spin the flick is judged on: the axis across the line to the target, blended toward the hand's own axis as
    /// the target sits further below the hand (from <see cref="HandAxisFrom"/> to <see cref="HandAxisTo"/> degrees).</summary>
    private static Vector3 FlickAxis(Transform head, Vector3 palm, Vector3 toTarget, Transform controller)
    {
        Vector3 flickAxis = Vector3.Cross(toTarget, Vector3.up);
        // Positive when the target is below the hand: straight below is 90 and level is 0.
        float elevation = -Mathf.Asin(Mathf.Clamp(toTarget.y, -1f, 1f)) * Mathf.Rad2Deg;
        float handWeight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(HandAxisFrom, HandAxisTo, elevation));
        Vector3 handAxis = Vector3.ProjectOnPlane(controller.right, toTarget);
        // The hand's axis is used only when it is far enough from the line to the target, more
        // than 0.2 of its length off it.
        if (handWeight > 0f && handAxis.sqrMagnitude > 0.2f * 0.2f)
        {
            handAxis.Normalize();
            if (flickAxis.sqrMagnitude < 1e-6f) return handAxis;    // straight down: only the hand's own axis says anything
            Vector3 flick = flickAxis.normalized;
            // It is turned to face the same way as the cross axis, so the blend can't cancel
            // itself out.
            if (Vector3.Dot(handAxis, flick) < 0f) handAxis = -handAxis;
            return Vector3.Lerp(flick, handAxis, handWeight).normalized;
        }
        if (flickAxis.sqrMagnitude < 0.2f * 0.2f)
        {
            // The target is straight above or below, so the cross product collapses. Fall back to the level direction from the
            // head to the palm.
            Vector3 forward = palm - head.position;
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-4f)
            {
                forward = head.forward;
                forward.y = 0f;
            }
            // The sign follows whether the target is above or below, so the spin needed points the
            // same way relative to the player either way.
            flickAxis = Vector3.Cross(toTarget, toTarget.y < 0f ? forward : -forward);
        }
        if (flickAxis.sqrMagnitude <= 1e-6f) return Vector3.zero;
        return flickAxis.normalized;
    }

    /// <summary>Sends the target and its batch to the hand, unless the target has ended up too far out.</summary>
    private void Launch(BaseController controller, Hand hand, Vector3 palm, float flickSpeed, float flickAngle, Vector3 toTarget, float now)
    {
        Target target = _target;
        float dist = Vector3.Distance(target.CenterOfMass, palm);
        // A target can drift up to 1.5 times the scaled max range while locked before the flick
        // refuses it.
        if (dist > Settings.MaxRange.Value * BodyScale.Value * MaxPullShare)
        {
            // Too far out to pull in: drop the lock and wait for the button to be let go.
            Mod.Trace($"{Side} glove, {target.Name}: held too far out at the flick ({(dist * 100f):0} cm), released");
            _target = null;
            _batch.Clear();
            _locked = false;
            // Waiting for a release stops the button that is still held from locking again at
            // once.
            _waitForRelease = true;
            HideVisuals();
            return;
        }

        LaunchResult result = Flights.Launch(target, this, hand, palm, default, 0f, true);
        int batch = LaunchBatch(target, hand, palm, result.FlightTime);

        Feedback.Play(FeedbackKind.Launch, controller, palm);
        // Set before any later fade, so the hum stops quickly rather than over the normal release.
        _humRelease = HumCut;           // the hum drops to silence fast
        _line.Retract(Settings.LineRetractTime.Value);

        string batchNote = batch > 0 ? $" with {batch} more ammo pickups" : "";
        float elevation = -Mathf.Asin(Mathf.Clamp(toTarget.y, -1f, 1f)) * Mathf.Rad2Deg;
        string spinNote = elevation >= HandAxisFrom ? $" ({flickAngle:0} deg off, target {elevation:0} deg below the hand)" : "";
        Mod.Trace($"{Side} glove, {target.Name}: launched, flick {flickSpeed:0} deg/s{spinNote}{batchNote}");
        _target = null;
        _batch.Clear();
        _locked = false;
        _waitForRelease = true;
        _cooldownUntil = now + Settings.Cooldown.Value;
    }

    /// <summary>Launches the rest of the batch after the target, fanned out around the line back to the hand and staggered in
    /// time; returns how many went.</summary>
    private int LaunchBatch(Target target, Hand hand, Vector3 palm, float targetFlightTime)
    {
        if (_batch.Count == 0) return 0;
        Vector3 back = palm - target.CenterOfMass;
        Vector3 fan = Vector3.Cross(Vector3.up, back);
        fan = fan.sqrMagnitude > 1e-6f ? fan.normalized : Vector3.right;
        _launched.Clear();
        _launched.Add(target);
        // The batch is tracked for as long as its slowest flight, counted from the target's.
        float longestFlightTime = targetFlightTime;
        foreach (Target member in _batch)
        {
            // Members that became unusable since the last search are skipped and don't take a
            // place in the fan.
            if (!member.IsAlive || !member.IsActive || member.IsKinematic || !Flights.CanPull(member)) continue;
            // Each step is 2.4 radians, about 137 degrees, so the offsets spread around the line
            // rather than lining up.
            float angle = _launched.Count * 2.4f;
            Vector3 offset = (fan * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle))
                             * (BatchSpread * BodyScale.Value);
            // The stagger grows with the count, so the first extra goes 0.05 s after the target
            // and the next 0.10 s.
            LaunchResult result = Flights.Launch(member, this, hand, palm, offset, BatchStagger * _launched.Count, false);
            longestFlightTime = Mathf.Max(longestFlightTime, result.FlightTime);
            _launched.Add(member);
        }
        if (_launched.Count > 1) AmmoBatch.Track(_launched, longestFlightTime);
        // The target itself is not counted.
        return _launched.Count - 1;
    }

    private void LogLockEnd(bool inputHeld, Vector3 toTarget)
    {
        // Only a release of the button is logged; losing the lock while still held says nothing.
        if (inputHeld) return;
        float elevation = Mathf.Asin(Mathf.Clamp(toTarget.y, -1f, 1f)) * Mathf.Rad2Deg;
        Mod.Trace($"{Side} glove released without launching " +
                   (elevation < 0f ? "- the hand sat above the target" : "- the hand sat below the target"));
    }

    /// <summary>Hide whatever the mod is still showing for this hand — the beam, the glow, the debug cone and the lock hum
    /// — without calling it a launch: shared by the lost-hand clear and the early returns further up.</summary>
    private void HideVisuals()
    {
        _line.Hide();
        _lineTarget = null;
        _hum.FadeOut(_humRelease);
        DebugView.HideCone(Index);
        ObjectGlow.Hide(Index);
    }

    private static float InputValue(float grip, float trigger) => Settings.Input.Value switch
    {
        InputButton.Trigger => trigger,
        InputButton.Either => Mathf.Max(grip, trigger),
        _ => grip,
    };

    /// <summary>Between the thresholds the state stays where it was, so a finger resting near one can't flicker.</summary>
    private static bool IsHeld(float value, bool wasHeld) => wasHeld ? value > ReleaseThreshold : value >= PressThreshold;

    private Vector3 AimDirection(Transform head, Vector3 palm, Transform controller)
    {
        float pitch = Settings.AimPitch.Value;
        // The yaw is mirrored for the left hand, so one setting turns both hands outward the same
        // way.
        float yaw = _isRight ? Settings.AimYaw.Value : -Settings.AimYaw.Value;
        if (Settings.AimFrom.Value == AimSource.Hand)
            // Straight out of the controller, turned by the pitch and yaw settings.
            return controller.rotation * Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;

        Vector3 right = head.right;
        right.y = 0f;
        right = right.sqrMagnitude > 1e-4f ? right.normalized : Vector3.right;

        float scale = BodyScale.Value;
        // The shoulder is guessed from the headset, 0.2 m down and 0.17 m out to the side, both
        // scaled with the body.
        Vector3 shoulder = head.position + Vector3.down * (ShoulderDrop * scale) + right * ((_isRight ? ShoulderOffset : -ShoulderOffset) * scale);
        Vector3 direction = palm - shoulder;
        direction = direction.sqrMagnitude > 1e-4f ? direction.normalized : head.forward;

        // Yaw spins around the vertical; pitch then tilts around the resulting horizontal axis, so it stays level at any yaw.
        direction = Quaternion.AngleAxis(yaw, Vector3.up) * direction;
        Vector3 pitchAxis = Vector3.Cross(direction, Vector3.up);
        // Looking straight up or down leaves no pitch axis, so the pitch is skipped there.
        if (pitchAxis.sqrMagnitude > 1e-4f) direction = Quaternion.AngleAxis(pitch, pitchAxis.normalized) * direction;
        return direction;
    }

    /// <summary>Writes down the rig's object model once: a missing piece there turns into a silent no-op much later, far from
    /// its cause.</summary>
    private static void LogRigOnce(OpenControllerRig rig, Hand hand)
    {
        if (_loggedRig) return;
        _loggedRig = true;
        Mod.Trace("Object model: " + ObjectModel.Describe(rig, hand));
    }
}
