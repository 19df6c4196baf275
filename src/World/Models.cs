/*
 * Loads glTF binary model files for an expansion and keeps one template object for each expansion,
 * file and collider kind. Template finds the bytes through Bytes, which prefers a loose file in
 * the expansion's models folder over a matching resource embedded in the expansion layer's
 * assembly. It parses the bytes with GlbReader, parents the result under the given templates
 * transform and adds colliders. Files lists the model names that the same two sources offer. Clear
 * empties the cache.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MapExpansions.Lifecycle;
using MapExpansions.World.Glb;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace MapExpansions.World;

/// <summary>
/// Reads every expansion's graphics straight from its own glTF files, so
/// nobody has to build and ship AssetBundles. Not a mesh patcher: only what
/// the expansion brought, drawn where it asked.
/// </summary>
internal static class Models
{
    /// <summary>
    /// The collider kind is part of the key, because the same file with a different collider gets
    /// its own template.
    /// </summary>
    private static readonly Dictionary<(string Expansion, string File, ModelCollider Collider), GameObject> Cache = new();

    internal static string Folder(string expansionId) => Path.Combine(MelonEnvironment.ModsDirectory, expansionId, "models");

    /// <summary>Returns null when the file cannot be read.</summary>
    internal static Transform Template(BuiltExpansion b, string file, ModelCollider collider, Transform templates)
    {
        var key = (b.Id, file, collider);
        // A cached template that Unity has since destroyed compares equal to null, so the file is
        // read again and the entry replaced.
        if (Cache.TryGetValue(key, out var found) && found != null) return found.transform;
        var (bytes, source) = Bytes(b, file);
        if (bytes == null) return null;
        var result = GlbReader.Read(bytes, Path.GetFileNameWithoutExtension(file));
        if (result == null)
        {
            Core.Log.Error($"models: '{b.Id}' '{file}' from {source} could not be read; it is not placed");
            return null;
        }
        var root = result.Root;
        root.name = "Model " + file;
        // With false, the template keeps its local transform under the templates parent.
        root.transform.SetParent(templates, false);
        int made = AddColliders(root, collider);
        Cache[key] = root;
        foreach (var note in result.Notes) Core.Log.Warning($"models: '{b.Id}' '{file}': {note}");
        Core.Log.Msg($"models: '{b.Id}' '{file}' read from {source}: {result.Meshes} meshes, {result.Primitives} parts, " +
                     $"{result.Materials} materials, {result.Textures} textures, {result.Vertices} vertices, " +
                     $"{result.Triangles} triangles, {made} colliders ({collider})");
        return root.transform;
    }

    private static (byte[] Bytes, string Source) Bytes(BuiltExpansion b, string file)
    {
        // A file name must not lead out of the models folder.
        if (file.Contains("..") || Path.IsPathRooted(file))
        {
            Core.Log.Error($"models: '{b.Id}' file '{file}' leaves the models folder; it is not read");
            return (null, null);
        }
        // The loose path is looked for under the mods directory, in the expansion id's models
        // folder.
        string loose = Path.Combine(Folder(b.Id), file);
        var assembly = b.Definition.Layer?.Assembly;
        // Resource names use dots where folders were, so "trees/oak.glb" becomes the suffix
        // ".trees.oak.glb". The first resource with that ending is taken.
        var suffix = "." + file.Replace('/', '.').Replace('\\', '.');
        var embedded = assembly?.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase));
        // A file you can open and change always wins; the embedded copy is the fallback.
        if (File.Exists(loose))
        {
            try
            {
                if (embedded != null)
                    Core.Log.Warning($"models: '{b.Id}' '{file}': the loose file {loose} wins over the embedded {embedded}");
                return (File.ReadAllBytes(loose), loose);
            }
            catch (System.Exception e) { Core.Log.Error($"models: '{b.Id}' reading {loose} failed: {e.Message}"); return (null, null); }
        }
        if (embedded == null)
        {
            Core.Log.Error($"models: '{b.Id}' has no model '{file}': no file {loose} and no resource ending in '{suffix}' in {assembly?.GetName().Name ?? "the layer's assembly (the expansion has no layer)"}");
            return (null, null);
        }
        using var stream = assembly.GetManifestResourceStream(embedded);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return (memory.ToArray(), assembly.GetName().Name + ":" + embedded);
    }

    /// <summary>Every .glb under the expansion's models folder, loose or embedded, sorted without regard to case.</summary>
    internal static List<string> Files(BuiltExpansion b)
    {
        // The case-insensitive sorted set both orders the names and merges a loose file and an
        // embedded one that differ only in case.
        var found = new System.Collections.Generic.SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);
        string folder = Folder(b.Id);
        if (Directory.Exists(folder))
            foreach (var file in Directory.GetFiles(folder, "*.glb", SearchOption.AllDirectories))
                found.Add(Path.GetRelativePath(folder, file).Replace('\\', '/'));
        var assembly = b.Definition.Layer?.Assembly;
        if (assembly != null)
            foreach (var resource in assembly.GetManifestResourceNames()
                         .Where(n => n.EndsWith(".glb", System.StringComparison.OrdinalIgnoreCase)))
            {
                // One segment lost to the folders is a known cost: their names are not in here.
                var noExtension = resource[..^4];
                // Only the last dot segment is kept, so a resource named "Ns.models.trees.oak.glb"
                // is listed as "oak.glb".
                found.Add(noExtension[(noExtension.LastIndexOf('.') + 1)..] + ".glb");
            }
        return found.ToList();
    }

    private static int AddColliders(GameObject root, ModelCollider collider)
    {
        var filters = root.GetComponentsInChildren<MeshFilter>(true);
        switch (collider)
        {
            // Gives every mesh filter its own mesh collider and returns the number of filters.
            case ModelCollider.Mesh:
                foreach (var filter in filters)
                    filter.gameObject.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
                return filters.Length;
            // A single box collider on the root encloses every mesh, taken from the eight corners
            // of each mesh's local bounds after they are moved into root space.
            case ModelCollider.Box:
                var bounds = default(Bounds);
                bool any = false;
                var toLocal = root.transform.worldToLocalMatrix;
                foreach (var filter in filters)
                {
                    if (filter.sharedMesh == null) continue;
                    var toRoot = toLocal * filter.transform.localToWorldMatrix;
                    var local = filter.sharedMesh.bounds;
                    for (int k = 0; k < 8; k++)
                    {
                        // Bits 0, 1 and 2 of k pick the sign on x, y and z, so k=5 gives the
                        // corner (+x, -y, +z).
                        var corner = local.center + Vector3.Scale(local.extents,
                            new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                        var onRoot = toRoot.MultiplyPoint3x4(corner);
                        // The first corner seeds the bounds, so the box does not have to include
                        // the root's origin.
                        if (!any) { bounds = new Bounds(onRoot, Vector3.zero); any = true; } else bounds.Encapsulate(onRoot);
                    }
                }
                if (!any) return 0;
                var box = root.AddComponent<BoxCollider>();
                box.center = bounds.center;
                box.size = bounds.size;
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Only the dictionary is emptied; the template objects themselves are not destroyed.
    /// </summary>
    internal static void Clear() => Cache.Clear();
}
