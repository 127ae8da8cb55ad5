using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace GravityGloves;

/// <summary>
/// Quiet counting of errors the game itself writes to the log — each one is recorded together with where it was raised, not
/// just the message. They're only for the TESTLOG testing build.
/// </summary>
internal static class GameErrors
{
    private static readonly Dictionary<string, int> Counts = new();
    private static bool _hooked;

    [Conditional("TESTLOG")]
    public static void Hook()
    {
        // Set before subscribing, so a failed attempt is not tried again and the handler is never
        // added twice.
        if (_hooked) return;
        _hooked = true;
        try
        {
            // The managed method has to be turned into an Il2Cpp delegate before the game's own
            // event will accept it.
            Application.add_logMessageReceived(DelegateSupport.ConvertDelegate<Application.LogCallback>(
                (System.Action<string, string, LogType>)OnLog));
        }
        catch (System.Exception ex)
        {
            Mod.Log.Warning($"Couldn't listen to the game's errors: {ex.Message}");
        }
    }

    [Conditional("TESTLOG")]
    public static void Summarize()
    {
        // Errors seen only once were already shown when they happened, so only repeats are
        // summarised here.
        foreach (var entry in Counts)
            if (entry.Value > 1)
                Mod.Log.Msg($"Game error repeated {entry.Value} times in that level: {entry.Key}");
        Counts.Clear();
    }

    private static void OnLog(string message, string stackTrace, LogType type)
    {
        try
        {
            // Warnings and plain messages are ignored; only errors and exceptions are counted.
            if (type != LogType.Exception && type != LogType.Error) return;
            // The key is the first message line plus the top frames, so the same error raised from
            // different places is counted apart.
            string line = FirstLine(message) + " at " + TopFrames(stackTrace);
            Counts.TryGetValue(line, out int count);
            Counts[line] = count + 1;
            if (count == 0)
                Mod.Log.Warning($"Game error: {line}");  // only the first of each kind is shown as it happens
        }
        catch (System.Exception)
        {
            // Counting a log line must not depend on the log line being well-formed.
        }
    }

    private static string FirstLine(string text)
    {
        if (string.IsNullOrEmpty(text)) return "(no message)";
        int newline = text.IndexOf('\n');
        return (newline >= 0 ? text.Substring(0, newline) : text).Trim();
    }

    /// <summary>The top few frames of the stack: what called what until the game said something was wrong.</summary>
    private static string TopFrames(string stackTrace)
    {
        if (string.IsNullOrEmpty(stackTrace)) return "(no stack)";
        List<string> frames = new();
        foreach (string raw in stackTrace.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("at ")) line = line.Substring(3);
            // The " [0x" offset is cut away so the same frame gives the same key every time.
            int offset = line.IndexOf(" [0x", System.StringComparison.Ordinal);
            if (offset > 0) line = line.Substring(0, offset);
            frames.Add(line);
            // Three frames are enough to tell apart where an error came from, and they keep the
            // key short.
            if (frames.Count == 3) break;
        }
        return string.Join(" < ", frames);
    }
}
