using HarmonyLib;
using Il2CppSLZ.Marrow;

namespace GravityGloves;

/// <summary>
/// A Force Pull gauntlet keeps its own ideas once a target arrives: holding the button does hover checks and a pull can
/// start. The mod shuts that down while one of its gloves has a reason to keep the hand to itself.
/// </summary>
[HarmonyPatch(typeof(ForcePullGrip), nameof(ForcePullGrip.OnFarHandHoverUpdate))]
internal static class ForcePullHoverPatch
{
    /// <summary>
    /// Returning false skips the game's hover update for this hand only while this glove blocks it.
    /// </summary>
    private static bool Prefix(Hand hand) => !Mod.BlocksForcePull(hand);
}

[HarmonyPatch(typeof(ForcePullGrip), nameof(ForcePullGrip.Pull))]
internal static class ForcePullStartPatch
{
    /// <summary>
    /// Same rule for starting a pull, so a pull can't begin from a hand the glove is using.
    /// </summary>
    private static bool Prefix(Hand hand) => !Mod.BlocksForcePull(hand);
}
