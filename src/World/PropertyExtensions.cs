/*
 * Extends a live game property from a definition and keeps a lease of everything it added, so all
 * of it can be taken back out. PropertyExtensions.Apply finds the property, optionally creates a
 * grid of its own, and lays tiles. It then adds surfaces, trigger bounds boxes, docks through
 * PropertyDocks.Add and fixtures, recording each in the PropertyExtensionLease as it goes; any
 * throw makes Apply dispose the lease and rethrow. Dispose runs every removal check first, then
 * undoes fixtures, docks, surfaces, the own grid, tiles, heatmap entries and bounds, while
 * ReleaseGuids only hands back guids and fixture registrations.
 */
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace MapExpansions.World;

/// <summary>
/// Each list grows as Apply adds a part, so after a failed Apply the lease holds exactly the parts
/// that exist for Dispose to undo.
/// </summary>
internal sealed class PropertyExtensionLease : IDisposable
{
    internal Property Property;
    internal string ExtensionId;
    internal string Signature;
    internal readonly List<(Grid Grid, Tile Tile)> Tiles = [];
    internal readonly List<BoxCollider> Boxes = [];
    /// <summary>
    /// OwnRoot marks a surface on a GameObject made for it, which is destroyed whole on removal;
    /// otherwise the Surface sits on a copy's box and only the component is removed.
    /// </summary>
    internal readonly List<(Surface Surface, bool OwnRoot)> Surfaces = [];
    internal readonly List<PropertyDockLease> Docks = [];
    internal readonly List<PropertyFixtures.Fixture> Fixtures = [];
    internal IReadOnlyCollection<string> CarrierCopies = [];
    /// <summary>
    /// Dispose sets this once its checks pass and before the first teardown step, so it stays set
    /// when a later step throws.
    /// </summary>
    internal bool Damaged;

    // The grid this lease created of its own; null when it only extended an existing grid.
    internal Grid OwnGrid;

    /// <summary>
    /// Throws when a dock is still in use, an added surface still holds a mounted item or an added tile is occupied.
    /// </summary>
    internal void CheckRemovable()
    {
        // Each dock's own checks run first, and the first failing one throws.
        foreach (var dock in Docks) { dock.CheckRemovable(); }
        if (Property?.BuildableItems != null)
        {
            var items = Property.BuildableItems.GetEnumerator();
            while (items.MoveNext())
            {
                // TryCast gives null for items that are not SurfaceItems; the parent surface is
                // matched against the leased surfaces by native pointer.
                var mounted = items.Current?.TryCast<SurfaceItem>();
                if (mounted is null || mounted.ParentSurface == null || !Surfaces.Any(x => x.Surface != null && x.Surface.Pointer == mounted.ParentSurface.Pointer)) { continue; }
                throw new InvalidOperationException($"property '{Property.PropertyCode}' added surface '{mounted.ParentSurface.name}' has a mounted item");
            }
        }
        foreach (var entry in Tiles)
        {
            var tile = entry.Tile;
            if (tile == null) { continue; }
            // A tile counts as occupied when it has any buildable occupant or occupant tile; a
            // missing list counts as empty.
            if ((tile.BuildableOccupants?.Count ?? 0) <= 0 && (tile.OccupantTiles?.Count ?? 0) <= 0) { continue; }
            throw new InvalidOperationException($"property '{Property.PropertyCode}' added tile {tile.x},{tile.y} is occupied");
        }
    }

