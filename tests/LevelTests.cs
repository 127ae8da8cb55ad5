/*
 * Checks how the gloves behave across a level load and when calls into the game fail. A flicked
 * crate's whoosh is checked before and after the "level" command. A Harmony prefix makes one
 * controller throw, so the left glove is reset while the right hand still locks, flicks and
 * catches, and the number of logged errors is counted. The testing build's traced messages for a
 * lock, a launch, a float and repeated game errors are also checked.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Xunit;

namespace GravityGloves.Tests;

public class LevelTests
{
    /// <summary>The README's lock and flick with the right hand: the crate is in the air after it.</summary>
    private static readonly string[] LockAndFlick =
        ["prop crate 0 1.2 3 mass=2 size=0.3", "hand right 0.2 1.2 0.4", "grip right 1", "wait 0.3", "turn right 60 0.1"];

    /// <summary>
    /// Static, so that the static prefix Fail can reach it; the patch runs for every
    /// BaseController, and only this instance throws.
    /// </summary>
    private static BaseController _broken;

    [Fact]
    public void ALevelLoadDropsTheFlightAndItsSound()
    {
        using var game = new Game(LockAndFlick);
        game.Do("wait 0.1");
        Assert.Contains("playing: Gravity Gloves Whoosh", game.Host.State());
        game.Do("level", "wait 0.05");
        Assert.Contains("playing: nothing", game.Host.State());
    }

    [Fact]
    public void AThrowingGloveIsResetWhileTheOtherPullsAndOnlyFiveErrorsAreLogged()
    {
        using var game = new Game("prop crate 0 1.2 3 mass=2 size=0.3", "hand left -0.2 1.2 0.4", "grip left 1", "wait 0.3");
        // The left glove has locked onto the crate before the controller breaks.
        Assert.DoesNotContain("Left beam: none", game.Host.State());
        // The left controller fails when its glove reads the trigger, as a call into the game can.
        var harmony = new Harmony("GravityGloves.Tests.Broken");
        // The prefix runs before every GetIndexCurlAxis call. It returns void, so any controller
        // that does not throw still reaches the real method.
        harmony.Patch(AccessTools.Method(typeof(BaseController), nameof(BaseController.GetIndexCurlAxis)),
            prefix: new HarmonyMethod(typeof(LevelTests), nameof(Fail)));
        _broken = game.Host.Controllers[0];
        try
        {
            game.Do("wait 0.1");
            Assert.Contains("Left beam: none", game.Host.State());
            // LockAndFlick[1..] skips the prop line because the crate already exists. The right
            // hand then locks and flicks, lets go, and grips again after 0.5 s to catch the crate.
            game.Do([.. LockAndFlick[1..], "grip right 0", "wait 0.5", "grip right 1", "wait 0.3"]);
        }
        finally
        {
            // Unpatching in finally keeps the throwing prefix from reaching later tests in the
            // same process, even when an assertion fails.
            harmony.UnpatchAll(harmony.Id);
        }
        Assert.Contains("held by right hand", game.Host.State());
        // Split returns one more piece than there are matches. Five logged errors give six pieces,
        // so the count is 6 - 1 = 5.
        Assert.Equal(5, game.Output.ToString().Split("[Error] System.InvalidOperationException: controller lost").Length - 1);
    }

    private static void Fail(BaseController __instance)
    {
        if (__instance == _broken) throw new InvalidOperationException("controller lost");
    }

    [Fact]
    public void TheTestingBuildTracesALockFlightAndFloatAndSummarisesRepeatedGameErrors()
    {
        using var game = new Game(LockAndFlick);
        game.Do("grip right 0", "wait 1", "error Boom", "error Boom", "level");
        string output = game.Output.ToString();
        Assert.Contains("Right glove locked onto crate", output);
        Assert.Contains("Right glove, crate: launched", output);
        Assert.Contains("crate floated", output);
        Assert.Contains("Game error repeated 2 times in that level: Boom", output);
    }
}
