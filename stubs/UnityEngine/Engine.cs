// Stand-in for the engine's clock, its log callback, its object search and its colour space. The
// host sets the clock as it runs frames, and sends the game's own log lines to the listeners.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public static class Time
{
    public static float time { get; set; }

    public static float unscaledTime { get; set; }

    public static float unscaledDeltaTime { get; set; }

    public static float fixedDeltaTime { get; set; } = 0.02f;
}

public enum LogType
{
    Error = 0,
    Exception = 4,
}

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    private static LogCallback _logMessageReceived;

    /// <summary>The game's interop has no C# events, only this form.</summary>
    public static void add_logMessageReceived(LogCallback value) => _logMessageReceived += value;

    /// <summary>The game writes a line to its log (the host's part).</summary>
    public static void Log(string condition, string stackTrace, LogType type)
        => _logMessageReceived?.Invoke(condition, stackTrace, type);
}

public static class Resources
{
    public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        => Object.Live.Where(o => type.Managed.IsInstanceOfType(o)).ToArray();
}

public enum ColorSpace
{
    Linear = 1,
}

public static class QualitySettings
{
    public static ColorSpace activeColorSpace => ColorSpace.Linear;
}
