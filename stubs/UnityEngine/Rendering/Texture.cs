// Stand-in for UnityEngine.Texture and Texture2D: filter and wrap modes, and for a Texture2D the
// pixels it is given, kept (rows from the bottom). Nothing is uploaded.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum TextureFormat
{
    RGBA32 = 4,
}

public enum TextureWrapMode
{
    Repeat = 0,
    Clamp = 1,
}

public enum FilterMode
{
    Point = 0,
    Bilinear = 1,
}

public class Texture : Object
{
    protected Texture() { }


    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

    public TextureWrapMode wrapModeU { get; set; }

    public TextureWrapMode wrapModeV { get; set; }
}

public sealed class Texture2D : Texture
{
    private Color[] _pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        _pixels = new Color[width * height];
    }

    /// <summary>Copies in width times height colours, row by row from the bottom.</summary>
    public void SetPixels(Il2CppStructArray<Color> colors)
    {
        if (colors == null || colors.Length < _pixels.Length)
            throw new ArgumentException("Texture2D.SetPixels: the array must hold at least width * height colours");
        _pixels = colors.Take(_pixels.Length).ToArray();
    }

    /// <summary>Unity's upload to the graphics card; nothing to do here.</summary>
    public void Apply() { }
}
