/* Stand-in for UnityEngine written for this project: Object, the base of every engine object.
   Keeps a list of live objects for FindObjectsOfType; Destroy acts at once, after which the object
   compares equal to null as in Unity. */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, DontSave = 52 }

public class UnityException : Exception
{
    public UnityException(string message) : base(message) { }
}

public class Object : Il2CppObjectBase
{
    internal static readonly List<Object> live = new();
    private static int nextId;
    private readonly int id;
    private bool destroyed;

    public Object() { id = --nextId; live.Add(this); }

    // A wrapper of an existing object (same pointer): reads the original's id and state.
    public Object(IntPtr pointer) : base(pointer) { id = (FromPointer(pointer) as Object)?.id ?? 0; }

    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;
    internal bool IsDestroyed => destroyed || (FromPointer(Pointer) is Object o && o.destroyed);

    protected virtual void OnDestroyed() { }

    public static void Destroy(Object obj)
    {
        if (obj is null || obj.IsDestroyed) return;
        var o = FromPointer(obj.Pointer) as Object ?? obj;
        o.destroyed = true;
        live.Remove(o);
        o.OnDestroyed();
    }

    /// <summary>
    /// Does nothing in this stub, while Unity keeps the object alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object obj) { }

    public static T Instantiate<T>(T original) where T : Object
    {
        if (original is Mesh m) return (T)(Object)m.Copy();
        throw new NotSupportedException("Instantiate is only stood in for Mesh");
    }

    /// <summary>
    /// Returns every live object of the type, including components on inactive GameObjects, whereas
    /// Unity leaves those out.
    /// </summary>
    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
    {
        var found = new List<T>();
        foreach (var o in live) if (o is T t) found.Add(t);
        return new Il2CppReferenceArray<T>(found.ToArray());
    }

    public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type)
    {
        var found = new List<Object>();
        foreach (var o in live) if (type.ManagedType.IsInstanceOfType(o)) found.Add(o);
        return new Il2CppReferenceArray<Object>(found.ToArray());
    }

    private static bool Alive(Object o) => o is not null && !o.IsDestroyed;

    public static implicit operator bool(Object o) => Alive(o);

    public static bool operator ==(Object a, Object b)
    {
        bool la = Alive(a), lb = Alive(b);
        if (!la || !lb) return la == lb;
        return a.Pointer == b.Pointer;
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o && this == o;
    public override int GetHashCode() => Pointer.GetHashCode();
}
