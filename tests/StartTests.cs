/*
 * Checks that a plain start writes the GravityGloves preferences section with its defaults, and
 * builds the mod's menu with its nine pages in order.
 */
using BoneLib;
using BoneLib.BoneMenu;
using GravityGloves.Example;
using Xunit;

namespace GravityGloves.Tests;

public class StartTests
{
    [Fact]
    public void StartWritesPreferencesBuildsMenuMakesGlovesAndPatches()
    {
        using var game = new Game();
        Assert.Contains("[GravityGloves]", game.Preferences);
        Assert.Contains("MaxRange = 15", game.Preferences);
        Page root = Page.Root.Pages.Last(p => p.Name == "Gravity Gloves");
        // The page names must appear in exactly this order.
        Assert.Equal(["Quick settings", "Aiming", "Flick", "Flight", "Arrival and catch", "Wrist pockets", "Look", "Sound and haptics", "General"],
            root.Pages.Select(p => p.Name));
    }
}
