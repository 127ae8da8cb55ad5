using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace GravityGloves;

/// <summary>
/// A copy of an object's visible meshes, placed relative to a reference transform. It can be built
/// as plain renderers that the mod owns.
/// </summary>
internal sealed class ObjectModel
{
    /// <summary>
    /// The cap bounds how many parts a capture copies; meshes past the first 48 visible ones are
    /// dropped without a warning.
    /// </summary>
    private const int MaxParts = 48;

    private readonly List<Part> _parts = new();

    private ObjectModel()
    {
    }

    public Bounds Bounds { get; private set; }

    /// <summary>Meshes copied.</summary>
    public int PartCount => _parts.Count;

    /// <summary>Longest axis of the bounds, in metres.</summary>
    public float Size
    {
        get
        {
            var size = Bounds.size;
            return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        }
    }

    public static ObjectModel Capture(Target target, IReadOnlyList<GameObject> roots, Transform reference)
    {
        var model = new ObjectModel();
        // Parts are stored relative to the reference, so the built model can be parented anywhere
        // and keep the object's layout.
        var toReference = Frame.Of(reference).Inverse();

        foreach (var (renderer, mesh, seeThrough) in VisibleMeshes(target, roots))
        {
            // Checked before adding, so a capture never holds more than MaxParts parts even when
            // copying fails for some.
            if (model._parts.Count >= MaxParts) break;

            // A mesh that fails to copy is logged and skipped, so one bad renderer doesn't lose
            // the whole model.
            try
            {
                model.Add(renderer, mesh, toReference, seeThrough);
            }
            catch (Exception e)
            {
                Mod.Log.Warning(
                    $"Couldn't copy {renderer.gameObject.name} for a wrist pocket: {e.Message}");
            }
        }

        // Bounds are measured after all parts exist, because see-through parts only count when no
        // solid part was copied.
        model.Bounds = model.MeasureBounds(PartLimit(target));
        return model;
    }

    /// <summary>
    /// How big the object looks, in metres, measured the same way a model is: visible parts only, parts
    /// far larger than the object itself left out. <paramref name="largest"/> names the largest part kept.
    /// </summary>
    public static float MeasureSize(Target target, Transform reference, out string largest)
    {
        largest = null;
        var roots = new List<GameObject> { target.RootObject };
        var toReference = Frame.Of(reference).Inverse();
        var limit = PartLimit(target);
        var result = default(Bounds);
        var any = false;
        var largestSize = 0f;
        var meshes = VisibleMeshes(target, roots);
        // When every visible mesh is a see-through part, they are all kept, so an object made only
        // of such parts still measures as more than zero.
        var allSeeThrough = !meshes.Exists(m => !m.seeThrough);

        foreach (var (renderer, mesh, seeThrough) in meshes)
        {
            if (!allSeeThrough && seeThrough) continue;

            var frame = renderer.transform;
            var there = BoxIn(mesh.bounds,
                point => toReference.TransformPoint(frame.TransformPoint(point)));

            // A part reaching far past the object is left out, so one stray piece doesn't make the
            // whole object measure as big.
            var longest = Longest(there.size);
            if (longest > limit) continue;
            if (longest > largestSize)
            {
                largestSize = longest;
                largest = renderer.gameObject.name;
            }

            if (any) result.Encapsulate(there);
            else { result = there; any = true; }
        }

        // Zero when no part survived the filters, either because nothing was visible or every part
        // exceeded the limit.
        return any ? Longest(result.size) : 0f;
    }

    /// <summary>
    /// Which pieces of the rig and hand the mod reads are there and which are missing, in one line.
    /// </summary>
    public static string Describe(OpenControllerRig rig, Hand hand)
    {
        var physics = BoneLib.Player.PhysicsRig;
        var controller = hand.Controller;
        var pieces = new (string name, bool there)[]
        {
            ("headset", rig.headset != null),
            ("vrRoot", rig.vrRoot != null),
            ("palm", hand.palmPositionTransform != null),
            ("hand body", hand.rb != null),
            ("controller", controller != null),
            ("haptics", controller != null && controller.haptor != null),
            ("left elbow", physics != null && physics.m_elbowLf != null),
            ("right elbow", physics != null && physics.m_elbowRt != null),
            ("avatar", BoneLib.Player.Avatar != null),
        };
        var missing = pieces.Where(p => !p.there).Select(p => p.name).ToList();
        return "has " + string.Join(", ", pieces.Where(p => p.there).Select(p => p.name))
            + (missing.Count > 0 ? "; missing " + string.Join(", ", missing) : "; nothing missing");
    }

