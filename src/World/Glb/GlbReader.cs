/*
 * Turns the bytes of a .glb file into a Unity GameObject hierarchy, or into null with the reason
 * logged. Read runs Build, which checks the header, takes the JSON and BIN chunks, resolves the
 * buffers and finds a lit shader, then walks the scene's nodes through Node. Node asks MeshOf for
 * each glTF mesh; MeshOf builds one Mesh per triangle primitive through Primitive and pairs it
 * with MaterialOf, which pulls images through TextureOf. Meshes, materials and textures are cached
 * by index, so shared ones are built once. Every engine object made goes through Own, so a throw
 * anywhere lets Read destroy the partial model.
 */
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MapExpansions.World.Glb;

/// <summary>
/// Reads a binary glTF 2.0 file (.glb) into a template hierarchy: a GameObject per node of the scene, a
/// mesh with its own renderer per triangle primitive, and the materials and textures they use. glTF is
/// right-handed and Unity left-handed, so x is mirrored: positions, normals and tangents negate x,
/// rotations y and z, and each triangle's winding turns; v counts from an image's top in glTF and from
/// its bottom in Unity. What the hierarchy cannot carry (skins, animations, some maps) is noted.
/// </summary>
internal sealed class GlbReader
{
    /// <summary>
    /// What Read returns: the root, the deduplicated notes, and counts where Meshes counts each
    /// glTF mesh once and Primitives counts each triangle primitive built.
    /// </summary>
    internal sealed class Result
    {
        public GameObject Root;
        public readonly List<string> Notes = new();
        public int Meshes, Primitives, Materials, Textures;
        public long Vertices, Triangles;
    }

    private readonly string _name;
    private readonly Result _result = new();
    /// <summary>Everything made so far, destroyed again when the file turns out unreadable.</summary>
    private readonly List<Object> _made = new();
    /// <summary>
    /// Keyed by glTF mesh index; a mesh with no triangle primitives maps to an empty list.
    /// </summary>
    private readonly Dictionary<int, List<(Mesh Mesh, Material Material)>> _meshes = new();
    /// <summary>
    /// Keyed by glTF material index, with -1 for primitives that name no material.
    /// </summary>
    private readonly Dictionary<int, Material> _materials = new();
    /// <summary>
    /// Keyed by texture index and colour space, so one image used as both a colour map and a normal
    /// map gives two textures; a null value marks a texture already tried that failed, so it is not
    /// tried or noted again.
    /// </summary>
    private readonly Dictionary<(int, bool), Texture2D> _textures = new();
    /// <summary>
    /// Node indices placed so far; a shared child or a cycle throws instead of recursing without
    /// end.
    /// </summary>
    private readonly HashSet<int> _visited = new();
    private JsonNode _json;
    /// <summary>
    /// Parallel to the file's buffers array; an entry is null for a buffer stored in a separate
    /// file.
    /// </summary>
    private byte[][] _buffers;
    private Shader _shader;

    private GlbReader(string name) => _name = name;

    /// <summary>The model of a .glb file's bytes; null, with the reason logged, when they cannot be read.</summary>
    internal static Result Read(byte[] glb, string name)
    {
        var reader = new GlbReader(name);
        try
        {
            return reader.Build(glb);
        }
        catch (Exception e)
        {
            // Any exception from parsing, indexing or conversion ends up here. Node GameObjects
            // are children of the owned root, so destroying it takes them along; meshes, materials
            // and textures are destroyed through their own entries.
            Core.Log.Error($"glb: '{name}' cannot be read: {e.Message}");
            foreach (var made in reader._made)
                if (made != null)
                    Object.Destroy(made);
            return null;
        }
    }

