// Stand-in for MelonLoader's preferences: categories of typed entries that save to and load from
// UserData/MelonPreferences.cfg (see PreferencesFile.cs for the format).
using System.Collections.Generic;

namespace MelonLoader;

public static class MelonPreferences
{
    internal static readonly MelonLogger.Instance Logger = new("MelonLoader");

    private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

    /// <summary>Reads the file each call, so entries created on the returned category take the saved values.</summary>
    public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        => Categories[identifier] = new(identifier, displayName);

    /// <summary>The loader's save of every category, once the mods have started.</summary>
    public static void Save()
    {
        foreach (MelonPreferences_Category category in Categories.Values) category.SaveToFile(false);
    }
}

public class MelonPreferences_Category
{
    private readonly string _identifier;
    private readonly string _displayName;
    private readonly List<IPreferencesEntry> _entries = new();
    private readonly Dictionary<string, string> _saved;

    internal MelonPreferences_Category(string identifier, string displayName)
    {
        _identifier = identifier;
        _displayName = displayName;
        _saved = PreferencesFile.ReadSection(identifier);
    }

    /// <summary>
    /// Starts at the saved value when the file has the key and it parses as T, else at the default.
    /// An identifier created again replaces the earlier entry in place. The last four parameters are
    /// accepted and not used: the mod never passes them.
    /// </summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name,
        string description, bool is_hidden = false, bool dont_save_default = false, object validator = null,
        string oldIdentifier = null)
    {
        var entry = new MelonPreferences_Entry<T>(identifier, default_value);
        ((IPreferencesEntry)entry).Load(_saved);
        int index = _entries.FindIndex(e => e.Identifier == identifier);
        if (index >= 0)
        {
            _entries[index] = entry;
        }
        else
        {
            _entries.Add(entry);
        }

        return entry;
    }

    /// <summary>
    /// Writes every entry, in creation order, under this category's section, leaving the rest of the
    /// file as it is; printmsg (the default) says so in a line.
    /// </summary>
    public void SaveToFile(bool printmsg = true)
    {
        var lines = new List<KeyValuePair<string, string>>();
        foreach (IPreferencesEntry entry in _entries)
        {
            lines.Add(new(entry.Identifier, entry.Text()));
        }

        PreferencesFile.WriteSection(_identifier, lines);
        if (printmsg)
        {
            MelonPreferences.Logger.Msg($"Saved {_displayName} to {PreferencesFile.FilePath}");
        }
    }
}

public class MelonPreferences_Entry<T> : IPreferencesEntry
{
    private readonly string _identifier;
    private readonly T _default;

    internal MelonPreferences_Entry(string identifier, T defaultValue)
    {
        PreferencesFile.CheckSupported(typeof(T));
        _identifier = identifier;
        _default = defaultValue;
        Value = defaultValue;
    }

    public T Value { get; set; }

    string IPreferencesEntry.Identifier => _identifier;

    string IPreferencesEntry.Text() => PreferencesFile.Format(Value);

    void IPreferencesEntry.Load(Dictionary<string, string> saved)
    {
        Value = saved.TryGetValue(_identifier, out string text) && PreferencesFile.TryParse(text, out T value)
            ? value
            : _default;
    }
}

internal interface IPreferencesEntry
{
    string Identifier { get; }

    /// <summary>The value as written after "key = ".</summary>
    string Text();

    /// <summary>Takes the saved value when there is one that parses, else the default.</summary>
    void Load(Dictionary<string, string> saved);
}
