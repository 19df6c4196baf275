/*
 * Moves a main-world object by a fixed offset for as long as a lease lives, and restores it when
 * the lease is disposed. Apply finds the object by path and returns a lease, or null for an
 * optional move whose object is missing. The lease saves the pose and the static batch roots of
 * its renderers before moving anything, and notes which children were already there. Any new
 * children after StaticBatches.Follow are therefore roots added by the move, and Dispose destroys
 * them after releasing the batches and before the pose is put back.
 */
using System;
using System.Collections.Generic;
using MapExpansions.Lifecycle;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MapExpansions.World;

/// <summary>
/// Moves named objects of the main world and puts them back when the state
/// ends. Static batches follow the move; the batch roots added for it are
/// removed again.
/// </summary>
internal static class ObjectMoves
{
    /// <summary>A live move; null when an optional one found nothing.</summary>
    internal sealed class Lease : IDisposable
    {
        private readonly Transform _target;
        private readonly Vector3 _position;
        private readonly Quaternion _rotation;
        private readonly List<(MeshRenderer Renderer, Transform Root)> _batches = new();
        private readonly List<GameObject> _roots = new();
        private bool _disposed;

        internal Lease(Transform target, Matrix4x4 move, string name)
        {
            _target = target;
            _position = target.position; _rotation = target.rotation;
            foreach (var r in target.GetComponentsInChildren<MeshRenderer>(true))
                if (r.isPartOfStaticBatch) _batches.Add((r, r.staticBatchRootTransform));
            // Native pointers of the existing children, used to tell them apart from roots added
            // below.
            var kept = new System.Collections.Generic.HashSet<System.IntPtr>();
            for (int i = 0; i < target.childCount; i++) kept.Add(target.GetChild(i).Pointer);
            // The offset moves the position; a pure translation leaves the rotation as it is.
            target.SetPositionAndRotation(move.MultiplyPoint3x4(_position), move.rotation * _rotation);
            var (batched, roots, alone) = StaticBatches.Follow(target, move, name, false);
            for (int i = 0; i < target.childCount; i++)
                if (!kept.Contains(target.GetChild(i).Pointer)) _roots.Add(target.GetChild(i).gameObject);
            Core.Log.Msg($"moves: '{name}' to {target.position}: {batched} batched renderers on {roots} new batch roots, {alone} on their own");
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed) return; _disposed = true;
            if (_target == null) { Core.Log.Warning("moves: an object moved by a state is gone; nothing to put back"); return; }
            StaticBatches.Release(_target);
            foreach (var (r, root) in _batches) if (r != null) r.staticBatchRootTransform = root;
            foreach (var r in _roots) if (r != null) Object.Destroy(r);
            _target.SetPositionAndRotation(_position, _rotation);
        }
    }

    internal static Lease Apply(string owner, ObjectMoveDefinition move)
    {
        var target = MainCopies.FindMain(move.Path);
        if (target == null)
        {
            if (move.Optional)
            {
                Core.Log.Msg($"moves: '{owner}/{move.Id}': no object at '{move.Path}', the optional move is skipped");
                return null;
            }
            throw new InvalidOperationException($"move '{move.Id}': no main-world object at '{move.Path}'");
        }
        // The lease name, owner/id, is what the log lines and the batch roots are labelled with.
        return new Lease(target, Matrix4x4.Translate(move.Offset), owner + "/" + move.Id);
    }
}
