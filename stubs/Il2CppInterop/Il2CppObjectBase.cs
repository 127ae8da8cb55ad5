// Stand-in for Il2CppInterop's base of every wrapped game object: a native pointer that names the
// object, and TryCast to another of its wrapper types. Here the "native object" is the managed
// object itself, unless a wrapper is made over another object (as an interface wrapper is).
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    private static long _lastPointer;

    private readonly Il2CppObjectBase _native;
    private readonly IntPtr _pointer;

    protected Il2CppObjectBase()
    {
        _native = this;
        _pointer = (IntPtr)Interlocked.Increment(ref _lastPointer);
    }

    /// <summary>A second wrapper of the same native object: same pointer, casts to what it is.</summary>
    protected Il2CppObjectBase(Il2CppObjectBase native)
    {
        _native = native._native;
        _pointer = native._pointer;
    }

    public IntPtr Pointer => _pointer;

    public T TryCast<T>() where T : Il2CppObjectBase => _native as T;
}