    /// <summary>
    /// The longest a model part may be: one and a half times the diagonal of the object's bounds plus
    /// ten centimetres, or no limit when the object has no bounds.
    /// </summary>
    private static float PartLimit(Target target)
    {
        if (!target.TryGetBounds(out var whole)) return float.MaxValue;

        // For example, bounds of 1 by 1 by 1 metre give a diagonal of about 1.73, so the limit is
        // about 2.70 metres.
        return whole.size.magnitude * 1.5f + 0.1f;
    }

    private static float Longest(Vector3 size) =>
        Mathf.Max(size.x, Mathf.Max(size.y, size.z));

    /// <summary>Every corner of an axis-aligned box, moved by a point to point mapping.</summary>
    private static Bounds BoxIn(Bounds local, Func<Vector3, Vector3> toThere)
    {
        var center = local.center;
        var extents = local.extents;
        // The first corner (index 0, all extents negative) seeds the box so the origin never leaks
        // into the result; indices 1 to 7 cover the rest.
        var there = new Bounds(toThere(center - extents), Vector3.zero);
        for (var corner = 1; corner < 8; corner++)
        {
            // Bit 0 of the index picks x, bit 1 picks y and bit 2 (index 4 and up) picks z, so
            // every sign combination appears once.
            there.Encapsulate(toThere(center + new Vector3(
                corner % 2 == 0 ? -extents.x : extents.x,
                (corner / 2) % 2 == 0 ? -extents.y : extents.y,
                corner < 4 ? -extents.z : extents.z)));
        }

        return there;
    }

    /// <summary>
    /// The visible meshes of an object, each flagged when it is kept only as a see-through part.
    /// </summary>
    private static List<(Renderer renderer, Mesh mesh, bool seeThrough)> VisibleMeshes(
        Target target, IReadOnlyList<GameObject> roots)
    {
        var result = new List<(Renderer, Mesh, bool)>();
        var hasBounds = target.TryGetBounds(out var objectBounds);
        var lesserLod = LesserLodRenderers(roots);
        var renderers = new List<Renderer>();
        foreach (var root in roots)
        {
            if (root == null) continue;
            foreach (var meshRenderer in root.GetComponentsInChildren<MeshRenderer>())
                renderers.Add(meshRenderer);
            foreach (var skinned in root.GetComponentsInChildren<SkinnedMeshRenderer>())
                renderers.Add(skinned);
        }

        foreach (var renderer in renderers)
        {
            if (renderer == null || !renderer.enabled) continue;
            if (renderer.gameObject.name == ObjectGlow.ShellName) continue;
            // Renderers drawn only by a lower LOD level would stack a second copy over the leading
            // one.
            if (lesserLod.Contains(renderer.Pointer)) continue;

            var mesh = ObjectGlow.MeshOf(renderer);
            if (mesh == null) continue;

            var reason = ObjectGlow.SkipReason(renderer, hasBounds, objectBounds,
                out var lastResortOnly);
            // A skip reason other than "see-through" drops the mesh entirely.
            var seeThrough = reason != null && lastResortOnly && reason == "see-through";
            if (reason == null || seeThrough)
                result.Add((renderer, mesh, seeThrough));
        }

        return result;
    }

