// Stand-in for UnityEngine's Vector2 (the mod only builds texture coordinates), written from the mod's calls.
namespace UnityEngine;

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}
