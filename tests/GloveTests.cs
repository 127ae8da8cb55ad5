/*
 * Checks the glove's aiming and lock through script lines in the example host. It covers selection
 * with glow, sound, tap and beam; the aiming limits; item priority and stickiness; lock by button
 * and thresholds; cooldown; the flick and what it launches; weight and ceiling effects on the arc;
 * and the game's force pull being held off. Aimed and Flicked are prefixes that tests extend with
 * their own lines, and the static helpers read props, audio sources and the right controller's
 * last haptic pulse from the live host.
 */
using GravityGloves.Example;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace GravityGloves.Tests;

public class GloveTests
{
    /// <summary>The right glove only, with the right hand pointing at a crate 2.6 m away.</summary>
    private static readonly string[] Aimed = ["set Gloves = Right", "prop crate 0 1.2 3", "hand right 0.2 1.2 0.4", "wait 0.1"];

    /// <summary>Aimed, then locked with the grip and flicked up.</summary>
    private static readonly string[] Flicked = [.. Aimed, "grip right 1", "wait 0.1", "turn right 60 0.1"];

    /// <summary>
    /// Asks the host whether the named prop shows the selection glow.
    /// </summary>
    private static bool Glows(string prop) => GameHost.Glows(GameHost.Find(prop));

    /// <summary>
    /// A speed of 0 means the prop has not been launched or pulled.
    /// </summary>
    private static float Speed(string prop) => GameHost.Find(prop).GetComponent<Rigidbody>().velocity.magnitude;

    /// <summary>Whether a sound was started in this level (one-shots stay behind once done).</summary>
    private static bool Played(string clip) => GameHost.Every<AudioSource>().Any(s => s.clip != null && s.clip.name.StartsWith(clip));

    /// <summary>
    /// Unlike Played, this needs the source to be playing now, as for the looping hum and the
    /// whoosh.
    /// </summary>
    private static bool Playing(string clip) => GameHost.Every<AudioSource>().Any(s => s.isPlaying && s.clip.name.StartsWith(clip));

    /// <summary>The lock's buzz (80-140 Hz for 0.08 s, every 0.05 s) was sent within the last buzz interval.</summary>
    private static bool Buzzing(Game game)
        => game.Host.Controllers[1].haptor.LastPulse is { } p && p.duration == 0.08f && p.frequency >= 80f && Time.time - p.time < 0.06f;

    [Fact]
    public void AimingSelectsWithTapClickGlowAndBeam()
    {
        using var game = new Game(["set Line = Always", .. Aimed]);
        Assert.True(Glows("crate"));
        Assert.True(Played("Gravity Gloves Select"));
        // Selection sends a 0.015 s, 150 Hz tap, and the beam's first point sits within 1 cm of
        // the palm.
        var tap = game.Host.Controllers[1].haptor.LastPulse.Value;
        Assert.Equal((0.015f, 150f), (tap.duration, tap.frequency));
        Assert.InRange(Vector3.Distance(game.Host.Beam(1).GetPosition(0), game.Host.Hands[1].palmPositionTransform.position), 0f, 0.01f);
    }

    [Theory]
    [InlineData("prop crate 2 1.2 3")]                                 // outside the cone
    [InlineData("prop crate 0 1.2 20")]                                // past the range
    [InlineData("prop crate 0.23 1.2 0.85")]                           // inside the least range
    [InlineData("prop crate 0 1.2 3 mass=60")]                         // over the most mass
    [InlineData("prop crate 0 1.2 3 mass=0.1 grip=none")]              // under the least mass, with nothing to grab
    [InlineData("prop crate 0 1.2 3", "wall 0.1 1.2 1.5 1 1 0.1")]     // out of sight behind a wall
    [InlineData("prop crate 0 1.2 -3", "hand right 0.2 1.2 0.4 180")]  // behind the head, out of view
    public void NothingPastTheAimingLimitsIsSelected(params string[] lines)
    {
        using var game = new Game(["set Gloves = Right", "hand right 0.2 1.2 0.4", .. lines, "wait 0.1"]);
        Assert.False(Glows("crate"));
    }

