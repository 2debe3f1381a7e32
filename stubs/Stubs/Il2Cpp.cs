// Stand-in for the IL2CPP interop layer: the base of every game and engine object (a pointer that
// is unique per object, checked casts), the type handles, the native arrays and the game runtime's
// own collections. Everything is plain managed memory here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _next = 0x1000;
        private IntPtr _pointer = (IntPtr)Interlocked.Add(ref _next, 16);

        /// <summary>The native object's address; a copy made by the engine gets its own.</summary>
        public IntPtr Pointer => _pointer;

        /// <summary>True once the native object is gone (destroyed).</summary>
        public bool WasCollected { get; protected internal set; }

        /// <summary>A member-for-member copy with a pointer of its own.</summary>
        protected internal Il2CppObjectBase CloneObject()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy._pointer = (IntPtr)Interlocked.Add(ref _next, 16);
            return copy;
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");

        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // The real layer registers managed classes with the runtime here; the plug-in imports the
    // namespace but registers nothing.
    internal static class Namespace { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array: fixed length, indexable, enumerable.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppSystem.Array, IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) => Items = items;
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a == null ? null : (T[])a.Items.Clone();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new((T[])a.Clone());
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new((T[])a.Clone());
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }
    }
}

namespace Il2CppSystem
{
    /// <summary>A runtime type handle; wraps the managed type.</summary>
    public class Type
    {
        public Type(System.Type managed) => Managed = managed;
        public System.Type Managed { get; }
        public string Name => Managed.Name;
        public override string ToString() => Managed.FullName;
    }

    public class Object : Il2CppObjectBase { }

    public class Array : Object { }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public List() { }
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public T[] ToArray() => _items.ToArray();
        public Enumerator GetEnumerator() => new(_items.ToArray());
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)_items.ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.ToArray().GetEnumerator();

        public class Enumerator
        {
            private readonly T[] _items;
            private int _at = -1;
            public Enumerator(T[] items) => _items = items;
            public bool MoveNext() => ++_at < _items.Length;
            public T Current => _items[_at];
        }
    }

    public class KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public Enumerator GetEnumerator() => new(_items);

        /// <summary>Walks a snapshot; adding while walking is the caller's fault in the real runtime.</summary>
        public class Enumerator
        {
            private readonly System.Collections.Generic.List<KeyValuePair<TKey, TValue>> _items = new();
            private int _at = -1;
            public Enumerator(System.Collections.Generic.Dictionary<TKey, TValue> items)
            {
                foreach (var kv in items) _items.Add(new(kv.Key, kv.Value));
            }
            public bool MoveNext() => ++_at < _items.Count;
            public KeyValuePair<TKey, TValue> Current => _items[_at];
        }
    }
}
