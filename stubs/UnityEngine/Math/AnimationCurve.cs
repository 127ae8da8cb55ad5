// Stand-in for UnityEngine's AnimationCurve (keys of value over time), written from the mod's calls.
using System.Collections.Generic;

namespace UnityEngine;

public class AnimationCurve
{
    private readonly List<(float time, float value)> _keys = new();

    public AnimationCurve() { }

    /// <summary>Adds a key in time order and returns its index, or -1 when a key already sits at that time.</summary>
    public int AddKey(float time, float value)
    {
        int index = 0;
        while (index < _keys.Count && _keys[index].time < time) index++;
        if (index < _keys.Count && _keys[index].time == time) return -1;
        _keys.Insert(index, (time, value));
        return index;
    }
}
