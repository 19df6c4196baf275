// Stand-in for UnityEngine's core statics and small types: Time, Debug, Resources, LayerMask,
// YieldInstruction/Coroutine/AsyncOperation, and UnityEngine.Events (UnityEvent with persistent listeners).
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
        /// <summary>
        /// No timeScale exists here, so deltaTime is never scaled, while Unity's Time.deltaTime
        /// follows Time.timeScale.
        /// </summary>
        public static float deltaTime => _inFixed ? fixedDeltaTime : (float)_unscaledDelta;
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


    /// <summary>The engine's log: printed to the console beside the loader's and kept in HostRuntime.LogLines.</summary>
    public static class Debug
    {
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
            // Only Unity's built-in layer names are filled in, and every other slot stays empty,
            // so NameToLayer gives -1 and GetMask adds no bit for a custom layer a project would
            // define.
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
        }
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

    /// <summary>A pending engine operation (scene load/unload); done after the frames the host gives it.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// This operation has no progress or allowSceneActivation, which Unity's AsyncOperation
        /// offers; isDone is the only state it exposes.
        /// </summary>
        internal bool _done;
        internal int _framesLeft;
        public bool isDone => _done;
        internal void Complete()
        {
            _done = true;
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
                return;
            }
        }

        /// <summary>
        /// Any yielded value other than an AsyncOperation or a Coroutine, such as WaitForSeconds,
        /// waits exactly one frame here, while Unity holds WaitForSeconds for the given time.
        /// </summary>
        private static bool Ready(Routine r) => r.Wait switch
        {
            AsyncOperation op => op.isDone,
            Coroutine c => c._done,
            _ => Time.frameCount > r.WaitFrame,
        };

        /// <summary>Resumes the routines whose wait is over (after Update).</summary>
        internal static void Run()
        {
            foreach (var r in Routines.ToArray())
                if (!r.Handle._done && Ready(r)) Step(r);
            Routines.RemoveAll(r => r.Handle._done);
        }
    }
}

namespace UnityEngine.Events
{
    /// <summary>
    /// Unity also defines EditorAndRuntime with value 1, which this enum omits.
    /// </summary>
    public enum UnityEventCallState { Off = 0, RuntimeOnly = 2 }

    /// <summary>Persistent (serialized) listeners are copied by Instantiate with their targets remapped.</summary>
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
                // A method is chosen by name and parameter count only, taking the first match,
                // while Unity binds each persistent call through its stored listener mode and
                // argument types.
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
        /// <summary>
        /// Only persistent listeners run here; this stub has no AddListener, while Unity's
        /// UnityEvent also calls the listeners added at runtime.
        /// </summary>
        public void Invoke() => InvokePersistent(Array.Empty<object>());
    }
}
