// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture), Graphics.Blit and ImageConversion.LoadImage
// (PNG only): texels are plain colour arrays, row-major from the bottom row. A Texture2D keeps a CPU copy
// (Get/SetPixels, ReadPixels) and a GPU copy (what Blit reads), joined by Apply.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, RGBAFloat = 20 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }

    public class Texture : Object
    {
        internal Color[] Gpu = Array.Empty<Color>();
        internal bool Bytes;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        protected void Size(int w, int h)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException($"texture size {w}x{h}");
            width = w; height = h; Gpu = new Color[w * h];
        }

        // 8-bit formats hold each channel as a byte; float formats keep the value.
        internal Color Store(Color c) => Bytes ? (Color)(Color32)c : c;

        /// <summary>
        /// This stub ignores filterMode and wrapMode here and always takes the nearest texel,
        /// clamped at the edges. Unity's Blit filters with the source texture's filterMode, which
        /// is bilinear by default, so a resized Blit here gives blockier results than Unity.
        /// </summary>
        internal Color Sample(float u, float v)
        {
            int x = Mathf.Clamp(Mathf.FloorToInt(u * width), 0, width - 1), y = Mathf.Clamp(Mathf.FloorToInt(v * height), 0, height - 1);
            return Gpu[y * width + x];
        }
    }

    public class Texture2D : Texture
    {
        private Color[] _cpu;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Size(width, height);
            format = textureFormat;
            Bytes = textureFormat is TextureFormat.RGBA32;
            _cpu = new Color[width * height];
        }

        public TextureFormat format { get; }
        public bool isReadable => _cpu != null;

        private Color[] Cpu => _cpu ?? throw new UnityException($"Texture '{name}' is not readable");

        public Il2CppStructArray<Color> GetPixels() => (Color[])Cpu.Clone();
        public Il2CppStructArray<Color32> GetPixels32() => Cpu.Select(c => (Color32)c).ToArray();

        public void SetPixels(Il2CppStructArray<Color> colors)
        {
            Color[] c = colors; var p = Cpu;
            if (c.Length != p.Length) throw new ArgumentException($"SetPixels: {c.Length} colours for {width}x{height}");
            for (int i = 0; i < p.Length; i++) p[i] = Store(c[i]);
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            Color32[] c = colors; var p = Cpu;
            if (c.Length != p.Length) throw new ArgumentException($"SetPixels32: {c.Length} colours for {width}x{height}");
            for (int i = 0; i < p.Length; i++) p[i] = Store(c[i]);
        }

        private int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Mathf.Clamp(i, 0, n - 1);
        public Color GetPixel(int x, int y) => Cpu[Wrap(y, height) * width + Wrap(x, width)];

        /// <summary>Uploads the CPU copy; makeNoLongerReadable then drops it.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Gpu = (Color[])Cpu.Clone();
            if (makeNoLongerReadable) _cpu = null;
        }

        /// <summary>Copies a rectangle of RenderTexture.active into the CPU copy at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active render texture this stub throws. Unity instead reads from the screen
            // (the game view) when RenderTexture.active is null.
            var rt = RenderTexture.active ?? throw new UnityException("ReadPixels: no active render texture (the stand-in has no screen)");
            int sx = Mathf.FloorToInt(source.x), sy = Mathf.FloorToInt(source.y), w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            var p = Cpu;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int rx = sx + x, ry = sy + y, dx = destX + x, dy = destY + y;
                    if (rx < 0 || ry < 0 || rx >= rt.width || ry >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    p[dy * width + dx] = Store(rt.Gpu[ry * rt.width + rx]);
                }
        }

        internal void Reinitialize(int w, int h) { Size(w, h); _cpu = new Color[w * h]; }

        // Host: writes the GPU copy directly (what a GPU-side copy such as CopyActiveRenderTextureToTexture does).
        internal void GpuWrite(int x, int y, Color c) => Gpu[y * width + x] = Store(c);
        internal void SyncCpu() { if (_cpu != null) _cpu = (Color[])Gpu.Clone(); }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new();
        private bool _temporaryInUse;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Size(width, height);
            this.depth = depth; this.format = format;
            Bytes = format is RenderTextureFormat.ARGB32 or RenderTextureFormat.Default;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // A released temporary of the same shape is handed out again, its old content kept.
            var rt = Pool.FirstOrDefault(t => !t._temporaryInUse && t.width == width && t.height == height && t.format == format && t.depth == depthBuffer && t != null);
            // The pool match ignores readWrite, so a request that differs only in readWrite gets
            // the pooled texture, whereas Unity keys temporaries on it too. Pooled textures are
            // only dropped by Reset, while Unity destroys temporaries that go unused for a few
            // frames.
            if (rt == null) Pool.Add(rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" });
            rt._temporaryInUse = true;
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp._temporaryInUse = false;
        }

        internal static void Reset() { Pool.Clear(); active = null; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies source's GPU texels into dest: texel for texel at equal sizes, point-sampled at texel centres
        /// otherwise. No colour-space conversion (the stand-in treats every target as linear).
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (dest == null) return; // the screen: nothing to keep
            // RenderTexture.active is left as it was. Unity's Blit leaves dest as the active
            // render target afterwards.
            bool same = source.width == dest.width && source.height == dest.height;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Gpu[y * dest.width + x] = dest.Store(same
                        ? source.Gpu[y * source.width + x]
                        : source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height));
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes a PNG (8 or 16 bits a channel, grey, RGB, palette, grey+alpha or RGBA, not interlaced) into the
        /// texture, resized to the image, and uploads it. Anything else (JPEG included) is not decoded: false.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable = false)
        {
            byte[] b = data;
            try
            {
                if (b == null || b.Length < 8 || b[0] != 0x89 || b[1] != (byte)'P' || b[2] != (byte)'N' || b[3] != (byte)'G') return false;
                int w = 0, h = 0, depth = 0, type = 0, pos = 8;
                byte[] palette = Array.Empty<byte>(), alpha = Array.Empty<byte>();
                var idat = new MemoryStream();
                int Int(int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
                while (pos + 8 <= b.Length)
                {
                    int len = Int(pos); string kind = System.Text.Encoding.ASCII.GetString(b, pos + 4, 4); int at = pos + 8;
                    if (kind == "IHDR") { w = Int(at); h = Int(at + 4); depth = b[at + 8]; type = b[at + 9]; if (b[at + 12] != 0) return false; }
                    else if (kind == "PLTE") palette = b[at..(at + len)];
                    else if (kind == "tRNS") alpha = b[at..(at + len)];
                    else if (kind == "IDAT") idat.Write(b, at, len);
                    else if (kind == "IEND") break;
                    pos = at + len + 4;
                }
                int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (w <= 0 || h <= 0 || channels == 0 || (depth != 8 && depth != 16) || (type == 3 && depth != 8)) return false;
                int bpp = channels * depth / 8, stride = w * bpp;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress)) z.CopyTo(raw);
                var f = raw.ToArray();
                if (f.Length < h * (stride + 1)) return false;
                var px = new byte[h * stride];
                for (int y = 0; y < h; y++)
                {
                    int filter = f[y * (stride + 1)], src = y * (stride + 1) + 1, row = y * stride;
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? px[row + i - bpp] : 0, up = y > 0 ? px[row - stride + i] : 0, c = i >= bpp && y > 0 ? px[row - stride + i - bpp] : 0;
                        int p = a + up - c, pa = Math.Abs(p - a), pb = Math.Abs(p - up), pc = Math.Abs(p - c);
                        int pred = filter switch { 1 => a, 2 => up, 3 => (a + up) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? up : c, _ => 0 };
                        px[row + i] = (byte)(f[src + i] + pred);
                    }
                }
                tex.Reinitialize(w, h);
                var colors = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int o = y * stride + x * bpp, step = depth / 8;
                        byte S(int k) => px[o + k * step];
                        colors[(h - 1 - y) * w + x] = type switch
                        {
                            0 => new Color32(S(0), S(0), S(0), 255),
                            2 => new Color32(S(0), S(1), S(2), 255),
                            3 => new Color32(palette[S(0) * 3], palette[S(0) * 3 + 1], palette[S(0) * 3 + 2], S(0) < alpha.Length ? alpha[S(0)] : (byte)255),
                            4 => new Color32(S(0), S(0), S(0), S(1)),
                            _ => new Color32(S(0), S(1), S(2), S(3)),
                        };
                    }
                tex.SetPixels32(colors);
                tex.Apply(true, markNonReadable);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
