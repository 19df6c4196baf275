// Stand-in for the loader's and engine's driver: loads mods as MelonLoader does, loads/unloads the host's scenes
// with the loader's scene hooks, runs frames (FixedUpdate, Update, coroutines, scene operations, LateUpdate,
// end-of-frame destroys, Time) and resets everything for tests.
using System.Reflection;
using MelonLoader;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public static class HostRuntime
{
    // ---------------------------------------------------------------- the loader
    private static readonly List<MelonMod> _mods = new();
    public static IReadOnlyList<MelonMod> Mods => _mods;

    /// <summary>Loads a mod as the loader does: finds [assembly: MelonInfo], creates the mod, gives it its logger and
    /// Harmony instance, patches the assembly, then calls OnInitializeMelon.</summary>
    public static MelonMod LoadMod(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
            ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo attribute");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType, true);
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        mod.HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
        WriteLine("MelonLoader", null, $"{info.Name} v{info.Version} by {info.Author}");
        mod.HarmonyInstance.PatchAll(assembly);
        _mods.Add(mod);
        mod.OnInitializeMelon();
        return mod;
    }

    private static void ForMods(Action<MelonMod> hook)
    {
        foreach (var m in _mods.ToArray())
        {
            try { hook(m); }
            catch (Exception e) { m.LoggerInstance.Error(e.ToString()); }
        }
    }

    // ---------------------------------------------------------------- console and log
    /// <summary>Every line the loader and the engine printed since the last Reset, without the time stamp.</summary>
    public static readonly List<string> LogLines = new();
    public static bool EchoToConsole { get; set; } = true;

    internal static void WriteLine(string section, string level, object message)
    {
        var line = level == null ? $"[{section}] {message}" : $"[{section}] [{level}] {message}";
        lock (LogLines)
        {
            LogLines.Add(line);
            if (EchoToConsole) Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {line}");
        }
    }

    // ---------------------------------------------------------------- objects and assets
    private static readonly List<Object> _all = new();
    internal static readonly Dictionary<string, Object> Resources = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<(Object obj, double due)> _pendingDestroy = new();

    internal static void Track(Object o) { lock (_all) _all.Add(o); }
    internal static Object[] AllObjects() { lock (_all) return _all.Where(o => !o._destroyed).ToArray(); }

    /// <summary>Makes an asset loadable with Resources.Load(path).</summary>
    public static void AddResource(string path, Object asset) => Resources[path] = asset;

    /// <summary>A game object outside every scene, like a prefab asset: no Unity messages, not found by FindObjectsOfType.</summary>
    public static GameObject NewAsset(string name) => new(name, false);

    /// <summary>Takes a root (or a child, which is detached) out of its scene, making it an asset.</summary>
    public static GameObject MakeAsset(GameObject go)
    {
        Detach(go._transform);
        SetScene(go, 0);
        return go;
    }

    internal static void QueueDestroy(Object o, float delay)
    {
        if (o is null || o._destroyed) return;
        _pendingDestroy.Add((o, Time._time + Math.Max(0, delay)));
    }

    internal static void DestroyNow(Object o)
    {
        if (o is null || o._destroyed) return;
        switch (o)
        {
            case GameObject go:
                var t = go._transform;
                KillTree(go);
                Detach(t);
                break;
            case Transform:
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                break;
            case Component c:
                Kill(c);
                c._go?._components.Remove(c);
                break;
            default:
                o._destroyed = true;
                o.OnDestroyed();
                break;
        }
    }

    private static void KillTree(GameObject go)
    {
        foreach (var child in go._transform._children.ToArray()) KillTree(child._go);
        for (int i = go._components.Count - 1; i >= 0; i--) Kill(go._components[i]);
        go._destroyed = true;
        go.OnDestroyed();
    }

    private static void Kill(Component c)
    {
        if (c._destroyed) return;
        if (c is MonoBehaviour mb)
        {
            if (mb._enabledState) { mb._enabledState = false; Send(mb, "OnDisable"); }
            if (mb._awoken) Send(mb, "OnDestroy");
        }
        c._destroyed = true;
        c.OnDestroyed();
    }

    internal static void KeepAcrossLoads(Object target)
    {
        var go = target as GameObject ?? (target as Component)?._go;
        if (go is null || go._destroyed) return;
        go = go._transform.root._go;
        Detach(go._transform);
        PlaceRoot(go, Ddol().Handle);
    }

    // ---------------------------------------------------------------- scenes
    internal static readonly Dictionary<string, (int index, Action<Scene> build)> SceneBuilders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Loaded (and loading) scenes in load order; the DontDestroyOnLoad scene is not among them.</summary>
    internal static readonly List<SceneData> LoadedScenes = new();
    private static readonly Dictionary<int, SceneData> _scenes = new();
    internal static int _active;
    private static int _nextHandle = 100;
    private static SceneData _ddol, _building;

    internal static SceneData SceneByHandle(int h) => h != 0 && _scenes.TryGetValue(h, out var s) ? s : null;
    internal static SceneData ActiveScene() => SceneByHandle(_active);

    private static SceneData Ddol()
    {
        if (_ddol != null) return _ddol;
        _ddol = new SceneData { Handle = _nextHandle++, Name = "DontDestroyOnLoad", IsLoaded = true };
        _scenes[_ddol.Handle] = _ddol;
        return _ddol;
    }

    internal static SceneData NewScene(string name, bool loaded)
    {
        var s = new SceneData { Handle = _nextHandle++, Name = name, IsLoaded = loaded };
        if (SceneBuilders.TryGetValue(name, out var b)) s.BuildIndex = b.index;
        _scenes[s.Handle] = s;
        LoadedScenes.Add(s);
        if (loaded && ActiveScene() == null) _active = s.Handle;
        return s;
    }

    /// <summary>Where a new root goes: the scene being built, else the active scene (an empty one is made if none).</summary>
    internal static int TargetScene()
    {
        if (_building != null) return _building.Handle;
        if (ActiveScene() == null) _active = (LoadedScenes.FirstOrDefault(s => s.IsLoaded) ?? NewScene("Untitled", true)).Handle;
        return _active;
    }

    internal static List<GameObject> RootsOf(int handle) => SceneByHandle(handle)?.Roots;

    internal static void PlaceRoot(GameObject go, int handle)
    {
        SetScene(go, handle);
        RootsOf(handle)?.Add(go);
    }

    internal static void Detach(Transform t)
    {
        if (t._parent != null) { t._parent._children.Remove(t); t._parent = null; }
        else RootsOf(t._go._scene)?.Remove(t._go);
    }

    internal static void SetScene(GameObject go, int handle)
    {
        go._scene = handle;
        foreach (var c in go._transform._children) SetScene(c._go, handle);
    }

    /// <summary>Roots of the loaded scenes (in load order) and of DontDestroyOnLoad.</summary>
    internal static GameObject[] SceneRoots() =>
        LoadedScenes.Where(s => s.IsLoaded).Concat(_ddol != null ? new[] { _ddol } : Array.Empty<SceneData>()).SelectMany(s => s.Roots).ToArray();

    internal static List<Object> SceneObjects(System.Type type, bool includeInactive)
    {
        var found = new List<Object>();
        foreach (var root in SceneRoots()) Walk(root, root._activeSelf);
        if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            found.AddRange(AllObjects().Where(o => o is not GameObject && o is not Component && type.IsInstanceOfType(o)));
        return found;

        void Walk(GameObject go, bool active)
        {
            if (!includeInactive && !active) return;
            if (type.IsInstanceOfType(go)) found.Add(go);
            foreach (var c in go._components) if (type.IsInstanceOfType(c)) found.Add(c);
            foreach (var ch in go._transform._children) Walk(ch._go, active && ch._go._activeSelf);
        }
    }

    /// <summary>Registers a scene the host can load; <paramref name="build"/> fills the new scene with its objects.</summary>
    public static void RegisterScene(string name, Action<Scene> build) =>
        SceneBuilders[name] = (SceneBuilders.TryGetValue(name, out var b) ? b.index : SceneBuilders.Count, build);

    /// <summary>Loads a registered scene at once, replacing the loaded ones; fires OnSceneWasLoaded, OnSceneWasInitialized.</summary>
    public static Scene LoadScene(string name) => new(LoadNow(name, LoadSceneMode.Single).Handle);

    /// <summary>Unloads a loaded scene at once: destroys its roots, then fires OnSceneWasUnloaded.</summary>
    public static void UnloadScene(string name) =>
        UnloadNow(LoadedScenes.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"scene '{name}' is not loaded"));

    private static SceneData LoadNow(string name, LoadSceneMode mode)
    {
        if (!SceneBuilders.TryGetValue(name, out var b)) throw new ArgumentException($"scene '{name}' is not registered");
        if (mode == LoadSceneMode.Single) foreach (var s in LoadedScenes.ToArray()) UnloadNow(s);
        var scene = NewScene(name, false);
        var outer = _building;
        _building = scene;
        try { b.build?.Invoke(new Scene(scene.Handle)); }
        finally { _building = outer; }
        scene.IsLoaded = true;
        if (mode == LoadSceneMode.Single || ActiveScene() == null) _active = scene.Handle;
        foreach (var root in scene.Roots.ToArray()) ActivateTree(root);
        ForMods(m => m.OnSceneWasLoaded(scene.BuildIndex, scene.Name));
        ForMods(m => m.OnSceneWasInitialized(scene.BuildIndex, scene.Name));
        return scene;
    }

    private static void UnloadNow(SceneData scene)
    {
        foreach (var root in scene.Roots.ToArray()) DestroyNow(root);
        scene.IsLoaded = false;
        LoadedScenes.Remove(scene);
        _scenes.Remove(scene.Handle);
        if (_active == scene.Handle) _active = LoadedScenes.FirstOrDefault(s => s.IsLoaded)?.Handle ?? 0;
        ForMods(m => m.OnSceneWasUnloaded(scene.BuildIndex, scene.Name));
    }

    private sealed class SceneOp
    {
        internal AsyncOperation Op;
        internal string Load;
        internal LoadSceneMode Mode;
        internal SceneData Unload;
    }

    private static readonly List<SceneOp> _ops = new();

    /// <summary>Frames a scene operation takes before it completes.</summary>
    public const int SceneOperationFrames = 2;

    internal static AsyncOperation QueueLoad(string name, LoadSceneMode mode, int frames)
    {
        if (name == null || !SceneBuilders.ContainsKey(name))
        {
            Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return null;
        }
        // An asynchronous load here completes after the caller's fixed number of frames, whereas
        // in Unity the number of frames depends on how long the load takes.
        var op = new AsyncOperation { _framesLeft = frames };
        _ops.Add(new SceneOp { Op = op, Load = name, Mode = mode });
        return op;
    }

    internal static AsyncOperation QueueUnload(SceneData scene)
    {
        if (scene == null || !LoadedScenes.Contains(scene)) throw new ArgumentException("Scene to unload is invalid");
        if (LoadedScenes.Count(s => s.IsLoaded) <= 1) { Debug.LogWarning("Unloading the last loaded scene is not supported."); return null; }
        // An unload here always completes after SceneOperationFrames frames, whereas in Unity the
        // number of frames depends on how much has to be torn down.
        var op = new AsyncOperation { _framesLeft = SceneOperationFrames };
        _ops.Add(new SceneOp { Op = op, Unload = scene });
        return op;
    }

    private static void RunSceneOps()
    {
        while (_ops.Count > 0)
        {
            var s = _ops[0];
            if (--s.Op._framesLeft > 0) return;
            _ops.RemoveAt(0);
            if (s.Load != null) LoadNow(s.Load, s.Mode);
            else if (LoadedScenes.Contains(s.Unload)) UnloadNow(s.Unload);
            s.Op.Complete();
        }
    }

    // ---------------------------------------------------------------- Unity messages
    private static readonly Dictionary<(System.Type, string), MethodInfo> _messages = new();

    private static MethodInfo Message(System.Type type, string name)
    {
        if (_messages.TryGetValue((type, name), out var m)) return m;
        for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
        return _messages[(type, name)] = m;
    }

    internal static void Send(MonoBehaviour mb, string name)
    {
        var m = Message(mb.GetType(), name);
        if (m == null) return;
        try { m.Invoke(mb, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }

    private static bool IsLive(int sceneHandle) => SceneByHandle(sceneHandle)?.IsLoaded == true;

    /// <summary>Brings the Awake/OnEnable/OnDisable state of a subtree's behaviours in line with its activity.</summary>
    internal static void ActivateTree(GameObject go)
    {
        if (go._destroyed || !IsLive(go._scene)) return;
        Walk(go, go._transform._parent == null || go._transform._parent._go.activeInHierarchy);

        static void Walk(GameObject g, bool upActive)
        {
            var active = upActive && g._activeSelf;
            foreach (var c in g._components.ToArray()) if (c is MonoBehaviour mb) Apply(mb, active);
            foreach (var ch in g._transform._children.ToArray()) Walk(ch._go, active);
        }
    }

    internal static void Activate(MonoBehaviour mb)
    {
        if (mb._go is null || !IsLive(mb._go._scene)) return;
        Apply(mb, mb._go.activeInHierarchy);
    }

    private static void Apply(MonoBehaviour mb, bool active)
    {
        if (mb._destroyed) return;
        if (active && !mb._awoken) { mb._awoken = true; Send(mb, "Awake"); }
        if (mb._destroyed) return;
        var want = active && mb.enabled && mb._go.activeInHierarchy;
        if (want && !mb._enabledState) { mb._enabledState = true; Send(mb, "OnEnable"); }
        else if (!want && mb._enabledState) { mb._enabledState = false; Send(mb, "OnDisable"); }
    }

    private static List<MonoBehaviour> Running()
    {
        var list = new List<MonoBehaviour>();
        foreach (var root in SceneRoots()) Walk(root);
        return list;

        void Walk(GameObject g)
        {
            foreach (var c in g._components) if (c is MonoBehaviour { _enabledState: true } mb) list.Add(mb);
            foreach (var ch in g._transform._children) Walk(ch._go);
        }
    }

    private static void SendAll(List<MonoBehaviour> behaviours, string name)
    {
        foreach (var mb in behaviours) if (mb._enabledState && !mb._destroyed) Send(mb, name);
    }

    // ---------------------------------------------------------------- the frame loop
    /// <summary>Real time one frame takes (Time.unscaledDeltaTime).</summary>
    public const float FrameDeltaTime = 0.02f;

    /// <summary>One frame: Start, FixedUpdate steps (with OnFixedUpdate), Update and OnUpdate, coroutines, scene
    /// operations, LateUpdate, then the destroys that are due.</summary>
    public static void RunFrame()
    {
        // Every frame advances the clocks by the fixed FrameDeltaTime, whereas Unity measures how
        // long each frame really took, so timing in a test here repeats exactly from run to run.
        Time._frameCount++;
        Time._unscaledDelta = FrameDeltaTime;
        Time._unscaledTime += FrameDeltaTime;
        Time._time += FrameDeltaTime;

        var running = Running();
        foreach (var mb in running)
            if (!mb._started && mb._enabledState && !mb._destroyed) { mb._started = true; Send(mb, "Start"); }

        while (Time.fixedDeltaTime > 0 && Time._fixedTime + Time.fixedDeltaTime <= Time._time + 1e-7)
        {
            Time._fixedTime += Time.fixedDeltaTime;
            Time._inFixed = true;
            try
            {
                SendAll(running, "FixedUpdate");
                ForMods(m => m.OnFixedUpdate());
            }
            finally { Time._inFixed = false; }
        }

        SendAll(running, "Update");
        ForMods(m => m.OnUpdate());
        HostCoroutines.Run();
        RunSceneOps();
        SendAll(running, "LateUpdate");

        foreach (var (obj, due) in _pendingDestroy.ToArray())
        {
            if (due > Time._time) continue;
            _pendingDestroy.Remove((obj, due));
            DestroyNow(obj);
        }
        lock (_all) _all.RemoveAll(o => o._destroyed);
    }

    public static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++) RunFrame();
    }

    /// <summary>Runs frames until <paramref name="done"/> holds (checked before each frame); false if it never did.</summary>
    public static bool RunUntil(Func<bool> done, int maxFrames = 1000)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (done()) return true;
            RunFrame();
        }
        return done();
    }

    // ---------------------------------------------------------------- reset
    /// <summary>Other host parts clear their own static state here.</summary>
    public static event Action OnReset;

    /// <summary>Unloads everything and clears objects, assets, scenes, time, coroutines, preferences, the log and the
    /// loaded mods (with their Harmony patches), so a test starts clean. Scene registrations, layer names and
    /// icalls (the build's settings) stay.</summary>
    public static void Reset()
    {
        foreach (var m in _mods) m.HarmonyInstance?.UnpatchAll(m.HarmonyInstance.Id);
        _mods.Clear();
        _ops.Clear();
        _pendingDestroy.Clear();
        HostCoroutines.Clear();
        foreach (var o in AllObjects()) DestroyNow(o);
        lock (_all) _all.Clear();
        LoadedScenes.Clear();
        _scenes.Clear();
        Resources.Clear();
        _active = 0;
        _ddol = _building = null;
        Time.Reset();
        MelonPreferences.ResetAll();
        OnReset?.Invoke();
        lock (LogLines) LogLines.Clear();
    }
}
