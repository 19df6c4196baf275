using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppSystem.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MapExpansions.World;

/// <summary>
/// Prefab templates for the world builder and the map widgets are the game's
/// own BuiltItem prefabs, the buildable item definitions' BuiltItem
/// references.
/// </summary>
internal static class GamePrefabs
{
    internal sealed class Entry
    {
        public string Id = null!;
        public string Name = null!;
        public GameObject Prefab = null!;
    }

    /// <summary>
    /// Filled once by List and reused after that.
    /// </summary>
    private static System.Collections.Generic.List<Entry>? _list;

    // Buildable items whose state hangs on the game's own systems (growing,
    // storage, stations with running operations); a copy outside a property
    // does not take part in them, so these prefabs stay out of the catalog
    // and are reported as inert.
    private static readonly HashSet<string> Inert =
        new(StringComparer.Ordinal)
        {
            "GrowContainer",
            "Pot",
            "PlaceableStorageEntity",
            "StorageEntity",
            "MixingStation",
            "ChemistryStation",
            "MixingStationMk2",
            "DryingRack",
            "Cauldron",
            "LabOven",
            "PackagingStation",
            "PackagingStationMk2",
            "BrickPress",
            "MushroomBed",
            "MushroomSpawnStation",
        };

    /// <summary>
    /// the game prefab of a buildable item for the widget registry
    /// (config id e.g. DryingRack); null when the id is unknown or the item
    /// is not buildable or has no built prefab; an inert one is returned with
    /// a warning
    /// </summary>
    internal static GameObject? Template(string itemId)
    {
        ItemDefinition item;
        try
        {
            item = Registry.GetItem(itemId);
        }
        catch (Exception e)
        {
            Core.Log.Error($"prefabs: looking up item '{itemId}' failed: {e.Message}");
            return null;
        }

        if (item == null)
        {
            Core.Log.Error($"prefabs: no item '{itemId}' in the game's registry");
            return null;
        }

        // TryCast gives null when the item is not a buildable item.
        var buildable = item.TryCast<BuildableItemDefinition>();
        if (buildable == null)
        {
            Core.Log.Error($"prefabs: item '{itemId}' is a {item.GetIl2CppType().Name}, not a buildable item");
            return null;
        }

        var built = buildable.BuiltItem;
        if (built == null)
        {
            Core.Log.Error($"prefabs: buildable item '{itemId}' has no built prefab");
            return null;
        }

        var inert = InertType(built);
        if (inert != null)
        {
            // Unlike List, Template still returns an inert prefab, only with a warning.
            Core.Log.Warning($"prefabs: '{itemId}' is a {inert}; placed outside a property it stays inert");
        }

        return built.gameObject;
    }

    // buildable items without an item instance cannot be picked up
    [HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.CanBePickedUp))]
    internal static class NoPickup
    {
        private static bool Prefix(BuildableItem __instance, ref bool __result, ref string reason)
        {
            // Returning true runs the game's own check; returning false skips it and leaves
            // __result false with an empty reason.
            if (__instance == null || __instance.ItemInstance != null)
            {
                return true;
            }

            __result = false;
            reason = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// every buildable item definition of the game, by display name
    /// </summary>
    internal static IReadOnlyList<Entry> List()
    {
        if (_list != null)
        {
            return _list;
        }

        var list = new System.Collections.Generic.List<Entry>();
        var inert = 0;
        var registry = Singleton<Registry>.Instance;
        if (registry == null)
        {
            Core.Log.Error("prefabs: the game's registry is not loaded; the catalog has no prefabs");
            // Returned without caching, so a later call tries the registry again.
            return list;
        }

        var items = registry.GetAllItems();
        var enumerator = items.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var item = enumerator.Current;
            var buildable = item?.TryCast<BuildableItemDefinition>();
            if (buildable?.BuiltItem == null)
            {
                continue;
            }

            // Inert prefabs stay out of the catalog and are only counted.
            if (InertType(buildable.BuiltItem) != null)
            {
                inert++;
                continue;
            }

            list.Add(new Entry
            {
                Id = buildable.ID,
                Name = buildable.Name,
                Prefab = buildable.BuiltItem.gameObject,
            });
        }

        // Case is ignored; items with equal names may come in any order.
        list.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
        Core.Log.Msg($"prefabs: {list.Count} buildable items for the catalog, {inert} inert ones left out");
        return _list = list;
    }

    // walks the whole IL2CPP type chain plus all child components, so an
    // inert type is found in a derived prefab or a child too
    private static string? InertType(BuildableItem built)
    {
        // Walks to the root of the type chain; any type in it with an inert name matches.
        for (var type = built.GetIl2CppType(); type != null; type = type.BaseType)
        {
            if (Inert.Contains(type.Name))
            {
                return type.Name;
            }
        }

        // Passing true includes inactive children; the root's own components are included as well.
        foreach (var component in built.GetComponentsInChildren<Component>(true))
        {
            var name = component?.GetIl2CppType().Name;
            if (name != null && Inert.Contains(name))
            {
                return name;
            }
        }

        return null;
    }
}
