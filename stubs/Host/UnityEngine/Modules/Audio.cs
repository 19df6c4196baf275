// Stand-in for Unity's audio module (AudioSource) and the visual effect graph (UnityEngine.VFX.VisualEffect
// with the exposed properties of its asset). Nothing is heard or drawn; the state is what is read back.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;

        /// <summary>Nothing here starts a source, so none is playing.</summary>
        public bool isPlaying => false;
    }
}

namespace UnityEngine.VFX
{
    /// <summary>A graph's exposed properties and their defaults.</summary>
    public class VisualEffectAsset : Object
    {
        internal readonly Dictionary<string, object> Exposed = new();

        /// <summary>Host only: declares an exposed property with its default value (Vector2, Vector3, float...).</summary>
        public VisualEffectAsset Expose(string name, object defaultValue) { Exposed[name] = defaultValue; return this; }
    }

    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, object> _overrides = new();

        public VisualEffectAsset visualEffectAsset { get; set; }

        private bool Has<T>(string name) => visualEffectAsset != null && visualEffectAsset.Exposed.TryGetValue(name, out var v) && v is T;
        private T Get<T>(string name) => !Has<T>(name) ? default : _overrides.TryGetValue(name, out var o) ? (T)o : (T)visualEffectAsset.Exposed[name];
        // Setting a property the graph does not expose changes nothing.
        private void Set<T>(string name, T value) { if (Has<T>(name)) _overrides[name] = value; }

        public bool HasVector2(string name) => Has<Vector2>(name);
        public Vector2 GetVector2(string name) => Get<Vector2>(name);
        public void SetVector2(string name, Vector2 v) => Set(name, v);
    }
}
