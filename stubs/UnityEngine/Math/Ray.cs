// Stand-in for UnityEngine's Ray (a start point and a unit direction), written from the mod's calls.
namespace UnityEngine;

public struct Ray
{
    /// <summary>The direction is normalised.</summary>
    public Ray(Vector3 origin, Vector3 direction)
    {
        this.origin = origin;
        this.direction = direction.normalized;
    }

    internal Vector3 origin { get; }

    internal Vector3 direction { get; }
}
