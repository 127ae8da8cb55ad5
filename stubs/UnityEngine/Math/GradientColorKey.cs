// Stand-in for UnityEngine's GradientColorKey (a colour at a time from 0 to 1), written from the mod's calls.
namespace UnityEngine;

public struct GradientColorKey
{
    public Color color;
    public float time;

    public GradientColorKey(Color col, float time)
    {
        color = col;
        this.time = time;
    }
}
