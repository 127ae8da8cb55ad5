/*
 * Drives the glove mod through script lines in the example host and checks what becomes of a
 * pulled object. It checks that the object reaches and turns to the palm, follows the hand, floats
 * and falls, is aimed by hand prediction, gives catch sounds and haptics, waits out a relock
 * delay, is grabbed on a grip press and carries nearby ammo with it. Most tests begin from the
 * shared Pull lines, then go on with Game.Do and read positions, host state and console output.
 */
using GravityGloves.Example;
using UnityEngine;
using Xunit;

namespace GravityGloves.Tests;

public class FlightTests
{
    /// <summary>README's example up to the flick: the right glove locks onto a crate 2.6 m ahead and pulls it.</summary>
    private static readonly string[] Pull =
    [
        "set Gloves = Right", "prop crate 0 1.2 3 mass=2 size=0.3", "hand right 0.2 1.2 0.4", "grip right 1", "wait 0.3",
        "turn right 60 0.1", "grip right 0",
    ];

    /// <summary>
    /// Hands[1] is the hand the script lines call right.
    /// </summary>
    private static Vector3 Palm(Game game) => game.Host.Hands[1].palmPositionTransform.position;

    [Fact]
    public void PulledObjectFollowsTheMovedHandTurnsIntoItsGripFloatsFollowingHalfTheHandThenDrops()
    {
        // The Float time setting comes before Pull, so it is in force when the pull starts; the
        // hand is then moved and 1.4 s pass, long enough for the crate to arrive.
        using var game = new Game(["set Float time (s) = 2", .. Pull, "hand right 0.4 1.3 0.4", "wait 1.4"]);
        Transform crate = GameHost.Find("crate").transform;
        Vector3 arrived = crate.position;
        Assert.True(Vector3.Distance(arrived, Palm(game)) < 0.1f, $"{arrived} is not at the palm");
        Assert.True(Quaternion.Angle(crate.rotation, game.Host.Hands[1].transform.rotation) < 5f);
        game.Do("hand right 0.8 1.3 0.4", "wait 0.5");
        // The hand moved 0.4 m along x, so following half the hand means about 0.2 m, checked with
        // 0.05 m either way.
        Assert.InRange(crate.position.x - arrived.x, 0.15f, 0.25f);
        Assert.DoesNotContain("before it fell", game.Output.ToString());
        game.Do("wait 1.5");
        // The 2.00 s in the message matches the Float time of 2 set at the start.
        Assert.Contains("crate floated 2.00 s before it fell", game.Output.ToString());
        Assert.True(crate.position.y < 1f);
    }

    [Theory]
    [InlineData(100, true)]
    [InlineData(0, false)]
    public void UnguidedFlightAimsWhereTheWalkingPlayersHandWillBeByHandPrediction(int prediction, bool meetsTheHand)
    {
        // Hand tracking, slowdown and float time are zeroed, so only prediction can steer the
        // flight while the player walks 1.5 m sideways. At 100 % the crate ends within 0.2 m of
        // the palm along x, and at 0 % it misses.
        using var game = new Game("set Gloves = Right", "set Hand tracking (%) = 0", "set Slowdown amount (%) = 0",
            "set Float time (s) = 0", $"set Hand prediction (%) = {prediction}", "prop crate 0 1.2 4 mass=2 size=0.3",
            "hand right 0.2 1.2 0.4", "wait 0.1", "grip right 1", "wait 0.3", "walk 1.5 0", "wait 0.3",
            "turn right 60 0.1", "grip right 0", "wait 0.55");
        float miss = Mathf.Abs(GameHost.Find("crate").transform.position.x - Palm(game).x);
        Assert.Equal(meetsTheHand, miss < 0.2f);
    }

    [Fact]
    public void ReachTickThenTheGameGrabOnArrivalGivesTheCatchThumpAndHaptic()
    {
        using var game = new Game([.. Pull, "wait 0.5"]);
        // After the pull and 0.5 s the 0.150 s, 150 Hz pulse has been sent; the catch then adds a
        // 0.070 s, 60 Hz one.
        Assert.Contains("Right haptic: 0.150 s at 150 Hz", game.Host.State());
        game.Do("grab right crate", "wait 0.05");
        string state = game.Host.State();
        Assert.Contains("held by right hand", state);
        Assert.Contains("Gravity Gloves Catch", state);
        Assert.Contains("Right haptic: 0.070 s at 60 Hz", state);
        Assert.Contains("crate was caught", game.Output.ToString());
    }

    [Fact]
    public void UncaughtObjectCannotBeLockedAgainUntilPullAgainAfter()
    {
        // The crate floats a moment at the hand and falls; the hand, held above it, points down its fall.
        using var game = new Game(["set Pull again after (s) = 1", .. Pull, "wait 1", "head 0 1.7 0 0 80", "hand right 0.2 3 0.44 0 90",
            "grip right 1", "wait 0.1", "grip right 0", "wait 1"]);
        // Only output after the first "launched" is searched, since Pull's own lock comes before
        // it; with Pull again after set to 1 s, the first grip, about 1.1 s after the launch, must
        // not lock.
        Assert.DoesNotContain("locked onto crate", game.Output.ToString().Split("launched")[1]);
        game.Do("grip right 1", "wait 0.1");
        // A further grip after 0.1 s more does lock the crate again.
        Assert.Contains("locked onto crate", game.Output.ToString().Split("launched")[1]);
    }

    [Fact]
    public void GripPressedAsTheObjectArrivesGrabsItThroughTheGame()
    {
        using var game = new Game([.. Pull, "wait 0.5", "grip right 1", "wait 0.6"]);
        Assert.Contains("crate was caught by grab assist", game.Output.ToString());
        Assert.Contains("caught by crate: the palm came to 0 cm from where it touched", game.Output.ToString());
        Assert.True(GameHost.Holds(game.Host.Hands[1], GameHost.Find("crate")));
    }

    [Fact]
    public void AmmoNearTheTargetFliesWithItAndIsCollectedWithIt()
    {
        // Three light ammo boxes sit within 0.2 m across of one another, and far sits 1.5 m to the
        // side, so only the first three should count as near the target.
        using var game = new Game("set Gloves = Right", "prop box1 0 1.2 3 mass=0.2 size=0.1 ammo",
            "prop box2 0.2 1.2 3 mass=0.2 size=0.1 ammo", "prop box3 -0.2 1.3 3.1 mass=0.2 size=0.1 ammo",
            "prop far 1.5 1.2 3 mass=0.2 size=0.1 ammo", "hand right 0.2 1.2 0.4", "grip right 1", "wait 0.3",
            "turn right 60 0.1", "grip right 0", "wait 0.5");
        // Each started at z 3 or beyond, so z under 1 means it flew toward the player.
        Assert.All(["box1", "box2", "box3"], name => Assert.True(GameHost.Find(name).transform.position.z < 1f));
        game.Do("grip right 1", "wait 0.1");
        // An inactive object is how collected ammo shows here, while far stays active.
        Assert.All(["box1", "box2", "box3"], name => Assert.False(GameHost.Find(name).gameObject.activeSelf));
        Assert.True(GameHost.Find("far").gameObject.activeSelf);
    }
}
