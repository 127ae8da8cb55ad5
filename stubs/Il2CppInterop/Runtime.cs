// Stand-in for Il2CppInterop's runtime helpers: the game type of a wrapper type, and turning a
// managed delegate into the game's delegate type.
using System;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>The game's delegate types are plain delegates here, so this re-binds the same target.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>A field of a game type as the interop exposes it (the mod imports the namespace only).</summary>
    public sealed class Il2CppReferenceField<T>
    {
    }
}