    private Result Build(byte[] glb)
    {
        // A 12-byte header ("glTF", version 2, length), then chunks of length, type and data: JSON first, BIN after.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67)
            throw new InvalidDataException("not a binary glTF file");
        if (BitConverter.ToUInt32(glb, 4) != 2)
            throw new InvalidDataException($"glTF version {BitConverter.ToUInt32(glb, 4)}, only 2 is read");
        byte[] bin = null;
        // A header that claims more bytes than the array holds is capped at the array's length.
        var end = (int)Math.Min(BitConverter.ToUInt32(glb, 8), (uint)glb.Length);
        // Each chunk is an 8-byte header of length and type, then its data. Example: a 100-byte
        // JSON chunk at 12 puts the next chunk header at 120.
        for (var at = 12; at + 8 <= end; at += 8 + (int)BitConverter.ToUInt32(glb, at))
        {
            int size = (int)BitConverter.ToUInt32(glb, at), type = (int)BitConverter.ToUInt32(glb, at + 4);
            // A length above int.MaxValue turns negative in the cast, and is caught here as well.
            if (size < 0 || at + 8 + size > end)
                throw new InvalidDataException("a chunk runs past the end of the file");
            // Only the first JSON and the first BIN chunk count; the BIN data is copied out of the
            // file array.
            if (type == 0x4E4F534A && _json == null) _json = JsonNode.Parse(glb.AsSpan(at + 8, size));
            else if (type == 0x004E4942 && bin == null) bin = glb[(at + 8)..(at + 8 + size)];
        }
        if (_json == null)
            throw new InvalidDataException("no JSON chunk");
        // Required extensions refuse the file, while extensions that are only used are noted and
        // read past.
        if (_json["extensionsRequired"] is JsonArray required && required.Count > 0)
            throw new InvalidDataException($"it requires {string.Join(", ", required.Select(x => (string)x))}, which is not read");
        if (_json["extensionsUsed"] is JsonArray used && used.Count > 0)
            Note($"extensions ignored: {string.Join(", ", used.Select(x => (string)x))}");
        if (_json["skins"] != null || _json["animations"] != null)
            Note("skins and animations are not read; the model stands in its rest pose");
        // A buffer without uri is the BIN chunk; a data uri is decoded; a file beside it is out of reach.
        _buffers = (_json["buffers"]?.AsArray() ?? new JsonArray()).Select(b => (string)b["uri"] is { } uri
            ? uri.StartsWith("data:", StringComparison.Ordinal) ? Convert.FromBase64String(uri[(uri.IndexOf(',') + 1)..]) : null
            : bin).ToArray();
        // Without either shader no material could be made, so the file is refused before any
        // object exists.
        _shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")
            ?? throw new InvalidOperationException("no lit shader is loaded");
        // Owned so that a failure destroys it along with every node under it.
        var root = _result.Root = Own(new GameObject(_name));
        var nodes = _json["nodes"]?.AsArray() ?? new JsonArray();
        // The file's scene, else its first; without scenes every node that is nobody's child.
        var scene = _json["scenes"]?[(int?)_json["scene"] ?? 0]?["nodes"]?.AsArray().Select(n => (int)n)
            ?? Enumerable.Range(0, nodes.Count).Except(nodes.SelectMany(n => n["children"]?.AsArray().Select(c => (int)c) ?? Enumerable.Empty<int>()));
        // Example for the fallback: three nodes where node 0 lists child 2 give roots 0 and 1.
        foreach (var index in scene.ToList())
            Node(index, root.transform);
        return _result;
    }

    /// <summary>
    /// Builds one node's GameObject under parent, keeping local values as given, then its mesh
    /// parts, then its children depth-first.
    /// </summary>
    private void Node(int index, Transform parent)
    {
        if (!_visited.Add(index))
            throw new InvalidDataException($"node {index} is reached twice");
        var node = _json["nodes"][index];
        var go = new GameObject((string)node["name"] ?? $"{_name} node {index}");
        go.transform.SetParent(parent, false);
        if (node["matrix"] is JsonArray m)
        {
            // Column-major; mirroring x negates the entries with exactly one of row and column being x.
            var a = m.Select(x => (float)x).ToArray();
            var matrix = new Matrix4x4(new Vector4(a[0], -a[1], -a[2], -a[3]), new Vector4(-a[4], a[5], a[6], a[7]),
                new Vector4(-a[8], a[9], a[10], a[11]), new Vector4(-a[12], a[13], a[14], a[15]));
            // The fourth column is the translation; its w is dropped in the conversion to Vector3.
            go.transform.localPosition = matrix.GetColumn(3);
            go.transform.localRotation = matrix.rotation;
            go.transform.localScale = matrix.lossyScale;
        }
        else
        {
            // Each missing property leaves the new object's default: zero position, identity
            // rotation, unit scale.
            if (node["translation"] is JsonArray t) go.transform.localPosition = new Vector3(-(float)t[0], (float)t[1], (float)t[2]);
            if (node["rotation"] is JsonArray r) go.transform.localRotation = new Quaternion((float)r[0], -(float)r[1], -(float)r[2], (float)r[3]);
            if (node["scale"] is JsonArray s) go.transform.localScale = new Vector3((float)s[0], (float)s[1], (float)s[2]);
        }
        // A mesh whose primitives are all skipped adds no components and no child objects.
        if ((int?)node["mesh"] is { } mesh)
        {
            // One primitive sits on the node itself; several get a child each.
            var parts = MeshOf(mesh);
            for (var p = 0; p < parts.Count; p++)
            {
                var holder = go;
                if (parts.Count > 1)
                {
                    holder = new GameObject($"{go.name} {p}");
                    holder.transform.SetParent(go.transform, false);
                }
                holder.AddComponent<MeshFilter>().sharedMesh = parts[p].Mesh;
                holder.AddComponent<MeshRenderer>().sharedMaterial = parts[p].Material;
            }
        }
        foreach (var child in node["children"]?.AsArray() ?? new JsonArray())
            Node((int)child, go.transform);
    }

