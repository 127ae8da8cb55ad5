// Stand-in for BoneLib's BoneMenu elements: each keeps its name, tooltip and value. Setting
// Value stores it and nothing else; Change (or Press) is a user's change from the menu: it sets the
// value, within min..max for numbers, and runs the callback.
using System;
using System.Numerics;
using UnityEngine;

namespace BoneLib.BoneMenu;

public abstract class Element
{
    /// <summary>The colour is only what the menu would draw it in, so it isn't kept.</summary>
    protected Element(string name, Color color)
    {
        Name = name;
    }

    public string Name { get; }
    internal string Tooltip { get; private set; }

    public void SetTooltip(string tooltip) => Tooltip = tooltip;
}

public class BoolElement : Element
{
    private readonly Action<bool> _callback;

    internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
    {
        Value = value;
        _callback = callback;
    }

    public bool Value { get; set; }

    public void Change(bool value)
    {
        Value = value;
        _callback?.Invoke(value);
    }
}

/// <summary>A number the user picks within min..max.</summary>
public abstract class NumberElement<T> : Element where T : INumber<T>
{
    private readonly Action<T> _callback;
    private readonly T _min;
    private readonly T _max;

    private protected NumberElement(string name, Color color, T value, T minValue, T maxValue, Action<T> callback)
        : base(name, color)
    {
        Value = value;
        _min = minValue;
        _max = maxValue;
        _callback = callback;
    }

    public T Value { get; set; }

    public void Change(T value)
    {
        Value = T.Clamp(value, _min, _max);
        _callback?.Invoke(Value);
    }
}

public class IntElement : NumberElement<int>
{
    internal IntElement(string name, Color color, int value, int minValue, int maxValue, Action<int> callback)
        : base(name, color, value, minValue, maxValue, callback) { }
}

public class FloatElement : NumberElement<float>
{
    internal FloatElement(string name, Color color, float value, float minValue, float maxValue, Action<float> callback)
        : base(name, color, value, minValue, maxValue, callback) { }
}

public class EnumElement : Element
{
    private readonly Action<Enum> _callback;

    internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color)
    {
        Value = value;
        _callback = callback;
    }

    public Enum Value { get; set; }

    /// <summary>A user can only pick one of the options of the element's enum.</summary>
    public void Change(Enum value)
    {
        if (value == null || value.GetType() != Value.GetType() || !Enum.IsDefined(value.GetType(), value))
        {
            throw new ArgumentException($"{value} isn't an option of {Name}.", nameof(value));
        }

        Value = value;
        _callback?.Invoke(value);
    }
}

public class FunctionElement : Element
{
    private readonly Action _callback;

    internal FunctionElement(string name, Color color, Action callback) : base(name, color)
    {
        _callback = callback;
    }

    public void Press() => _callback?.Invoke();
}
