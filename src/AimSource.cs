namespace GravityGloves;

/// <summary>What direction the gun follows once it's locked onto something.</summary>
internal enum AimSource
{
    /// <summary>
    /// Follows the arm, unlike Hand, which follows the back of the hand.
    /// </summary>
    Arm,
    /// <summary>Top (the back) of the shooting hand.</summary>
    Hand,
}
