using UnityEngine;

namespace GravityGloves;

/// <summary>
/// The stock palette is orange. This turns its hues elsewhere while keeping each colour's own value,
/// so the nest reads as the chosen colour and nothing else changes: pale parts stay pale, shading in
/// the paint stays where it was, and the see-through overlap keeps its colour and its fade.
/// </summary>
internal static class Palette
{
    /// <summary>
    /// The stock palette's hue in degrees; a chosen hue of 30 with full saturation leaves colours
    /// untouched.
    /// </summary>
    private const float BaseHue = 30f;

    public static Color Apply(Color color) =>
        Apply(color, Settings.ColourHue.Value, Settings.ColourSaturation.Value);

    /// <summary>The pocket's own colour, or the nest's own when the pocket was never given one.</summary>
    public static Color Pocket(Color color)
    {
        if (!Settings.PocketOwnColour.Value) return Apply(color);

        return Apply(color, Settings.PocketHue.Value, Settings.PocketSaturation.Value);
    }

    private static Color Apply(Color color, int hue, int saturationPercent)
    {
        // For example, a chosen hue of 210 gives a shift of 0.5, turning orange to its opposite.
        var shift = (hue - BaseHue) / 360f;
        var scale = saturationPercent / 100f;
        if (shift == 0f && scale >= 1f) return color;

        ToHsv(color, out var h, out var s, out var v);
        var shifted = FromHsv(Mathf.Repeat(h + shift, 1f), s * scale, v);
        // Alpha is carried over, since the HSV round trip rebuilds the colour opaque.
        shifted.a = color.a;
        return shifted;
    }

    private static void ToHsv(Color color, out float h, out float s, out float v)
    {
        var max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        var min = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
        var change = max - min;
        v = max;
        s = max > 0f ? change / max : 0f;

        if (change <= 0f)
        {
            h = 0f;
        }
        else if (max == color.r)
        {
            // Repeat wraps negative red-sector hues into 0 to 1, for example magenta to about
            // 0.83.
            h = Mathf.Repeat(((color.g - color.b) / change) / 6f, 1f);
        }
        else if (max == color.g)
        {
            h = ((color.b - color.r) / change + 2f) / 6f;
        }
        else
        {
            h = ((color.r - color.g) / change + 4f) / 6f;
        }
    }

    private static Color FromHsv(float h, float s, float v)
    {
        var c = h * 6f;
        // The modulo keeps a hue of exactly 1 in sector 0 instead of an out-of-range sector 6.
        var i = Mathf.FloorToInt(c) % 6;
        var f = c - Mathf.Floor(c);

        var p = v * (1f - s);
        var q = v * (1f - s * f);
        var t = v * (1f - s * (1f - f));

        return i switch
        {
            0 => new Color(v, t, p),
            1 => new Color(q, v, p),
            2 => new Color(p, v, t),
            3 => new Color(p, q, v),
            4 => new Color(t, p, v),
            _ => new Color(v, p, q),
        };
    }
}
