// Stand-in for UnityEngine.Object, Component, Behaviour, MonoBehaviour, GameObject and Transform:
// liveness (== null once destroyed), hierarchy, transform math, components, Instantiate and Destroy.
using System.Collections;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public partial class Object : Il2CppSystem.Object
{
    private static int _nextId;
    [NonSerialized] internal int _id;
    [NonSerialized] internal bool _destroyed;
    [NonSerialized] private string _name;

    public Object()
    {
        _id = System.Threading.Interlocked.Increment(ref _nextId);
        HostRuntime.Track(this);
    }

    public virtual string name { get => _name ?? ""; set => _name = value; }
    public int GetInstanceID() => _id;

    /// <summary>Host hook: runs once when the object is destroyed (Destroy at the end of the frame, DestroyImmediate at once).</summary>
    protected internal virtual void OnDestroyed() { }

    public static bool operator ==(Object x, Object y)
    {
        if (x is null && y is null) return true;
        if (y is null) return x._destroyed;
        if (x is null) return y._destroyed;
        return ReferenceEquals(x, y);
    }
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object o) => o is not null && !o._destroyed;
    public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
    public override int GetHashCode() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";

    // ---- destruction ----
    public static void Destroy(Object obj) => HostRuntime.QueueDestroy(obj, 0);
    public static void DestroyImmediate(Object obj) => HostRuntime.DestroyNow(obj);
    public static void DontDestroyOnLoad(Object target) => HostRuntime.KeepAcrossLoads(target);

    // ---- cloning ----
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)HostClone.Instantiate(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)HostClone.Instantiate(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)HostClone.Instantiate(original, null, true, position, rotation);

    // ---- queries over the loaded scenes ----
    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        new Il2CppReferenceArray<T>(HostRuntime.SceneObjects(typeof(T), includeInactive).Cast<T>().ToArray());
    public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
    public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)HostRuntime.SceneObjects(typeof(T), includeInactive).FirstOrDefault();
}

public partial class Component : Object
{
    [NonSerialized] internal GameObject _go;
    public GameObject gameObject => _go;
    public Transform transform => _go?._transform;
    public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }

    public T GetComponent<T>() => _go.GetComponent<T>();
    public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
    public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) => _go.GetComponentsInParent<T>(includeInactive);
}

public partial class Behaviour : Component
{
    private bool _enabled = true;
    public bool enabled
    {
        get => _enabled;
        set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour mb) HostRuntime.Activate(mb); }
    }
    public bool isActiveAndEnabled => _enabled && _go != null && _go.activeInHierarchy;
}

/// <summary>Unity messages (Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy) are
/// found by name, any visibility, and called by the host as Unity does.</summary>
public partial class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool _awoken, _started, _enabledState;
}

