// Stand-in for the game's GUID registry (GUIDManager, IGUIDRegisterable) and the interop's root namespace Il2Cpp.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppScheduleOne
{
    /// <summary>Objects registered under their GUID when they wake. A destroyed object's entry stays until deregistered.</summary>
    public static class GUIDManager
    {
        private static readonly Dictionary<string, Il2CppObjectBase> Registered = new(StringComparer.OrdinalIgnoreCase);

        static GUIDManager() => UnityEngine.HostRuntime.OnReset += Clear;

        public static void RegisterObject(Il2CppObjectBase obj, string guid) => Registered[guid] = obj;

        public static bool IsGUIDAlreadyRegistered(Il2CppSystem.Guid guid) => Registered.ContainsKey(guid.ToString());

        public static T GetObject<T>(Il2CppSystem.Guid guid) where T : Il2CppObjectBase =>
            Registered.TryGetValue(guid.ToString(), out var obj) ? obj.TryCast<T>() : null;

        /// <summary>Removes every registration held by that object.</summary>
        public static void DeregisterObject(IGUIDRegisterable obj)
        {
            foreach (var key in Registered.Where(e => e.Value.Pointer == obj.Pointer).Select(e => e.Key).ToList())
                Registered.Remove(key);
        }

        /// <summary>The GUID an object is registered under, or null.</summary>
        internal static string GuidOf(IntPtr pointer) => Registered.FirstOrDefault(e => e.Value.Pointer == pointer).Key;

        /// <summary>Forgets every registration (a new game session).</summary>
        public static void Clear() => Registered.Clear();
    }

    /// <summary>
    /// The interface as the interop layer projects it: a class viewing an object that implements it, made by
    /// <c>Cast&lt;IGUIDRegisterable&gt;()</c> from the object's pointer.
    /// </summary>
    public class IGUIDRegisterable : Il2CppObjectBase
    {
        /// <summary>A view of the object at that pointer.</summary>
        public IGUIDRegisterable(IntPtr pointer) => Pointer = pointer;

        /// <summary>The GUID the object is registered under; the empty GUID when none.</summary>
        public Il2CppSystem.Guid GUID => new(GUIDManager.GuidOf(Pointer) ?? System.Guid.Empty.ToString());
    }
}

namespace Il2Cpp
{
    /// <summary>The interop's namespace for the game's types without a namespace; none of them is used.</summary>
    internal static class Anchor
    {
    }
}
