// Stand-in for UnityEngine.Rendering's enums the mod sets on materials and renderers: blend factors,
// cull modes, render queues, shader property types and shadow casting, with Unity's numbers.
namespace UnityEngine.Rendering;

public enum BlendMode
{
    One = 1,
    SrcAlpha = 5,
}

public enum CullMode
{
    Off = 0,
    Back = 2,
}

public enum RenderQueue
{
    Geometry = 2000,
    Transparent = 3000,
}

public enum ShaderPropertyType
{
    Color = 0,
    Float = 2,
    Texture = 4,
}

public enum ShadowCastingMode
{
    Off = 0,
    On = 1,
}
