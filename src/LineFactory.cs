/*
 * Builds world-space line renderers that survive scene loads and start hidden, plus the materials
 * to draw them. Materials use the first shader found from a fixed list, searched only once; the
 * result is cached, including failure. If no shader is found, every material and line request
 * returns null after a single warning. The URP particle shader is set up for additive
 * transparency, and the legacy particle shader gets a tint. Lines created without a material share
 * one plain material, made lazily.
 */
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace GravityGloves;

// Creates LineRenderers, and the materials to draw them with.
internal static class LineFactory
{
    // The shaders tried, in order, for drawing lines.
    private const string ParticleShader = "Universal Render Pipeline/Particles/Unlit";
    public const string LegacyParticleShader = "Legacy Shaders/Particles/Alpha Blended";
    public const string TintColor = "_TintColor";

    /// <summary>
    /// Order matters: the first name Shader.Find resolves wins, and CreateMaterial's setup branches
    /// on which one it was.
    /// </summary>
    private static readonly string[] ShaderNames =
    {
        ParticleShader,
        LegacyParticleShader,
        "UI/Default",
        "Sprites/Default"
    };
    private static Shader _shader;
    private static string _shaderName;
    private static bool _searchedShaders;
    private static Material _plainMaterial;

    // A line with `points` corners, drawn with the given material or the plain one.
    public static LineRenderer Create(string name, int points, Material material = null)
    {
        // With no shader available this stays null, so callers get null instead of a line.
        material ??= PlainMaterial();
        if (material == null) return null;

        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = points;
        line.sharedMaterial = material;
        line.shadowCastingMode = Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.numCapVertices = 4;
        line.alignment = LineAlignment.View;
        // Starts hidden until something enables it.
        line.enabled = false;
        return line;
    }

    // A new material to draw a line with.
    public static Material CreateMaterial(Texture texture = null)
    {
        var shader = FindShader();
        if (shader == null) return null;

        // Keeps the material from being freed by unused-asset unloading, like the line objects
        // kept across loads.
        var material = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        if (_shaderName == ParticleShader)
        {
            // Transparent and additive, with no depth write and no culling.
            material.SetFloat("_Surface", 1f);
            material.SetFloat("_Blend", 2f);
            // One/One adds the line's colour onto what lies behind it, so overlapping lines
            // brighten.
            material.SetFloat("_SrcBlend", (float)Rendering.BlendMode.One);
            material.SetFloat("_DstBlend", (float)Rendering.BlendMode.One);
            material.SetFloat("_ZWrite", 0);
            material.SetFloat("_Cull", (float)Rendering.CullMode.Off);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // 3000 is Unity's Transparent queue, drawn after opaque geometry.
            material.renderQueue = 3000;
        }
        else if (_shaderName == LegacyParticleShader)
        {
            // A mid-grey tint.
            material.SetVector(TintColor, new Vector4(0.5f, 0.5f, 0.5f, 0.5f));
        }
        if (texture != null) material.mainTexture = texture;
        return material;
    }

    public static void Destroy(LineRenderer line)
    {
        if (line != null) UnityEngine.Object.Destroy(line.gameObject);
    }

    private static Material PlainMaterial()
    {
        // Unity's null check also catches a destroyed material, which is then rebuilt.
        if (_plainMaterial == null) _plainMaterial = CreateMaterial();
        return _plainMaterial;
    }

    private static Shader FindShader()
    {
        // A failed search is never repeated, so the warning logs once.
        if (_shader != null || _searchedShaders) return _shader;
        _searchedShaders = true;
        foreach (var name in ShaderNames)
        {
            var shader = Shader.Find(name);
            if (shader == null) continue;
            _shader = shader;
            _shaderName = name;
            return shader;
        }
        Mod.Log.Warning("Couldn't find a shader for lines, so the aim beam and debug view won't be drawn.");
        return null;
    }
}
