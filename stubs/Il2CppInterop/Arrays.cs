/* Stand-in for Il2CppInterop.Runtime written for this project: the array wrappers, here plain
   managed arrays (zero filled by the length constructor, made from a T[] by conversion). */
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppArrayBase<T> : IEnumerable<T>
{
    protected readonly T[] items;

    protected Il2CppArrayBase(T[] items) { this.items = items; }

    public int Length => items.Length;
    public T this[int index] { get => items[index]; set => items[index] = value; }
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
{
    public Il2CppStructArray(long length) : base(new T[length]) { }
    public Il2CppStructArray(T[] items) : base(items) { }
    public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
}

public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
{
    public Il2CppReferenceArray(long length) : base(new T[length]) { }
    public Il2CppReferenceArray(T[] items) : base(items) { }
    public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
}
