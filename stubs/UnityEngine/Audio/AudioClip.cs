// Stand-in for UnityEngine.AudioClip: a named buffer of samples (interleaved by channel) at a
// frequency, kept as given so a run can read what the mod would play.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    private float[] _data;

    private AudioClip() { }

    /// <summary>Samples per channel.</summary>
    public int samples { get; private set; }

    internal int channels { get; private set; }

    internal int frequency { get; private set; }

    /// <summary>A silent clip of lengthSamples samples per channel (streaming makes no difference here).</summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
        if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
        if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
        return new AudioClip
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
            _data = new float[lengthSamples * channels],
        };
    }

    /// <summary>Copies the data in from sample offsetSamples on, wrapping round past the end, as Unity does.</summary>
    public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
        for (int i = 0; i < data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
        return true;
    }
}
