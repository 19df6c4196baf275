// Stand-in for Unity's rendering module: renderers, meshes, materials, shaders, LOD groups, lights, cameras,
// static batching, primitives, sprites, and the UnityEngine.Rendering / .Rendering.Universal types the mod uses.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        // Static batch state: the combined mesh's vertices sit in the root's local space (world when null).
        internal Mesh BatchMesh;
        internal int BatchFirst, BatchCount;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Here visibility means only that the renderer is enabled and its GameObject is active in
        /// the hierarchy, unlike Unity, where isVisible is true only while some camera, shadow
        /// casting included, actually renders the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public bool isPartOfStaticBatch => BatchMesh != null;
        public Transform staticBatchRootTransform { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public int lightmapIndex { get; set; } = -1;

        // A fresh array each read, as the interop getter hands back a detached copy.
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>((Material[])_materials.Clone());
            set => _materials = value is null ? Array.Empty<Material>() : (Material[])((Material[])value).Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { var m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1]; m[0] = value; _materials = m; }
        }

        internal virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>World AABB of what is drawn; empty for a disabled or inactive renderer.</summary>
        public Bounds bounds
        {
            get
            {
                if (!isVisible) return default;
                if (BatchMesh != null)
                {
                    var root = staticBatchRootTransform;
                    var m = root != null ? root.localToWorldMatrix : Matrix4x4.identity;
                    var v = BatchMesh.Raw;
                    Bounds b = default; bool any = false;
                    for (int s = BatchFirst; s < BatchFirst + BatchCount && s < BatchMesh.Subs.Count; s++)
                        foreach (var i in BatchMesh.Subs[s]) Mesh.Grow(ref b, ref any, m.MultiplyPoint3x4(v[i]));
                    return any ? b : new Bounds(transform.position, Vector3.zero);
                }
                var mesh = DrawnMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : Mesh.ToWorld(mesh.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        /// <summary>First submesh of the combined batch mesh this renderer draws.</summary>
        public int subMeshStartIndex => BatchMesh != null ? BatchFirst : 0;
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _v = Array.Empty<Vector3>(), _n = Array.Empty<Vector3>();
        private Vector4[] _t = Array.Empty<Vector4>();
        private Vector2[] _uv = Array.Empty<Vector2>(), _uv2 = Array.Empty<Vector2>();
        private Color[] _c = Array.Empty<Color>();
        internal List<int[]> Subs = new() { Array.Empty<int>() };
        internal Vector3[] Raw => _v;

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => _v.Length;

        // An unreadable mesh hands back empty arrays, as Unity does after logging an error.
        private Il2CppStructArray<T> Get<T>(T[] a) where T : unmanaged => new Il2CppStructArray<T>(isReadable ? (T[])a.Clone() : Array.Empty<T>());
        private static T[] Set<T>(Il2CppStructArray<T> a) where T : unmanaged => a is null ? Array.Empty<T>() : (T[])((T[])a).Clone();

        public Il2CppStructArray<Vector3> vertices { get => Get(_v); set => _v = Set(value); }
        public Il2CppStructArray<Vector3> normals { get => Get(_n); set => _n = Set(value); }
        public Il2CppStructArray<Vector4> tangents { get => Get(_t); set => _t = Set(value); }
        public Il2CppStructArray<Vector2> uv { get => Get(_uv); set => _uv = Set(value); }
        public Il2CppStructArray<Vector2> uv2 { get => Get(_uv2); set => _uv2 = Set(value); }
        public Il2CppStructArray<Color> colors { get => Get(_c); set => _c = Set(value); }

        /// <summary>All submeshes one after another; setting makes a single submesh and recomputes the bounds.</summary>
        public Il2CppStructArray<int> triangles
        {
            get => Get(Subs.SelectMany(s => s).ToArray());
            // The indices are not checked against the vertex count here, unlike Unity, which
            // refuses triangles that reference vertices past the end of the vertex array and logs
            // an error.
            set { Subs = new() { Set(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => Subs.Count;
            set { while (Subs.Count > value) Subs.RemoveAt(Subs.Count - 1); while (Subs.Count < value) Subs.Add(Array.Empty<int>()); }
        }

        public Il2CppStructArray<int> GetTriangles(int submesh) => Get(Subs[submesh]);

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= Subs.Count) throw new IndexOutOfRangeException($"submesh {submesh} of {Subs.Count}");
            var t = Set(triangles);
            // Neither the submesh's indices nor the baseVertex-shifted indices are checked against
            // the vertex count here, unlike Unity, which rejects indices outside the vertex array
            // with an error.
            if (baseVertex != 0) for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            Subs[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            Bounds b = default; bool any = false;
            foreach (var p in _v) Grow(ref b, ref any, p);
            bounds = b;
        }

        /// <summary>Area-weighted vertex normals; a face's normal is Cross(b - a, c - a) (clockwise front faces).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (var t in Subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(_v[t[i + 1]] - _v[t[i]], _v[t[i + 2]] - _v[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }

        /// <summary>Tangents from positions, normals and the first UV set; w is the bitangent sign.</summary>
        public void RecalculateTangents()
        {
            int c = _v.Length;
            var tan = new Vector3[c]; var bit = new Vector3[c];
            if (_uv.Length == c)
                foreach (var t in Subs)
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int a = t[i], b = t[i + 1], d = t[i + 2];
                        Vector3 e1 = _v[b] - _v[a], e2 = _v[d] - _v[a];
                        Vector2 w1 = _uv[b] - _uv[a], w2 = _uv[d] - _uv[a];
                        float den = w1.x * w2.y - w2.x * w1.y, r = Mathf.Abs(den) < 1e-12f ? 0f : 1f / den;
                        var sd = (e1 * w2.y - e2 * w1.y) * r; var td = (e2 * w1.x - e1 * w2.x) * r;
                        tan[a] += sd; tan[b] += sd; tan[d] += sd; bit[a] += td; bit[b] += td; bit[d] += td;
                    }
            var o = new Vector4[c];
            for (int i = 0; i < c; i++)
            {
                var n = i < _n.Length ? _n[i] : Vector3.up;
                var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                o[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f);
            }
            _t = o;
        }

        internal static void Grow(ref Bounds b, ref bool any, Vector3 p)
        {
            if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
        }

        /// <summary>The AABB of a box's eight corners after a matrix.</summary>
        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            Bounds b = default; bool any = false;
            Vector3 c = local.center, e = local.extents;
            for (int i = 0; i < 8; i++)
                Grow(ref b, ref any, m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        /// <summary>The built-in cube: ±0.5, four vertices per face with the face's normal, uv 0..1, tangents.</summary>
        internal static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            foreach (var f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                var u = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, f);
                var w = Vector3.Cross(f, u);
                int b = v.Count;
                foreach (var (su, sw) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    v.Add((f + u * su + w * sw) * 0.5f); n.Add(f); uv.Add(new Vector2((su + 1) / 2, (sw + 1) / 2));
                }
                // Clockwise seen from outside: Cross(b - a, c - a) must point along f.
                if (Vector3.Dot(Vector3.Cross(v[b + 1] - v[b], v[b + 2] - v[b]), f) > 0) tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                else tri.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            var m = new Mesh { name = "Cube", vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray() };
            m.triangles = tri.ToArray();
            m.RecalculateTangents();
            return m;
        }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Registry = new();
        private static readonly Dictionary<string, int> Ids = new();
        internal readonly HashSet<int> Properties = new();

        /// <summary>Host only: a shader the build ships, with its property names; Find answers from these.</summary>
        public static Shader Create(string name, params string[] properties)
        {
            var s = new Shader { name = name };
            foreach (var p in properties) s.Properties.Add(PropertyToID(p));
            return Registry[name] = s;
        }

        public static Shader Find(string name) => Registry.TryGetValue(name, out var s) && s != null ? s : null;

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        internal static void Reset() => Registry.Clear();
    }

    public class Material : Object
    {
        private Dictionary<int, object> _values = new();
        private HashSet<string> _keywords = new();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        /// <summary>
        /// A property counts as present here once any value was set for it on this material, even
        /// if the shader does not declare it, unlike Unity, where HasProperty answers from the
        /// material's shader alone.
        /// </summary>
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID) || (shader != null && shader.Properties.Contains(nameID));
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        private T Read<T>(int id) => _values.TryGetValue(id, out var v) && v is T t ? t : default;
        public Color GetColor(int nameID) => Read<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Read<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        // The main colour and texture are the shader's marked ones: URP's _BaseColor/_BaseMap, else _Color/_MainTex.
        private string Main(string urp, string builtin) => HasProperty(urp) ? urp : builtin;
        public Color color { get => GetColor(Main("_BaseColor", "_Color")); set => SetColor(Main("_BaseColor", "_Color"), value); }
        public Texture mainTexture { get => GetTexture(Main("_BaseMap", "_MainTex")); set => SetTexture(Main("_BaseMap", "_MainTex"), value); }
    }

    public struct LOD
    {
        public Il2CppReferenceArray<Renderer> renderers;

        /// <summary>
        /// The transition height is ignored and not stored here, unlike Unity's LOD, which keeps it
        /// in screenRelativeTransitionHeight for the LODGroup's switching.
        /// </summary>
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) => this.renderers = renderers;
    }

    public class LODGroup : Component
    {
        internal LOD[] Lods = Array.Empty<LOD>();

        /// <summary>A copy: the entries and their renderer lists are the caller's to change.</summary>
        public LOD[] GetLODs() => Lods.Select(l => { var c = l; if (l.renderers is not null) c.renderers = (Renderer[])((Renderer[])l.renderers).Clone(); return c; }).ToArray();

        public void SetLODs(LOD[] lods) => Lods = lods is null ? Array.Empty<LOD>() : lods.Select(l =>
        {
            var c = l; if (l.renderers is not null) c.renderers = (Renderer[])((Renderer[])l.renderers).Clone(); return c;
        }).ToArray();
    }

    public class Light : Behaviour
    {
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged "MainCamera", or null.</summary>
        public static Camera main =>
            FindObjectsOfType<Camera>().FirstOrDefault(c => c != null && c.enabled && c.gameObject.CompareTag("MainCamera"));
    }

    public class Sprite : Object
    {
    }

    public enum PrimitiveType { Cube = 3 }

    public sealed partial class GameObject
    {
        /// <summary>Only the cube is made here: a MeshFilter with the built-in cube, a MeshRenderer and a BoxCollider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (type != PrimitiveType.Cube) throw new NotSupportedException($"stand-in host: primitive {type} is not made");
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            var mr = go.AddComponent<MeshRenderer>();
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            // If no shader named "Universal Render Pipeline/Lit" was registered through
            // Shader.Create, the cube gets no material at all here, unlike Unity, where a new
            // primitive always carries the default material.
            if (lit != null) mr.sharedMaterial = new Material(lit) { name = "Default-Material" };
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// Combines the readable meshes of the active, enabled MeshRenderers under the root into one mesh in the
        /// root's local space: each renderer's submeshes become consecutive submeshes of it, its MeshFilter holds
        /// the combined mesh and its batch root is staticBatchRoot.
        /// </summary>
        public static void Combine(GameObject staticBatchRoot)
        {
            var root = staticBatchRoot.transform;
            var toRoot = root.worldToLocalMatrix;
            var combined = new Mesh { name = $"Combined Mesh (root: {staticBatchRoot.name})" };
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var subs = new List<int[]>();
            var parts = new List<(MeshRenderer r, MeshFilter f, int first, int count)>();
            foreach (var r in staticBatchRoot.GetComponentsInChildren<MeshRenderer>(false))
            {
                var f = r.GetComponent<MeshFilter>();
                var mesh = f?.sharedMesh;
                if (!r.enabled || r.isPartOfStaticBatch || mesh == null || !mesh.isReadable) continue;
                var m = toRoot * r.transform.localToWorldMatrix;
                int b = v.Count;
                Vector3[] mv = mesh.vertices, mn = mesh.normals; Vector2[] muv = mesh.uv;
                for (int i = 0; i < mv.Length; i++)
                {
                    v.Add(m.MultiplyPoint3x4(mv[i]));
                    n.Add(i < mn.Length ? m.MultiplyVector(mn[i]).normalized : Vector3.up);
                    uv.Add(i < muv.Length ? muv[i] : Vector2.zero);
                }
                parts.Add((r, f, subs.Count, mesh.subMeshCount));
                for (int s = 0; s < mesh.subMeshCount; s++) subs.Add(((int[])mesh.GetTriangles(s)).Select(i => i + b).ToArray());
            }
            // Only positions, normals and the first UV set are carried into the combined mesh
            // here, so tangents, colours and uv2 are dropped, unlike Unity's static batching,
            // which keeps the source meshes' vertex channels.
            combined.vertices = v.ToArray(); combined.normals = n.ToArray(); combined.uv = uv.ToArray();
            if (v.Count > 65535) combined.indexFormat = IndexFormat.UInt32;
            combined.subMeshCount = subs.Count;
            for (int s = 0; s < subs.Count; s++) combined.SetTriangles(subs[s], s, false);
            combined.RecalculateBounds();
            foreach (var (r, f, first, count) in parts)
            {
                r.BatchMesh = combined; r.BatchFirst = first; r.BatchCount = count;
                r.staticBatchRootTransform = root;
                f.sharedMesh = combined;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { BlendProbes = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>Projects along its local +Z; the box spans pivot ± size/2 in unscaled local units.</summary>
    public class DecalProjector : Behaviour
    {
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
    }
}

namespace UnityEngine
{
    /// <summary>Host: registers the engine's icalls at load and, on HostRuntime.Reset, puts the modules' static state
    /// (shaders, temporary render textures, navmesh data, links and agent types) back to a new world's.</summary>
    internal static class EngineModules
    {
#pragma warning disable CA2255 // the host library is the engine: its icalls exist from load on
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            TerrainData.RegisterIcalls();
            HostRuntime.OnReset += Reset;
        }
#pragma warning restore CA2255

        internal static void Reset()
        {
            Shader.Reset();
            RenderTexture.Reset();
            AI.NavMesh.Reset();
            TerrainData.RegisterIcalls();
        }
    }
}
