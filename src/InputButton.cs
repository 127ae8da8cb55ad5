namespace GravityGloves;

/// <summary>Which button arms the beam.</summary>
internal enum InputButton
{
    /// <summary>
    /// Grip is declared first, so it is the enum's default value.
    /// </summary>
    Grip,
    Trigger,
    /// <summary>
    /// Either of the two buttons arms the beam.
    /// </summary>
    Either,
}
