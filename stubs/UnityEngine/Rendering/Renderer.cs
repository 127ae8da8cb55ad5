// Stand-in for UnityEngine.Renderer, MeshRenderer and MeshFilter: a renderer keeps what it is given
// (materials, shadow settings, sorting order, enabled) and works out its world box from what it
// draws. Nothing is drawn.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    private Material[] _materials = [];

    public bool enabled { get; set; } = true;

    /// <summary>A copy of the material slots; setting copies the given ones in.</summary>
    public Il2CppReferenceArray<Material> sharedMaterials
    {
        get => _materials.ToArray();
        set => _materials = value == null ? [] : value.ToArray();
    }

    /// <summary>The first material slot; setting it makes one slot if there is none.</summary>
    public Material sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null;
        set
        {
            if (_materials.Length == 0) _materials = [value];
            else _materials[0] = value;
        }
    }

    public bool receiveShadows { get; set; } = true;

    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    public int sortingOrder { get; set; }

    /// <summary>The world-space box around what it draws (a point at its place when it draws nothing).</summary>
    public virtual Bounds bounds => new(transform.position, Vector3.zero);

    /// <summary>Switched on, its object active, and something to draw.</summary>
    public bool isVisible => enabled && gameObject.activeInHierarchy && HasSomethingToDraw;

    protected virtual bool HasSomethingToDraw => false;

    /// <summary>A box in a transform's space carried into world space: the box around its 8 corners.</summary>
    internal static Bounds ToWorld(Bounds local, Transform through)
    {
        Vector3 c = local.center, e = local.extents;
        Bounds world = new(through.TransformPoint(c - e), Vector3.zero);
        for (int i = 1; i < 8; i++)
        {
            Vector3 corner = new(
                (i & 1) == 0 ? c.x - e.x : c.x + e.x,
                (i & 2) == 0 ? c.y - e.y : c.y + e.y,
                (i & 4) == 0 ? c.z - e.z : c.z + e.z);
            world.Encapsulate(through.TransformPoint(corner));
        }
        return world;
    }
}

public sealed class MeshRenderer : Renderer
{
    private Mesh Mesh
    {
        get
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh : null;
        }
    }

    /// <summary>The mesh filter's mesh bounds, through this object's transform.</summary>
    public override Bounds bounds => Mesh is { } mesh ? ToWorld(mesh.bounds, transform) : base.bounds;

    protected override bool HasSomethingToDraw => Mesh is { } mesh && mesh.VertexCount > 0;
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}
