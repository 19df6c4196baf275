// Stand-in for Il2CppInterop.Runtime: the IL2CPP array wrappers, Il2CppType.Of and IL2CPP's icall lookup.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }

    public static class IL2CPP
    {
        /// <summary>
        /// Only names added through RegisterIcall resolve, so any engine call that no host part
        /// registered gives zero; in the game, the runtime resolves the engine's own icalls.
        /// </summary>
        private static readonly Dictionary<string, IntPtr> Icalls = new();

        /// <summary>The native function registered under <paramref name="name"/>, or zero.</summary>
        public static IntPtr il2cpp_resolve_icall(string name) => Icalls.TryGetValue(name, out var fn) ? fn : IntPtr.Zero;

        /// <summary>Host parts register the engine's native calls here.</summary>
        public static void RegisterIcall(string name, IntPtr fn) => Icalls[name] = fn;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    internal interface IHostArrayBridge
    {
        Array Items { get; }
        Il2CppObjectBase Remake(Array items);
    }

    /// <summary>An IL2CPP array: a fixed length, an indexer, enumeration and a copy to a managed array.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>, IHostArrayBridge
    {
        protected readonly T[] _items;
        protected Il2CppArrayBase(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a == null ? null : (T[])a._items.Clone();
        Array IHostArrayBridge.Items => _items;
        Il2CppObjectBase IHostArrayBridge.Remake(Array items) => Remake((T[])items);
        private protected abstract Il2CppArrayBase<T> Remake(T[] items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
        private protected override Il2CppArrayBase<T> Remake(T[] items) => new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
        private protected override Il2CppArrayBase<T> Remake(T[] items) => new Il2CppReferenceArray<T>(items);
    }
}
