// Stand-in for UnityEngine's Color (red, green, blue and alpha from 0 to 1), written from the mod's calls.
using System;

namespace UnityEngine;

public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    /// <summary>An opaque colour.</summary>
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color red => new(1f, 0f, 0f, 1f);
    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color clear => new(0f, 0f, 0f, 0f);

    /// <summary>The colour moved from sRGB gamma to linear space; alpha is kept.</summary>
    public Color linear => new(ToLinear(r), ToLinear(g), ToLinear(b), a);

    private static float ToLinear(float c) =>
        c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055) / 1.055, 2.4);
}
