/*
 * Highlights targeted objects by drawing slightly inflated copies ("shells") of their meshes with
 * a glow material. Each shell is parented under the renderer it copies, so it follows that
 * renderer. Show keeps separate state for each of two hands: a material, the main target, a
 * fade-in strength and shells per target. It must be called every frame while targeting. It
 * rebuilds the material when the style or version changes, destroys shells of targets no longer
 * listed, builds shells for new ones, pulses the tint and shows each shell only while its source
 * is visible. Hide destroys a hand's shells. Build filters renderers and logs each kind of object
 * once.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace GravityGloves
{
    // Glow is drawn with a second view of the object — the same meshes again,
    // slightly bigger, drawn with our own material. One shell per mesh.
    internal static class ObjectGlow
    {
        /// <summary>
        /// Build skips renderers with this name, so shells and bone holders are never copied into
        /// further shells.
        /// </summary>
        public const string ShellName = "Gravity Gloves Glow";

        private const float Inflate = 1.015f;
        /// <summary>
        /// Per target; renderers past this count are left unglowed.
        /// </summary>
        private const int MaxShells = 32;
        private const float FadeInTime = 0.15f;
        /// <summary>
        /// SkipReason treats materials at or above this render queue as see-through.
        /// </summary>
        private const int TransparentQueue = 2501;

        private sealed class Shell
        {
            public Renderer Source;   // the original mesh, for visibility
            public Renderer Renderer; // the copy we draw
            public readonly List<GameObject> Objects = new List<GameObject>();
        }

        /// <summary>
        /// Skinned meshes with more bones are skipped, since each bone needs its own holder object.
        /// </summary>
        private const int MaxBones = 64;

        private sealed class Slot
        {
            /// <summary>
            /// The first target from the last Show call; when it changes, the fade-in restarts from
            /// zero.
            /// </summary>
            public Target Main;
            public Material Material;
            public GlowShader Style;   // the style the material was made with
            /// <summary>
            /// GlowMaterials.Version when Material was made; any mismatch forces a new material and
            /// new shells.
            /// </summary>
            public int MaterialVersion;
            /// <summary>
            /// Fade-in factor, which Show raises from 0 toward 1.
            /// </summary>
            public float Strength;
            /// <summary>
            /// After each Show, the keys are exactly that call's targets.
            /// </summary>
            public readonly Dictionary<Target, List<Shell>> Glowing = new Dictionary<Target, List<Shell>>();
        }

        /// <summary>
        /// One slot per hand, so the hand argument must be 0 or 1.
        /// </summary>
        private static readonly Slot[] Slots = { new Slot(), new Slot() };
        /// <summary>
        /// Scratch collections shared by every Show call and reused so nothing new is allocated
        /// each frame.
        /// </summary>
        private static readonly HashSet<Target> Wanted = new HashSet<Target>();
        private static readonly List<Target> NoLongerWanted = new List<Target>();

        public static void Show(int hand, IReadOnlyList<Target> targets, bool strong, float fade = 1)
        {
            Slot slot = Slots[hand];

            // Whenever the style or the material version changes, throw the
            // material away and make another, along with every shell using it.
            GlowShader style = Settings.GlowStyle.Value;
            GlowMaterials.Refresh(style);
            if (slot.Material == null || slot.Style != style || slot.MaterialVersion != GlowMaterials.Version)
            {
                // Existing shells use the old material, so they are destroyed before it is.
                Hide(hand);
                if (slot.Material != null) Object.Destroy(slot.Material);
                slot.Material = GlowMaterials.Create(style);
                slot.Style = style;
                slot.MaterialVersion = GlowMaterials.Version;
            }
            // An empty target list returns here and leaves existing shells in place; only Hide
            // removes them.
            if (slot.Material == null || targets.Count == 0) return;

            // The first object is the one we're targetting.
            if (slot.Main != targets[0])
            {
                slot.Main = targets[0];
                slot.Strength = 0;
            }

            Wanted.Clear();
            foreach (Target target in targets) Wanted.Add(target);

            NoLongerWanted.Clear();
            // Targets are collected first because removing from the dictionary while enumerating
            // its keys would throw.
            foreach (Target target in slot.Glowing.Keys)
                if (!Wanted.Contains(target)) NoLongerWanted.Add(target);
            foreach (Target target in NoLongerWanted)
            {
                DestroyShells(slot.Glowing[target]);
                slot.Glowing.Remove(target);
            }

            // Check every frame: an object targeted since the last one gets its
            // own glow this frame.
            foreach (Target target in targets)
                if (!slot.Glowing.ContainsKey(target))
                    slot.Glowing[target] = Build(target, slot.Material);

            // Strength rises by dt/0.15 each frame; at a dt of about 0.0167 it reaches 1 in about
            // 9 frames.
            slot.Strength = Mathf.MoveTowards(slot.Strength, 1, Time.unscaledDeltaTime / FadeInTime);

            float wave = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (strong ? 9 : 4));
            // With strong targeting, a wave of 0.5, full strength, an intensity of 100 and a fade
            // of 1, alpha is 0.27; without strong targeting it is 0.14.
            float alpha = (strong ? 0.24f + 0.06f * wave : 0.12f + 0.04f * wave)
                * slot.Strength * Settings.GlowIntensity.Value / 100 * Mathf.Clamp01(fade);

            GlowMaterials.SetTint(slot.Material, Palette.Apply(new Color(1, 0.5f, 0.1f, Mathf.Clamp01(alpha))));

            // A shell is hidden while its source is destroyed, disabled or not seen by any camera.
            foreach (List<Shell> shells in slot.Glowing.Values)
                foreach (Shell shell in shells)
                    if (shell.Renderer != null)
                        shell.Renderer.enabled = shell.Source != null && shell.Source.enabled && shell.Source.isVisible;
        }

        public static void Hide(int hand)
        {
            Slot slot = Slots[hand];
            foreach (List<Shell> shells in slot.Glowing.Values) DestroyShells(shells);
            slot.Glowing.Clear();
            // Clearing Main makes the next Show restart the fade-in.
            slot.Main = null;
        }

        private static List<Shell> Build(Target target, Material material)
        {
            var shells = new List<Shell>();
            GameObject root = target.IsAlive ? target.RootObject : null;
            // A dead target gets an empty list.
            if (root == null) return shells;

            // Renderers much bigger than the object itself are left out; the
            // object's bounds say how big it is.
            bool hasBounds = target.TryGetBounds(out Bounds objectBounds);

            var skipped = new List<string>();
            var fallbacks = new List<(Renderer source, Mesh mesh)>();
            var renderers = new List<Renderer>();
            foreach (MeshRenderer meshRenderer in root.GetComponentsInChildren<MeshRenderer>())
                renderers.Add(meshRenderer);
            // This count and skinnedCount are used only for the log message.
            int meshRendererCount = renderers.Count;
            foreach (SkinnedMeshRenderer skinned in root.GetComponentsInChildren<SkinnedMeshRenderer>())
                renderers.Add(skinned);
            int skinnedCount = renderers.Count - meshRendererCount;

            foreach (Renderer source in renderers)
            {
                if (shells.Count >= MaxShells) break;
                // Renderers destroyed meanwhile and existing shells are passed over.
                if (source == null || source.gameObject.name == ShellName) continue;

                string name = source.gameObject.name;
                if (!source.enabled) { skipped.Add($"{name} (switched off)"); continue; }

                Mesh mesh = MeshOf(source);
                if (mesh == null) { skipped.Add($"{name} (no mesh)"); continue; }

                string problem = SkipReason(source, hasBounds, objectBounds, out bool lastResortOnly);
                if (problem != null)
                {
                    skipped.Add($"{name} ({problem})");
                    // Only renderers rejected for their shader or transparency are kept as
                    // fallbacks, not those rejected for size.
                    if (lastResortOnly) fallbacks.Add((source, mesh));
                    continue;
                }

                AddShell(shells, skipped, source, mesh, material);
            }

            // Every mesh failed a check, but some may still be glowed as a last
            // resort: glow those rather than nothing at all.
            bool allLastResort = shells.Count == 0 && fallbacks.Count > 0;
            // Fallbacks are used only when no renderer passed every check.
            if (allLastResort)
            {
                foreach ((Renderer source, Mesh mesh) in fallbacks)
                {
                    if (shells.Count >= MaxShells) break;
                    AddShell(shells, skipped, source, mesh, material);
                }
            }

            int skinnedShells = 0;
            foreach (Shell shell in shells)
            {
                if (shell.Source.TryCast<SkinnedMeshRenderer>() != null) skinnedShells++;
            }

            // A log line is made only when something was skipped, nothing glowed, or skinned
            // shells were built.
            if (skipped.Count > 0 || shells.Count == 0 || skinnedShells > 0)
            {
                string summary = shells.Count > 0
                    ? $"glows {shells.Count} meshes" + (skinnedShells > 0 ? $" ({skinnedShells} skinned)" : "")
                    : $"found nothing to glow: {meshRendererCount} meshes, {skinnedCount} skinned meshes";
                if (allLastResort && shells.Count > 0) summary = $"found nothing solid to glow, so glows {shells.Count} meshes" + (skinnedShells > 0 ? $" ({skinnedShells} skinned)" : "");
                LogOnce(target, summary, skipped);
            }
            return shells;
        }

        private static void AddShell(List<Shell> shells, List<string> skipped, Renderer source, Mesh mesh, Material material)
        {
            try
            {
                // TryCast returns null when the renderer isn't skinned, which picks the plain
                // copy.
                Shell shell = source.TryCast<SkinnedMeshRenderer>() != null
                    ? CreateSkinnedShell(source.TryCast<SkinnedMeshRenderer>(), mesh, material, out string problem)
                    : CreateShell(source, mesh, material, out problem);
                if (shell != null) shells.Add(shell);
                else skipped.Add($"{source.gameObject.name} ({problem})");
            }
            catch (System.Exception e)
            {
                // An exception while copying one mesh skips just that mesh; the others are still
                // built.
                skipped.Add($"{source.gameObject.name} (couldn't copy it: {e.Message})");
            }
        }

        // Where a renderer's mesh comes from: the renderer itself (if it's
        // skinned) or the filter beside it.
        public static Mesh MeshOf(Renderer source)
        {
            SkinnedMeshRenderer skinned = source.TryCast<SkinnedMeshRenderer>();
            if (skinned != null) return skinned.sharedMesh;
            MeshFilter filter = source.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        // Words in a shader's name that mark a material as not drawn. The match
        // is anywhere in the name, not only at its start.
        private static readonly string[] HiddenShaderWords = {
            "null", "hidden", "invisible", "occlu", "shadow", "depthonly", "depth only", "depthmask", "depth mask",
        };

        // Why a mesh shouldn't be drawn, or null if it's safe to draw.
        public static string SkipReason(Renderer source, bool hasBounds, Bounds objectBounds, out bool lastResortOnly)
        {
            lastResortOnly = false;
            if (hasBounds)
            {
                // For object bounds with a diagonal of 1, a renderer whose bounds diagonal exceeds
                // 2.2 is rejected outright, with no fallback.
                if (source.bounds.size.magnitude > objectBounds.size.magnitude * 2 + 0.2f) return "much bigger than the object";
            }

            // Past this point a skipped mesh may still be glowed as a last resort.
            lastResortOnly = true;
            // Set once any material is drawn before the see-through queue; a renderer with no
            // non-null materials is reported as see-through.
            bool rendered = false;
            foreach (Material material in source.sharedMaterials)
            {
                if (material == null) continue;
                Shader shader = material.shader;
                // A missing shader gives an empty name, which matches none of the words.
                string shaderName = shader != null ? shader.name : "";
                foreach (string word in HiddenShaderWords)
                    if (shaderName.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return $"hidden shader {shaderName}";
                if (material.renderQueue < TransparentQueue) rendered = true;
            }
            if (!rendered) return "see-through";
            return null;
        }

        private static Shell CreateShell(Renderer source, Mesh mesh, Material material, out string problem)
        {
            problem = null;
            GameObject shellObject = CreateShellObject(source);
            Transform shellTransform = shellObject.transform;
            shellTransform.localScale = Vector3.one * Inflate;
            // Scaling about the pivot moves the mesh centre c to c × 1.015. Shifting by -c × 0.015
            // puts it back, so with c = (0, 1, 0) the centre stays at height 1.
            shellTransform.localPosition = -mesh.bounds.center * (Inflate - 1);
            MeshFilter filter = shellObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer shellRenderer = shellObject.AddComponent<MeshRenderer>();
            SetUp(shellRenderer, mesh, material);

            return new Shell { Source = source, Renderer = shellRenderer, Objects = { shellObject } };
        }

        // A skinned copy gets its own bones, each parented to one of the
        // original's, so it moves as the object does. Without bones it is
        // copied like an ordinary mesh.
        private static Shell CreateSkinnedShell(SkinnedMeshRenderer source, Mesh mesh, Material material, out string problem)
        {
            Il2CppReferenceArray<Transform> bones = source.bones;
            // A skinned mesh with no bones is drawn as a static MeshRenderer copy.
            if (bones == null || bones.Length == 0) return CreateShell(source, mesh, material, out problem);
            if (bones.Length > MaxBones)
            {
                problem = $"skinned to {bones.Length} bones";
                return null;
            }

            var shell = new Shell { Source = source };
            Vector3 center = source.bounds.center;

            // Every bone or none: a missing bone gives up on the whole mesh.
            Il2CppReferenceArray<Transform> shellBones = new Il2CppReferenceArray<Transform>(bones.Length);
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                if (bone == null)
                {
                    // Destroying the shell removes the bone holders already made for it.
                    DestroyShell(shell);
                    problem = "a missing bone";
                    return null;
                }
                GameObject boneHolder = new GameObject(ShellName);
                shell.Objects.Add(boneHolder);
                Transform holderTransform = boneHolder.transform;
                holderTransform.SetParent(bone, false);
                holderTransform.localScale = Vector3.one * Inflate;

                // Offset so the inflated copy stays centred on the original.
                Vector3 spot = bone.InverseTransformPoint(center);
                // Each holder is scaled about its bone and shifted by spot × -0.015, which keeps
                // the original's bounds centre in place. A non-finite point, such as one from a
                // bone scaled to zero, gets no offset.
                holderTransform.localPosition = IsFinite(spot) ? spot * -(Inflate - 1) : Vector3.zero;
                shellBones[i] = holderTransform;
            }

            GameObject shellObject = CreateShellObject(source);
            shell.Objects.Add(shellObject);
            SkinnedMeshRenderer shellRenderer = shellObject.AddComponent<SkinnedMeshRenderer>();
            shellRenderer.sharedMesh = mesh;
            // Holders sit in the same order as the original bones, so the mesh's bone weights pick
            // the matching holder.
            shellRenderer.bones = shellBones;

            // The original's bounds, with a small margin.
            shellRenderer.rootBone = source.rootBone;
            shellRenderer.quality = source.quality;
            shellRenderer.updateWhenOffscreen = source.updateWhenOffscreen;
            Bounds bounds = source.localBounds;
            // Expand grows each axis of the size by 5% of the diagonal; a diagonal of 2 adds 0.1
            // to each axis.
            bounds.Expand(bounds.size.magnitude * 0.05f);
            shellRenderer.localBounds = bounds;

            SetUp(shellRenderer, mesh, material);
            shell.Renderer = shellRenderer;
            problem = null;
            return shell;
        }

        private static GameObject CreateShellObject(Renderer source)
        {
            // Sharing the source's layer means cameras that draw the source also draw the shell.
            GameObject result = new GameObject(ShellName) { layer = source.gameObject.layer };
            // With worldPositionStays false, the shell starts at its source's origin, so its local
            // position and scale are relative to the source.
            result.transform.SetParent(source.transform, false);
            return result;
        }

        private static void SetUp(Renderer shellRenderer, Mesh mesh, Material material)
        {
            // One material per submesh.
            Material[] materials = new Material[Mathf.Max(mesh.subMeshCount, 1)];
            for (int i = 0; i < materials.Length; i++) materials[i] = material;
            shellRenderer.sharedMaterials = materials;
            // Shadows are off so the glow never adds a second shadow of the object.
            shellRenderer.shadowCastingMode = ShadowCastingMode.Off;
            shellRenderer.receiveShadows = false;
        }

        private static void DestroyShells(List<Shell> shells)
        {
            foreach (Shell shell in shells) DestroyShell(shell);
            // The list is emptied so no stale entries are destroyed again later.
            shells.Clear();
        }

        private static void DestroyShell(Shell shell)
        {
            foreach (GameObject shellObject in shell.Objects)
                if (shellObject != null) Object.Destroy(shellObject);
            shell.Objects.Clear();
        }

        // Objects get instance numbers appended in brackets; stripping them
        // logs each kind of object once.
        private static readonly Regex InstanceNumber = new Regex(@"\s*\[\d+\]$");

        /// <summary>
        /// Names already logged; once it holds MaxLoggedObjects names, nothing more is logged.
        /// </summary>
        private static readonly HashSet<string> LoggedObjects = new HashSet<string>();

        private const int MaxLoggedObjects = 100;

        private static void LogOnce(Target target, string summary, List<string> skipped)
        {
            // For example, "Box [12]" becomes "Box", so every numbered instance shares one key.
            string key = InstanceNumber.Replace(target.Name, "");
            if (LoggedObjects.Count >= MaxLoggedObjects || !LoggedObjects.Add(key)) return;
            string detail = skipped.Count > 0 ? $", skipped {string.Join(", ", skipped)}" : "";
            // Trace calls are compiled in only under TESTLOG, but the key is still recorded either
            // way.
            Mod.Trace($"{key}: {summary}{detail}");
        }

        private static bool IsFinite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsInfinity(v.x)
            && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
            && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
    }
}
