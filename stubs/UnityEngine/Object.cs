// Stand-in for UnityEngine.Object: a named engine object that can be destroyed. A destroyed object
// compares equal to null, as the engine's own equality does, while its wrapper lives on. Every live
// object is kept in a registry, so Resources can find them by type.
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public enum HideFlags
{
    None = 0,
    DontUnloadUnusedAsset = 32,
}

public class Object : Il2CppSystem.Object
{
    internal static readonly List<Object> Live = [];

    private bool _destroyed;

    public Object() => Live.Add(this);

    public virtual string name { get; set; } = "";

    public HideFlags hideFlags { get; set; }

    public static void Destroy(Object obj)
    {
        if (obj is null || obj._destroyed) return;
        obj._destroyed = true;
        Live.Remove(obj);
        obj.OnDestroy();
    }

    /// <summary>Moves the object's root out of its scene into the one that outlives level loads.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go != null) SceneManager.MoveGameObjectToScene(go.transform.root.gameObject, SceneManager.Kept);
    }

    /// <summary>What else goes with this object when it is destroyed.</summary>
    protected virtual void OnDestroy() { }

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a._destroyed;
        bool bNull = b is null || b._destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;

    public override int GetHashCode() => Pointer.GetHashCode();
}
