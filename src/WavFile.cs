/*
 * Parses a RIFF/WAVE byte array by walking its chunks, taking the encoding fields from the "fmt "
 * chunk and the position and length of the "data" chunk. Each frame then becomes one float by
 * averaging its channels, with integer samples scaled by 2^(bits-1). On a bad header, a missing
 * format or data chunk, or an unsupported encoding, ReadMono returns null and sets a readable
 * problem. A repeated chunk id overwrites the earlier values.
 */
using System;
using System.Text;

namespace GravityGloves;

// Reads 8/16/24/32-bit PCM and 32/64-bit float WAV files and averages all channels down to mono.
internal static class WavFile
{
    private const int Pcm = 1;
    private const int Float = 3;
    private const int Extensible = 0xFFFE;

    // Null with a reason when it can't read the file.
    public static float[] ReadMono(byte[] file, out int sampleRate, out string problem)
    {
        sampleRate = 0;
        problem = null;

        if (file.Length < 12 || Ascii(file, 0) != "RIFF" || Ascii(file, 8) != "WAVE")
        {
            problem = "it isn't a WAV file inside";
            return null;
        }

        int format = 0, channels = 0, bits = 0, blockAlign = 0;
        int dataAt = -1, dataSize = 0;

        int at = 12;
        while (at + 8 <= file.Length)
        {
            string id = Ascii(file, at);
            int start = at + 8;
            // Read as unsigned into a long so a huge size never goes negative, then clamped to the
            // bytes left so a truncated file still yields what it holds.
            long size = BitConverter.ToUInt32(file, at + 4);
            int take = (int)Math.Min(size, file.Length - start);

            if (id == "fmt " && take >= 16)
            {
                format = BitConverter.ToUInt16(file, start);
                channels = BitConverter.ToUInt16(file, start + 2);
                sampleRate = BitConverter.ToInt32(file, start + 4);
                blockAlign = BitConverter.ToUInt16(file, start + 12);
                bits = BitConverter.ToUInt16(file, start + 14);
                if (format == Extensible && take >= 26)
                {
                    // In this format the actual encoding is given by the first two bytes of the sub-format.
                    format = BitConverter.ToUInt16(file, start + 24);
                }
            }
            else if (id == "data")
            {
                dataAt = start;
                // A declared size of zero is taken to mean the data runs to the end of the file.
                dataSize = size == 0 ? file.Length - start : take;
            }

            // Chunks are padded to an even length, so an odd take skips one pad byte; take 7 puts
            // the next chunk at start + 8.
            at = start + take + (take & 1);
        }

        if (format == 0 || channels <= 0 || sampleRate <= 0)
        {
            problem = "its format chunk is missing";
            return null;
        }
        if (dataAt < 0)
        {
            problem = "it has no sound data";
            return null;
        }

        int bytes = bits / 8;
        bool pcm = format == Pcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
        bool floats = format == Float && (bits == 32 || bits == 64);
        if (!(pcm || floats))
        {
            problem = $"it's {FormatName(format)} at {bits} bit, which the mod can't read. Save it as 16-bit PCM WAV.";
            return null;
        }
        // Raised so frames never overlap; stereo 16-bit gives at least 4.
        if (blockAlign < channels * bytes) blockAlign = channels * bytes;

        // Integer division drops a trailing partial frame: 10 bytes at block 4 give 2 frames.
        int frames = dataSize / blockAlign;
        var mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            int frame = dataAt + f * blockAlign;
            float sum = 0f;
            for (int c = 0; c < channels; c++)
            {
                sum += Sample(file, frame + c * bytes, format, bits);
            }
            mono[f] = sum / channels; // every channel counts equally
        }
        return mono;
    }

    private static float Sample(byte[] file, int at, int format, int bits)
    {
        if (format == Float)
        {
            // Float samples pass through unscaled.
            return bits == 32 ? BitConverter.ToSingle(file, at) : (float)BitConverter.ToDouble(file, at);
        }
        // The 24-bit sign comes from casting the top byte to sbyte; the most negative value maps
        // to exactly -1, e.g. 16-bit -32768 / 32768.
        return bits switch
        {
            8 => (file[at] - 128) / 128f, // an 8-bit WAV is unsigned
            16 => BitConverter.ToInt16(file, at) / 32768f,
            24 => (file[at] | file[at + 1] << 8 | (sbyte)file[at + 2] << 16) / 8388608f,
            _ => BitConverter.ToInt32(file, at) / 2147483648f,
        };
    }

    private static string FormatName(int format) => format switch
    {
        1 => "PCM",
        3 => "float",
        2 => "MS ADPCM",
        17 => "IMA ADPCM",
        0x55 => "MP3 in a WAV file",
        _ => $"format {format}",
    };

    /// <summary>
    /// Callers only call this with four bytes available, checked by the length test and the loop
    /// bound.
    /// </summary>
    private static string Ascii(byte[] file, int at) => Encoding.ASCII.GetString(file, at, 4);
}
