// Starts the mod in the example's host for one test, in a folder of its own (so its preferences
// file is its own), with the console's lines kept for the test to read.
using GravityGloves.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GravityGloves.Tests;

public sealed class Game : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly string _folder;

    public Game(params string[] lines)
    {
        // The games of a test run share one world: an earlier game's gloves left their beams and
        // hum in it, kept across level loads, so they go first.
        foreach (GameObject left in GameHost.Every<GameObject>().Where(o => o.name.StartsWith("Gravity Gloves Beam") || o.name == "Gravity Gloves Hum"))
            UnityEngine.Object.Destroy(left);
        _folder = Directory.CreateTempSubdirectory("gravity-gloves-").FullName;
        Directory.SetCurrentDirectory(_folder);
        Console.SetOut(Output);
        Host = new GameHost(Output);
        Host.Start();
        Do(lines);
    }

    public GameHost Host { get; }

    /// <summary>What the mod, the loader and the host wrote.</summary>
    public StringWriter Output { get; } = new();

    public string Preferences => File.ReadAllText(Path.Combine(_folder, "UserData", "MelonPreferences.cfg"));

    public void Do(params string[] lines)
    {
        foreach (string line in lines) Assert.True(Host.Do(line), "not understood: " + line);
    }

    /// <summary>A next start of the game in the same folder.</summary>
    public GameHost Restart()
    {
        var host = new GameHost(Output);
        host.Start();
        return host;
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
    }
}
