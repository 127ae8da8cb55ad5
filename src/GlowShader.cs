namespace GravityGloves;

/// <summary>How the feedback flash glows.</summary>
internal enum GlowShader
{
    /// <summary>
    /// Declared first, so Standard is the enum's default value.
    /// </summary>
    Standard,
    Additive,
    Hologram,
}
