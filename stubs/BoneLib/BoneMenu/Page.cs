// Stand-in for BoneLib's BoneMenu pages: a tree of named pages from Root, each keeping its child pages
// and its elements in the order they were created, for a host program to walk and change.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu;

public class Page
{
    private readonly List<Page> _pages = new();
    private readonly List<Element> _elements = new();

    /// <summary>The colour is only what the menu would draw it in, so it isn't kept.</summary>
    private Page(string name, Color color)
    {
        Name = name;
    }

    public static Page Root { get; } = new("Root", Color.white);

    public string Name { get; }
    public IReadOnlyList<Page> Pages => _pages;
    public IReadOnlyList<Element> Elements => _elements;

    /// <summary>
    /// No paging here, so maxElements is not used. Without createLink the page isn't listed in Pages,
    /// as a user couldn't reach it either.
    /// </summary>
    public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
    {
        var page = new Page(name, color);
        if (createLink)
        {
            _pages.Add(page);
        }

        return page;
    }

    public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
        => Add(new BoolElement(name, color, value, callback));

    public IntElement CreateInt(string name, Color color, int value, int increment, int minValue, int maxValue,
        Action<int> callback)
        => Add(new IntElement(name, color, value, minValue, maxValue, callback));

    public FloatElement CreateFloat(string name, Color color, float value, float increment, float minValue,
        float maxValue, Action<float> callback)
        => Add(new FloatElement(name, color, value, minValue, maxValue, callback));

    public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback)
        => Add(new EnumElement(name, color, value, callback));

    public FunctionElement CreateFunction(string name, Color color, Action callback)
        => Add(new FunctionElement(name, color, callback));

    private T Add<T>(T element) where T : Element
    {
        _elements.Add(element);
        return element;
    }
}
