using System;
using System.Collections.Generic;
using System.Linq;
using MapExpansions.Lifecycle;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace MapExpansions.World;

/// <summary>
/// Static batching leaves some of its renderers where they were: they draw out of the
/// batch root, `Transform.localToWorldMatrix`, a shared root that is far from the
/// copy and cannot be moved per instance.
/// </summary>
internal static class StaticBatches
{
    /// <summary>
    /// The submeshes every copy took, keyed by the mesh and the renderer's first submesh and carrying the copy and its rule. Two copies drawing one part would fight
    /// over it: the static batch keeps one transform per submesh. A copy takes over a submesh another copy of the same rule took, and warns on anything
    /// else: it names both rules and leaves the first claim alone.
    /// </summary>
    private static readonly Dictionary<(IntPtr, int), (Transform Copy, string Rule)> Drawn = [];

    /// <summary>
    /// Hangs every statically batched renderer under the copy onto a root of its own under the
    /// copy, one per original batch root, moved with the copy.
    /// <paramref name="skipDisabled"/> leaves renderers switched off to the batcher.
    /// </summary>
    public static (int parts, int roots, int foreign) Follow(Transform copy, Matrix4x4 move, string name, bool skipDisabled = false)
    {
        // One new root per original batch root, per call. IntPtr.Zero groups renderers without a
        // root, which are placed as if their root were the identity.
        var roots = new Dictionary<IntPtr, Transform>();
        int parts = 0, foreign = 0;
        foreach (var mr in copy.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (skipDisabled && !mr.enabled) continue;
            if (!mr.isPartOfStaticBatch) continue;
            var original = mr.staticBatchRootTransform;
            // A root already under the copy moves with it, so such renderers are only counted as
            // foreign and left alone.
            if (original != null && original.IsChildOf(copy)) { foreign++; continue; }
            var key = original == null ? IntPtr.Zero : original.Pointer;
            if (!roots.TryGetValue(key, out var root))
            {
                // This is where the original root ends up after the copy's move.
                Matrix4x4 fixedMatrix = move * (original == null ? Matrix4x4.identity : original.localToWorldMatrix);
                root = new GameObject($"{name} batch root {roots.Count}").transform;
                root.SetParent(copy, false);
                // SetParent with false keeps local values, so the world matrix is turned into copy
                // space first.
                Matrix4x4 local = copy.worldToLocalMatrix * fixedMatrix;
                root.localPosition = local.GetColumn(3);
                root.localRotation = local.rotation;
                root.localScale = local.lossyScale;
                roots[key] = root;
            }
            mr.staticBatchRootTransform = root;
            parts++;
            Claim(copy, name, mr);
        }
        return (parts, roots.Count, foreign);
    }

    /// <summary>Forgets the parts a copy claimed and returns how many there were.</summary>
    internal static int Release(Transform copy)
    {
        if (copy == null) return 0;
        // Matching is by native pointer. An entry whose copy reads as null is not matched here.
        var own = Drawn.Where(x => x.Value.Copy != null && x.Value.Copy.Pointer == copy.Pointer).Select(x => x.Key).ToList();
        foreach (var key in own) Drawn.Remove(key);
        return own.Count;
    }

    private static void Claim(Transform copy, string name, MeshRenderer mr)
    {
        var mesh = mr.GetComponent<MeshFilter>()?.sharedMesh;
        // Without a mesh there is no key, so the renderer stays unclaimed.
        if (mesh == null) { Core.Log.Warning($"copies: batched renderer '{mr.name}' of '{name}' has no mesh; whether another copy shares its part is not checked"); return; }
        var key = (mesh.Pointer, mr.subMeshStartIndex);
        // Only another live copy with the same rule name is taken over. It logs, then the claim
        // below overwrites.
        if (Drawn.TryGetValue(key, out var holder) && holder.Copy != null && holder.Copy != copy && holder.Rule == name)
            Core.Log.Msg($"copies: '{name}' takes over its part of '{mesh.name}' (renderer '{mr.name}', submesh {mr.subMeshStartIndex}) from its previous instance");
        else if (Drawn.TryGetValue(key, out holder) && holder.Copy != null && holder.Copy != copy)
        {
            // A different rule keeps its claim, and the return leaves Drawn untouched.
            Core.Log.Warning($"copies: '{name}' and '{holder.Rule}' draw the same part of '{mesh.name}' (renderer '{mr.name}', " +
                             $"submesh {mr.subMeshStartIndex}); while both are in view one of them is missing. Copy them from different originals.");
            return;
        }
        // Also reached with no holder, a holder that is gone, or a holder that is this copy.
        Drawn[key] = (copy, name);
    }
}