    public GameObject Build(string name, Material material)
    {
        var root = new GameObject(name);
        // The model outlives scene loads, so whoever builds it must destroy it.
        UnityEngine.Object.DontDestroyOnLoad(root);

        // With a single material, see-through parts are left out whenever a solid part is there to draw.
        var hasSolidPart = false;
        foreach (var part in _parts)
        {
            hasSolidPart |= !part.SeeThrough;
        }

        var rootTransform = root.transform;
        foreach (var part in _parts)
        {
            // Only with a shared recolour material; with the object's own materials, see-through
            // parts keep their own look and are drawn too.
            if (material != null && part.SeeThrough && hasSolidPart)
                continue;

            var piece = new GameObject(name) { layer = part.Layer };
            var pieceTransform = piece.transform;
            pieceTransform.SetParent(rootTransform, false);
            pieceTransform.localPosition = part.Position;
            pieceTransform.localRotation = part.Rotation;
            pieceTransform.localScale = part.Scale;

            piece.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            var renderer = piece.AddComponent<MeshRenderer>();
            if (material != null)
            {
                // One material per submesh, and at least one, so every submesh is drawn in the
                // recolour.
                var materials = new Material[Mathf.Max(part.Mesh.subMeshCount, 1)];
                for (var i = 0; i < materials.Length; i += 1) materials[i] = material;
                renderer.sharedMaterials = materials;
            }
            else
            {
                renderer.sharedMaterials = part.Materials;
            }

            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        return root;
    }

    public void Destroy()
    {
        foreach (var part in _parts)
        {
            // Unbaked meshes are shared with the source object and must not be destroyed here.
            if (!part.Baked || part.Mesh == null) continue;

            // Only baked meshes belong to the model; the others are the object's own.
            UnityEngine.Object.Destroy(part.Mesh);
        }

        _parts.Clear();
    }

    private void Add(Renderer source, Mesh mesh, Frame toReference, bool seeThrough)
    {
        var transform = source.transform;
        var scale = transform.lossyScale;

        var baked = false;
        var skinned = source.TryCast<SkinnedMeshRenderer>();
        if (skinned != null)
        {
            // The bake has to go into a new mesh the model owns, which Destroy later frees;
            // unused-asset unloading must not remove it meanwhile.
            mesh = new Mesh { hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Baking without scale means the bake's size has to be checked against the renderer's
            // bounds afterwards.
            skinned.BakeMesh(mesh, false);
            baked = true;
            scale = BakedScale(skinned, mesh, scale);
        }

        // The reference's inverse then the part's own frame gives the part's placement relative to
        // the reference.
        var placement = toReference.Then(Frame.Of(transform));
        _parts.Add(new Part
        {
            Mesh = mesh,
            Baked = baked,
            Materials = source.sharedMaterials,
            Position = placement.Position,
            Rotation = placement.Rotation,
            Scale = scale,
            Layer = source.gameObject.layer,
            SeeThrough = seeThrough,
        });
    }

    /// <summary>
    /// A baked mesh may or may not come out already scaled. The renderer's own bounds tell which: the
    /// object's lossy scale is used when applying it brings the bake closer to those bounds, otherwise
    /// the bake is used as it is.
    /// </summary>
    private static Vector3 BakedScale(SkinnedMeshRenderer source, Mesh baked, Vector3 lossyScale)
    {
        var natural = baked.bounds.size.magnitude;
        var expected = source.bounds.size.magnitude;
        var inUnits = natural * Mathf.Max(
            Mathf.Abs(lossyScale.x), Mathf.Max(Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z)));
        if (natural <= 0f || expected <= 0f || inUnits <= 0f)
            return Vector3.one;

        // The choice is compared on a log scale, so being twice too big and half too small count
        // equally. For example, a bake of 1 with expected 2 and lossy scale 2 gives inUnits 2, so
        // the lossy scale is used.
        return Mathf.Abs(Mathf.Log(expected / inUnits)) < Mathf.Abs(Mathf.Log(expected / natural))
            ? lossyScale
            : Vector3.one;
    }

    private Bounds MeasureBounds(float limit)
    {
        var result = default(Bounds);
        var any = false;

        // See-through parts only count when there is no solid part at all.
        var hasSolidPart = false;
        foreach (var part in _parts)
        {
            hasSolidPart |= !part.SeeThrough;
        }

        foreach (var part in _parts)
        {
            if (hasSolidPart && part.SeeThrough) continue;

            // A part far larger than the object would stretch the bounds out to wherever it reaches.
            var there = BoxIn(part.Mesh.bounds,
                point => part.Position + part.Rotation * Vector3.Scale(point, part.Scale));
            // The same limit as in MeasureSize, so a built model and a measured size agree.
            if (Longest(there.size) > limit) continue;

            if (any) result.Encapsulate(there);
            else { result = there; any = true; }
        }

        return result;
    }

    /// <summary>Renderers that only a lower level of an LOD group draws.</summary>
    private static HashSet<nint> LesserLodRenderers(IReadOnlyList<GameObject> roots)
    {
        var lesserLod = new HashSet<nint>();
        var leading = new HashSet<nint>();
        foreach (var root in roots)
        {
            if (root == null) continue;
            foreach (var group in root.GetComponentsInChildren<LODGroup>())
            {
                var levels = group.GetLODs();
                for (var i = 0; i < levels.Length; i += 1)
                {
                    var members = levels[i].renderers;
                    if (members == null) continue;
                    foreach (var renderer in members)
                    {
                        if (renderer == null) continue;
                        (i == 0 ? leading : lesserLod).Add(renderer.Pointer);
                    }
                }
            }
        }

        // A renderer named at level 0 belongs to the leading level, even where a lower level names it too.
        lesserLod.ExceptWith(leading);
        return lesserLod;
    }

    private sealed class Part
    {
        public Mesh Mesh;
        public bool Baked;
        public Il2CppReferenceArray<Material> Materials;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public int Layer;
        public bool SeeThrough;
    }
}
