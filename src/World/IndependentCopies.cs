using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace MapExpansions.World
{
    /// <summary>
    /// Independent visuals for copied renderers. A copied renderer that is part of a static batch
    /// draws from the combined batch mesh. Its selected submeshes are extracted into an own mesh on a
    /// new child renderer, LOD groups are pointed at that renderer, and the copy's renderer is disabled.
    /// </summary>
    internal static class IndependentCopies
    {
        /// <summary>
        /// Create a renderer under parent that draws mesh with the source's layer, materials,
        /// shadow, probe and enabled settings.
        /// </summary>
        internal static MeshRenderer Renderer(MeshRenderer source, Transform parent, Mesh mesh, string name)
        {
            GameObject o = new GameObject(name) { layer = source.gameObject.layer };
            // With worldPositionStays false, the child sits at the parent's origin and so draws in
            // the same place as the parent renderer.
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterials = source.sharedMaterials;
            r.shadowCastingMode = source.shadowCastingMode;
            r.receiveShadows = source.receiveShadows;
            r.renderingLayerMask = source.renderingLayerMask;
            r.lightProbeUsage = source.lightProbeUsage;
            r.reflectionProbeUsage = source.reflectionProbeUsage;
            // Extract overrides this with the copy's own enabled state.
            r.enabled = source.enabled;
            return r;
        }

        internal static void Extract(Lifecycle.BuiltExpansion b, Transform source, GameObject copy,
            bool ownMesh, List<UnityEngine.Object> assets)
        {
            MeshRenderer[] oldRenderers = source.GetComponentsInChildren<MeshRenderer>(true);
            MeshRenderer[] mappedRenderers = copy.GetComponentsInChildren<MeshRenderer>(true);
            // Renderers are paired by index in hierarchy order, so both trees must list them in
            // the same order.
            if (oldRenderers.Length != mappedRenderers.Length)
                throw new InvalidOperationException("independent copy renderer hierarchy does not match its source");
            for (int i = 0; i < oldRenderers.Length; i++)
            {
                MeshRenderer old = oldRenderers[i];
                MeshRenderer mapped = mappedRenderers[i];
                // Renderers outside a static batch already draw their own mesh. The copy's root
                // renderer is handled only when ownMesh is set.
                if (!old.isPartOfStaticBatch || (!ownMesh && mapped.transform == copy.transform)) continue;
                Mesh mesh = MeshCarver.Carve(old, "MapExpansions." + b.Id + "." + old.name + ".Independent");
                // A throw here stops the loop. Renderers handled earlier in this call stay
                // extracted.
                if (mesh == null) throw new InvalidOperationException(
                    "renderer '" + MeshCarver.Path(old.transform) + "' has no extractable selected submeshes");
                assets.Add(b.Own(mesh));
                MeshRenderer visual = Renderer(old, mapped.transform, mesh, "MapExpansions independent visual");
                visual.enabled = mapped.enabled;
                foreach (LODGroup group in copy.GetComponentsInChildren<LODGroup>(true))
                {
                    // GetLODs returns a copy and LOD is a struct, so each changed entry and the
                    // array must be written back through SetLODs.
                    var lods = group.GetLODs();
                    for (int l = 0; l < lods.Length; l++)
                    {
                        LOD lod = lods[l];
                        var lodRenderers = lod.renderers;
                        for (int r = 0; r < lodRenderers.Length; r++)
                            if (lodRenderers[r] != null && lodRenderers[r].Pointer == mapped.Pointer)
                                lodRenderers[r] = visual;
                        lod.renderers = lodRenderers;
                        lods[l] = lod;
                    }
                    group.SetLODs(lods);
                }
                // The copy's renderer is disabled last, after the new visual has taken its enabled
                // state.
                mapped.enabled = false;
                Core.Log.Msg("independent copy: '" + old.name + "' extracted " + mesh.subMeshCount
                    + " selected submeshes, local bounds " + mesh.bounds.size);
            }
        }
    }
}
