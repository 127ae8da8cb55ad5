// Stand-in for MelonLoader's preferences file: UserData/MelonPreferences.cfg under the current
// directory, one "[identifier]" section per category and one "key = value" line per entry. Values:
// bool as true/false, int and float in the invariant culture (float round-trips), strings in double
// quotes with \" \\ \n \r escaped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelonLoader;

internal static class PreferencesFile
{
    internal static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");

    /// <summary>
    /// The raw value text of each key in the first section of that name (the one WriteSection writes);
    /// empty when the file or section is missing.
    /// </summary>
    internal static Dictionary<string, string> ReadSection(string section)
    {
        var values = new Dictionary<string, string>();
        bool inOurs = false;
        foreach (string raw in ReadLines())
        {
            string line = raw.Trim();
            if (IsHeader(line))
            {
                if (inOurs)
                {
                    break;
                }

                inOurs = line.Substring(1, line.Length - 2).Trim() == section;
            }
            else if (inOurs && TrySplit(line, out string key, out string value))
            {
                values[key] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Puts the given lines first in the section (the first one of that name, or a new one at the end),
    /// keeps the section's other lines after them and every other section as it is.
    /// </summary>
    internal static void WriteSection(string section, List<KeyValuePair<string, string>> entries)
    {
        var keys = new HashSet<string>();
        var ours = new List<string> { "[" + section + "]" };
        foreach (KeyValuePair<string, string> entry in entries)
        {
            keys.Add(entry.Key);
            ours.Add(entry.Key + " = " + entry.Value);
        }

        var output = new List<string>();
        bool inOurs = false, written = false;
        foreach (string raw in ReadLines())
        {
            string line = raw.Trim();
            if (IsHeader(line))
            {
                inOurs = !written && line.Substring(1, line.Length - 2).Trim() == section;
                if (inOurs)
                {
                    output.AddRange(ours);
                    written = true;
                    continue;
                }

                if (output.Count > 0 && output[^1].Trim() != "")
                {
                    output.Add("");
                }
            }
            else if (inOurs && (line == "" || TrySplit(line, out string key, out _) && keys.Contains(key)))
            {
                continue;
            }

            output.Add(raw);
        }

        if (!written)
        {
            if (output.Count > 0 && output[^1].Trim() != "")
            {
                output.Add("");
            }

            output.AddRange(ours);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, string.Join("\n", output) + "\n");
    }

    internal static void CheckSupported(Type type)
    {
        if (type != typeof(bool) && type != typeof(int) && type != typeof(float) && type != typeof(string))
        {
            throw new NotSupportedException($"Preferences of type {type} aren't supported here.");
        }
    }

    internal static string Format<T>(T value) => value switch
    {
        bool b => b ? "true" : "false",
        int i => i.ToString(CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        _ => Quote(value as string ?? ""),
    };

    internal static bool TryParse<T>(string text, out T value)
    {
        object parsed = null;
        if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b))
        {
            parsed = b;
        }
        else if (typeof(T) == typeof(int)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
        {
            parsed = i;
        }
        else if (typeof(T) == typeof(float)
            && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
        {
            parsed = f;
        }
        else if (typeof(T) == typeof(string))
        {
            parsed = Unquote(text);
        }

        value = parsed is T t ? t : default;
        return parsed != null;
    }

    private static IEnumerable<string> ReadLines()
        => File.Exists(FilePath) ? File.ReadAllLines(FilePath) : Array.Empty<string>();

    private static bool IsHeader(string line) => line.Length >= 2 && line[0] == '[' && line[^1] == ']';

    private static bool TrySplit(string line, out string key, out string value)
    {
        int equals = line.IndexOf('=');
        key = equals > 0 ? line.Substring(0, equals).Trim() : null;
        value = equals > 0 ? line.Substring(equals + 1).Trim() : null;
        return equals > 0 && line[0] != '#';
    }

    private static string Quote(string text)
    {
        var quoted = new StringBuilder("\"");
        foreach (char c in text)
        {
            quoted.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                _ => c.ToString(),
            });
        }

        return quoted.Append('"').ToString();
    }

    /// <summary>The text inside the quotes with its escapes undone, or null if it isn't one quoted string.</summary>
    private static string Unquote(string text)
    {
        if (text.Length < 2 || text[0] != '"')
        {
            return null;
        }

        var plain = new StringBuilder();
        for (int i = 1; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"')
            {
                return i == text.Length - 1 ? plain.ToString() : null;
            }

            if (c == '\\')
            {
                if (++i == text.Length)
                {
                    return null;
                }

                char escaped = text[i] switch { '"' => '"', '\\' => '\\', 'n' => '\n', 'r' => '\r', _ => '\0' };
                if (escaped == '\0')
                {
                    return null;
                }

                c = escaped;
            }

            plain.Append(c);
        }

        return null;
    }
}
