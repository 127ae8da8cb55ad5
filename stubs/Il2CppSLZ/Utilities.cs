// Stand-in for the game's behaviour base and its plain pose value (Il2CppSLZ.Marrow.Utilities).
using UnityEngine;

namespace Il2CppSLZ.Marrow.Utilities;

public class MarrowBehaviour : MonoBehaviour
{
}

public struct SimpleTransform
{
    public Vector3 position;
    public Quaternion rotation;

    public static SimpleTransform Create(Transform transform)
        => new() { position = transform.position, rotation = transform.rotation };

    internal static SimpleTransform Of(Vector3 position, Quaternion rotation)
        => new() { position = position, rotation = rotation };
}
