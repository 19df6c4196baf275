// Stand-in for UnityEngine's core statics and small types: Time, Random, Application, Debug, Resources, LayerMask,
// YieldInstruction/Coroutine/WaitFor*/AsyncOperation, and UnityEngine.Events (UnityEvent, UnityAction).
using System.Collections;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>Advanced by HostRuntime.RunFrame; inside FixedUpdate, deltaTime answers fixedDeltaTime.</summary>
    public static class Time
    {
        internal static double _time, _unscaledTime, _fixedTime, _unscaledDelta;
        internal static int _frameCount;
        internal static bool _inFixed;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float deltaTime => _inFixed ? fixedDeltaTime : (float)_unscaledDelta;
        public static float time => _inFixed ? (float)_fixedTime : (float)_time;
        public static float unscaledTime => (float)_unscaledTime;
        public static int frameCount => _frameCount;

        internal static void Reset()
        {
            _time = _unscaledTime = _fixedTime = _unscaledDelta = 0;
            _frameCount = 0;
            _inFixed = false;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Random
    {
        private static System.Random _rng = new(1);
        public static void InitState(int seed) => _rng = new System.Random(seed);
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);
    }


    public static class Application
    {
        public static bool isPlaying => true;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string persistentDataPath => Path.Combine(AppContext.BaseDirectory, "Persistent");
        public static string version => "1.0";
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>The engine's log: printed to the console beside the loader's and kept in HostRuntime.LogLines.</summary>
    public static class Debug
    {
        public static void Log(object message) => HostRuntime.WriteLine("Unity", null, message);
        public static void LogWarning(object message) => HostRuntime.WriteLine("Unity", "WARNING", message);
        public static void LogError(object message) => HostRuntime.WriteLine("Unity", "ERROR", message);
        public static void LogException(Exception exception) => HostRuntime.WriteLine("Unity", "ERROR", exception);
    }

    /// <summary>Assets registered by the host (HostRuntime.AddResource) by path; FindObjectsOfTypeAll sees every live object.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, System.Type type) =>
            HostRuntime.Resources.TryGetValue(path ?? "", out var o) && o && type.IsInstanceOfType(o) ? o : null;
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(HostRuntime.AllObjects().OfType<T>().ToArray());
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(System.Type type) =>
            new(HostRuntime.AllObjects().Where(type.IsInstanceOfType).ToArray());
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => FindObjectsOfTypeAll(type.SystemType);
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask() => ResetNames();
        internal static void ResetNames()
        {
            Array.Clear(Names);
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
        }
        /// <summary>Host: names a layer as the game's project settings do.</summary>
        public static void SetLayerName(int layer, string name) => Names[layer] = name;

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new() { m_Mask = i };
        public static int NameToLayer(string name) => name == null ? -1 : Array.IndexOf(Names, name);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { var l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public class YieldInstruction { }

    /// <summary>A running coroutine's handle (MelonCoroutines.Start).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal bool _done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A pending engine operation (scene load/unload); done after the frames the host gives it.</summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool _done;
        internal int _framesLeft;
        internal Action _finish;
        public bool isDone => _done;
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        internal void Complete()
        {
            progress = 1;
            _done = true;
            completed?.Invoke(this);
        }
    }

    /// <summary>The host's coroutine runner: one step at Start, then resumed by the frame loop.</summary>
    internal static class HostCoroutines
    {
        private sealed class Routine
        {
            internal readonly Stack<IEnumerator> Stack = new();
            internal object Wait;
            internal int WaitFrame;
            internal double WaitUntil;
            internal IEnumerator Root;
            internal Coroutine Handle;
        }

        private static readonly List<Routine> Routines = new();

        internal static Coroutine Start(IEnumerator e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            var r = new Routine { Root = e, Handle = new Coroutine() };
            r.Stack.Push(e);
            Routines.Add(r);
            Step(r);
            return r.Handle;
        }

        internal static void Stop(object handle)
        {
            foreach (var r in Routines) if (ReferenceEquals(r.Handle, handle) || ReferenceEquals(r.Root, handle)) r.Handle._done = true;
        }

        internal static void Clear()
        {
            foreach (var r in Routines) r.Handle._done = true;
            Routines.Clear();
        }

        /// <summary>Runs until the next yield; a yielded IEnumerator runs nested at once.</summary>
        private static void Step(Routine r)
        {
            while (!r.Handle._done)
            {
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex)
                {
                    r.Handle._done = true;
                    HostRuntime.WriteLine("Unity", "ERROR", ex);
                    return;
                }
                if (!more)
                {
                    r.Stack.Pop();
                    if (r.Stack.Count == 0) r.Handle._done = true;
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested) { r.Stack.Push(nested); continue; }
                r.Wait = cur;
                r.WaitFrame = Time.frameCount;
                r.WaitUntil = cur is WaitForSeconds w ? Time._time + w.m_Seconds : 0;
                return;
            }
        }

        private static bool Ready(Routine r, bool endOfFrame) => r.Wait switch
        {
            WaitForEndOfFrame => endOfFrame,
            _ when endOfFrame => false,
            WaitForSeconds => Time._time >= r.WaitUntil,
            AsyncOperation op => op.isDone,
            Coroutine c => c._done,
            _ => Time.frameCount > r.WaitFrame,
        };

        /// <summary>Resumes the routines whose wait is over: after Update, or at the end of the frame.</summary>
        internal static void Run(bool endOfFrame)
        {
            foreach (var r in Routines.ToArray())
                if (!r.Handle._done && Ready(r, endOfFrame)) Step(r);
            Routines.RemoveAll(r => r.Handle._done);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    /// <summary>Persistent (serialized) listeners are copied by Instantiate with their targets remapped;
    /// runtime listeners (AddListener) are not.</summary>
    [Serializable]
    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        [Serializable]
        internal sealed class PersistentCall
        {
            public Object Target;
            public string MethodName;
            public UnityEventCallState CallState = UnityEventCallState.RuntimeOnly;
        }

        internal List<PersistentCall> m_PersistentCalls = new();

        /// <summary>Host: adds a serialized listener calling <paramref name="methodName"/> on <paramref name="target"/>.</summary>
        public void AddPersistentListener(Object target, string methodName) =>
            m_PersistentCalls.Add(new PersistentCall { Target = target, MethodName = methodName });
        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public Object GetPersistentTarget(int index) => m_PersistentCalls[index].Target;
        public string GetPersistentMethodName(int index) => m_PersistentCalls[index].MethodName;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls[index].CallState = state;
        public UnityEventCallState GetPersistentListenerState(int index) => m_PersistentCalls[index].CallState;

        protected void InvokePersistent(object[] args)
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.CallState == UnityEventCallState.Off || !call.Target) continue;
                var m = call.Target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == call.MethodName && (x.GetParameters().Length == 0 || x.GetParameters().Length == args.Length));
                if (m == null) { Debug.LogError($"Invalid method {call.MethodName} on {call.Target.name}"); continue; }
                try { m.Invoke(call.Target, m.GetParameters().Length == 0 ? null : args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private UnityAction m_Calls;
        public void AddListener(UnityAction call) => m_Calls += call;
        public void RemoveListener(UnityAction call) => m_Calls -= call;
        public void RemoveAllListeners() => m_Calls = null;
        public void Invoke() { InvokePersistent(Array.Empty<object>()); m_Calls?.Invoke(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private UnityAction<T0> m_Calls;
        public void AddListener(UnityAction<T0> call) => m_Calls += call;
        public void RemoveListener(UnityAction<T0> call) => m_Calls -= call;
        public void RemoveAllListeners() => m_Calls = null;
        public void Invoke(T0 a) { InvokePersistent(new object[] { a }); m_Calls?.Invoke(a); }
    }
}
