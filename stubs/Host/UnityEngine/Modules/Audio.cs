// Stand-in for Unity's audio module (AudioSource, AudioClip) and the visual effect graph (UnityEngine.VFX.VisualEffect
// with the exposed properties of its asset). Nothing is heard or drawn; the state is what is read back.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        /// <summary>Playing since Play() with a clip, while enabled on an active object.</summary>
        public bool isPlaying => _playing && clip != null && enabled && gameObject.activeInHierarchy;

        public void Play() => _playing = clip != null;
        public void Stop() => _playing = false;
        public void Pause() => _playing = false;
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
        public bool HasVector3(string name) => Has<Vector3>(name);
        public Vector3 GetVector3(string name) => Get<Vector3>(name);
        public void SetVector3(string name, Vector3 v) => Set(name, v);
        public bool HasFloat(string name) => Has<float>(name);
        public float GetFloat(string name) => Get<float>(name);
        public void SetFloat(string name, float f) => Set(name, f);
        public void ResetOverride(string name) => _overrides.Remove(name);
    }
}
