// Stand-in for Il2CppSystem (the game's IL2CPP corlib as the interop layer exposes it): Object, Type, Guid,
// delegates (Action<T1, T2>, Delegate.Combine) and thin Collections.Generic wrappers over the BCL.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public override string ToString() => GetIl2CppType().FullName;
    }

    /// <summary>
    /// Only Name, Namespace, FullName and BaseType are offered, while the IL2CPP Type also has the
    /// reflection members, such as GetMethods and IsAssignableFrom.
    /// </summary>
    public class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> Cache = new();
        private readonly System.Type _type;
        private Type(System.Type type) { _type = type; }

        public static Type From(System.Type type)
        {
            if (type == null) return null;
            lock (Cache)
            {
                if (!Cache.TryGetValue(type, out var t)) Cache[type] = t = new Type(type);
                return t;
            }
        }

        /// <summary>The managed type behind this IL2CPP type (host only).</summary>
        public System.Type SystemType => _type;
        public string Name => _type.Name;
        /// <summary>The IL2CPP namespace: the interop layer's "Il2Cpp" prefix removed.</summary>
        public string Namespace => Strip(_type.Namespace);
        public string FullName => string.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name;
        public Type BaseType
        {
            get
            {
                var b = _type.BaseType;
                if (_type == typeof(Object) || b == null) return null;
                return From(b == typeof(Il2CppObjectBase) || b == typeof(object) ? typeof(Object) : b);
            }
        }
        public override string ToString() => FullName;

        private static string Strip(string ns)
        {
            if (ns == null || !ns.StartsWith("Il2Cpp")) return ns;
            ns = ns.Substring(6);
            return ns.StartsWith(".") ? ns.Substring(1) : ns;
        }
    }

    public struct Guid : IEquatable<Guid>
    {
        private readonly System.Guid _value;
        public Guid(string g) { _value = new System.Guid(g); }
        public override string ToString() => _value.ToString();
        public bool Equals(Guid o) => _value.Equals(o._value);
        public override bool Equals(object o) => o is Guid g && Equals(g);
        public override int GetHashCode() => _value.GetHashCode();
    }

    /// <summary>An IL2CPP delegate wrapping a managed one; Combine builds a new delegate of the first one's type.</summary>
    public class Delegate : Object
    {
        internal System.Delegate _d;
        protected Delegate(System.Delegate d) { _d = d; }
        private Delegate With(System.Delegate d)
        {
            var r = (Delegate)MemberwiseClone();
            r.Pointer = NextPointer();
            r._d = d;
            return r;
        }
        public static Delegate Combine(Delegate a, Delegate b)
        {
            if (a is null) return b;
            if (b is null) return a;
            return a.With(System.Delegate.Combine(a._d, b._d));
        }
    }

    public class MulticastDelegate : Delegate
    {
        protected MulticastDelegate(System.Delegate d) : base(d) { }
    }

    public sealed class Action<T1, T2> : MulticastDelegate
    {
        public Action(System.Action<T1, T2> a) : base(a) { }
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> a) => a == null ? null : new Action<T1, T2>(a);
    }
}

namespace Il2CppSystem.Reflection
{
    /// <summary>The namespace's types are not used.</summary>
    internal static class Anchor
    {
    }
}

namespace Il2CppSystem.Collections.Generic
{
    internal interface IHostListBridge
    {
        IList Items { get; }
    }

    /// <summary>
    /// Only the parameterless constructor and the members below exist; the IL2CPP List also has
    /// Contains, IndexOf, Insert and a capacity constructor.
    /// </summary>
    public class List<T> : Object, IEnumerable<T>, IHostListBridge
    {
        private readonly System.Collections.Generic.List<T> _items;
        public List() { _items = new(); }
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Clear() => _items.Clear();
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
        IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        IList IHostListBridge.Items => _items;
    }

    /// <summary>
    /// There is no Count, Add, TryGetValue or Keys here, though the IL2CPP Dictionary has them;
    /// code that calls them won't build against this stub.
    /// </summary>
    public class Dictionary<TKey, TValue> : Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public bool Remove(TKey key) => _items.Remove(key);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public void Clear() => _items.Clear();
        public System.Collections.Generic.Dictionary<TKey, TValue>.ValueCollection Values => _items.Values;
        public System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _items.GetEnumerator();
        IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
