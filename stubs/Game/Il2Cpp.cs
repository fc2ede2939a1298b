// Stand-in for Il2CppInterop and the Il2CppSystem collections of MelonLoader's Il2Cpp runtime:
// plain managed objects and lists in place of the game's native ones.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A managed object that stands where a native one would; Pointer tells instances apart.</summary>
    public class Il2CppObjectBase
    {
        static long _next;
        /// <summary>
        /// Pointer counts up from one for each object made, whereas Il2CppInterop holds the native
        /// object's address.
        /// </summary>
        public nint Pointer { get; private set; }
        public Il2CppObjectBase() { NewPointer(); }
        /// <summary>A copy made by MemberwiseClone gets a pointer of its own.</summary>
        protected internal void NewPointer() { Pointer = (nint)System.Threading.Interlocked.Increment(ref _next); }
        /// <summary>
        /// Checks only the managed type with as, whereas Il2CppInterop checks the native object's
        /// class.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }

    /// <summary>A list or array whose entries are remapped when the object holding it is copied.</summary>
    public interface ICopyable
    {
        object CopyWith(Func<object, object> map);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T>, InteropTypes.ICopyable where T : class
    {
        readonly T[] _items;
        public Il2CppReferenceArray(T[] items) { _items = (T[])items.Clone(); }
        public Il2CppReferenceArray(long size) { _items = new T[size]; }
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public object CopyWith(Func<object, object> map) => new Il2CppReferenceArray<T>(Array.ConvertAll(_items, x => (T)map(x)));
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>
        /// Binds the same method and target to a delegate of type T, whereas Il2CppInterop builds a
        /// native delegate that calls the managed one.
        /// </summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public struct Guid
    {
        readonly System.Guid _g;
        public Guid(string s) { _g = System.Guid.Parse(s); }
        public override string ToString() => _g.ToString();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>, Il2CppInterop.Runtime.InteropTypes.ICopyable
    {
        readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Contains(T item) => _items.Contains(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int i) => _items.RemoveAt(i);
        public void Clear() => _items.Clear();
        public Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public object CopyWith(Func<object, object> map)
        {
            var l = new List<T>();
            // entries that hold references of their own (tile pairs) copy themselves
            foreach (var x in _items) l.Add((T)(x is Il2CppInterop.Runtime.InteropTypes.ICopyable c ? c.CopyWith(map) : map(x)));
            return l;
        }

        public class Enumerator
        {
            readonly List<T> _list;
            int _i = -1;
            public Enumerator(List<T> list) { _list = list; }
            /// <summary>
            /// Unlike the runtime's List enumerator, this never checks whether the list changed
            /// during the walk, so removing entries mid-loop skips some instead of throwing.
            /// </summary>
            public bool MoveNext() => ++_i < _list.Count;
            public T Current => _list[_i];
        }
    }

    public class Dictionary<K, V> : Object, Il2CppInterop.Runtime.InteropTypes.ICopyable
    {
        readonly System.Collections.Generic.Dictionary<K, V> _items = new System.Collections.Generic.Dictionary<K, V>();
        public int Count => _items.Count;
        public V this[K key] { get => _items[key]; set => _items[key] = value; }
        public bool ContainsKey(K key) => _items.ContainsKey(key);
        public bool TryGetValue(K key, out V value) => _items.TryGetValue(key, out value);
        public void Clear() => _items.Clear();
        public object CopyWith(Func<object, object> map)
        {
            var d = new Dictionary<K, V>();
            foreach (var kv in _items) d[(K)map(kv.Key)] = (V)map(kv.Value);
            return d;
        }
    }
}

// Namespaces the mod names in its usings, whose types it does not use.
namespace Il2CppInterop.Runtime.Runtime { internal class Unused { } }
namespace Il2CppInterop.Runtime.Injection { internal class Unused { } }
