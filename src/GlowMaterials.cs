using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace GravityGloves
{
    /// <summary>Everything to do with what the beams are made of.</summary>
    internal static class GlowMaterials
    {
        private const string ColoredShader = "Hidden/Internal-Colored";
        private const string HologramShader = "SLZ/Hologram Depth fade";

        // The hologram shader isn't always in the game's lists, so it's looked for by
        // name at most every FindInterval, and with a full scan at most every
        // ScanInterval. The game keeps loading things as it goes, so something not
        // being there this time says nothing about later.
        private const float FindInterval = 2.0f;
        /// <summary>
        /// Both times are on Time.unscaledTime, so pausing or slowing the game doesn't hold the
        /// search back.
        /// </summary>
        private const float ScanInterval = 30.0f;

        // The property names a game's materials use for colour, checked in order.
        // "_Color" is Unity's default; "_TintColor" is the legacy particle one.
        private static readonly string[] ColorProperties =
        {
            "_Color", "_BaseColor", "_TintColor", "_MainColor", "_EmissionColor",
            "_HologramEdgeColor", "_HologramColor", "_HoloColor", "_RimColor", "_FresnelColor",
        };

        // Words in shader names worth noting when the hologram one is missing.
        private static readonly string[] InterestingShaderWords =
        {
            "holo", "additive", "glow", "fresnel", "rim", "emiss", "unlit", "particle", "outline", "highlight",
        };

        private static Material? _hologramSource;
        private static float _nextFind;
        private static float _nextScan;
        private static bool _loggedAdditive;
        private static bool _loggedMissingHologram;

        /// <summary>Bumps whenever the hologram material turns up after all, so
        /// lines made before that can be changed to it.</summary>
        public static int Version { get; private set; }

        /// <summary>A new one, in the requested style, or plain if that can't be made.</summary>
        public static Material Create(GlowShader style)
        {
            Material? made = null;
            try
            {
                if (style == GlowShader.Additive) { made = CreateAdditive(false); }
                else if (style == GlowShader.Hologram) { made = CreateHologram(); }
            }
            catch (Exception e)
            { Mod.Log.Error($"Couldn't make the {style} glow material, so the glow stays standard: {e.Message}"); }

            // Every failure, a missing shader or an exception, ends in the plain line material, so
            // callers always get a material.
            return made != null ? made : LineFactory.CreateMaterial();
        }

        /// <summary>Looked for again if the hologram one is still missing, so it can turn up later.</summary>
        public static void Refresh(GlowShader style)
        {
            // Version goes up only when the search finds the source for the first time, so callers
            // can tell when to rebuild.
            if (style != GlowShader.Hologram || _hologramSource != null) { return; }
            if (FindHologramSource() != null) { Version++; }
        }

        /// <summary>Forgets the hologram material it found, so it can be found again.</summary>
        public static void Reset()
        {
            // Clearing _nextFind allows the next search straight away, not up to FindInterval
            // later.
            _nextFind = 0.0f;
            if (_hologramSource == null) { return; }
            _hologramSource = null;
            Version++;
        }

        /// <summary>Recolours a glow material, whichever way it does its colour; a
        /// legacy particle material takes its tint in its own way.</summary>
        public static void SetTint(Material material, Color color)
        {
            string shader = material.shader != null ? material.shader.name : "";

            if (shader == ColoredShader)
            {
                material.SetColor("_Color", color);
                return;
            }

            // Particle tints are set as a vector so the linear-space conversion and the halving
            // are applied here, not by SetColor.
            if (shader == LineFactory.LegacyParticleShader)
            {
                // This shader reads `_TintColor` at twice its value, so each part is halved.
                Color linear = QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;
                material.SetVector(LineFactory.TintColor, new Vector4(
                    linear.r * 0.5f, linear.g * 0.5f, linear.b * 0.5f, color.a * 0.5f));
                return;
            }

            bool tinted = false;
            // Every matching property is set, not only the first, since a shader may read its
            // colour from several.
            foreach (string property in ColorProperties)
            {
                if (!material.HasProperty(property)) { continue; }
                material.SetColor(property, color);
                tinted = true;
            }

            // Material.color is used only when no known property exists.
            if (!tinted) { material.color = color; }
        }

        /// <summary>
        /// An additive material on Hidden/Internal-Colored, optionally drawn on top
        /// of everything, or null if the game doesn't have that shader.
        /// </summary>
        public static Material? CreateAdditive(bool onTop = false)
        {
            // Shader.Find can return null even though the declared type isn't nullable, so the
            // result is still checked.
            Shader shader = Shader.Find(ColoredShader)!;
            if (shader == null)
            {
                LogOnce(ref _loggedAdditive,
                    "Additive glow: Hidden/Internal-Colored isn't in the game, so the glow stays standard");
                return null;
            }

            Material material = new Material(shader);
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // SrcAlpha plus One adds the glow onto what's behind it. Without ZWrite, overlapping
            // beams don't hide each other.
            material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            material.SetFloat("_ZWrite", 0.0f);
            material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            if (onTop) { DrawOnTop(material, true); }
            LogOnce(ref _loggedAdditive, "Additive glow uses Hidden/Internal-Colored");
            return material;
        }

        /// <summary>Draws the glow through other objects, or puts it back behind them.</summary>
        public static void DrawOnTop(Material material, bool onTop)
        {
            // Shaders with no _ZTest property are left unchanged, including their render queue.
            if (material == null || !material.HasProperty("_ZTest")) { return; }
            // UnityEngine's own compare function, 8 is Always; 4 is LessEqual.
            material.SetFloat("_ZTest", onTop ? 8f : 4f);
            material.renderQueue = onTop
                ? 4000 // Overlay, which is drawn after everything else there is.
                : (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        private static Material? CreateHologram()
        {
            Material? source = FindHologramSource();
            if (source == null) { return null; }

            // A copy, so tinting one beam never recolours the game's own material or the other
            // beams.
            Material copy = new Material(source);
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return copy;
        }

        private static Material? FindHologramSource()
        {
            if (_hologramSource != null) { return _hologramSource; }

            float now = Time.unscaledTime;
            // Between searches a missing shader returns null at once, and _nextFind is moved on
            // before searching so a failed search also waits.
            if (now < _nextFind) { return null; }
            _nextFind = now + FindInterval;

            // Named directly first, which is cheap.
            Shader? found = Shader.Find(HologramShader);

            // And failing that, a scan of every shader there is, at most once every
            // ScanInterval, since it's expensive.
            if (found == null && now >= _nextScan)
            {
                _nextScan = now + ScanInterval;
                found = ScanShaders();
            }

            if (found == null) { return null; }

            // A material the game already uses with that shader has its parameters
            // set, so it's preferred over a new one.
            Material? own = FindMaterialUsing(found);
            if (own == null)
            {
                own = new Material(found);
                own.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }

            _hologramSource = own;
            LogProperties(_hologramSource, found);
            return _hologramSource;
        }

        /// <summary>Looks at every shader the game knows about, because the one we want isn't
        /// reliably in <c>Shader.Find</c>'s view, for one with "hologram" in its name.</summary>
        private static Shader? ScanShaders()
        {
            Il2CppReferenceArray<UnityEngine.Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Shader>());
            SortedSet<string> misguessed = new SortedSet<string>();
            for (int i = 0; i < all.Length; i++)
            {
                // TryCast is needed because FindObjectsOfTypeAll returns base objects across the
                // Il2Cpp boundary.
                Shader? candidate = all[i] != null ? all[i].TryCast<Shader>() : null;
                string name = candidate != null ? candidate.name ?? "" : "";
                // The first name with "hologram" anywhere in it wins, in whatever order the game
                // lists them.
                if (name.IndexOf("hologram", StringComparison.OrdinalIgnoreCase) >= 0) { return candidate!; }

                foreach (string word in InterestingShaderWords)
                {
                    if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                    misguessed.Add(name);
                    break;
                }
            }

            if (!_loggedMissingHologram)
            {
                _loggedMissingHologram = true;
            }
            return null;
        }

        /// <summary>The material in the game that uses the given shader, if it has one.</summary>
        private static Material? FindMaterialUsing(Shader shader)
        {
            Il2CppReferenceArray<UnityEngine.Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Material>());
            for (int i = 0; i < all.Length; i++)
            {
                Material? candidate = all[i] != null ? all[i].TryCast<Material>() : null;
                if (candidate == null || candidate.shader == null) { continue; }

                // Il2Cpp wrappers are compared by their native pointer, because two wrappers can
                // stand for one shader.
                if (candidate.shader.Pointer == shader.Pointer) { return candidate; }
            }
            return null;
        }

        private static void LogProperties(Material material, Shader shader)
        {
            List<string> description = new List<string>();
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            { description.Add($"{shader.GetPropertyName(i)} ({shader.GetPropertyType(i)})"); }
            Mod.Trace($"Hologram glow copies {material.name} on {shader.name}: {string.Join(", ", description)}");
        }

        private static void LogOnce(ref bool logged, string message)
        {
            if (logged) { return; }
            logged = true;
            Mod.Trace(message);
        }
    }
}
