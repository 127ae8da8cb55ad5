using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace GravityGloves;

/// <summary>Haptic + sound cues, gated by the player's strength settings. Buzzes are rate limited so a button held from one
/// frame to the next cannot vibrate the controller continuously.</summary>
internal static class Feedback
{
    private const float MinPulse = 0.01f;
    private const float BuzzInterval = 0.05f;
    // Several props can come within catch range on one frame. One thump per prop would pile up
    // overlapping bangs, so impacts are spaced out rather than piled on.
    private const float CatchSpacing = 0.15f;

    private static readonly float[] NextBuzz = new float[2];
    private static readonly float[] NextCatch = new float[2];

    private static bool _loggedHaptics;

    /// <summary>
    /// The setting is a percentage, so 50 becomes 0.5 and 0 disables all haptics.
    /// </summary>
    private static float HapticStrength => Settings.HapticStrength.Value / 100f;

    public static void Play(FeedbackKind kind, BaseController controller, Vector3 position)
    {
        PlayHaptic(kind, controller);
        Sounds.Play(kind, position);
    }

    /// <summary>A subtle tick when a cast first lands on a target.</summary>
    public static void Tick(BaseController? controller)
    {
        var haptor = controller != null ? controller.haptor : null;
        if (haptor == null || HapticStrength <= 0) return;
        // This matches the Select case in PlayHaptic: half a tap at subtle amplitude.
        Send(haptor, haptor.hap_tap_duration * 0.5f, haptor.hap_tap_frequency, haptor.hap_subtle_amplitude * HapticStrength);
    }

    /// <summary>A short tick whose strength and length come from the reach tick settings.</summary>
    public static void ReachTick(BaseController? controller)
    {
        var haptor = controller != null ? controller.haptor : null;
        var strength = HapticStrength * Settings.ReachTick.Value / 100f;
        if (haptor == null || strength <= 0) return;
        Send(haptor, Settings.ReachTickLength.Value / 1000f, haptor.hap_tap_frequency, haptor.hap_tap_amplitude * strength);
    }

    /// <summary>A low, rate limited hum scaled by the pocket hum setting.</summary>
    public static void PocketHum(int hand, BaseController? controller)
    {
        var strength = HapticStrength * Settings.PocketHum.Value / 100f;
        var now = Time.unscaledTime;
        // PocketHum and Buzz share NextBuzz, so together they send at most one pulse per hand
        // every 0.05 s.
        if (strength <= 0 || controller == null || now < NextBuzz[hand]) return;
        var haptor = controller.haptor;
        if (haptor == null) return;
        // Unscaled time keeps the rate limit working when the game slows time or pauses it.
        NextBuzz[hand] = now + BuzzInterval;

        Send(haptor, 0.08f, 60f, 0.035f * strength);
    }

    /// <summary>A short buzz once a cast has a live target, rising with the squeeze: a way to feel lock-on when the prop
    /// is out of sight.</summary>
    public static void Buzz(int hand, BaseController? controller, float squeeze)
    {
        var strength = HapticStrength * Settings.LockVibration.Value / 100f;
        var now = Time.unscaledTime;
        if (strength <= 0 || controller == null || now < NextBuzz[hand]) return;
        var haptor = controller.haptor;
        if (haptor == null) return;
        NextBuzz[hand] = now + BuzzInterval;

        // Squeeze 0 gives 80 Hz at 0.02, and squeeze 1 gives 140 Hz at 0.12, both before the
        // strength scale.
        Send(haptor, 0.08f, 80f + 60f * squeeze, (0.02f + 0.1f * squeeze) * strength);
    }

    /// <summary>The physical answer to a prop arriving in the hand. Pitched down and longer for heavier targets, in both channels;
    /// spaced out because a burst of captures would otherwise stack into a wall of overlapping knocks.</summary>
    public static void Catch(Hand hand, Target target)
    {
        var level = Settings.CatchThump.Value / 100f;
        // The sound is gated only by the catch level, so a zero haptic strength still lets the
        // catch sound play.
        if (hand == null || level <= 0) return;

        var index = IndexOf(hand);
        var now = Time.unscaledTime;
        // A catch inside the 0.15 s spacing is dropped entirely, with neither sound nor vibration.
        // It is not queued.
        if (now < NextCatch[index]) return;
        NextCatch[index] = now + CatchSpacing;

        var heaviness = Heaviness.Of(target.Mass);
        var controller = hand.Controller;
        var haptor = controller != null ? controller.haptor : null;
        var strength = HapticStrength * level;
        if (haptor != null && strength > 0)
        {
            // Pitched down as it gets heavy: a dumbbell ought to feel like it hits.
            Send(haptor, 0.07f + 0.10f * heaviness, haptor.hap_knock_frequency / (1f + 0.4f * heaviness), (0.45f + 0.4f * heaviness) * strength);
        }

        Sounds.PlayCatch(GloveHand.PalmPosition(hand), level, heaviness);
    }

    private static void PlayHaptic(FeedbackKind kind, BaseController controller)
    {
        var strength = HapticStrength;
        var haptor = controller.haptor;
        if (strength <= 0 || haptor == null) return;

        LogPresetsOnce(haptor);

        switch (kind)
        {
            case FeedbackKind.Select:
                Send(haptor, haptor.hap_tap_duration * 0.5f, haptor.hap_tap_frequency, haptor.hap_subtle_amplitude * strength);
                break;
            case FeedbackKind.Lock:
                Send(haptor, haptor.hap_tap_duration, haptor.hap_tap_frequency, haptor.hap_tap_amplitude * strength);
                break;
            default:
                Send(haptor, haptor.hap_knock_duration, haptor.hap_knock_frequency, haptor.hap_knock_amplitude * strength);
                break;
        }
    }

    private static int IndexOf(Hand hand)
    {
        var right = Player.RightHand;
        // Native objects are compared by pointer because separate wrappers can refer to the same
        // hand. Anything other than the right hand maps to index 0.
        return right != null && right.Pointer == hand.Pointer ? 1 : 0;
    }

    private static void Send(Haptor haptor, float duration, float frequency, float amplitude)
    {
        // The duration is floored at 0.01 s so that very short pulses still register, and the
        // amplitude is clamped into the 0 to 1 range.
        haptor.SENDHAPTIC(0, Mathf.Max(duration, MinPulse), frequency, Mathf.Clamp01(amplitude));
    }

    private static void LogPresetsOnce(Haptor haptor)
    {
        if (_loggedHaptics) return;
        _loggedHaptics = true;
        Mod.Trace($"Haptic presets: tap {haptor.hap_tap_duration:0.000} s at {haptor.hap_tap_frequency:0} Hz, "
            + $"amplitude {haptor.hap_tap_amplitude:0.00} (subtle {haptor.hap_subtle_amplitude:0.00}); knock "
            + $"{haptor.hap_knock_duration:0.000} s at {haptor.hap_knock_frequency:0} Hz, amplitude {haptor.hap_knock_amplitude:0.00}");
    }
}
