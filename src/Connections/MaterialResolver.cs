/*
 * Resolves a material reference to a material on a renderer already in the scene, along with that
 * renderer's layer and a tiling of at least 0.1. Resolve searches the renderers of the part that
 * the index returns for the reference's side, and returns the first one whose name, parent and
 * slot all match. If none matches, it builds a single-colour URP Lit material through Plain. Plain
 * and Emissive create new materials and pass them to the owning expansion's Own. Emissive builds
 * on Plain, and both return null when the Lit shader can't be found.
 */
using MapExpansions.Lifecycle;
using MapExpansions.World;
using UnityEngine;

namespace MapExpansions.Connections;

// Finds materials on renderers already in the scene instead of guessing shader names.
static class MaterialResolver
{
    const string LitShader = "Universal Render Pipeline/Lit";

    /// <summary>
    /// A Layer of -1 means no scene renderer supplied the material.
    /// </summary>
    public readonly struct Resolved
    {
        public readonly Material? Material;
        public readonly int Layer;
        public readonly float Tiling;

        public Resolved(Material? material, int layer, float tiling)
        {
            Material = material;
            Layer = layer;
            Tiling = tiling;
        }
    }

    // A missing material falls back to a plain colour and says so, so the feature stays built.
    public static Resolved Resolve(MaterialRef? r, string role, BuiltExpansion b, SceneIndex index)
    {
        if (r == null)
        {
            Core.Log.Msg($"material: '{b.Id}' {role}: none given, plain grey");
            // With no reference there is no tiling to read, so a fixed 4 is used.
            return new Resolved(Plain(new Color(0.45f, 0.45f, 0.45f), b), -1, 4f);
        }

        var part = index.Of(r.Side, b);
        if (part != null)
        {
            foreach (var renderer in part.Renderers)
            {
                if (renderer == null || !SceneIndex.Matches(renderer.transform, r.Renderer, r.Parent)) continue;
                var shared = renderer.sharedMaterials;
                // A matching renderer with an out-of-range or empty slot is skipped, and the
                // search goes on with later renderers.
                if (r.Slot < 0 || r.Slot >= shared.Length || shared[r.Slot] == null)
                {
                    Core.Log.Warning($"material: '{b.Id}' {role}: {r} has {shared.Length} slots; slot {r.Slot} is empty");
                    continue;
                }
                Core.Log.Msg($"material: '{b.Id}' {role}: '{shared[r.Slot]!.name}' from {MeshCarver.Path(renderer.transform)}");
                // Tiling is floored at 0.1, so a tiling of 0 becomes 0.1.
                return new Resolved(shared[r.Slot], renderer.gameObject.layer, Mathf.Max(0.1f, r.Tiling));
            }
        }

        Core.Log.Warning($"material: '{b.Id}' {role}: {r} not found; plain colour {r.Fallback}");
        return new Resolved(Plain(r.Fallback, b), -1, Mathf.Max(0.1f, r.Tiling));
    }

    // Built from scratch rather than copied from a scene material.
    public static Material? Plain(Color color, BuiltExpansion owner)
    {
        var shader = Shader.Find(LitShader);
        if (shader == null)
        {
            Core.Log.Error($"material: shader '{LitShader}' not found; the default material is used");
            // Callers then receive a null material.
            return null;
        }
        var m = owner.Own(new Material(shader) { name = "MapExpansions.Plain" });
        m.SetColor("_BaseColor", color);
        m.SetFloat("_Smoothness", 0.15f);
        return m;
    }

    public static Material? Emissive(Color color, float strength, BuiltExpansion owner)
    {
        var m = Plain(color, owner);
        if (m == null) return null;
        m.name = "MapExpansions.Lamp";
        m.EnableKeyword("_EMISSION");
        // Strength scales every channel, so a strength of 2 doubles the colour.
        m.SetColor("_EmissionColor", color * strength);
        // the emission lights only the lamp itself and feeds no global illumination
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        return m;
    }
}
