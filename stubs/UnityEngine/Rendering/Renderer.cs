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
    public override Bounds bounds => Mesh is { } mesh ? mesh.bounds.Through(transform.TransformPoint) : base.bounds;

    protected override bool HasSomethingToDraw => Mesh is { } mesh && mesh.VertexCount > 0;
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}
