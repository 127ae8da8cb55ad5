namespace GravityGloves;

/// <summary>Which gun beat a glow flash follows.</summary>
internal enum FeedbackKind
{
    /// <summary>Picked something up.</summary>
    Select,
    /// <summary>Locked on.</summary>
    Lock,
    /// <summary>Parted with it.</summary>
    Launch,
}