public sealed partial class GameObject : Object
{
    [NonSerialized] internal Transform _transform;
    [NonSerialized] internal readonly List<Component> _components = new();
    [NonSerialized] internal bool _activeSelf = true;
    /// <summary>Handle of the scene the object lives in; 0 = none (an asset such as a prefab).</summary>
    [NonSerialized] internal int _scene;
    [NonSerialized] private int _layer;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, true) { }
    internal GameObject(string name, bool inScene)
    {
        this.name = name;
        _transform = new Transform { _go = this };
        _components.Add(_transform);
        if (inScene) HostRuntime.PlaceRoot(this, HostRuntime.TargetScene());
    }

    public Transform transform => _transform;
    public int layer
    {
        get => _layer;
        set { if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]"); _layer = value; }
    }
    /// <summary>
    /// Any string is accepted here. Unity throws a UnityException when a tag is set that is not
    /// defined in the tag manager.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool CompareTag(string tag) => this.tag == tag;
    public Scene scene => new(_scene);
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy
    {
        get { for (var t = _transform; t != null; t = t._parent) if (!t._go._activeSelf) return false; return true; }
    }
    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        _activeSelf = value;
        HostRuntime.ActivateTree(this);
    }

    // ---- components ----
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(System.Type type)
    {
        if (_destroyed) throw new InvalidOperationException($"AddComponent on the destroyed game object '{name}'");
        var c = (Component)Activator.CreateInstance(type, true);
        c._go = this;
        _components.Add(c);
        if (c is MonoBehaviour mb) HostRuntime.Activate(mb);
        return c;
    }

    public T GetComponent<T>() { foreach (var c in _components) if (c is T t) return t; return default; }
    public Il2CppArrayBase<T> GetComponents<T>() => new Il2CppReferenceArray<T>(_components.OfType<T>().ToArray());
    public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => new Il2CppReferenceArray<T>(InChildren<T>(includeInactive).ToArray());
    public T GetComponentInParent<T>(bool includeInactive) => InParent<T>(includeInactive).FirstOrDefault();
    public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) => new Il2CppReferenceArray<T>(InParent<T>(includeInactive).ToArray());

    /// <summary>Depth-first over the hierarchy, own components first, children in sibling order.</summary>
    internal IEnumerable<T> InChildren<T>(bool includeInactive)
    {
        var parentActive = _transform._parent == null || _transform._parent._go.activeInHierarchy;
        var list = new List<T>();
        Walk(this, parentActive);
        return list;

        void Walk(GameObject go, bool upActive)
        {
            var active = upActive && go._activeSelf;
            if (!includeInactive && !active) return;
            foreach (var c in go._components) if (c is T t) list.Add(t);
            foreach (var child in go._transform._children) Walk(child._go, active);
        }
    }

    internal IEnumerable<T> InParent<T>(bool includeInactive)
    {
        for (var t = _transform; t != null; t = t._parent)
        {
            if (!includeInactive && !t._go.activeInHierarchy) continue;
            foreach (var c in t._go._components) if (c is T x) yield return x;
        }
    }

}

public partial class Transform : Component
{
    [NonSerialized] internal Transform _parent;
    [NonSerialized] internal readonly List<Transform> _children = new();
    [NonSerialized] internal Vector3 _lp;
    [NonSerialized] internal Quaternion _lr = Quaternion.identity;
    [NonSerialized] internal Vector3 _ls = Vector3.one;


