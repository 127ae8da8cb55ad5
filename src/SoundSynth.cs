namespace GravityGloves;

/// <summary>
/// Makes the mod's sounds out of sine waves and filtered noise, or loads them from the
/// recordings embedded in the assembly.
/// </summary>
internal static class SoundSynth
{
    public const int SampleRate = 44100;

    private const float Pi = 3.1415927f;

    public static float[] Select()
        // A recorded click, brought to a set loudness
        => Loudness(Recording("ranker-click-ui"), 0.23f);

    public static float[] Catch()
    {
        // A low thud with a touch of clatter
        var noise = new Noise(seed: 11);

        float click          = 0;
        float phase          = 0;
        float clickSmoothing = LowPass(2500);

        return Generate(300, t =>
        {
            // The pitch glides from 100 Hz down to 55 Hz as Decay fades, accumulated as phase so
            // the glide has no jumps.
            phase += 2 * Pi * (55 + 45 * Decay(t, 30)) / SampleRate;
            // Low-passing white noise at 2500 Hz softens it into a clatter rather than a hiss.
            click += clickSmoothing * (noise.Next() - click);

            return
                0.85f * MathF.Sin(phase) * Rise(t, 0.003f) * Decay(t, 14) +
                0.6f * click * Decay(t, 160);
        });
    }

    public static float[] Whoosh()
    {
        // A steady rush of air that loops without a seam, with a quieter hum underneath it
        var air = BandNoiseLoop(seed: 3, lowCut: 150, highCut: 1200);
        // Generate calls the lambda once per sample in order, so this index walks the one-second
        // air loop; 1000 ms is exactly one loop.
        int i   = 0;

        return Generate(1000, t =>
            0.55f * air[i++] +
            0.25f * Wave(98, t) +
            0.15f * Wave(147, t));
    }

    /// <summary>
    /// Band-passed noise that loops without a seam.
    /// </summary>
    /// <remarks>
    /// The noise is made a tenth of a second longer than the loop, and that extra tail is crossfaded
    /// over the start, so that the end runs into the beginning without a click.
    /// </remarks>
    private static float[] BandNoiseLoop(uint seed, float lowCut, float highCut)
    {
        // One second of noise, 44100 samples, with 4410 extra samples for the crossfade tail.
        const int loop = SampleRate;
        const int fade = SampleRate / 10;

        var padded = new float[loop + fade];
        var noise  = new Noise(seed);

        float highSmoothing = LowPass(highCut);
        float lowSmoothing  = LowPass(lowCut);

        float a = 0, b = 0, c = 0, peak = 0;

        for (int i = 0; i < padded.Length; i++)
        {
            // Two passes of the high cut give a steeper roll-off; subtracting the low-passed copy
            // leaves the band between the cuts.
            a += highSmoothing * (noise.Next() - a);
            b += highSmoothing * (a - b);
            c += lowSmoothing * (b - c);

            padded[i] = b - c;
            peak = Math.Max(peak, Math.Abs(padded[i]));
        }

        var data = new float[loop];
        // Normalises the loudest sample to 0.7, or gives silence if the noise came out flat.
        float scale = peak > 0 ? 0.7f / peak : 0;

        for (int i = 0; i < loop; i++)
        {
            float sample = padded[i];

            if (i < fade)
            {
                float fromStart = (float)i / fade;
                // Square-root gains make an equal-power crossfade, so the loudness doesn't dip
                // across the seam.
                sample = padded[i] * MathF.Sqrt(fromStart)
                      + padded[loop + i] * MathF.Sqrt(1 - fromStart);
            }

            data[i] = sample * scale;
        }

        return data;
    }

    /// <summary>
    /// Reads one of the embedded 16-bit mono WAV recordings into samples, skipping its header.
    /// A missing recording comes back as a single sample of silence.
    /// </summary>
    private static float[] Recording(string name)
    {
        using var stream = typeof(SoundSynth).Assembly
            .GetManifestResourceStream($"GravityGloves.Recordings.{name}.wav");

        if (stream == null)
        {
            // One silent sample keeps AudioClip.Create from being given an empty array.
            return new float[1];
        }

        var bytes = new byte[stream.Length];
        int read  = 0;

        while (read < bytes.Length)
        {
            int got = stream.Read(bytes, read, bytes.Length - read);

            if (got <= 0)
            {
                break;
            }

            read += got;
        }

        // Assumes the standard 44-byte header with no extra chunks before the data.
        const int header = 44;
        var data = new float[Math.Max(1, (read - header) / 2)];

        // The bound on read guards a stream that ended early, leaving the remaining samples
        // silent.
        for (int i = 0; i < data.Length && header + 2 * i + 1 < read; i++)
        {
            data[i] = BitConverter.ToInt16(bytes, header + 2 * i) / 32767f;
        }

        return data;
    }

    /// <summary>
    /// Scales the samples so that their loudest twentieth of a second reaches <paramref name="target"/>,
    /// without letting any peak go past 0.95.
    /// </summary>
    private static float[] Loudness(float[] data, float target)
    {
        // A window of 2205 samples is a twentieth of a second, stepped by about 5 ms.
        const int window = 2205;
        const int step   = 220;

        float loudest = 0;
        float peak    = 0;

        for (int start = 0; start + window <= data.Length; start += step)
        {
            double sum = 0;

            for (int i = start; i < start + window; i++)
            {
                sum += (double)data[i] * data[i];
            }

            loudest = Math.Max(loudest, (float)Math.Sqrt(sum / window));
        }

        foreach (float sample in data)
        {
            peak = Math.Max(peak, Math.Abs(sample));
        }

        // Silence, or a clip shorter than one window, is returned unchanged so nothing divides by
        // zero.
        if (loudest <= 0 || peak <= 0)
        {
            return data;
        }

        float gain = Math.Min(target / loudest, 0.95f / peak);

        for (int i = 0; i < data.Length; i++)
        {
            data[i] *= gain;
        }

        return data;
    }

    /// <summary>Fills this many milliseconds of samples, asking for each one by its time in seconds.</summary>
    private static float[] Generate(int milliseconds, Func<float, float> sample)
    {
        var data = new float[milliseconds * SampleRate / 1000];

        for (int i = 0; i < data.Length; i++)
        {
            data[i] = sample(i / (float)SampleRate);
        }

        return data;
    }

    private static float Wave(float hertz, float t)
        => MathF.Sin(2 * Pi * hertz * t);

    private static float Rise(float t, float time)
        => Math.Min(t / time, 1f);

    private static float Decay(float t, float rate)
        => MathF.Exp(-t * rate);

    /// <summary>The smoothing factor of a one-pole low-pass filter at this cutoff.</summary>
    private static float LowPass(float cutoff)
        => 1f - MathF.Exp(-2 * Pi * cutoff / SampleRate);

    /// <summary>A small xorshift generator, so that the same seed always makes the same sound.</summary>
    private sealed class Noise(uint seed)
    {
        private uint _state = seed;

        /// <summary>The next value, between -1 and 1.</summary>
        public float Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;

            // Maps the full unsigned range onto -1 to just under 1; a seed of zero would stay at
            // zero forever.
            return (float)(_state / 4294967296.0 * 2 - 1);
        }
    }
}