    /// <summary>The meshes of a glTF mesh, one per triangle primitive, made once however many nodes use it.</summary>
    private List<(Mesh Mesh, Material Material)> MeshOf(int index)
    {
        // A mesh used by several nodes returns the same Mesh and Material pairs, so they are
        // shared, not copied.
        if (_meshes.TryGetValue(index, out var made))
            return made;
        // Cached before its primitives are read, so a failure midway still leaves this index's
        // entry in the cache.
        made = _meshes[index] = new();
        var mesh = _json["meshes"][index];
        var primitives = mesh["primitives"].AsArray();
        for (var p = 0; p < primitives.Count; p++)
        {
            var primitive = primitives[p];
            // An absent mode means triangles.
            if (((int?)primitive["mode"] ?? 4) != 4)
            {
                Note("only triangle primitives are read; points, lines, strips and fans are left out");
                continue;
            }
            if (primitive["targets"] != null)
                Note("morph targets are not read");
            // Named after the glTF mesh, or a name built from the file name and mesh index, with
            // the primitive's position appended.
            made.Add((Primitive(primitive, $"{(string)mesh["name"] ?? _name + " mesh " + index} {p}"), MaterialOf((int?)primitive["material"])));
        }
        _result.Meshes++;
        return made;
    }

    /// <summary>
    /// Builds one Mesh from a primitive's accessors; the vertex count comes from POSITION, three
    /// components per vertex.
    /// </summary>
    private Mesh Primitive(JsonNode primitive, string name)
    {
        var attributes = primitive["attributes"];
        var pos = Read((int)attributes["POSITION"], out _);
        var count = pos.Length / 3;
        var mesh = Own(new Mesh { name = name });
        // Unity meshes index with 16 bits by default, which cannot address vertices past 65535.
        if (count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = Mirrored(pos, count);
        if ((int?)attributes["NORMAL"] is { } normals) mesh.normals = Mirrored(Read(normals, out _), count);
        if ((int?)attributes["TANGENT"] is { } tangents)
        {
            var t = Read(tangents, out _);
            // The mirror flips x and also the bitangent's direction, so the handedness sign in w
            // is negated too.
            mesh.tangents = Enumerable.Range(0, count).Select(i => new Vector4(-(float)t[4 * i], (float)t[4 * i + 1], (float)t[4 * i + 2], -(float)t[4 * i + 3])).ToArray();
        }
        if ((int?)attributes["TEXCOORD_0"] is { } uv) mesh.uv = Uv(Read(uv, out _), count);
        if ((int?)attributes["TEXCOORD_1"] is { } uv2) mesh.uv2 = Uv(Read(uv2, out _), count);
        if ((int?)attributes["COLOR_0"] is { } colors)
        {
            var c = Read(colors, out var width);
            // COLOR_0 may have three or four components; with three, alpha is 1.
            mesh.colors = Enumerable.Range(0, count).Select(i => new Color((float)c[width * i], (float)c[width * i + 1], (float)c[width * i + 2],
                width == 4 ? (float)c[width * i + 3] : 1f)).ToArray();
        }
        // Without indices the vertices are the triangles in order; the winding turns with the mirror.
        var indices = (int?)primitive["indices"] is { } ix ? Read(ix, out _).Select(v => (int)v).ToArray() : Enumerable.Range(0, count).ToArray();
        // Indices past the last full triangle are dropped: seven indices give two triangles.
        var tris = new int[indices.Length - indices.Length % 3];
        for (var k = 0; k < tris.Length; k += 3)
            (tris[k], tris[k + 1], tris[k + 2]) = (indices[k], indices[k + 2], indices[k + 1]);
        mesh.triangles = tris;
        // Both recalculations need the triangles, so they come after them; tangents also need the
        // first uv set.
        if (attributes["NORMAL"] == null) mesh.RecalculateNormals();
        if (attributes["TANGENT"] == null && attributes["TEXCOORD_0"] != null) mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        _result.Primitives++;
        _result.Vertices += count;
        _result.Triangles += tris.Length / 3;
        return mesh;
    }

    /// <summary>
    /// The material a primitive names, built once per index with the shared lit shader.
    /// </summary>
    private Material MaterialOf(int? index)
    {
        var key = index ?? -1;
        if (_materials.TryGetValue(key, out var m))
            return m;
        // A primitive without a material is drawn in glTF's default: white, fully metallic and rough.
        var def = index is { } i ? _json["materials"][i] : null;
        // Cached before its properties are set, so all primitives naming this index get the same
        // Material.
        m = _materials[key] = Own(new Material(_shader) { name = (string)def?["name"] ?? $"{_name} material {key}" });
        _result.Materials++;
        var pbr = def?["pbrMetallicRoughness"];
        // glTF's colours are linear; a material takes gamma values.
        m.color = ColorOf(pbr?["baseColorFactor"], Color.white).gamma;
        if (TextureOf(pbr?["baseColorTexture"], false) is { } baseMap) m.mainTexture = baseMap;
        // Smoothness is one minus roughness: a roughness of 0.3 gives 0.7; the defaults of 1 give
        // metallic and fully rough.
        m.SetFloat("_Metallic", (float?)pbr?["metallicFactor"] ?? 1f);
        m.SetFloat("_Smoothness", 1f - ((float?)pbr?["roughnessFactor"] ?? 1f));
        if (pbr?["metallicRoughnessTexture"] != null || def?["occlusionTexture"] != null)
            Note("metallic-roughness and occlusion maps are not used, only the factors");
        if (TextureOf(def?["normalTexture"], true) is { } normal)
        {
            m.SetTexture("_BumpMap", normal);
            m.SetFloat("_BumpScale", (float?)def["normalTexture"]["scale"] ?? 1f);
            m.EnableKeyword("_NORMALMAP");
        }
        var emissive = ColorOf(def?["emissiveFactor"], Color.black);
        // A black emissive factor, which is also the default, leaves emission off.
        if (emissive.r + emissive.g + emissive.b > 0f)
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emissive.gamma);
            // Reached only when the factor came from a material definition, so def is set here.
            if (TextureOf(def["emissiveTexture"], false) is { } glow) m.SetTexture("_EmissionMap", glow);
        }
        // OPAQUE or no alphaMode leaves the shader's opaque defaults.
        switch ((string)def?["alphaMode"])
        {
            case "MASK":
                // Pixels with alpha below the cutoff are clipped; 0.5 when the file gives none.
                m.SetFloat("_AlphaClip", 1f);
                m.SetFloat("_Cutoff", (float?)def["alphaCutoff"] ?? 0.5f);
                m.EnableKeyword("_ALPHATEST_ON");
                m.renderQueue = 2450;
                break;
            case "BLEND":
                // Transparent surface, blended by source alpha over one minus it, without depth writes.
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_SrcBlend", 5f);
                m.SetFloat("_DstBlend", 10f);
                m.SetFloat("_ZWrite", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.renderQueue = 3000;
                break;
        }
        // Turning culling off draws both faces.
        if ((bool?)def?["doubleSided"] ?? false) m.SetFloat("_Cull", 0f);
        return m;
    }

