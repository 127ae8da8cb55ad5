namespace GravityGloves;

/// <summary>Which hands the pull applies to.</summary>
internal enum HandChoice
{
    /// <summary>
    /// Both is the default value. Off means the pull applies to neither hand.
    /// </summary>
    Both,
    Left,
    Right,
    Off,
}
