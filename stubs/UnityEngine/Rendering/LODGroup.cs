// Stand-in for UnityEngine.LOD and LODGroup: a group's levels of detail, each with the renderers it
// draws. LOD is a class here, as the game's interop makes a struct that holds references.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class LOD
{
    public LOD(float screenRelativeTransitionHeight, Il2CppReferenceArray<Renderer> renderers)
    {
        this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
        this.renderers = renderers;
    }

    public float screenRelativeTransitionHeight { get; set; }

    public Il2CppReferenceArray<Renderer> renderers { get; set; }
}

public sealed class LODGroup : Component
{
    private LOD[] _lods = [];

    /// <summary>Copies of the levels, leading (most detailed) first.</summary>
    public Il2CppReferenceArray<LOD> GetLODs() => _lods.Select(Copy).ToArray();

    /// <summary>The host's: the group's levels, leading first (copied in).</summary>
    public void SetLODs(Il2CppReferenceArray<LOD> lods) => _lods = lods == null ? [] : lods.Select(Copy).ToArray();

    private static LOD Copy(LOD lod)
        => new(lod.screenRelativeTransitionHeight, lod.renderers == null ? null : lod.renderers.ToArray());
}
