using Il2CppInterop.Runtime;
using MapExpansions.Lifecycle;
using Il2CppScheduleOne.Tools;
using IlColl = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Collider>;
using UnityEngine;

namespace MapExpansions.World;

/// <summary>
/// Every OptimizedColliderGroup enables or disables its colliders by the
/// player's distance, so colliders of distant areas can stay switched off.
/// Two answers:
///   keep-alive: groups near given points get a distance that never switches
///   them off
///   detach: colliders are taken out of their groups, so the distance switch
///   no longer reaches them, and can be put back later
/// </summary>
internal static class ColliderKeepAlive
{
    /// <summary>
    /// Far beyond any player distance; its square, 1e12, still fits a float, so the squared field
    /// set below stays finite.
    /// </summary>
    private const float Unlimited = 1_000_000f;

    /// <summary>groups holding at least one collider within the radius of the
    /// given points (horizontal distance only) get a max distance that cannot
    /// switch them, and are switched on</summary>
    public static int KeepNear(IReadOnlyList<Vector3> points, float radius, string what)
    {
        // Squared distances are compared, so no square root is needed: a radius of 10 gives 100.
        var radiusSqr = radius * radius;
        var groupCount = 0;
        var colliderCount = 0;
        // Passing true includes groups on inactive objects.
        foreach (var group in UnityEngine.Object.FindObjectsOfType<OptimizedColliderGroup>(true))
        {
            if (group == null)
            {
                continue;
            }

            var colliders = group.Colliders;
            if (colliders == null || colliders.Length == 0)
            {
                continue;
            }

            var near = false;
            // The scan of a group stops at its first collider near any point.
            for (var i = 0; i < colliders.Length && !near; i++)
            {
                var c = colliders[i];
                if (c == null)
                {
                    continue;
                }

                var p = c.transform.position;
                foreach (var point in points)
                {
                    // Height is ignored: only x and z count, so a collider far above or below a
                    // point is still near.
                    var x = p.x - point.x;
                    var z = p.z - point.z;
                    // Strictly less: a collider exactly on the radius is not near.
                    if (x * x + z * z < radiusSqr)
                    {
                        near = true;
                        break;
                    }
                }
            }

            if (!near)
            {
                continue;
            }

            try
            {
                group.ColliderEnableMaxDistance = Unlimited;
                // The distance and its square are both set so the two fields agree.
                group.sqrColliderEnableMaxDistance = Unlimited * Unlimited;
                group.SetCollidersEnabled(true);
                groupCount++;
                // Counts every slot of the group, including null ones and colliders outside the
                // radius.
                colliderCount += colliders.Length;
            }
            catch (Exception e)
            {
                // A failing group is logged and skipped; the remaining groups are still handled.
                Core.Log.Error(
                    $"keep-alive: group '{group.name}' could not be kept on; its colliders follow the player distance: {e.Message}");
            }
        }

        Core.Log.Msg($"keep-alive: {groupCount} collider groups ({colliderCount} colliders) along {what} stay on at any distance");
        return groupCount;
    }

    /// <summary>
    /// the given colliders are taken out of their collider groups for good;
    /// colliders the state holds are marked permanent so they are not put
    /// back
    /// </summary>
    public static int Detach(HashSet<IntPtr> colliders)
    {
        // An empty set returns before any group scan.
        if (colliders.Count == 0)
        {
            return 0;
        }

        // No callback, so nothing is recorded and Restore never puts these colliders back.
        var taken = TakeOut(colliders, null);
        // The ledger is only touched when it holds anything.
        if (StateHolds.Count > 0)
        {
            foreach (var pointer in colliders)
            {
                StateHolds.MarkPermanent(pointer);
            }
        }
        Core.Log.Msg($"keep-alive: {taken} switched-off colliders taken out of their collider groups");
        return taken;
    }

    /// <summary>
    /// the colliders in the game's collider groups at this moment, as a
    /// pointer set
    /// </summary>
    public static HashSet<IntPtr> GroupMembers()
    {
        var members = new HashSet<IntPtr>();
        foreach (var group in UnityEngine.Object.FindObjectsOfType<OptimizedColliderGroup>(true))
        {
            var colliders = group?.Colliders;
            if (colliders == null)
            {
                continue;
            }

            for (var i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    members.Add(colliders[i].Pointer);
                }
            }
        }

