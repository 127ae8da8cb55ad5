// Stand-in for UnityEngine.LOD and LODGroup: a group's levels of detail, each with the renderers it
// draws. LOD is a class here, as the game's interop makes a struct that holds references.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class LOD
{
    internal LOD(Il2CppReferenceArray<Renderer> renderers) => this.renderers = renderers;

    public Il2CppReferenceArray<Renderer> renderers { get; }
}

public sealed class LODGroup : Component
{
    internal readonly List<LOD> Levels = [];

    /// <summary>The levels, leading (most detailed) first.</summary>
    public Il2CppReferenceArray<LOD> GetLODs() => Levels.ToArray();
}
