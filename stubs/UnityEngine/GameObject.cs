// Stand-in for UnityEngine.GameObject: a named node with components, an active flag, a layer and a
// scene. Its hierarchy lives on its Transform.
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = [];
    private Scene _scene = SceneManager.GetActiveScene();

    public GameObject(string name)
    {
        this.name = name;
        AddComponent<Transform>();
    }

    public Transform transform => (Transform)Components[0];

    public bool activeSelf { get; private set; } = true;

    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public int layer { get; set; }

    public Scene scene
    {
        get => transform.parent == null ? _scene : transform.root.gameObject.scene;
        internal set => _scene = value;
    }

    /// <summary>
    /// Only sets the flag, unlike Unity, which also calls OnEnable or OnDisable on the object's
    /// scripts.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new();
        component.gameObject = this;
        Components.Add(component);
        // Awake runs at once even when the object is inactive, unlike Unity, which holds it back
        // until the object first becomes active.
        component.Awake();
        return component;
    }

    public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault(c => c != null);

    public T GetComponentInChildren<T>() where T : Component => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T GetComponentInParent<T>() where T : Component
    {
        for (Transform at = transform; at != null; at = at.parent)
            if (at.gameObject.activeInHierarchy && at.gameObject.GetComponent<T>() is { } found)
                return found;
        return null;
    }

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component => GetComponentsInChildren<T>(false);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
    {
        List<T> found = [];
        Collect(transform, includeInactive, found);
        return new Il2CppReferenceArray<T>(found.ToArray());
    }

    private static void Collect<T>(Transform at, bool includeInactive, List<T> found) where T : Component
    {
        if (!includeInactive && !at.gameObject.activeInHierarchy) return;
        found.AddRange(at.gameObject.Components.OfType<T>().Where(c => c != null));
        foreach (Transform child in at.Children) Collect(child, includeInactive, found);
    }

    protected override void OnDestroy()
    {
        foreach (Transform child in transform.Children.ToList()) Destroy(child.gameObject);
        foreach (Component component in Components.ToList()) Destroy(component);
        transform.SetParent(null, true);
    }
}
