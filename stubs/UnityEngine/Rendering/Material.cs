// Stand-in for UnityEngine.Material: a shader and the values set on it by name (colours and vectors
// share one table, as in Unity; floats another), its render queue, keywords and main texture, all
// kept so a run can read what the mod drew with. A copy takes all of them.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Material : Object
{
    private readonly Dictionary<string, Vector4> _vectors = [];
    private readonly Dictionary<string, float> _floats = [];
    private readonly HashSet<string> _keywords = [];

    public Material(Shader shader) => this.shader = shader;

    public Material(Material source)
    {
        name = source.name;
        shader = source.shader;
        renderQueue = source.renderQueue;
        mainTexture = source.mainTexture;
        _vectors = new Dictionary<string, Vector4>(source._vectors);
        _floats = new Dictionary<string, float>(source._floats);
        _keywords = new HashSet<string>(source._keywords);
    }

    public Shader shader { get; set; }

    /// <summary>Every shader here draws in the geometry queue unless the material says otherwise.</summary>
    public int renderQueue { get; set; } = (int)RenderQueue.Geometry;

    public Texture mainTexture { get; set; }

    /// <summary>The "_Color" property.</summary>
    public Color color
    {
        get => GetColor("_Color");
        set => SetColor("_Color", value);
    }

    /// <summary>Whether the shader has a property of that name.</summary>
    public bool HasProperty(string name) => shader != null && shader.Has(name);

    /// <summary>The colour set under that name, or clear black if none was.</summary>
    public Color GetColor(string name) => _vectors.TryGetValue(name, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : default;

    public void SetColor(string name, Color value) => _vectors[name] = new Vector4(value.r, value.g, value.b, value.a);

    public void SetVector(string name, Vector4 value) => _vectors[name] = value;

    public void SetFloat(string name, float value) => _floats[name] = value;

    public void EnableKeyword(string keyword) => _keywords.Add(keyword);
}
