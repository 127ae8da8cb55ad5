namespace GravityGloves;

/// <summary>When the beam draws.</summary>
internal enum BeamMode
{
    /// <summary>
    /// Draws whether or not anything is locked on.
    /// </summary>
    Always,
    /// <summary>Only while actually locked onto a target.</summary>
    Locked,
    /// <summary>Never.</summary>
    Off,
}
