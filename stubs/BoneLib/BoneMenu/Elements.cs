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

/// <summary>An element with a value the user changes; Accept is what a user can pick of a value.</summary>
public abstract class ValueElement<T> : Element
{
    private readonly Action<T> _callback;

    private protected ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color)
    {
        Value = value;
        _callback = callback;
    }

    public T Value { get; set; }

    public void Change(T value)
    {
        Value = Accept(value);
        _callback?.Invoke(Value);
    }

    private protected virtual T Accept(T value) => value;
}

public class BoolElement : ValueElement<bool>
{
    internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color, value, callback) { }
}

/// <summary>A number the user picks within min..max.</summary>
public abstract class NumberElement<T> : ValueElement<T> where T : INumber<T>
{
    private readonly T _min;
    private readonly T _max;

    private protected NumberElement(string name, Color color, T value, T minValue, T maxValue, Action<T> callback)
        : base(name, color, value, callback)
    {
        _min = minValue;
        _max = maxValue;
    }

    private protected override T Accept(T value) => T.Clamp(value, _min, _max);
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

public class EnumElement : ValueElement<Enum>
{
    internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color, value, callback) { }

    /// <summary>A user can only pick one of the options of the element's enum.</summary>
    private protected override Enum Accept(Enum value)
    {
        if (value == null || value.GetType() != Value.GetType() || !Enum.IsDefined(value.GetType(), value))
        {
            throw new ArgumentException($"{value} isn't an option of {Name}.", nameof(value));
        }

        return value;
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
