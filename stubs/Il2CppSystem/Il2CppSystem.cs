// Stand-in for the IL2CPP mscorlib proxies (Il2CppSystem.*): Object, Type, Guid, delegates, collections — only what the mod uses.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => Type.From(GetType());
    }

    public class Type : Object
    {
        static readonly Dictionary<System.Type, Type> _cache = new();
        public System.Type ManagedType { get; private set; }
        public static Type From(System.Type t) { lock (_cache) { if (!_cache.TryGetValue(t, out var r)) _cache[t] = r = new Type { ManagedType = t }; return r; } }
        public string Name => ManagedType.Name;
        public string FullName => ManagedType.FullName;
        public override string ToString() => FullName;
    }

    public struct Guid
    {
        public System.Guid Value;
        public Guid(string s) { Value = System.Guid.Parse(s); }
        public Guid(System.Guid g) { Value = g; }
        public static implicit operator System.Guid(Guid g) => g.Value;
        public static implicit operator Guid(System.Guid g) => new Guid(g);
        public override string ToString() => Value.ToString();
    }

    public class Action : Object
    {
        public System.Action Delegate;
        public Action(System.Action d) { Delegate = d; }
        public void Invoke() => Delegate?.Invoke();
        public static implicit operator Action(System.Action d) => d == null ? null : new Action(d);
    }

    public class Action<T> : Object
    {
        public System.Action<T> Delegate;
        public Action(System.Action<T> d) { Delegate = d; }
        public void Invoke(T a) => Delegate?.Invoke(a);
        public static implicit operator Action<T>(System.Action<T> d) => d == null ? null : new Action<T>(d);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// The interop-generated Il2CppSystem list does not implement the System.Collections
    /// interfaces. This stub wraps a managed System list and implements those interfaces, so
    /// foreach and LINQ work on it directly here.
    /// </summary>
    public class List<T> : Il2CppSystem.Object, System.Collections.Generic.IList<T>, System.Collections.Generic.IReadOnlyList<T>, System.Collections.IList
    {
        readonly System.Collections.Generic.List<T> _l;
        public List() { _l = new(); }
        public List(int capacity) { _l = new(capacity); }
        public List(System.Collections.Generic.IEnumerable<T> items) { _l = new(items); }
        public int Count => _l.Count;
        public int Capacity { get => _l.Capacity; set => _l.Capacity = value; }
        public T this[int i] { get => _l[i]; set => _l[i] = value; }
        public void Add(T item) => _l.Add(item);
        public void AddRange(System.Collections.Generic.IEnumerable<T> items) => _l.AddRange(items);
        public void Insert(int i, T item) => _l.Insert(i, item);
        public bool Remove(T item) => _l.Remove(item);
        public void RemoveAt(int i) => _l.RemoveAt(i);
        /// <summary>
        /// This stub takes a managed System.Predicate&lt;T&gt;, as do Find, FindIndex and Exists
        /// below. The interop class takes Il2CppSystem.Predicate&lt;T&gt; instead.
        /// </summary>
        public int RemoveAll(Predicate<T> match) => _l.RemoveAll(match);
        public void Clear() => _l.Clear();
        public bool Contains(T item) => _l.Contains(item);
        public int IndexOf(T item) => _l.IndexOf(item);
        public T Find(Predicate<T> match) => _l.Find(match);
        public int FindIndex(Predicate<T> match) => _l.FindIndex(match);
        public bool Exists(Predicate<T> match) => _l.Exists(match);
        public T[] ToArray() => _l.ToArray();
        public void CopyTo(T[] a, int i) => _l.CopyTo(a, i);
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _l.GetEnumerator();
        System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => _l.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _l.GetEnumerator();
        bool System.Collections.Generic.ICollection<T>.IsReadOnly => false;
        System.Collections.IList L => _l;
        object System.Collections.IList.this[int i] { get => L[i]; set => L[i] = value; }
        int System.Collections.IList.Add(object v) => L.Add(v);
        bool System.Collections.IList.Contains(object v) => L.Contains(v);
        int System.Collections.IList.IndexOf(object v) => L.IndexOf(v);
        void System.Collections.IList.Insert(int i, object v) => L.Insert(i, v);
        void System.Collections.IList.Remove(object v) => L.Remove(v);
        bool System.Collections.IList.IsFixedSize => false;
        bool System.Collections.IList.IsReadOnly => false;
        void System.Collections.ICollection.CopyTo(Array a, int i) => L.CopyTo(a, i);
        bool System.Collections.ICollection.IsSynchronized => false;
        object System.Collections.ICollection.SyncRoot => L.SyncRoot;
    }
}

namespace Il2CppSystem.Linq
{
    // Namespace marker only: the mod imports Il2CppSystem.Linq but calls nothing from it.
    internal static class LinqMarker { }
}
