/* Stand-in for UnityEngine written for this project: GameObject, a named holder of components with
   a Transform made in its constructor, active state and component lookups over its hierarchy. */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// This stub only sets activeSelf, while Unity also runs OnEnable or OnDisable on the affected
    /// components.
    /// </summary>
    public void SetActive(bool value) { activeSelf = value; }

    private void Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
    }

    public T AddComponent<T>() where T : Component
    {
        // Unlike Unity, the new component gets no Awake or OnEnable call here.
        var c = Activator.CreateInstance<T>();
        Attach(c);
        return c;
    }

    public T GetComponent<T>() where T : class
    {
        foreach (var c in components) if (c is T t) return t;
        return null;
    }

    // Self first, then the children depth first; inactive objects are skipped.
    public T GetComponentInChildren<T>() where T : class
    {
        if (!activeInHierarchy) return null;
        var own = GetComponent<T>();
        if (own != null) return own;
        foreach (var child in transform.children)
        {
            var found = child.gameObject.GetComponentInChildren<T>();
            if (found != null) return found;
        }
        return null;
    }

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return new Il2CppReferenceArray<T>(found.ToArray());
    }

    private void Collect<T>(List<T> found, bool includeInactive) where T : Component
    {
        if (!includeInactive && !activeInHierarchy) return;
        foreach (var c in components) if (c is T t) found.Add(t);
        foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
    }

    internal void RemoveComponent(Component c) => components.Remove(c);

    protected override void OnDestroyed()
    {
        foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
        foreach (var c in components.ToArray()) Destroy(c);
        transform.parent = null;
    }
}