    /// <summary>The texture a material slot names; colour maps in sRGB, normal maps linear. Null when the
    /// slot is empty or its image cannot be had.</summary>
    private Texture2D TextureOf(JsonNode slot, bool linear)
    {
        // No texture index in the slot means no texture, without a note.
        if ((int?)slot?["index"] is not { } index)
            return null;
        // Only the first uv set is wired into the material, so the slot's texture is drawn with it
        // anyway.
        if (((int?)slot["texCoord"] ?? 0) != 0)
            Note("textures on the second uv set are drawn on the first");
        if (_textures.TryGetValue((index, linear), out var t))
            return t;
        // Marked as tried before any exit below, so a texture that fails is neither retried nor
        // noted twice.
        _textures[(index, linear)] = null;
        if ((int?)_json["textures"][index]["source"] is not { } source)
        {
            Note($"texture {index} has no PNG or JPEG image; it is left out");
            return null;
        }
        var image = _json["images"][source];
        var uri = (string)image["uri"];
        // Image bytes come from a buffer view, else from a data uri; anything else is out of
        // reach.
        var bytes = (int?)image["bufferView"] is { } view ? View(view)
            : uri != null && uri.StartsWith("data:", StringComparison.Ordinal) ? Convert.FromBase64String(uri[(uri.IndexOf(',') + 1)..]) : null;
        if (bytes == null)
        {
            Note($"image '{uri}' lies outside the file; it is left out");
            return null;
        }
        // The 2x2 size is replaced by the decoded image's size; mipmaps are made, and linear picks
        // the colour space.
        t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = (string)image["name"] ?? $"{_name} image {source}" };
        if (!ImageConversion.LoadImage(t, bytes))
        {
            // Not yet owned, so it is destroyed here rather than by a later failure.
            Object.Destroy(t);
            Note($"image {source} cannot be decoded; it is left out");
            return null;
        }
        _result.Textures++;
        // Caches the texture over the null marker and returns it.
        return _textures[(index, linear)] = Own(t);
    }

    /// <summary>
    /// An accessor's values, component by component (width of them per element). Integer components
    /// marked normalized become fractions in [0, 1], or [-1, 1] when signed.
    /// </summary>
    private double[] Read(int index, out int width)
    {
        var a = _json["accessors"][index];
        // MAT4 and any unknown type read 16 components.
        width = (string)a["type"] switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" or "MAT2" => 4, "MAT3" => 9, _ => 16 };
        int count = (int)a["count"], type = (int)a["componentType"];
        var values = new double[count * width];
        if (a["sparse"] != null)
            Note("sparse accessors are read without their sparse values");
        // An accessor without a buffer view is all zeros.
        if ((int?)a["bufferView"] is not { } viewIndex)
            return values;
        var view = _json["bufferViews"][viewIndex];
        var data = _buffers[(int)view["buffer"]] ?? throw new InvalidDataException("a buffer lies outside the file");
        // glTF component types 5120 and 5121 are bytes, 5122 and 5123 shorts, and the rest
        // (unsigned ints and floats) four bytes.
        var size = type is 5120 or 5121 ? 1 : type is 5122 or 5123 ? 2 : 4;
        // Without a stride elements are packed tight: a float VEC3 steps 12 bytes.
        var stride = (int?)view["byteStride"] ?? size * width;
        // The view's offset into its buffer plus the accessor's offset into the view.
        var start = ((int?)view["byteOffset"] ?? 0) + ((int?)a["byteOffset"] ?? 0);
        var normalized = (bool?)a["normalized"] ?? false;
        for (var i = 0; i < count; i++)
            for (var c = 0; c < width; c++)
            {
                var at = start + i * stride + c * size;
                values[i * width + c] = type switch
                {
                    5120 => normalized ? Math.Max((sbyte)data[at] / 127.0, -1.0) : (sbyte)data[at],
                    5121 => normalized ? data[at] / 255.0 : data[at],
                    5122 => normalized ? Math.Max(BitConverter.ToInt16(data, at) / 32767.0, -1.0) : BitConverter.ToInt16(data, at),
                    5123 => normalized ? BitConverter.ToUInt16(data, at) / 65535.0 : BitConverter.ToUInt16(data, at),
                    5125 => BitConverter.ToUInt32(data, at),
                    _ => BitConverter.ToSingle(data, at),
                };
            }
        return values;
    }

    /// <summary>
    /// A copy of a buffer view's bytes, used for embedded images.
    /// </summary>
    private byte[] View(int index)
    {
        var view = _json["bufferViews"][index];
        var data = _buffers[(int)view["buffer"]] ?? throw new InvalidDataException("a buffer lies outside the file");
        return data.AsSpan((int?)view["byteOffset"] ?? 0, (int)view["byteLength"]).ToArray();
    }

    /// <summary>
    /// Three components per vertex, with x negated for the mirror.
    /// </summary>
    private static Vector3[] Mirrored(double[] v, int count) =>
        Enumerable.Range(0, count).Select(i => new Vector3(-(float)v[3 * i], (float)v[3 * i + 1], (float)v[3 * i + 2])).ToArray();

    /// <summary>
    /// Flips v from top-based to bottom-based: 0.25 becomes 0.75.
    /// </summary>
    private static Vector2[] Uv(double[] v, int count) =>
        Enumerable.Range(0, count).Select(i => new Vector2((float)v[2 * i], 1f - (float)v[2 * i + 1])).ToArray();

    /// <summary>
    /// Three-component factors, such as the emissive one, get an alpha of 1.
    /// </summary>
    private static Color ColorOf(JsonNode factor, Color fallback) => factor is JsonArray f
        ? new Color((float)f[0], (float)f[1], (float)f[2], f.Count > 3 ? (float)f[3] : 1f)
        : fallback;

    /// <summary>
    /// Records an engine object so that Read can destroy it when the file fails.
    /// </summary>
    private T Own<T>(T made) where T : Object
    {
        _made.Add(made);
        return made;
    }

    /// <summary>
    /// Each distinct note is kept once, however many primitives or materials raise it.
    /// </summary>
    private void Note(string note)
    {
        if (!_result.Notes.Contains(note))
            _result.Notes.Add(note);
    }
}
