// Stand-in for the game's own copy of the .NET base types (Il2CppSystem): the object with its game
// type, the type's name, the nullable the game's spawn call takes, and the collections the game's
// fields are made of.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }

        protected Object(Il2CppObjectBase native) : base(native) { }

        public Type GetIl2CppType() => new(TryCast<Object>().GetType());
    }

    public class Type(System.Type type)
    {
        internal System.Type Managed { get; } = type;

        public string Name => Managed.Name;
    }

    /// <summary>The game's callback type; a plain delegate here.</summary>
    public delegate void Action<in T>(T obj);

    public struct Nullable<T> where T : struct
    {
        public Nullable(T value)
        {
            HasValue = true;
            Value = value;
        }

        public bool HasValue { get; }

        /// <summary>
        /// An empty Nullable (made without a value) gives default(T) from Value in this stub,
        /// unlike System.Nullable&lt;T&gt;, whose Value throws InvalidOperationException when
        /// HasValue is false.
        /// </summary>
        public T Value { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public void RemoveAt(int index) => _items.RemoveAt(index);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Queue<T>
    {
        private readonly System.Collections.Generic.Queue<T> _items = new();

        public int Count => _items.Count;

        public void Enqueue(T item) => _items.Enqueue(item);

        public T Dequeue() => _items.Dequeue();
    }
}