    [Fact]
    public void ItemPriorityPicksTheGunAndAChallengerWaitsOutTheStickiness()
    {
        // The gun and the crate are at the same depth, 0.07 m and 0.35 m to the side of the hand.
        // At the default item priority the gun is picked; after the priority is set to 0 the gun
        // stays picked at first and loses to the crate only after another 0.2 s.
        using var game = new Game("set Gloves = Right", "prop crate 0.55 1.2 4.4", "prop gun 0.27 1.2 4.4 gun",
            "hand right 0.2 1.2 0.4", "wait 0.1", "set Item priority (%) = 0", "wait 0.1");
        Assert.True(Glows("gun"));
        Assert.False(Glows("crate"));
        game.Do("wait 0.2");
        Assert.True(Glows("crate"));
    }

    [Fact]
    public void GripLocksWithSoundHumAndBuzzAndLettingGoPlaysTheRelease()
    {
        // A grip press locks the aimed crate: lock sound, hum playing, buzz running and a beam.
        // Letting go plays the release and stops the buzz.
        using var game = new Game([.. Aimed, "grip right 1", "wait 0.05"]);
        Assert.True(Played("Gravity Gloves glove-lock"));
        Assert.True(Playing("Gravity Gloves glove-hum"));
        Assert.True(Buzzing(game));
        Assert.NotNull(game.Host.Beam(1));
        game.Do("grip right 0", "wait 0.05");
        Assert.True(Played("Gravity Gloves glove-release"));
        Assert.False(Buzzing(game));
    }

    [Theory]
    [InlineData("Grip", "trigger right 1", false)]
    [InlineData("Trigger", "trigger right 1", true)]
    [InlineData("Either", "trigger right 1", true)]
    [InlineData("Grip", "grip right 0.55", false)]
    [InlineData("Grip", "grip right 0.65", true)]
    public void TheInputButtonPressedPastThePressThresholdLocks(string button, string press, bool locks)
    {
        // A trigger press locks only when the trigger is the input button or Either is chosen. A
        // grip press of 0.55 does not lock while 0.65 does, so the press threshold lies between
        // them.
        using var game = new Game([.. Aimed, $"set Input button = {button}", press, "wait 0.1"]);
        Assert.Equal(locks, Buzzing(game));
    }

    [Fact]
    public void TheLockHoldsDownToTheReleaseThreshold()
    {
        // Once locked at 0.65 the grip can ease to 0.4 and the lock holds; dropping it to 0.3
        // releases, so the release threshold lies between 0.4 and 0.3.
        using var game = new Game([.. Aimed, "grip right 0.65", "wait 0.1", "grip right 0.4", "wait 0.1"]);
        Assert.True(Buzzing(game));
        Assert.False(Played("Gravity Gloves glove-release"));
        game.Do("grip right 0.3", "wait 0.1");
        Assert.True(Played("Gravity Gloves glove-release"));
    }

    [Fact]
    public void CooldownHoldsOffTheNextLock()
    {
        // Locked with the trigger, since a grip press near the object in flight would catch it.
        using var game = new Game("set Gloves = Right", "set Input button = Trigger", "prop crate 0 1.2 3", "prop box 3 1.2 3",
            "hand right 0.2 1.2 0.4", "wait 0.1", "trigger right 1", "wait 0.1", "turn right 60 0.1", "trigger right 0",
            "hand right 0.2 1.2 0.4 45", "wait 0.1", "trigger right 1", "wait 0.1");
        Assert.True(Glows("box"));
        Assert.False(Buzzing(game));
        game.Do("trigger right 0", "wait 0.4", "trigger right 1", "wait 0.1");
        Assert.True(Buzzing(game));
    }