    public void Dispose()
    {
        // Both checks run before any change, so a throw from them leaves the whole extension in
        // place.
        CheckRemovable();
        PropertyDocks.CheckRemovalOrder(Docks);
        Damaged = true;
        // Fixtures and docks are undone newest first, so docks leave from the highest slot down.
        for (var i = Fixtures.Count - 1; i >= 0; i--)
        {
            PropertyFixtures.Unregister(Fixtures[i]);
            Fixtures.RemoveAt(i);
        }
        for (var i = Docks.Count - 1; i >= 0; i--) { Docks[i].Remove(); Docks.RemoveAt(i); }
        for (var i = Surfaces.Count - 1; i >= 0; i--)
        {
            var (surface, ownRoot) = Surfaces[i];
            GuidLeases.Release(surface, "surface of '" + ExtensionId + "'");
            if (surface != null)
            {
                // A surface with its own root takes its object and box with it; one on a copy's
                // box loses only the Surface component, at once, and the copy stays standing.
                if (ownRoot) { surface.gameObject.SetActive(false); UnityEngine.Object.Destroy(surface.gameObject); }
                else { UnityEngine.Object.DestroyImmediate(surface); }
            }
            Surfaces.RemoveAt(i);
        }
        // "is not null" tests the reference itself, while Unity's != null also treats a destroyed
        // object as null, so the guid release and the reset still happen when the grid object is
        // already gone.
        if (OwnGrid is not null)
        {
            var ownGrid = OwnGrid;
            // The grid leaves the property's list before the heatmap is laid out again, so the new
            // layout no longer includes it.
            if (ownGrid != null && Property != null) { Property.Grids?.Remove(ownGrid); HeatmapTiles.Relayout(Property, "'" + ExtensionId + "' removed its own grid"); }
            // The tiles were children of this grid and go with it, so the per-tile loop below has
            // nothing left to do.
            Tiles.Clear();
            GuidLeases.Release(ownGrid, "grid of '" + ExtensionId + "'");
            if (ownGrid != null) { ownGrid.gameObject.SetActive(false); UnityEngine.Object.Destroy(ownGrid.gameObject); }
            OwnGrid = null;
            Core.Log.Msg("property extension: '" + ExtensionId + "' removed its own grid");
        }
        Grid heatmapGrid = null;
        var heatmapRemoved = new List<(int, int)>();
        // Tiles on an existing grid are taken out one by one: dropped from the coordinate map,
        // deregistered and destroyed, with the grid size recomputed after each.
        for (var i = Tiles.Count - 1; i >= 0; i--)
        {
            var (grid, tile) = Tiles[i];
            if (grid != null && tile != null)
            {
                // Apply lays all tiles of one extension on one grid, so the last grid seen stands
                // for all of them in the single heatmap update below.
                heatmapGrid = grid;
                heatmapRemoved.Add((tile.x, tile.y));
                grid._coordinateToTile.Remove(new Coordinate(tile.x, tile.y));
                grid.DeregisterTile(tile);
                tile.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(tile.gameObject);
                grid.SetGridSize();
            }
            Tiles.RemoveAt(i);
        }
        if (Property != null && heatmapGrid != null)
        {
            HeatmapTiles.Set(Property, heatmapGrid, heatmapRemoved, false);
        }
        // Pull this extension's own boxes back out of the property's bounds colliders, and nothing else's.
        if (Property != null && Property.propertyBoundsColliders != null)
        {
            // Null entries are dropped from the array as well, not only this extension's boxes.
            var kept = Property.propertyBoundsColliders.Where(x => x != null && !Boxes.Any(b => b != null && b.Pointer == x.Pointer)).ToArray();
            Property.propertyBoundsColliders = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<BoxCollider>(kept);
        }
        // The zones are refreshed while the boxes still exist, since their Destroy below is
        // deferred; passing Boxes keeps them out of the rebuilt caches.
        if (Property != null && Boxes.Count > 0) { PropertyExtensions.RefreshAudioZones(Property, Boxes, "'" + ExtensionId + "' removed its bounds"); }
        foreach (var box in Boxes) { if (box != null) { box.gameObject.SetActive(false); UnityEngine.Object.Destroy(box.gameObject); } }
        Boxes.Clear();
    }

    /// <summary>
    /// Releases the guid leases of the leased surfaces, docks and own grid, and unregisters the fixtures.
    /// </summary>
    internal void ReleaseGuids()
    {
        // Nothing is checked or destroyed here; the added objects stay in the scene.
        foreach (var entry in Surfaces) { GuidLeases.Release(entry.Surface, "surface of '" + ExtensionId + "'"); }
        foreach (var lease in Docks) { lease.ReleaseGuids(); }
        if (OwnGrid is not null) { GuidLeases.Release(OwnGrid, "grid of '" + ExtensionId + "'"); }
        foreach (var fixture in Fixtures) { PropertyFixtures.Unregister(fixture); }
        Fixtures.Clear();
    }
}