    // ---- hierarchy ----
    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
    public int childCount => _children.Count;
    public Transform GetChild(int index) =>
        index >= 0 && index < _children.Count ? _children[index] : throw new UnityException("Transform child out of bounds");
    public bool IsChildOf(Transform parent)
    {
        if (parent is null) return false;
        for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    /// <summary>Slash path over direct children, one level a segment; inactive children included.</summary>
    public Transform Find(string path)
    {
        if (path == null) return null;
        var t = this;
        foreach (var part in path.Split('/'))
        {
            if (part.Length == 0) continue;
            t = t._children.FirstOrDefault(c => c.name == part);
            if (t == null) return null;
        }
        return t;
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, _parent)) return;
        if (p is not null && p.IsChildOf(this))
        {
            Debug.LogError($"Cannot set the parent of '{name}' to one of its own children");
            return;
        }
        Matrix4x4 world = default; Vector3 pos = default; Quaternion rot = default;
        if (worldPositionStays) { world = localToWorldMatrix; pos = position; rot = rotation; }
        HostRuntime.Detach(this);
        _parent = p;
        if (p is not null)
        {
            p._children.Add(this);
            if (p._go._scene != _go._scene) HostRuntime.SetScene(_go, p._go._scene);
        }
        else HostRuntime.PlaceRoot(_go, _go._scene);
        if (worldPositionStays)
        {
            localPosition = p is null ? pos : p.worldToLocalMatrix.MultiplyPoint3x4(pos);
            _lr = p is null ? rot : Quaternion.Inverse(p.rotation) * rot;
            var m = Matrix4x4.Rotate(Quaternion.Inverse(_lr)) * (p is null ? world : p.worldToLocalMatrix * world);
            _ls = new Vector3(m.m00, m.m11, m.m22);
        }
        HostRuntime.ActivateTree(_go);
    }

    public int GetSiblingIndex() => _parent != null ? _parent._children.IndexOf(this) : HostRuntime.RootsOf(_go._scene)?.IndexOf(_go) ?? 0;

    // ---- local pose ----
    public Vector3 localPosition { get => _lp; set => _lp = value; }
    public Quaternion localRotation { get => _lr; set => _lr = Quaternion.Normalize(value); }
    public Vector3 localScale { get => _ls; set => _ls = value; }

    // ---- world pose ----
    public Matrix4x4 localToWorldMatrix
    {
        get { var m = Matrix4x4.TRS(_lp, _lr, _ls); return _parent == null ? m : _parent.localToWorldMatrix * m; }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 position
    {
        get => _parent == null ? _lp : _parent.localToWorldMatrix.MultiplyPoint3x4(_lp);
        set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation
    {
        get => _parent == null ? _lr : _parent.rotation * _lr;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 lossyScale
    {
        get { var m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix; return new(m.m00, m.m11, m.m22); }
    }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

}

public class UnityException : Exception
{
    public UnityException(string message) : base(message) { }
}

/// <summary>Instantiate: the whole hierarchy, components in the same order, fields copied and references into
/// the copied hierarchy remapped to the copies (references outside keep pointing at the originals).</summary>
internal static class HostClone
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
    {
        if (original is null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is Component oc)
        {
            Instantiate(oc.gameObject, parent, worldStays, pos, rot, out var m);
            return m[oc];
        }
        if (original is not GameObject src)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var asset = (Object)Create(original.GetType());
            map[original] = asset;
            CopyFields(original, asset, map, 0);
            asset.name = original.name + "(Clone)";
            return asset;
        }
        return Instantiate(src, parent, worldStays, pos, rot, out _);
    }

    private static GameObject Instantiate(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot, out Dictionary<Object, Object> map)
    {
        map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var clones = new List<(Component src, Component dst)>();
        var go = CloneTree(src, map, clones);
        go.name = src.name + "(Clone)";
        foreach (var (s, d) in clones) CopyFields(s, d, map, 0);
        var t = go._transform;
        var st = src._transform;
        if (parent is not null)
        {
            t._parent = parent;
            parent._children.Add(t);
            HostRuntime.SetScene(go, parent._go._scene);
        }
        else HostRuntime.PlaceRoot(go, HostRuntime.TargetScene());
        if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
        else if (worldStays)
        {
            var world = st.localToWorldMatrix;
            t.position = st.position;
            t.rotation = st.rotation;
            var m = Matrix4x4.Rotate(Quaternion.Inverse(t._lr)) * (parent is null ? world : parent.worldToLocalMatrix * world);
            t._ls = new Vector3(m.m00, m.m11, m.m22);
        }
        HostRuntime.ActivateTree(go);
        return go;
    }

    private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> clones)
    {
        var go = new GameObject(src.name, false) { _activeSelf = src._activeSelf, layer = src.layer, tag = src.tag };
        var t = go._transform; var st = src._transform;
        t._lp = st._lp; t._lr = st._lr; t._ls = st._ls;
        map[src] = go;
        map[st] = t;
        foreach (var c in src._components)
        {
            if (ReferenceEquals(c, st)) continue;
            var d = (Component)Create(c.GetType());
            d._go = go;
            go._components.Add(d);
            map[c] = d;
            clones.Add((c, d));
        }
        foreach (var child in st._children)
        {
            var cc = CloneTree(child._go, map, clones);
            cc._transform._parent = t;
            t._children.Add(cc._transform);
        }
        return go;
    }

    private static object Create(System.Type type)
    {
        if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null) != null)
            return Activator.CreateInstance(type, true);
        var o = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        if (o is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase b) b.Pointer = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NextPointer();
        return o;
    }

    private static bool IsBase(System.Type t) =>
        t == typeof(Object) || t == typeof(Il2CppSystem.Object) || t == typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase) || t == typeof(object) || t == typeof(ValueType);

    /// <summary>Copies every field except [NonSerialized] ones and delegates; a field the copy cannot
    /// reproduce keeps the value the new object's constructor gave it.</summary>
    internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
    {
        for (var t = src.GetType(); t != null && !IsBase(t); t = t.BaseType)
            foreach (var f in t.GetFields(Fields))
            {
                // Every instance field is copied unless it is marked [NonSerialized], including
                // private fields without [SerializeField], readonly fields and auto-property
                // backing fields. Unity's Instantiate copies only serialized fields (public or
                // [SerializeField], not readonly), so in Unity the others keep their initializer
                // values on the clone.
                if (f.IsNotSerialized || f.IsLiteral || IsDelegate(f.FieldType)) continue;
                if (TryCopy(f.GetValue(src), map, depth, out var v)) f.SetValue(dst, v);
            }
    }

    private static bool IsDelegate(System.Type t) => typeof(Delegate).IsAssignableFrom(t) || typeof(Il2CppSystem.Delegate).IsAssignableFrom(t);

    private static bool TryCopy(object v, Dictionary<Object, Object> map, int depth, out object result)
    {
        result = v;
        switch (v)
        {
            case null: return true;
            case Object o: result = map.TryGetValue(o, out var m) ? m : o; return true;
            case string: return true;
            case Delegate or Il2CppSystem.Delegate: return false;
        }
        var type = v.GetType();
        if (type.IsPrimitive || type.IsEnum) return true;
        if (v is Il2CppInterop.Runtime.InteropTypes.Arrays.IHostArrayBridge ha)
        {
            var items = (Array)ha.Items.Clone();
            CopyElements(items, map, depth);
            result = ha.Remake(items);
            return true;
        }
        if (v is Array arr)
        {
            var items = (Array)arr.Clone();
            CopyElements(items, map, depth);
            result = items;
            return true;
        }
        if (depth >= 10) return true;
        if (v is Il2CppSystem.Collections.Generic.IHostListBridge hl)
        {
            var list = (Il2CppSystem.Collections.Generic.IHostListBridge)Create(type);
            foreach (var item in hl.Items) if (TryCopy(item, map, depth + 1, out var c)) list.Items.Add(c);
            result = list;
            return true;
        }
        if (v is IList il && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(type);
            foreach (var item in il) if (TryCopy(item, map, depth + 1, out var c)) list.Add(c);
            result = list;
            return true;
        }
        if (v is IDictionary d && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            var dict = (IDictionary)Activator.CreateInstance(type);
            // Dictionary fields are copied value by value here. Unity does not serialize
            // dictionaries, so in Unity a cloned component gets the dictionary its field
            // initializer creates.
            foreach (DictionaryEntry e in d) if (TryCopy(e.Value, map, depth + 1, out var c)) dict[e.Key] = c;
            result = dict;
            return true;
        }
        if (type.IsValueType)
        {
            if (!HasReferences(type)) return true;
            CopyFields(v, v, map, depth + 1);
            return true;
        }
        if (v is IEnumerable) return false;
        // An instance of a class without [Serializable] is not copied but shared, because result
        // still holds the original, so clone and original point to the same object. Unity does not
        // serialize such fields, so in Unity the clone keeps whatever its constructor or
        // initializer gave it.
        if (type.IsSerializable || type.GetCustomAttribute<SerializableAttribute>() != null)
        {
            var copy = Create(type);
            CopyFields(v, copy, map, depth + 1);
            result = copy;
        }
        return true;
    }

    private static void CopyElements(Array items, Dictionary<Object, Object> map, int depth)
    {
        var et = items.GetType().GetElementType();
        if (et.IsPrimitive || et.IsEnum || et == typeof(string) || (et.IsValueType && !HasReferences(et))) return;
        for (int i = 0; i < items.Length; i++)
            if (TryCopy(items.GetValue(i), map, depth + 1, out var c)) items.SetValue(c, i);
    }

    private static readonly Dictionary<System.Type, bool> RefCache = new();
    private static bool HasReferences(System.Type t)
    {
        lock (RefCache)
        {
            if (RefCache.TryGetValue(t, out var r)) return r;
            RefCache[t] = false;
            r = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType)));
            return RefCache[t] = r;
        }
    }
}
