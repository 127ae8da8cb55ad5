// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour: a part of a GameObject that
// finds its siblings, children and parents' components through it.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    /// <summary>Runs when the component is added, before anything else sees it.</summary>
    protected internal virtual void Awake() { }

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();

    public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();

    public Il2CppArrayBase<T> GetComponents<T>() where T : Component
        => new Il2CppReferenceArray<T>(gameObject.Components.OfType<T>().Where(c => c != null).ToArray());

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component => gameObject.GetComponentsInChildren<T>();

    protected override void OnDestroy() => gameObject.Components.RemoveAll(c => ReferenceEquals(c, this));
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
}