internal static class PropertyExtensions
{
    /// <summary>
    /// Extends the game property the definition names: tiles on its grid at GridIndex, or on a grid of its own
    /// when GridOrigin is given, surfaces, bounds, docks and fixtures. A throw takes the partial extension back
    /// out before the error leaves.
    /// </summary>
    internal static PropertyExtensionLease Apply(string expansion, PropertyExtensionDefinition ext)
    {
        // Inactive properties are searched too; the first with a matching code is used.
        var prop = UnityEngine.Object.FindObjectsOfType<Property>(true).FirstOrDefault(p => p != null && p.PropertyCode == ext.PropertyCode)
            ?? throw new InvalidOperationException($"property extension '{ext.Id}': no property '{ext.PropertyCode}'");
        // Created before any change so the catch below can undo whatever has been recorded.
        var lease = new PropertyExtensionLease { Property = prop, ExtensionId = ext.Id, Signature = Lifecycle.WorldStateSignatures.Of(ext), CarrierCopies = Lifecycle.WorldStateSignatures.Carriers(ext) };
        try
        {
            // The grid at GridIndex is needed either way: the tiles go on it, or it is the base
            // whose parent, scale, rotation and layer a new grid takes.
            if (prop.Grids == null || ext.GridIndex >= prop.Grids.Count) { throw new InvalidOperationException($"property '{prop.PropertyCode}' has no grid {ext.GridIndex}"); }
            var grid = prop.Grids[ext.GridIndex];
            if (ext.GridOrigin.HasValue)
            {
                // The new grid joins the property's list before it is activated, so its Awake runs
                // with the guid and property that CreateGrid already set.
                grid = lease.OwnGrid = CreateGrid(expansion, ext, prop, grid);
                prop.Grids.Add(grid);
                grid.gameObject.SetActive(true);
            }
            var laid = new List<(int, int)>();
            foreach (var c in ext.Tiles)
            {
                // A coordinate already on the grid throws, including one repeated within the
                // definition, because earlier tiles are registered as they are laid.
                if (grid.GetTile(new Coordinate(c.X, c.Y)) != null) { throw new InvalidOperationException($"property '{prop.PropertyCode}' grid '{grid.name}' already has tile {c.X},{c.Y}"); }
                var go = new GameObject($"MapExpansions.{expansion}.{ext.Id}.Tile.{c.X}.{c.Y}");
                go.layer = grid.gameObject.layer;
                go.transform.SetParent(grid.transform, false);
                // Tile (x,y) lies at grid-local (x, 0, y) times the tile size.
                go.transform.localPosition = new Vector3(c.X * Grid.TileSize, 0f, c.Y * Grid.TileSize);
                var tile = go.AddComponent<Tile>();
                // Recorded right after creation, so a throw in the registration steps that follow
                // still gets the object undone.
                lease.Tiles.Add((grid, tile));
                tile.x = c.X;
                tile.y = c.Y;
                tile.OwnerGrid = grid;
                grid.RegisterTile(tile);
                // The tile is registered, written into the coordinate map and the grid size
                // recomputed; Dispose undoes the same three steps.
                grid._coordinateToTile[new Coordinate(c.X, c.Y)] = tile;
                grid.SetGridSize();
                laid.Add((c.X, c.Y));
            }
            // A new grid makes the heatmap lay the property out again; tiles added to an existing
            // grid only set their own coordinates.
            if (lease.OwnGrid != null) { HeatmapTiles.Relayout(prop, "'" + ext.Id + "' added its own grid"); }
            else { HeatmapTiles.Set(prop, grid, laid, true); }
            foreach (var s in ext.Surfaces) { AddSurface(expansion, ext, s, prop, lease); }
            foreach (var bounds in ext.Bounds)
            {
                // Below the bounding box, where the audio zones' child search finds it; a trigger, so it walls
                // nothing in.
                var parent = prop.BoundingBox != null ? prop.BoundingBox.transform : prop.transform;
                var go = new GameObject($"MapExpansions.{expansion}.{ext.Id}.Bounds.{lease.Boxes.Count}");
                // The centre is set in world space and kept when reparenting, so Bounds is read as
                // world coordinates.
                go.transform.position = bounds.center;
                go.transform.SetParent(parent, true);
                go.layer = parent.gameObject.layer;
                var box = go.AddComponent<BoxCollider>();
                lease.Boxes.Add(box);
                box.isTrigger = true;
                box.size = bounds.size;
            }
            if (lease.Boxes.Count > 0)
            {
                // The bounds array is replaced with one that has the new boxes appended; Dispose
                // later filters them back out by native pointer.
                prop.propertyBoundsColliders = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<BoxCollider>((prop.propertyBoundsColliders?.AsEnumerable() ?? Array.Empty<BoxCollider>()).Concat(lease.Boxes).ToArray());
                // A null list of leaving colliders keeps every live child collider, now including
                // the new boxes.
                RefreshAudioZones(prop, null, "'" + ext.Id + "' added its bounds");
            }
            // Docks come after the bounds, and fixtures come last; fixtures get the grid the tiles
            // went on, which is the own grid when there is one.
            foreach (var d in ext.Docks) { lease.Docks.Add(PropertyDocks.Add(expansion, ext, d, prop)); }
            foreach (var f in ext.Fixtures) { PropertyFixtures.Register(expansion, ext, f, prop, grid, lease.Fixtures); }
        }
        catch (Exception e)
        {
            // If the undo itself throws, for example because a removal check fails, that error is
            // only logged, and the original exception still leaves with its stack trace.
            try { lease.Dispose(); }
            catch (Exception undo) { Core.Log.Error($"property extension: '{ext.Id}' failed ({e.Message}) and could not be taken back out: {undo}"); }
            throw;
        }
        Core.Log.Msg($"property extension: '{ext.Id}' on '{prop.PropertyCode}': {lease.Tiles.Count} tiles{(lease.OwnGrid != null ? " on its own grid" : "")}, {lease.Surfaces.Count} surfaces, {lease.Boxes.Count} bounds, {lease.Docks.Count} docks, {lease.Fixtures.Count} fixtures");
        return lease;
    }

