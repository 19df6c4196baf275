// Stand-in for Unity's terrain modules: Terrain, TerrainData (heights, splat alphamaps as RGBA32 textures, detail
// layers), TerrainLayer, DetailPrototype, TerrainCollider, and the three native detail-layer calls that
// IL2CPP.il2cpp_resolve_icall answers with this file's own functions.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class TerrainLayer : Object
    {
    }

    public class DetailPrototype : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
    }

    public sealed class TerrainData : Object
    {
        public const string AlphamapTextureName = "alphamap";
        private static readonly Dictionary<IntPtr, WeakReference<TerrainData>> ByPointer = new();

        private int _hres = 33, _ares = 512, _dres;
        private float[] _heights = new float[33 * 33];
        private Vector3 _size = new Vector3(1000f, 600f, 1000f);
        private TerrainLayer[] _layers = Array.Empty<TerrainLayer>();
        private readonly List<Texture2D> _splats = new();
        private DetailPrototype[] _details = Array.Empty<DetailPrototype>();
        private readonly List<int[]> _detail = new();

        public TerrainData()
        {
            ByPointer[Pointer] = new WeakReference<TerrainData>(this);
            Splats();
        }

        internal static TerrainData At(IntPtr self) => ByPointer.TryGetValue(self, out var w) && w.TryGetTarget(out var d) && d != null ? d : null;

        // ---- heights (normalised 0..1, times size.y in metres) ----
        /// <summary>Rounded to 2^n + 1 between 33 and 4097; the heights start flat at 0.</summary>
        public int heightmapResolution
        {
            get => _hres;
            set
            {
                int r = 32; while (r < 4096 && r + 1 < value) r *= 2;
                _hres = r + 1; _heights = new float[_hres * _hres];
            }
        }

        public Vector3 size { get => _size; set => _size = value; }

        /// <summary>Bilinear height in metres at normalised (x, y) = (along size.x, along size.z).</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (_hres - 1), fy = Mathf.Clamp01(y) * (_hres - 1);
            int x0 = Mathf.Min((int)fx, _hres - 2), y0 = Mathf.Min((int)fy, _hres - 2);
            float tx = fx - x0, ty = fy - y0;
            float h0 = Mathf.Lerp(_heights[y0 * _hres + x0], _heights[y0 * _hres + x0 + 1], tx);
            float h1 = Mathf.Lerp(_heights[(y0 + 1) * _hres + x0], _heights[(y0 + 1) * _hres + x0 + 1], tx);
            return Mathf.Lerp(h0, h1, ty) * _size.y;
        }

        // ---- splat alphamaps: four layers to an RGBA32 texture ----
        public int alphamapResolution
        {
            get => _ares;
            set { _ares = Mathf.Clamp(value, 16, 4096); _splats.Clear(); Splats(); }
        }

        public int alphamapTextureCount => _splats.Count;

        /// <summary>Setting the layers keeps the maps; textures are added for more layers, the first fully weighted to layer 0.</summary>
        public Il2CppReferenceArray<TerrainLayer> terrainLayers
        {
            get => new Il2CppReferenceArray<TerrainLayer>((TerrainLayer[])_layers.Clone());
            set { _layers = value is null ? Array.Empty<TerrainLayer>() : (TerrainLayer[])((TerrainLayer[])value).Clone(); Splats(); }
        }

        private void Splats()
        {
            int want = Mathf.Max(1, (_layers.Length + 3) / 4);
            while (_splats.Count > want) _splats.RemoveAt(_splats.Count - 1);
            while (_splats.Count < want)
            {
                var t = new Texture2D(_ares, _ares, TextureFormat.RGBA32, false, true) { name = $"{AlphamapTextureName}{_splats.Count}" };
                if (_splats.Count == 0) t.SetPixels(Enumerable.Repeat(new Color(1f, 0f, 0f, 0f), _ares * _ares).ToArray());
                t.Apply(false);
                _splats.Add(t);
            }
        }

        public Texture2D GetAlphamapTexture(int index) => _splats[index];

        /// <summary>
        /// Copies sourceRect of RenderTexture.active into the named texture at dest on the GPU side; without
        /// delayed sync the CPU copy follows at once, otherwise at SyncTexture.
        /// </summary>
        public void CopyActiveRenderTextureToTexture(string textureName, int textureIndex, RectInt sourceRect, Vector2Int dest, bool allowDelayedCPUSync)
        {
            if (textureName != AlphamapTextureName) throw new ArgumentException($"unknown terrain texture '{textureName}'");
            var rt = RenderTexture.active ?? throw new InvalidOperationException("no active render texture");
            var tex = _splats[textureIndex];
            for (int y = 0; y < sourceRect.height; y++)
                for (int x = 0; x < sourceRect.width; x++)
                {
                    int sx = sourceRect.x + x, sy = sourceRect.y + y, dx = dest.x + x, dy = dest.y + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx < 0 || dy < 0 || dx >= _ares || dy >= _ares) continue;
                    tex.GpuWrite(dx, dy, rt.Gpu[sy * rt.width + sx]);
                }
            if (!allowDelayedCPUSync) tex.SyncCpu();
        }

        public void SyncTexture(string textureName)
        {
            if (textureName != AlphamapTextureName) throw new ArgumentException($"unknown terrain texture '{textureName}'");
            foreach (var s in _splats) s.SyncCpu();
        }

        // ---- detail layers: one density grid of detailResolution² per prototype, [y, x] ----
        public Il2CppReferenceArray<DetailPrototype> detailPrototypes
        {
            get => new Il2CppReferenceArray<DetailPrototype>((DetailPrototype[])_details.Clone());
            set
            {
                _details = value is null ? Array.Empty<DetailPrototype>() : (DetailPrototype[])((DetailPrototype[])value).Clone();
                while (_detail.Count > _details.Length) _detail.RemoveAt(_detail.Count - 1);
                while (_detail.Count < _details.Length) _detail.Add(new int[_dres * _dres]);
            }
        }

        public int detailWidth => _dres;
        public int detailHeight => _dres;

        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            // resolutionPerPatch is ignored here, unlike Unity, which clamps it and uses it as the
            // size of the detail patches the grid is split into for rendering.
            _dres = Mathf.Clamp(detailResolution, 0, 4048);
            for (int i = 0; i < _detail.Count; i++) _detail[i] = new int[_dres * _dres];
        }

        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            Area(xBase, yBase, width, height, _dres);
            var d = new int[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) d[y, x] = _detail[layer][(yBase + y) * _dres + xBase + x];
            return d;
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            int height = details.GetLength(0), width = details.GetLength(1);
            Area(xBase, yBase, width, height, _dres);
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) _detail[layer][(yBase + y) * _dres + xBase + x] = Mathf.Clamp(details[y, x], 0, 255);
        }

        /// <summary>The layers with any detail in the area.</summary>
        public int[] GetSupportedLayers(int xBase, int yBase, int totalWidth, int totalHeight)
        {
            Area(xBase, yBase, totalWidth, totalHeight, _dres);
            var found = new List<int>();
            for (int l = 0; l < _detail.Count; l++)
            {
                bool any = false;
                for (int y = 0; y < totalHeight && !any; y++) for (int x = 0; x < totalWidth && !any; x++) any = _detail[l][(yBase + y) * _dres + xBase + x] != 0;
                if (any) found.Add(l);
            }
            return found.ToArray();
        }

        private static void Area(int x, int y, int w, int h, int res)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > res || y + h > res)
                throw new ArgumentException($"area {x},{y} {w}x{h} outside the {res}x{res} grid");
        }

        // ---- the native calls, laid out as IL2CPP arrays: {klass, monitor, bounds*, max_length} then the elements ----
        private static readonly Queue<IntPtr> Handed = new();

        /// <summary>Answers the three detail-layer icalls with this class's native functions (run at module load).</summary>
        internal static void RegisterIcalls()
        {
            ByPointer.Clear();
            unsafe
            {
                Il2CppInterop.Runtime.IL2CPP.RegisterIcall("UnityEngine.TerrainData::GetDetailLayer",
                    (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, int, int, int, int, int, IntPtr>)&NativeGetDetailLayer);
                Il2CppInterop.Runtime.IL2CPP.RegisterIcall("UnityEngine.TerrainData::Internal_SetDetailLayer",
                    (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, int, int, int, int, int, IntPtr, void>)&NativeSetDetailLayer);
                Il2CppInterop.Runtime.IL2CPP.RegisterIcall("UnityEngine.TerrainData::GetSupportedLayers",
                    (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, int, int, int, int, IntPtr>)&NativeGetSupportedLayers);
            }
        }

        // Like IL2CPP heap arrays these are not kept for long: the oldest are freed after 64 more.
        private static IntPtr NativeArray(int[] data, int rank2Width)
        {
            int p = IntPtr.Size, head = 4 * p;
            var mem = Marshal.AllocHGlobal(head + data.Length * 4 + 4 * p);
            Marshal.WriteIntPtr(mem, 0, IntPtr.Zero);
            Marshal.WriteIntPtr(mem, p, IntPtr.Zero);
            var bounds = mem + head + data.Length * 4;
            Marshal.WriteIntPtr(mem, 2 * p, rank2Width > 0 ? bounds : IntPtr.Zero);
            Marshal.WriteIntPtr(mem, 3 * p, (IntPtr)data.Length);
            Marshal.Copy(data, 0, mem + head, data.Length);
            if (rank2Width > 0)
            {
                // Il2CppArrayBounds { length, lower_bound } per dimension: [height, width].
                Marshal.WriteIntPtr(bounds, 0, (IntPtr)(data.Length / rank2Width)); Marshal.WriteInt32(bounds, p, 0);
                Marshal.WriteIntPtr(bounds, 2 * p, (IntPtr)rank2Width); Marshal.WriteInt32(bounds, 3 * p, 0);
            }
            Handed.Enqueue(mem);
            while (Handed.Count > 64) Marshal.FreeHGlobal(Handed.Dequeue());
            return mem;
        }

        // A native call cannot throw into its caller: a bad call answers IntPtr.Zero or writes nothing, and says why.
        private static void Fault(string call, Exception e) => Debug.LogError($"{call}: {e.Message}");

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static IntPtr NativeGetDetailLayer(IntPtr self, int xBase, int yBase, int width, int height, int layer)
        {
            try
            {
                var d = At(self) ?? throw new ArgumentException("not a live TerrainData");
                var grid = d.GetDetailLayer(xBase, yBase, width, height, layer);
                var flat = new int[width * height];
                Buffer.BlockCopy(grid, 0, flat, 0, flat.Length * 4);
                return NativeArray(flat, width);
            }
            catch (Exception e) { Fault("TerrainData::GetDetailLayer", e); return IntPtr.Zero; }
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void NativeSetDetailLayer(IntPtr self, int xBase, int yBase, int totalWidth, int totalHeight, int layer, IntPtr data)
        {
            try
            {
                var d = At(self) ?? throw new ArgumentException("not a live TerrainData");
                if (data == IntPtr.Zero) throw new ArgumentNullException(nameof(data));
                long n = (long)Marshal.ReadIntPtr(data, 3 * IntPtr.Size);
                if (n != (long)totalWidth * totalHeight) throw new ArgumentException($"{n} elements for {totalWidth}x{totalHeight}");
                var flat = new int[n];
                Marshal.Copy(data + 4 * IntPtr.Size, flat, 0, flat.Length);
                var grid = new int[totalHeight, totalWidth];
                Buffer.BlockCopy(flat, 0, grid, 0, flat.Length * 4);
                d.SetDetailLayer(xBase, yBase, layer, grid);
            }
            catch (Exception e) { Fault("TerrainData::Internal_SetDetailLayer", e); }
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static IntPtr NativeGetSupportedLayers(IntPtr self, int xBase, int yBase, int totalWidth, int totalHeight)
        {
            try
            {
                var d = At(self) ?? throw new ArgumentException("not a live TerrainData");
                return NativeArray(d.GetSupportedLayers(xBase, yBase, totalWidth, totalHeight), 0);
            }
            catch (Exception e) { Fault("TerrainData::GetSupportedLayers", e); return IntPtr.Zero; }
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        /// <summary>The enabled terrains on active objects.</summary>
        public static Il2CppReferenceArray<Terrain> activeTerrains =>
            FindObjectsOfType<Terrain>().Where(t => t != null && t.enabled && t.terrainData != null).ToArray();

        public Vector3 GetPosition() => transform.position;

        /// <summary>Height at the world position's x/z, relative to the terrain's own position.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            var d = terrainData;
            if (d == null) return 0f;
            var p = worldPosition - GetPosition();
            return d.GetInterpolatedHeight(p.x / d.size.x, p.z / d.size.z);
        }

        /// <summary>A new GameObject "Terrain" with a Terrain and a TerrainCollider sharing the data.</summary>
        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = assignTerrain;
            go.AddComponent<TerrainCollider>().terrainData = assignTerrain;
            return go;
        }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        internal override Bounds WorldBounds()
        {
            if (terrainData == null) return base.WorldBounds();
            var b = new Bounds(); b.SetMinMax(transform.position, transform.position + terrainData.size);
            return b;
        }

        /// <summary>Marches the ray over the heightfield (half a cell a step) and refines the crossing; hit from above only.</summary>
        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t)
        {
            t = 0;
            var data = terrainData;
            if (data == null) return false;
            var pos = transform.position; var size = data.size;
            float Above(float s)
            {
                var p = o + d * s - pos;
                return p.x < 0 || p.z < 0 || p.x > size.x || p.z > size.z ? float.NaN : p.y - data.GetInterpolatedHeight(p.x / size.x, p.z / size.z);
            }
            // Only the stretch of the ray inside the terrain's box is marched.
            float start = 0f, end = max;
            for (int a = 0; a < 3; a++)
            {
                float lo3 = pos[a] - (a == 1 ? 1f : 0f), hi3 = pos[a] + size[a] + (a == 1 ? 1f : 0f);
                if (Mathf.Abs(d[a]) < 1e-12f) { if (o[a] < lo3 || o[a] > hi3) return false; continue; }
                float t0 = (lo3 - o[a]) / d[a], t1 = (hi3 - o[a]) / d[a];
                start = Mathf.Max(start, Mathf.Min(t0, t1)); end = Mathf.Min(end, Mathf.Max(t0, t1));
            }
            if (start > end) return false;
            float step = Mathf.Max(0.01f, Mathf.Min(size.x, size.z) / (data.heightmapResolution - 1) * 0.5f);
            float prev = Above(start);
            for (float s = start + step; s <= end + step; s += step)
            {
                float at = Mathf.Min(s, end), now = Above(at);
                if (prev > 0 && now <= 0)
                {
                    float lo = at - step, hi = at;
                    for (int i = 0; i < 30; i++) { float mid = (lo + hi) / 2; if (Above(mid) > 0) lo = mid; else hi = mid; }
                    t = hi;
                    return true;
                }
                prev = now;
                if (at >= end) break;
            }
            return false;
        }
    }
}
