using System;
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using Il2CppFishNet.Observing;

namespace MapExpansions.World;

/// <summary>
/// Copies of networked world objects as spawnable prefabs of the network manager. A key keeps its prefab
/// slot for the whole session; registrations are never undone.
/// </summary>
internal static class SpawnablePrefabs
{
    /// <summary>Per key its prefab id and the template last registered there.</summary>
    private static readonly Dictionary<string, (ushort Id, IntPtr Template)> Slots = new(StringComparer.Ordinal);

    /// <summary>
    /// Drops the scene-object identity a clone of a main-world object carries, on the part and on every
    /// networked object nested in it, so it can serve as a prefab. Returns how many nested ones it had.
    /// </summary>
    internal static int Detach(NetworkObject part)
    {
        var all = part.GetComponentsInChildren<NetworkObject>(true);
        foreach (var n in all)
            n.SceneId = 0;
        return all.Length - 1;
    }

    /// <summary>Every client observes the part: the observer conditions the original carried are dropped.</summary>
    internal static void OpenObserver(NetworkObserver observer)
    {
        observer?.ObserverConditions.Clear();
    }

    /// <summary>
    /// Registers the prefab under its key. A key seen before gets its slot back, pointed at the new
    /// template; a new key takes the next slot. Every peer builds the same keys in the same order, so a
    /// key has the same prefab id on every peer. False when it cannot be registered.
    /// </summary>
    internal static bool Register(string key, NetworkObject prefab, string what)
    {
        try
        {
            var prefabs = InstanceFinder.NetworkManager.SpawnablePrefabs.Cast<SinglePrefabObjects>();
            var count = prefabs.GetObjectCount();
            // A slot is reused only while it still holds this key's last template; a collection made
            // anew since then gives the key a new slot.
            if (Slots.TryGetValue(key, out var slot) && slot.Id < count && prefabs.Prefabs[slot.Id]?.Pointer == slot.Template)
                prefabs.Prefabs[slot.Id] = prefab;
            else
            {
                slot.Id = (ushort)count;
                prefabs.AddObject(prefab, false);
            }
            prefab.PrefabId = slot.Id;
            prefab.SpawnableCollectionId = prefabs.CollectionId;
            Slots[key] = (slot.Id, prefab.Pointer);
            Core.Log.Msg($"{what}: '{key}' is spawnable prefab {slot.Id}");
            return true;
        }
        catch (Exception e)
        {
            Core.Log.Error($"{what}: '{key}' could not be registered as a spawnable prefab; the part is left out: {e.Message}");
            return false;
        }
    }

    /// <summary>The server works out at once who observes a part it has just spawned.</summary>
    internal static void RebuildObservers(NetworkObject spawned) =>
        InstanceFinder.ServerManager.Objects.RebuildObservers(spawned);
}