    /// <summary>
    /// A standalone surface gets a root of its own with a box over its bounds; a copy-bound one goes onto the
    /// named box of the standing copy. Either way under a stable guid.
    /// </summary>
    private static void AddSurface(string expansion, PropertyExtensionDefinition ext, PropertySurfaceDefinition def, Property prop, PropertyExtensionLease lease)
    {
        // Keyed on the extension id and the surface id under the expansion; a guid already leased
        // throws before anything is created.
        var guid = new Il2CppSystem.Guid(Places.StableGuid(expansion, "surface", ext.Id + "/" + def.Id).ToString());
        GuidLeases.RequireFree(guid, "surface '" + def.Id + "'");
        // The definition's enum values map to the game's enums by name, and Enum.Parse throws on a
        // name the game does not have.
        var kind = Enum.Parse<Surface.ESurfaceType>(def.SurfaceType.ToString());
        var faces = new Il2CppSystem.Collections.Generic.List<Surface.EFace>();
        foreach (var face in def.ValidFaces) { faces.Add(Enum.Parse<Surface.EFace>(face.ToString())); }
        var ownRoot = string.IsNullOrEmpty(def.CopyId);
        GameObject target;
        if (ownRoot)
        {
            target = new GameObject($"MapExpansions.{expansion}.{ext.Id}.Surface.{def.Id}");
            target.transform.position = def.Bounds.center;
            target.transform.SetParent(prop.transform, true);
        }
        else
        {
            // The copy standing last wins, so a state copy shadows a definition copy of the same id.
            var placed = MainCopies.All.LastOrDefault(p => p.Expansion?.Id == expansion && p.Built.Def.Id == def.CopyId && p.Built.Local != null)
                ?? throw new InvalidOperationException($"surface '{def.Id}': copy '{def.CopyId}' does not stand");
            // A null BoxId and an empty one match each other.
            var box = placed.Built.Def.Boxes.FirstOrDefault(b => (b.Id ?? "") == (def.BoxId ?? ""));
            var t = box == null ? null : placed.Built.Local.transform.Find(MainCopies.BoxName(box));
            target = t != null ? t.gameObject : throw new InvalidOperationException($"surface '{def.Id}': copy '{def.CopyId}' has no box '{def.BoxId}'");
        }
        // Only a root made here gets a collider, sized to the definition's bounds.
        if (ownRoot) { target.AddComponent<BoxCollider>().size = def.Bounds.size; }
        // Added while the object is inactive, so the Surface's Awake does not run until its guid and property
        // are set.
        var active = target.activeSelf;
        target.SetActive(false);
        var surface = target.AddComponent<Surface>();
        lease.Surfaces.Add((surface, ownRoot));
        surface.SurfaceType = kind;
        surface.ValidFaces = faces;
        surface.ParentProperty = prop;
        surface.BakedGUID = guid.ToString();
        // The target's own active flag is restored, so an inactive copy box stays inactive and its
        // Surface wakes later.
        target.SetActive(active);
    }

