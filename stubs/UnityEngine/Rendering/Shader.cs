// Stand-in for UnityEngine.Shader: a named list of properties. There are no built-in shaders here;
// the host makes the game's (the public constructor), and Find looks among the live ones by name.
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Shader : Object
{
    private readonly (string name, ShaderPropertyType type)[] _properties;

    /// <summary>The host's: a shader of the game's, with its properties in order.</summary>
    public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
    {
        this.name = name;
        _properties = properties ?? [];
    }

    /// <summary>The live shader with that name, or null.</summary>
    public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => s.name == name);

    public int GetPropertyCount() => _properties.Length;

    public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].name;

    public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].type;

    internal bool Has(string propertyName) => _properties.Any(p => p.name == propertyName);
}
