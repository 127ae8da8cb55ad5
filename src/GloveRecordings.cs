using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GravityGloves
{
    /// <summary>
    /// The sounds the gloves make, read from recordings embedded in the mod and
    /// levelled so that they match each other.
    /// </summary>
    internal static class GloveRecordings
    {
        /// <summary>
        /// Each entry names a kind, the level its recordings are scaled to, a volume multiplier,
        /// and the embedded files that are variations of it. Flick has three so Pick can vary it.
        /// </summary>
        private static readonly (SoundKind kind, float loudness, float volume, string[] files)[] Moments =
        {
            (SoundKind.Lock,    0.27f, 0.40f, new[] { "glove-lock" }),
            (SoundKind.Hum,     0.28f, 1.00f, new[] { "glove-hum" }),
            (SoundKind.Release, 0.27f, 1.00f, new[] { "glove-release" }),
            (SoundKind.Flick,   0.30f, 1.00f, new[] { "glove-flick-1", "glove-flick-2", "glove-flick-3" }),
        };

        /// The most the volume is raised to make up for a recording that couldn't
        /// be scaled up far enough on its own.
        private const float MaxLevelBoost = 8.0f;

        private static bool _loaded;

        /// The recordings in the mod, read and made into playable sounds the first
        /// time they're needed.
        public static void Load()
        {
            // Set before any reading, so a failed load is never retried and the warnings are
            // logged only once.
            if (_loaded) { return; }
            _loaded = true;

            List<string> problems = new List<string>();
            foreach ((SoundKind kind, float loudness, float volume, string[] files) in Moments)
            {
                List<RecordedSound> clips = new List<RecordedSound>();
                foreach (string name in files)
                {
                    try
                    {
                        string? problem;
                        RecordedSound? clip = Read(kind, name, loudness, volume, out problem);
                        if (clip != null) { clips.Add(clip); }
                        else problems.Add(name + ": " + problem);
                    }
                    catch (Exception e) { problems.Add(name + ": " + e.Message); }
                }
                // Every kind gets an entry even when all its files failed, and Pick treats an
                // empty list as no sound.
                Loaded[kind] = clips;
            }

            // Warnings are gathered and logged after the loop, so one bad file doesn't stop the
            // others.
            foreach (string problem in problems)
            { Mod.Log.Warning("Couldn't load the recording " + problem); }
        }

        /// The next variation of a sound, or null if no recordings came out. The one
        /// picked last isn't picked again, when there's another one to pick instead.
        /// Several of them, not one, because the same recording every time sounds
        /// mechanical.
        public static RecordedSound? Pick(SoundKind kind)
        {
            if (!Loaded.TryGetValue(kind, out List<RecordedSound>? clips) || clips.Count == 0)
            { return null; }

            LastPicked.TryGetValue(kind, out RecordedSound? last);
            // With only one recording there's nothing else to pick, so it may come back.
            bool skipLast = clips.Count > 1 && last != null;
            // When skipping the last pick there is one fewer candidate, so the count is reduced.
            // With three flicks the choice is 0 or 1 among the two that weren't played last.
            int choice = Variety.Next(skipLast ? clips.Count - 1 : clips.Count);
            foreach (RecordedSound clip in clips)
            {
                if (skipLast && ReferenceEquals(clip, last)) { continue; }
                // Counts down across the candidates that weren't skipped, so choice lands on
                // exactly one of them.
                if (choice-- == 0) { LastPicked[kind] = clip; return clip; }
            }
            return null;
        }

        private static RecordedSound? Read(SoundKind kind, string name, float loudness, float volume,
                                           out string? problem)
        {
            byte[] bytes;
            using (Stream? stream = typeof(GloveRecordings).Assembly
                .GetManifestResourceStream("GravityGloves.Recordings." + name + ".wav"))
            {
                if (stream == null) { problem = "it isn't in the mod"; return null; }
                bytes = new byte[stream.Length];
                int read, at = 0;
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full or the stream ends.
                while (at < bytes.Length && (read = stream.Read(bytes, at, bytes.Length - at)) > 0) { at += read; }
            }

            float[]? data = WavFile.ReadMono(bytes, out int rate, out problem);
            if (data == null) { return null; }
            if (data.Length == 0) { problem = "it has no sound in it"; return null; }

            // The hum is measured by its steady body, the others by their loudest moment.
            bool typical = kind == SoundKind.Hum;
            // Level scales data in place, so it has to run before SetData copies the samples into
            // the clip.
            float level = Level(data, loudness, rate, typical);
            AudioClip clip = AudioClip.Create("Gravity Gloves " + name, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            // Keeps Unity from unloading the clip as unused while it is held only here.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // The volume makes up for what the samples couldn't reach, capped at MaxLevelBoost. A
            // return of 20 still gives volume times 8.
            return new RecordedSound { Name = name, Clip = clip, Volume = volume * Math.Min(level, MaxLevelBoost) };
        }

        /// Scales the recording so that its measured level reaches the target, without
        /// letting its peak go past 0.95.
        ///
        /// The level is read in many short pieces rather than as one average: the
        /// middle one of them when the sound is measured by its typical level, and
        /// the loudest of them otherwise.
        private static float Level(float[] data, float target, int rate, bool typical)
        {
            // Windows last a twentieth of a second, 2205 samples at 44100 Hz, but are never longer
            // than the sound itself or shorter than one sample.
            int window = Math.Max(1, Math.Min(rate / 20, data.Length));
            // Loudest-moment windows overlap, stepping every two-hundredth of a second, so a short
            // peak isn't split between two windows.
            int step = typical ? window : Math.Max(1, rate / 200);

            List<float> pieces = new List<float>();
            for (int at = 0; at + window <= data.Length; at += step)
            {
                double sum = 0.0;
                for (int i = at; i < at + window; i++) { sum += data[i] * data[i]; }
                pieces.Add((float)Math.Sqrt(sum / window));
            }

            float peak = 0.0f;
            foreach (float value in data) { peak = Math.Max(peak, Math.Abs(value)); }
            // Silence can't be scaled toward a target, so it is left unchanged with no extra
            // volume.
            if (pieces.Count == 0 || peak <= 0.0f) { return 1.0f; }
            pieces.Sort();
            float measure = typical
                ? pieces[pieces.Count / 2]
                : pieces[pieces.Count - 1];
            if (measure <= 0.0f) { return 1.0f; }

            float wanted = target / measure;
            // The peak limit wins when the target would clip. With a target of 0.27, a measure of
            // 0.09 and a peak of 0.5, wanted is 3 but amount is 1.9, so 1.58 is returned.
            float amount = Math.Min(wanted, 0.95f / peak);
            for (int i = 0; i < data.Length; i++) { data[i] *= amount; }
            // What's still missing from the target, to be made up by the volume instead.
            return wanted / amount;
        }

        private static readonly Dictionary<SoundKind, List<RecordedSound>> Loaded = new();
        private static readonly Dictionary<SoundKind, RecordedSound> LastPicked = new();
        private static readonly System.Random Variety = new();
    }
}
