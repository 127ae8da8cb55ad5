// Stand-in for UnityEngine's Gradient (colour and alpha keys over 0 to 1), written from the mod's calls.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Gradient
{
    private GradientColorKey[] _colorKeys = new GradientColorKey[0];
    private GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[0];

    public Gradient() { }

    /// <summary>A copy of the colour keys last given to SetKeys.</summary>
    public Il2CppStructArray<GradientColorKey> colorKeys => _colorKeys.ToArray();

    internal Il2CppStructArray<GradientAlphaKey> alphaKeys => _alphaKeys.ToArray();

    /// <summary>Keeps copies of both key lists, so the caller may reuse its arrays.</summary>
    public void SetKeys(Il2CppStructArray<GradientColorKey> colorKeys, Il2CppStructArray<GradientAlphaKey> alphaKeys)
    {
        _colorKeys = colorKeys.ToArray();
        _alphaKeys = alphaKeys.ToArray();
    }
}
