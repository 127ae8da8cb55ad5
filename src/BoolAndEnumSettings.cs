using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Page = BoneLib.BoneMenu.Page;

namespace GravityGloves;

/// <summary>A preference that's either on, or off.</summary>
internal sealed class BoolSetting(string id, string name, bool defaultValue, string tooltip)
    : Setting(id, name, tooltip)
{
    /// <summary>
    /// Kept so Reset can put the entry and every menu element back to it.
    /// </summary>
    private readonly bool _default = defaultValue;

    private MelonPreferences_Entry<bool>? _entry;
    /// <summary>
    /// Every page this setting was added to holds its own element, so all of them are kept here to
    /// refresh together.
    /// </summary>
    private readonly List<BoolElement> _elements = [];

    public bool Value
        => _entry!.Value;

    public override void CreateEntry(MelonPreferences_Category category)
    {
        // Value reads through this entry, so CreateEntry has to run before Value, AddTo or Reset.
        _entry = category.CreateEntry(Id, _default, Name, Tooltip);
    }

    public override void AddTo(Page page)
    {
        var element = page.CreateBool(Name, Color.white, Value, value =>
        {
            _entry!.Value = value;
            Settings.Save();

            // The menu may be onscreen right now, so keep it in step with what's saved
            Show(_elements, e => e.Value = Value);
        });

        element.SetTooltip(Tooltip);
        _elements.Add(element);
    }

    public override void Reset()
    {
        _entry!.Value = _default;
        Show(_elements, e => e.Value = _default);
    }
}

/// <summary>A preference that's one of a set of options.</summary>
/// <remarks>BoneMenu's enum element only ever deals in <see cref="Enum"/>, so we translate.</remarks>
internal sealed class EnumSetting<T>(string id, string name, T defaultValue, string tooltip)
    : Setting(id, name, tooltip) where T : struct, Enum
{
    private readonly T _default = defaultValue;

    private MelonPreferences_Entry<string>? _entry;
    private readonly List<EnumElement> _elements = [];

    public T Value { get; private set; }

    public override void CreateEntry(MelonPreferences_Category category)
    {
        // Stored as the option's name rather than a number, so a saved value still reads back if
        // the options are reordered.
        _entry = category.CreateEntry(Id, _default.ToString(), Name, Tooltip);

        // A saved name that no longer parses, such as a removed option, falls back to the default
        // instead of failing.
        Value = Enum.TryParse(_entry.Value, out T parsed)
            ? parsed
            : _default;
    }

    public override void AddTo(Page page)
    {
        var element = page.CreateEnum(Name, Color.white, Value, value =>
        {
            Set((T)value);
            Settings.Save();

            // The menu may be onscreen right now, so keep it in step with what's saved
            Show(_elements, e => e.Value = Value);
        });

        element.SetTooltip(Tooltip);
        _elements.Add(element);
    }

    public override void Reset()
    {
        Set(_default);
        Show(_elements, e => e.Value = _default);
    }

    /// <summary>
    /// Keeps the parsed value and the saved text in step; the caller decides when to save.
    /// </summary>
    private void Set(T value)
    {
        Value           = value;
        _entry!.Value   = value.ToString();
    }
}
