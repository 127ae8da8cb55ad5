// Stand-in for UnityEngine.SkinnedMeshRenderer: keeps its mesh, bones, root bone, local box, quality
// and off-screen setting; its world box is the local box through the root bone, and a bake copies
// the mesh as it is (there's no skinning, so the bind pose is the pose).
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum SkinQuality
{
}

public sealed class SkinnedMeshRenderer : Renderer
{
    private Transform[] _bones = [];
    private Bounds? _localBounds;

    public Mesh sharedMesh { get; set; }

    /// <summary>A copy of the bones; setting copies the given ones in.</summary>
    public Il2CppReferenceArray<Transform> bones
    {
        get => _bones.ToArray();
        set => _bones = value == null ? [] : value.ToArray();
    }

    public Transform rootBone { get; set; }

    public SkinQuality quality { get; set; }

    public bool updateWhenOffscreen { get; set; }

    /// <summary>The box in the root bone's space: as set, or else the mesh's own.</summary>
    public Bounds localBounds
    {
        get => _localBounds ?? (sharedMesh != null ? sharedMesh.bounds : default);
        set => _localBounds = value;
    }

    public override Bounds bounds => localBounds.Through((rootBone != null ? rootBone : transform).TransformPoint);

    protected override bool HasSomethingToDraw => sharedMesh != null && sharedMesh.VertexCount > 0;

    /// <summary>Copies the mesh into the given one, scaled by this object's scale if useScale.</summary>
    public void BakeMesh(Mesh mesh, bool useScale)
        => mesh.CopyFrom(sharedMesh, useScale ? transform.lossyScale : Vector3.one);
}
