/* Stand-in for Il2CppInterop.Runtime written for this project: the base of every wrapped game object.
   Each object gets a stable Pointer from a counter, and a registry maps the pointer back to it, so a
   wrapper made with the pointer constructor can find and read the same object. */
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    private static readonly Dictionary<IntPtr, Il2CppObjectBase> registry = new();
    private static long next;

    public IntPtr Pointer { get; }

    public Il2CppObjectBase()
    {
        Pointer = new IntPtr(++next * 16);
        registry[Pointer] = this;
    }

    // A wrapper of an existing object: same pointer, the original stays in the registry.
    public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

    public static Il2CppObjectBase FromPointer(IntPtr pointer) => registry.TryGetValue(pointer, out var o) ? o : null;

    public T TryCast<T>() where T : Il2CppObjectBase => this as T;
}
