namespace GravityGloves;

/// <summary>Where the kept things sit.</summary>
internal enum PocketMount
{
    /// <summary>On the back of the shooting hand.</summary>
    Hand,
    /// <summary>Along the forearm.</summary>
    Forearm,
}
