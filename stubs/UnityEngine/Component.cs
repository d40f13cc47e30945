/* Stand-in for UnityEngine written for this project: Component, Behaviour and MonoBehaviour. A
   component belongs to one GameObject and looks up its siblings, parents and children. */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Component : Object
{
    public Component() { }

    // A wrapper of an existing component reads the same GameObject.
    public Component(IntPtr pointer) : base(pointer) { gameObject = (FromPointer(pointer) as Component)?.gameObject; }

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() where T : class
    {
        for (var t = transform; t != null; t = t.parent)
        {
            var found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return null;
    }

    protected override void OnDestroyed() => gameObject?.RemoveComponent(this);
}

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}