        return members;
    }

    // the colliders taken out of their groups for a state, each with the
    // groups it belonged to (more than one when a collider sat in several)
    private static readonly ColliderDetachLedger<Collider, OptimizedColliderGroup> StateHolds = new();

    /// <summary>
    /// takes every group member found in the collider set out of its
    /// collider group, rebuilds the affected Colliders arrays without them
    /// and returns how many were taken out; with a taken callback every
    /// taken collider is reported with the group that held it
    /// </summary>
    private static int TakeOut(HashSet<IntPtr> colliders, Action<Collider, OptimizedColliderGroup> taken)
    {
        var takenOut = 0;
        foreach (var group in UnityEngine.Object.FindObjectsOfType<OptimizedColliderGroup>(true))
        {
            var all = group?.Colliders;
            if (all == null)
            {
                continue;
            }

            // Counts the entries that stay (null slots and colliders outside the set); this sizes
            // the new array.
            var keptCount = 0;
            for (var i = 0; i < all.Length; i++)
            {
                if (all[i] == null || !colliders.Contains(all[i].Pointer))
                {
                    keptCount++;
                }
            }

            // Nothing in this group is in the set, so its array is left as it is.
            if (keptCount == all.Length)
            {
                continue;
            }

            // Example: 5 slots with 2 in the set gives a new array of 3. Null slots are kept.
            var kept = new IlColl(keptCount);
            var k = 0;
            var removed = 0;
            for (var i = 0; i < all.Length; i++)
            {
                if (all[i] != null && colliders.Contains(all[i].Pointer))
                {
                    taken?.Invoke(all[i], group);
                    removed++;
                }
                else
                {
                    kept[k++] = all[i];
                }
            }

            // Counts memberships, so a collider in two groups counts twice.
            takenOut += removed;
            // The group gets a new array; the old one is not edited.
            group.Colliders = kept;
        }

        return takenOut;
    }

    /// <summary>
    /// state teardown step: only colliders this lease does not hold already
    /// and the ledger newly retains are taken out, in one scan over the
    /// groups; each taken membership is recorded for Restore
    /// </summary>
    internal static int DetachForState(HashSet<IntPtr> colliders, HashSet<IntPtr> lease)
    {
        var fresh = new HashSet<IntPtr>();
        foreach (var pointer in colliders)
        {
            // Short-circuit: Retain runs only for pointers the lease did not hold yet. A pointer
            // stays in the lease even when Retain returns false.
            if (lease.Add(pointer) && StateHolds.Retain(pointer))
            {
                fresh.Add(pointer);
            }
        }
        // Every pointer was already held, so the group scan is skipped.
        if (fresh.Count == 0)
        {
            Core.Log.Msg($"keep-alive: {colliders.Count} state colliders need no new group scan");
            return 0;
        }
        var taken = TakeOut(
            fresh,
            (collider, group) => StateHolds.Record(collider.Pointer, collider, group));
        Core.Log.Msg($"keep-alive: state took {taken} group memberships of {fresh.Count} colliders out in one scan");
        return taken;
    }

    /// <summary>
    /// the state colliders are put back in the game's collider groups, one
    /// rebuild per group collects everything taken from it
    /// </summary>
    internal static int Restore(HashSet<IntPtr> lease)
    {
        if (lease.Count == 0)
        {
            return 0;
        }

        // group to colliders, a collider in two groups is taken out of both
        // and goes back into both
        var byGroup = new Dictionary<IntPtr, (OptimizedColliderGroup group, List<Collider> colliders)>();
        var dropped = 0;
        foreach (var pointer in lease)
        {
            // A pointer the ledger gives no entry for is skipped.
            var entry = StateHolds.Release(pointer);
            if (entry == null)
            {
                continue;
            }
            foreach (var group in entry.Groups)
            {
                // Unity's null test also catches destroyed objects; such a membership is counted
                // as dropped and not put back.
                if (group == null || entry.Collider == null)
                {
                    dropped++;
                    continue;
                }
                // Keyed by group pointer, so each group is rebuilt once however many colliders
                // return to it.
                if (!byGroup.TryGetValue(group.Pointer, out var value))
                {
                    value = (group, new List<Collider>());
                    byGroup[group.Pointer] = value;
                }

                value.colliders.Add(entry.Collider);
            }
        }

        // The lease is cleared before the rebuilds, so colliders of a group that fails below are
        // not tried again from this lease.
        lease.Clear();
        var restored = 0;
        foreach (var (group, colliders) in byGroup.Values)
        {
            try
            {
                var all = group.Colliders;
                // A group without an array is treated as empty.
                var count = all?.Length ?? 0;
                // Returning colliders are appended: 3 current plus 2 returning gives 5.
                var rebuilt = new IlColl(count + colliders.Count);
                for (var i = 0; i < count; i++)
                {
                    rebuilt[i] = all[i];
                }

                for (var i = 0; i < colliders.Count; i++)
                {
                    rebuilt[count + i] = colliders[i];
                }

                group.Colliders = rebuilt;
                foreach (var collider in colliders)
                {
                    // Returning colliders take the group's current on/off state.
                    collider.enabled = group.collidersEnabled;
                }
                restored += colliders.Count;
            }
            catch (Exception e)
            {
                Core.Log.Error(
                    $"keep-alive: group '{group.name}' did not take back {colliders.Count} colliders; they ignore its distance switch until the next world load: {e.Message}");
            }
        }

        Core.Log.Msg(
            $"keep-alive: {restored} state colliders back in {byGroup.Count} collider groups" +
            (dropped > 0 ? $", {dropped} memberships gone with their objects" : ""));
        return restored;
    }

    // forgets every held collider without putting it back in its groups
    internal static void Reset() => StateHolds.Clear();
}
