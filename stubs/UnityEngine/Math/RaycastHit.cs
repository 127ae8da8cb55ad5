// Stand-in for UnityEngine's RaycastHit (what a ray or sweep struck), written from the mod's calls.
namespace UnityEngine;

public struct RaycastHit
{
    public Collider collider { get; set; }

    public Vector3 point { get; set; }

    public float distance { get; set; }
}
