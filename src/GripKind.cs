namespace GravityGloves;

/// <summary>What a held entity is in terms of grips.</summary>
internal enum GripKind
{
    /// <summary>
    /// Declared first, so Fixed is the enum's default value.
    /// </summary>
    Fixed,
    Handle,
    Surface,
}
