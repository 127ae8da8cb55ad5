// Stand-in for UnityEngine's GradientAlphaKey (an alpha at a time from 0 to 1), written from the mod's calls.
namespace UnityEngine;

public struct GradientAlphaKey
{
    public float alpha;
    public float time;

    public GradientAlphaKey(float alpha, float time)
    {
        this.alpha = alpha;
        this.time = time;
    }
}
