using UnityEngine;

namespace GravityGloves;

internal static class Ballistics
{
  // The velocity that carries a body from start to target in the given
  // time under constant gravity.
  public static Vector3 LaunchVelocity(Vector3 start, Vector3 target, Vector3 gravity, float time)
  {
    // From target = start + v t + g t^2 / 2 solved for v; time must be nonzero.
    return (target - start - 0.5f * time * time * gravity) / time;
  }
}
