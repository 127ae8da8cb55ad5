// Stand-in for UnityEngine.Mesh: keeps the vertices, triangles, uvs and colours it is given (copies
// in and out, as Unity's arrays are), and boxes the vertices whenever they are set.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class Mesh : Object
{
    private Vector3[] _vertices = [];
    private int[] _triangles = [];
    private Vector2[] _uv = [];
    private Color[] _colors = [];

    internal int VertexCount => _vertices.Length;

    /// <summary>Setting them also sets bounds to the box around them.</summary>
    public Il2CppStructArray<Vector3> vertices
    {
        get => _vertices.ToArray();
        set
        {
            _vertices = value == null ? [] : value.ToArray();
            bounds = BoxAround(_vertices);
        }
    }

    /// <summary>Setting them makes the mesh one submesh, as Unity does.</summary>
    public Il2CppStructArray<int> triangles
    {
        get => _triangles.ToArray();
        set
        {
            _triangles = value == null ? [] : value.ToArray();
            subMeshCount = 1;
        }
    }

    public Il2CppStructArray<Vector2> uv
    {
        get => _uv.ToArray();
        set => _uv = value == null ? [] : value.ToArray();
    }

    public Il2CppStructArray<Color> colors
    {
        get => _colors.ToArray();
        set => _colors = value == null ? [] : value.ToArray();
    }

    public Bounds bounds { get; set; }

    public int subMeshCount { get; set; }

    /// <summary>Unity's hint for meshes changed often; nothing to do here.</summary>
    public void MarkDynamic() { }

    /// <summary>Takes another mesh's data (none if it's null), its vertices scaled: a bake.</summary>
    internal void CopyFrom(Mesh source, Vector3 scale)
    {
        bool any = source != null;
        _vertices = any ? source._vertices.Select(v => Vector3.Scale(v, scale)).ToArray() : [];
        bounds = BoxAround(_vertices);
        _triangles = any ? source._triangles.ToArray() : [];
        _uv = any ? source._uv.ToArray() : [];
        _colors = any ? source._colors.ToArray() : [];
        subMeshCount = any ? source.subMeshCount : 0;
    }

    private static Bounds BoxAround(Vector3[] points)
    {
        if (points.Length == 0) return default;
        Bounds box = new(points[0], Vector3.zero);
        foreach (Vector3 point in points) box.Encapsulate(point);
        return box;
    }
}
