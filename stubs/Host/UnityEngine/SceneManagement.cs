// Stand-in for UnityEngine.SceneManagement: Scene (handle, name, roots in order), SceneManager (scenes the host
// registered, loaded synchronously by the driver or over frames by LoadSceneAsync/UnloadSceneAsync).
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        internal int Handle;
        internal string Name;
        internal int BuildIndex = -1;
        internal bool IsLoaded;
        internal readonly List<GameObject> Roots = new();
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneData Data => HostRuntime.SceneByHandle(m_Handle);
        public int handle => m_Handle;
        public bool IsValid() => Data != null;
        public string name => Data?.Name;
        public bool isLoaded => Data?.IsLoaded ?? false;
        /// <summary>The root game objects in hierarchy order.</summary>
        public Il2CppReferenceArray<GameObject> GetRootGameObjects() => new(Data?.Roots.ToArray() ?? Array.Empty<GameObject>());
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "";
    }

    public static class SceneManager
    {
        public static Scene GetSceneByName(string name) =>
            new(HostRuntime.LoadedScenes.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.Handle ?? 0);

        /// <summary>Completes after HostRuntime.SceneOperationFrames frames.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => HostRuntime.QueueLoad(sceneName, mode, HostRuntime.SceneOperationFrames);
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene) => HostRuntime.QueueUnload(scene.Data);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go is null || go._transform._parent != null || !scene.IsValid())
                throw new ArgumentException("Only root game objects can be moved to a valid scene");
            HostRuntime.Detach(go._transform);
            HostRuntime.PlaceRoot(go, scene.handle);
            HostRuntime.ActivateTree(go);
        }
    }
}
