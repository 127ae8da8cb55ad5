// Stand-in for Il2CppInterop's wrapped game arrays: a fixed-length array that the game and the mod
// both index, made from a length or from a managed array.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : IEnumerable<T>
{
    protected readonly T[] Items;

    protected Il2CppArrayBase(T[] items) => Items = items;

    public int Length => Items.Length;

    public T this[int index]
    {
        get => Items[index];
        set => Items[index] = value;
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
{
    public Il2CppReferenceArray(long length) : base(new T[length]) { }

    public Il2CppReferenceArray(T[] items) : base(items) { }

    public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
}

public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
{
    public Il2CppStructArray(long length) : base(new T[length]) { }

    public Il2CppStructArray(T[] items) : base(items) { }

    public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
}
