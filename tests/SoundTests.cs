/*
 * Runs eight lock-and-flick rounds with the right glove and then catches the last crate. It then
 * checks the audio clips on every AudioSource: eight flick recordings with no two in a row the
 * same, the lock and select clips, a generated catch clip, and the whoosh.
 */
using GravityGloves.Example;
using UnityEngine;
using Xunit;

namespace GravityGloves.Tests;

public class SoundTests
{
    [Fact]
    public void RecordingsPlayTheFlicksVaryAndTheCatchWhooshAndClickAreMade()
    {
        // Eight crates a metre apart; the player stands before each in turn, locks on and flicks, then
        // grabs the last as it arrives.
        var lines = new List<string> { "set Gloves = Right", "set Cooldown (s) = 0" };
        // The crates stand one metre apart along x, so each round has its own target.
        for (int i = 0; i < 8; i++) lines.Add($"prop crate{i} {i} 1.2 3 mass=2 size=0.3");
        for (int i = 0; i < 8; i++)
            lines.AddRange([$"head {i} 1.7 0", $"hand right {i + 0.2} 1.2 0.4 0 0", "wait 0.1", "grip right 1", "wait 0.1", "turn right 60 0.1", "grip right 0", "wait 0.2"]);
        using var game = new Game([.. lines, "wait 0.3", "grip right 1", "wait 0.3"]);

        var clips = GameHost.Every<AudioSource>().Where(s => s.clip != null).Select(s => s.clip).ToList();
        var flicks = clips.Select(c => c.name).Where(n => n.StartsWith("Gravity Gloves glove-flick-")).ToList();
        Assert.Equal(8, flicks.Count);
        // Zip pairs each flick clip with the next one, so no two flicks in a row can use the same
        // recording.
        Assert.All(flicks.Zip(flicks.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        Assert.Contains(clips, c => c.name == "Gravity Gloves glove-lock");
        Assert.Contains(clips, c => c.name == "Gravity Gloves Select");
        // 44100 * 3 / 10 = 13230 samples, or 0.3 s at 44.1 kHz.
        Assert.Contains(clips, c => c.name == "Gravity Gloves Catch" && c.samples == 44100 * 3 / 10);
        Assert.Contains("playing: Gravity Gloves Whoosh", game.Output.ToString());
    }
}
