using UnityEngine;

namespace GravityGloves;

// How much a pulled object counts as heavy, from its mass: none up to LightMass, rising with the
// logarithm of the mass to full at HeavyMass, scaled by the weight setting.
internal static class Heaviness
{
    // How light an object has to be before it counts as not heavy at all, and how heavy before
    // it counts fully.
    private const float LightMass = 3f;
    private const float HeavyMass = 30f;

    public static float Of(float mass)
    {
        // The weight setting is a percentage.
        const float maxWeight = 100f;
        var scale = Settings.Weight.Value / maxWeight;
        // No heaviness at or under LightMass, or with the setting at zero.
        if (scale <= 0f || mass <= LightMass) return 0f;
        // The log of the mass ratio, normalised so that 3 kg gives 0 and 30 kg gives 1; 9.5 kg
        // gives about 0.5.
        var logs = Mathf.Log(mass / LightMass) / Mathf.Log(HeavyMass / LightMass);
        return scale * Mathf.Clamp01(logs);
    }

    // How much longer the pull lasts for a heavy object.
    public static float TimeScale(float heaviness) => 1f + 0.6f * heaviness;

    // How much of the pull's arc is kept for a heavy object.
    public static float ArcScale(float heaviness) => 1f / (1f + 0.8f * heaviness);
}