    [Fact]
    public void FlickLaunchesTheTargetWithFlickSoundRetractingBeamAndWhoosh()
    {
        // Retract time is 0.5 s, so 0.15 s after the flick the beam still exists. After 0.4 s
        // more, 0.55 s in all, it is gone and the crate has reached within 0.3 m of the palm.
        using var game = new Game(["set Line retract time (s) = 0.5", .. Flicked, "wait 0.15"]);
        Transform crate = GameHost.Find("crate").transform;
        Assert.InRange(crate.position.z, 1f, 2.5f);
        Assert.True(Played("Gravity Gloves glove-flick"));
        Assert.False(Played("Gravity Gloves glove-release"));
        Assert.NotNull(game.Host.Beam(1));
        Assert.True(Playing("Gravity Gloves Whoosh"));
        game.Do("wait 0.4");
        Assert.Null(game.Host.Beam(1));
        Assert.InRange(Vector3.Distance(crate.position, game.Host.Hands[1].palmPositionTransform.position), 0f, 0.3f);
    }

    [Theory]
    [InlineData("turn right 30 0.1")]                                              // 300 deg/s, under the flick speed
    [InlineData("turn right -60 0.1")]                                             // down, not up
    [InlineData("hand right 0.2 1.2 0.4 65", "wait 0.1", "turn right 130 0.1")]   // twisted 65 deg off straight up
    public void ASlowTwistedOrDownwardFlickLeavesTheTargetLocked(params string[] flick)
    {
        using var game = new Game([.. Aimed, "grip right 1", "wait 0.1", .. flick, "wait 0.1"]);
        // A failed flick leaves the crate still and the lock buzzing.
        Assert.Equal(0f, Speed("crate"));
        Assert.True(Buzzing(game));
    }

    [Fact]
    public void WeightSlowsAndLowersAHeavyTarget()
    {
        // The same 30 kg crate is flicked with Weight at 0 % and at its default. After 0.2 s the
        // weighted one must be at least 0.2 m farther back in z and 0.1 m lower.
        Vector3 light = CrateAfterFlick("set Weight (%) = 0", "prop crate 0 1.2 3 mass=30");
        Vector3 heavy = CrateAfterFlick("prop crate 0 1.2 3 mass=30");
        Assert.True(heavy.z > light.z + 0.2f, $"heavy at {heavy}, light at {light}");
        Assert.True(heavy.y < light.y - 0.1f, $"heavy at {heavy}, light at {light}");
    }

    [Fact]
    public void TheArcIsLoweredUnderACeiling()
    {
        // The wall makes a ceiling from y 1.7 over the flight path. With obstacle avoidance the
        // crate keeps to 1.3–1.5 m, and without it it rises to 1.55–1.7 m.
        const string ceiling = "wall 0.1 1.7 1.7 1 0.1 1.5";
        Assert.InRange(CrateAfterFlick(ceiling, "prop crate 0 1.2 3").y, 1.3f, 1.5f);
        Assert.InRange(CrateAfterFlick(ceiling, "set Avoid obstacles = false", "prop crate 0 1.2 3").y, 1.55f, 1.7f);
    }

    [Fact]
    public void ForcePullIsSkippedWhileTheGloveHasATargetOrAFlight()
    {
        // While the crate is selected, or in flight after a flick, a force pull on the box leaves
        // it still and sets no hovering receiver. Once the flight is over, after 2 s, the force
        // pull moves the box at 6 m/s and makes its Grip the hand's hovering receiver.
        using var game = new Game([.. Aimed, "prop box 3 1.2 3", "forcepull right box", "wait 0.02"]);
        Assert.Equal(0f, Speed("box"));
        game.Do("grip right 1", "wait 0.1", "turn right 60 0.1", "forcepull right box", "wait 0.02");
        Assert.Equal(0f, Speed("box"));
        Assert.Null(game.Host.Hands[1].HoveringReceiver);
        game.Do("wait 2", "forcepull right box", "wait 0.02");
        Assert.Equal(6f, Speed("box"), 2);
        Assert.Equal(GameHost.Find("box").GetComponent<Grip>(), game.Host.Hands[1].HoveringReceiver);
    }

    /// <summary>Where the crate is 0.2 s after a flick that pulls it, set up by the lines.</summary>
    private static Vector3 CrateAfterFlick(params string[] lines)
    {
        // Flicked[2..] drops Aimed's glove setting and crate, so the crate made by the given lines
        // is the one locked and flicked.
        using var game = new Game(["set Gloves = Right", .. lines, .. Flicked[2..], "wait 0.2"]);
        return GameHost.Find("crate").transform.position;
    }
}
