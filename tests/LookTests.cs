/*
 * Checks that the look settings reach the scene: glow colour and alpha, beam length and colour,
 * sparks, cone and the debug path. It also checks which shader each glow style uses, and how long
 * a pulled crate keeps glowing in flight. Each test runs a settings script followed by a lock onto
 * a crate, then reads renderers through GameHost.
 */
using GravityGloves.Example;
using UnityEngine;
using Xunit;

namespace GravityGloves.Tests;

public class LookTests
{
    /// <summary>The right glove locked onto a crate 2.6 m away.</summary>
    private static readonly string[] Locked = ["set Gloves = Right", "prop crate 0 1.2 3", "hand right 0.2 1.2 0.4", "wait 0.1", "grip right 1", "wait 0.2"];

    private static Renderer Glow() => GameHost.Glow(GameHost.Find("crate"));

    /// <summary>
    /// True if any renderer with that name is enabled; a disabled renderer with that name does not
    /// count.
    /// </summary>
    private static bool Shows(string name) => GameHost.Every<Renderer>().Any(r => r.name == name && r.enabled);

    [Fact]
    public void ColourIntensityLengthSparksAndDebugViewShowAsSet()
    {
        using var game = new Game(["set Colour hue (deg) = 210", "set Colour saturation (%) = 50", "set Glow intensity (%) = 100",
            "set Line length (%) = 100", "set Debug view = true", .. Locked]);
        Color glow = Glow().sharedMaterial.color;
        // Each channel is rounded to two places so the float colour can be compared with a plain
        // tuple.
        Assert.Equal((0.55, 0.8, 1.0), (Math.Round(glow.r, 2), Math.Round(glow.g, 2), Math.Round(glow.b, 2)));
        Assert.InRange(glow.a, 0.24f, 0.3f);
        LineRenderer beam = game.Host.Beam(1);
        // At 100% line length, the beam's last point must lie within 0.2 m of the crate at (0,
        // 1.2, 3).
        Assert.InRange(Vector3.Distance(beam.GetPosition(beam.positionCount - 1), new Vector3(0f, 1.2f, 3f)), 0f, 0.2f);
        // With hue 210 the first gradient key must have more blue than red.
        Assert.True(beam.colorGradient.colorKeys[0].color.b > beam.colorGradient.colorKeys[0].color.r);
        Assert.True(Shows("Gravity Gloves Sparks"));
        Assert.True(Shows("Gravity Gloves Cone"));
        // The path only shows after a flick, so it is checked after the turn.
        game.Do("turn right 60 0.1", "wait 0.05");
        Assert.True(Shows("Gravity Gloves Path"));
    }

    [Theory]
    [InlineData("Standard", "Universal Render Pipeline/Particles/Unlit")]
    [InlineData("Additive", "Hidden/Internal-Colored")]
    [InlineData("Hologram", "SLZ/Hologram Depth fade")]
    public void GlowStyleDecidesWhatTheGlowIsDrawnWith(string style, string shader)
    {
        // The spawn gun brings the game's hologram shader with its screen.
        using var game = new Game(["prop gun 3 1.2 0 gun=spawn", $"set Glow style = {style}", .. Locked]);
        Assert.Equal(shader, Glow().sharedMaterial.shader.name);
    }

    [Theory]
    [InlineData(70, true)]
    [InlineData(0, false)]
    public void GlowInFlightKeepsAPulledObjectGlowingForItsShareOfTheFlight(int percent, bool glowsAfterTheFlick)
    {
        // After the flick and 0.05 s, the crate glows at 70% but not at 0%.
        using var game = new Game([$"set Glow in flight (%) = {percent}", .. Locked, "turn right 60 0.1", "wait 0.05"]);
        Assert.Equal(glowsAfterTheFlick, GameHost.Glows(GameHost.Find("crate")));
        // After another 0.35 s, neither setting still shows a glow.
        game.Do("wait 0.35");
        Assert.False(GameHost.Glows(GameHost.Find("crate")));
    }
}