    /// <summary>
    /// Rebuilds the collider cache of the audio zone volumes above the property's bounding box
    /// from their live children, leaving out the colliders that are about to be removed.
    /// </summary>
    internal static void RefreshAudioZones(Il2CppScheduleOne.Property.Property prop, ICollection<BoxCollider> leaving, string reason)
    {
        var box = prop.BoundingBox;
        if (box == null) { Core.Log.Warning($"audio zones of '{prop.PropertyCode}': no bounding box, nothing refreshed ({reason})"); return; }
        var refreshed = 0;
        // Volumes are searched on the bounding box and its ancestors, inactive ones included.
        var zones = box.GetComponentsInParent<AudioZoneModifierVolume>(true);
        foreach (var zone in zones)
        {
            // A zone whose cache is still null is skipped and does not count as refreshed.
            if (zone == null || zone._colliders == null) { continue; }
            // Only active child colliders are collected, and leaving ones, which still exist until
            // their deferred Destroy, are left out by native pointer.
            var colliders = zone.GetComponentsInChildren<BoxCollider>().Where(c => c != null && (leaving == null || !leaving.Any(l => l != null && l.Pointer == c.Pointer))).ToArray();
            zone._colliders = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<BoxCollider>(colliders);
            refreshed++;
            Core.Log.Msg($"audio zone '{zone.name}' on '{prop.PropertyCode}': {colliders.Length} colliders cached ({reason})");
        }
        if (refreshed == 0) { Core.Log.Msg($"audio zones of '{prop.PropertyCode}': none started under the bounding box ({reason})"); }
    }

    /// <summary>
    /// Creates an inactive grid of the extension's own beside the property's base grid, at the
    /// definition's origin, under a stable guid.
    /// </summary>
    private static Grid CreateGrid(string expansion, PropertyExtensionDefinition def, Property prop, Grid baseGrid)
    {
        // Keyed on the extension id under the expansion and checked with GuidLeases before the
        // object is created.
        var guid = new Il2CppSystem.Guid(Places.StableGuid(expansion, "grid", def.Id).ToString());
        GuidLeases.RequireFree(guid, "grid of '" + def.Id + "'");
        var root = new GameObject($"MapExpansions.{expansion}.{def.Id}.Grid");
        // The root starts inactive so the Grid's Awake waits until Apply has added it to the
        // property and activated it.
        root.SetActive(false);
        // Sits beside the base grid under the same parent with its scale, rotation and layer, but
        // at GridOrigin in world space.
        root.transform.SetParent(baseGrid.transform.parent, false);
        root.transform.localScale = baseGrid.transform.localScale;
        root.transform.SetPositionAndRotation(def.GridOrigin.Value, baseGrid.transform.rotation);
        root.layer = baseGrid.gameObject.layer;
        var grid = root.AddComponent<Grid>();
        grid._guid = guid.ToString();
        grid._parentProperty = prop;
        return grid;
    }
}
