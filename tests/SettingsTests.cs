/*
 * Checks that settings are written to the MelonPreferences file, shown on every BoneMenu page that
 * holds them, and read back after a restart. It also covers hand-edited values beyond their
 * limits, which are clamped, and resetting to defaults. Finally, it checks that with Gloves set to
 * Left the right hand does nothing and only the left can lock, flick and catch.
 */
using BoneLib.BoneMenu;
using Xunit;

namespace GravityGloves.Tests;

public class SettingsTests
{
    /// <summary>
    /// A relative path, written directly by the hand-edit test before it restarts.
    /// </summary>
    private const string PreferencesFile = "UserData/MelonPreferences.cfg";

    /// <summary>The element of that name on that page of the mod's latest menu.</summary>
    private static T On<T>(string page, string name) where T : Element
        => Page.Root.Pages.Last(p => p.Name == "Gravity Gloves").Pages.First(p => p.Name == page)
            .Elements.OfType<T>().First(e => e.Name == name);

    [Fact]
    public void AChangeIsSavedShownOnEveryPageAndLoadedAtTheNextStart()
    {
        using var game = new Game("set Max range (m) = 20", "set Gloves = Left");
        // The trailing newline keeps a longer value such as 200 from matching.
        Assert.Contains("MaxRange = 20\n", game.Preferences);
        Assert.Contains("Gloves = \"Left\"\n", game.Preferences);
        Assert.Equal(20f, On<FloatElement>("Aiming", "Max range (m)").Value);
        Assert.Equal("Left", On<EnumElement>("General", "Gloves").Value.ToString());

        game.Restart();
        // After the restart the values come from the file, and the Quick settings page shows them
        // too.
        Assert.Equal(20f, On<FloatElement>("Quick settings", "Max range (m)").Value);
        Assert.Equal("Left", On<EnumElement>("Quick settings", "Gloves").Value.ToString());
    }

    [Fact]
    public void AHandEditedValueOutOfRangeReadsAsItsLimit()
    {
        using var game = new Game();
        // The Replace calls only change anything if the default lines "MaxRange = 15" and
        // "ConeAngle = 11" are in the file. Here 500 is read as the upper limit 30 and 0 as the
        // lower limit 2.
        File.WriteAllText(PreferencesFile, game.Preferences.Replace("MaxRange = 15\n", "MaxRange = 500\n")
            .Replace("ConeAngle = 11\n", "ConeAngle = 0\n"));
        game.Restart();
        Assert.Equal(30f, On<FloatElement>("Aiming", "Max range (m)").Value);
        Assert.Equal(2, On<IntElement>("Aiming", "Cone angle (deg)").Value);
    }

    [Fact]
    public void ResetToDefaultsPutsEverySettingBackAndSavesThem()
    {
        // The changes are made first, so that the reset has values to undo.
        using var game = new Game("set Max range (m) = 20", "set Gloves = Off", "set Glow = false", "press Reset to defaults");
        Assert.Contains("MaxRange = 15\n", game.Preferences);
        Assert.Contains("Gloves = \"Both\"\n", game.Preferences);
        Assert.Contains("Glow = true\n", game.Preferences);
        Assert.Equal(15f, On<FloatElement>("Aiming", "Max range (m)").Value);
        Assert.Equal("Both", On<EnumElement>("General", "Gloves").Value.ToString());
        Assert.True(On<BoolElement>("Look", "Glow").Value);
    }

    [Fact]
    public void WithGlovesOnLeftOnlyTheLeftHandPulls()
    {
        using var game = new Game("set Gloves = Left", "prop crate 0 1.2 3 mass=2 size=0.3",
            "hand right 0.2 1.2 0.4", "grip right 1", "wait 0.3", "turn right 60 0.1", "grip right 0", "wait 0.5");
        Assert.DoesNotContain("Right glove locked", game.Output.ToString());
        // The crate never moved: it is at its starting point with speed zero.
        Assert.Contains("prop crate: at (0.00, 1.20, 3.00), speed 0.00", game.Host.State());

        game.Do("hand left -0.2 1.2 0.4", "grip left 1", "wait 0.3", "turn left 60 0.1", "grip left 0", "wait 0.5", "grip left 1", "wait 0.3");
        Assert.Contains("held by left hand", game.Host.State());
    }
}
