using UnityEngine;

namespace GravityGloves
{
    /// <summary>
    /// The three things the glows are made of, painted rather than loaded from
    /// the mod's files: each one is a little mathematics, so there's no
    /// picture to mislay and no file to read.
    /// </summary>
    internal static class GlowTextures
    {
        private const int BeamLength = 128;
        private const int BeamWidth = 32;

        private static Texture2D? _beam;
        private static Texture2D? _dot;
        private static Texture2D? _spark;

        /// <summary>A filament: a bright core across, fading at its sides, white so the
        /// colour is the material's own.</summary>
        public static Texture2D Beam => _beam != null ? _beam : (_beam = CreateBeam());

        /// <summary>A small bright centre and a wider softer halo, faded to nothing
        /// at the picture's edges. 64 across, so the halo has room and the bright
        /// middle isn't a single pixel.</summary>
        public static Texture2D Dot => _dot != null ? _dot : (_dot = CreateDot());

        /// <summary>A small soft disc, so each filament's end isn't a square corner.</summary>
        public static Texture2D Spark => _spark != null ? _spark : (_spark = CreateSpark());

        private static Texture2D CreateBeam()
        {
            Color[] pixels = new Color[BeamLength * BeamWidth];
            for (int y = 0; y < BeamLength; y++)
            {
                for (int x = 0; x < BeamWidth; x++)
                {
                    // Maps each pixel centre to -1 to 1 across the width. For x = 0 that is -0.97,
                    // giving an alpha of about 0.01 at the edge and nearly 1 in the middle.
                    float across = (x + 0.5f) / BeamWidth * 2.0f - 1.0f;
                    float core = Mathf.Exp(-across * across * 5.0f);
                    // Stored as x times BeamLength plus y, so the length runs along the texture's
                    // 128-wide U axis.
                    pixels[x * BeamLength + y] = new Color(1, 1, 1, core);
                }
            }
            return Create(BeamLength, BeamWidth, pixels, TextureWrapMode.Repeat);
        }

        private static Texture2D CreateDot()
        {
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    // This is the squared distance, so the exponentials below are Gaussian in the
                    // real distance.
                    float radius = dx * dx + dy * dy;
                    float core = 0.6f * Mathf.Exp(-radius * 12.0f) + 0.4f * Mathf.Exp(-radius * 3.5f);
                    // Goes from 0.3 at the centre to 0 at distance 1, so the corners outside the
                    // inscribed circle are fully clear.
                    float softEdge = 0.3f * (1.0f - Ease(0.0f, 1.0f, Mathf.Sqrt(radius)));
                    pixels[y * 64 + x] = new Color(1, 1, 1, core * softEdge);
                }
            }
            return Create(64, 64, pixels, TextureWrapMode.Clamp);
        }

        private static Texture2D CreateSpark()
        {
            Color[] pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f) / 32f * 2f - 1f;
                    float dy = (y + 0.5f) / 32f * 2f - 1f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    float core = Mathf.Exp(-radius * radius * 5.0f)
                                 * (1.0f - Ease(0.6f, 1.0f, radius));
                    pixels[y * 32 + x] = new Color(1, 1, 1, core);
                }
            }
            return Create(32, 32, pixels, TextureWrapMode.Clamp);
        }

        /// <summary>A smooth ramp from 0 at a to 1 at b.</summary>
        private static float Ease(float a, float b, float x)
        {
            // Guards against a zero or reversed range, which would otherwise divide by zero. That
            // case becomes a plain step at a.
            if (b <= a) { return x < a ? 0f : 1f; }
            float mid = Mathf.Clamp01((x - a) / (b - a));
            // Smoothstep: 3t² − 2t³. It gives 0.5 at the middle and has a flat slope at both ends.
            return mid * mid * (3.0f - 2.0f * mid);
        }

        private static Texture2D Create(int width, int height, Color[] pixels, TextureWrapMode wrapAlong)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // SetPixels fills rows from the bottom, each width long, which matches how the beam
            // indexes its pixels.
            texture.SetPixels(pixels);
            // In U, which is the length of the line it's given.
            texture.wrapModeU = wrapAlong;
            texture.wrapModeV = TextureWrapMode.Clamp;
            // Linear, because these are soft ramps: point filtering would show
            // stairsteps.
            texture.filterMode = FilterMode.Bilinear;
            // Apply uploads the pixels to the GPU. Without it, the texture is drawn with none of
            // the painted alpha.
            texture.Apply();
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return texture;
        }
    }
}
