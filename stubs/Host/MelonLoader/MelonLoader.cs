// Stand-in for MelonLoader: MelonMod and its hooks, MelonInfo, MelonLogger (console), MelonPreferences (in memory),
// MelonCoroutines (run by the host's frame loop) and MelonEnvironment.
using System.Collections;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The downloadLink argument is dropped here, while MelonLoader's attribute keeps it as its
        /// DownloadLink property.
        /// </summary>
        public MelonInfoAttribute(System.Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
        public System.Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    /// <summary>Prints "[HH:mm:ss.fff] [Section] msg" (warnings and errors marked) to the console.</summary>
    public class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => HostRuntime.WriteLine(_name, null, txt);
            public void Warning(string txt) => HostRuntime.WriteLine(_name, "WARNING", txt);
            public void Error(string txt) => HostRuntime.WriteLine(_name, "ERROR", txt);
        }
    }

    /// <summary>Preferences kept in memory.</summary>
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = GetCategory(identifier);
            if (c != null) return c;
            c = new MelonPreferences_Category(identifier);
            Categories.Add(c);
            return c;
        }
        public static MelonPreferences_Category GetCategory(string identifier) => Categories.FirstOrDefault(c => c.Identifier == identifier);
        public static MelonPreferences_Entry<T> GetEntry<T>(string category_identifier, string entry_identifier) =>
            GetCategory(category_identifier)?.GetEntry<T>(entry_identifier);

        internal static void ResetAll()
        {
            Categories.Clear();
        }
    }

    public class MelonPreferences_Category
    {
        internal MelonPreferences_Category(string identifier) => Identifier = identifier;
        public string Identifier { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        /// <summary>
        /// The display_name and description arguments are ignored, while MelonLoader stores them on
        /// the entry as its display name and description.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (GetEntry(identifier) is MelonPreferences_Entry<T> existing) return existing;
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            Entries.RemoveAll(x => x.Identifier == identifier);
            Entries.Add(e);
            return e;
        }
        public MelonPreferences_Entry GetEntry(string identifier) => Entries.FirstOrDefault(e => e.Identifier == identifier);
        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) => GetEntry(identifier) as MelonPreferences_Entry<T>;
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
    }

    /// <summary>Coroutines on the host's frame loop: the first step runs at Start; <c>yield return null</c> waits a
    /// frame; a yielded IEnumerator runs nested.</summary>
    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine) => HostCoroutines.Start(routine);
        public static void Stop(object coroutineToken) => HostCoroutines.Stop(coroutineToken);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        private static string _mods;
        /// <summary>Settable by the host driver; by default a Mods folder beside the program.</summary>
        public static string ModsDirectory { get => _mods ?? Path.Combine(AppContext.BaseDirectory, "Mods"); set => _mods = value; }
    }
}
