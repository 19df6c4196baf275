/*
 * Keeps the property heatmap's tile masks in step with grids whose tiles change while the game
 * runs. Each property's masks are one flat int array of 128x128 slices, one slice per region, and
 * a tile (x, y) of region r sits at x + 128 * (y + 128 * r). Set writes single tiles into an
 * existing slice. It hands over to Relayout when the grid's slice does not exist yet. Relayout
 * rebuilds the regions, masks and matrices for the current Grids list, and Subscribe hooks each
 * newly built region's grid to redraw. Both redraw only once the manager reports an initial
 * dispatch for the property.
 */
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;
using Il2CppTiles = Il2CppScheduleOne.Tiles;

namespace MapExpansions.World
{
    using Il2CppHeatmap = Il2CppScheduleOne.Heatmap;
    /// <summary>
    /// The property heatmap keeps a per-region mask of the tiles a property's grids held when it was
    /// laid out. A tile laid afterwards lies outside the mask and stays uncoloured.
    ///
    /// Set writes tile changes into the running mask and redraws; Relayout lays the heatmap out again
    /// for the grids the property holds now.
    /// </summary>
    internal static class HeatmapTiles
    {
        /// <summary>
        /// Side of one region's square mask; also the bound checked on every tile coordinate.
        /// </summary>
        private const int TextureSize = 128;
        /// <summary>
        /// Cap on regions per property, and the stride of region ids across properties in Relayout.
        /// </summary>
        private const int MaxRegions = 16;

        /// <summary>
        /// Set (or clear) tiles of a grid in the grid's heatmap region and redraw the heatmap if it
        /// has been drawn before. Tiles outside the 128x128 texture are logged and skipped.
        /// </summary>
        internal static void Set(Il2CppScheduleOne.Property.Property property, Il2CppTiles.Grid grid,
            System.Collections.Generic.IReadOnlyCollection<(int x, int y)> tiles, bool present)
        {
            // An empty batch writes nothing and triggers no redraw or log.
            if (tiles.Count == 0) return;
            try
            {
                Il2CppHeatmap.HeatmapManager instance = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppHeatmap.HeatmapManager>.Instance;
                if (instance == null || instance._propertyGridMasks == null
                    || !instance._propertyGridMasks.ContainsKey(property.PropertyCode))
                {
                    // no heatmap of this property yet: it lays its grids out when it starts
                    Core.Log.Msg("property extension: heatmap of '" + property.PropertyCode
                        + "' not set up yet; it reads the tiles when it starts");
                    return;
                }
                // The region is the grid's index in property.Grids, or -1 when the grid is not in
                // that list.
                int region = RegionOf(property, grid);
                if (region < 0 || region >= MaxRegions)
                {
                    Core.Log.Warning($"property extension: grid '{grid.name}' has no heatmap region on " +
                        $"'{property.PropertyCode}' (index {region})");
                    return;
                }
                Il2CppHeatmap.HeatmapManager.PropertyData data = instance._propertyGridMasks[property.PropertyCode];
                // A grid added after layout has no region or too short a mask; for region 2 the
                // mask needs at least 128 * 128 * 3 = 49152 entries, so a shorter one sends the
                // whole property through Relayout instead.
                if (region >= (data.Regions != null ? data.Regions.Count : 0) || data.MaskData == null
                    || data.MaskData.Length < TextureSize * TextureSize * (region + 1))
                {
                    Relayout(property, "grid '" + grid.name + "' came after the heatmap was laid out");
                    return;
                }
                // Counts only tiles actually written, for the log line.
                int laid = 0;
                foreach (var (x, y) in tiles)
                {
                    if (x < 0 || y < 0 || x >= TextureSize || y >= TextureSize)
                    {
                        Core.Log.Warning($"property extension: tile {x},{y} lies outside the heatmap of " +
                            $"'{property.PropertyCode}' and stays uncoloured");
                        continue;
                    }
                    // Example: tile (5, 3) in region 1 lands at 5 + 128 * (3 + 128 * 1) = 16773;
                    // present writes 1, absent writes 0.
                    data.MaskData[x + TextureSize * (y + TextureSize * region)] = present ? 1 : 0;
                    laid++;
                }
                // Before the first dispatch the mask is only updated in place and no redraw is
                // requested here.
                if (data.InitialDispatched)
                    instance.DispatchHeatmap(property.PropertyCode, grid.TemperatureEmitterInfos);
                Core.Log.Msg($"property extension: heatmap of '{property.PropertyCode}' " +
                    $"{(present ? "gained" : "lost")} {laid} tiles, redrawn {data.InitialDispatched}");
            }
            catch (System.Exception e)
            {
                // Tiles written before the exception stay in the mask, since it is changed in
                // place.
                Core.Log.Warning($"property extension: heatmap of '{property.PropertyCode}' " +
                    "keeps its old outline: " + e);
            }
        }

        /// <summary>
        /// Lay the heatmap out again for the grids the property holds now: keep a region that belongs to
        /// the right grid, build a new one for each extra grid, drop the ones of removed grids, redraw.
        /// No-op while the heatmap is not set up, it lays the grids out when it starts.
        /// </summary>
        internal static void Relayout(Il2CppScheduleOne.Property.Property property, string why)
        {
            // This lookup and check run outside the try block below.
            Il2CppHeatmap.HeatmapManager instance = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppHeatmap.HeatmapManager>.Instance;
            if (instance == null || instance._propertyGridMasks == null
                || !instance._propertyGridMasks.ContainsKey(property.PropertyCode))
            {
                Core.Log.Msg("property extension: heatmap of '" + property.PropertyCode
                    + "' not set up yet; it lays out the grids when it starts");
                return;
            }
            try
            {
                var refs = instance._propertyRegionReferences;
                // The index of this property's region reference feeds both the region ids and the
                // RegionAmount written back at the end.
                int refIndex = -1;
                for (int i = 0; i < refs.Count; i++)
                    if (refs[i].PropertyCode == property.PropertyCode) { refIndex = i; break; }
                // Without a reference nothing is touched: no regions are destroyed or built.
                if (refIndex < 0)
                {
                    Core.Log.Warning("property extension: heatmap of '" + property.PropertyCode
                        + "' has no region reference; it keeps its old layout");
                    return;
                }
                Il2CppHeatmap.HeatmapManager.PropertyData data = instance._propertyGridMasks[property.PropertyCode];
                var grids = property.Grids;
                // Grids past the sixteenth get no region or mask slice.
                int regionAmount = System.Math.Min(grids.Count, MaxRegions);
                var old = data.Regions;
                // New regions take the visibility of the first old region, or stay inactive when
                // there was none.
                bool active = old != null && old.Count > 0 && old[0] != null && old[0].gameObject.activeSelf;

                var regions = new Il2CppSystem.Collections.Generic.List<Il2CppHeatmap.HeatmapRegion>();
                // Sized by the full grid count, so slices past regionAmount stay all zero.
                var masks = new int[TextureSize * TextureSize * grids.Count];
                var matrices = new UnityEngine.Matrix4x4[grids.Count];
                int kept = 0, built = 0, dropped = 0;
                for (int region = 0; region < regionAmount; region++)
                {
                    Il2CppTiles.Grid g = grids[region];
                    Il2CppHeatmap.HeatmapRegion slot = old != null && region < old.Count ? old[region] : null;
                    // A region is kept only when its transform's parent is the same native object
                    // as this grid's transform; a region at the same index under another grid is
                    // destroyed and rebuilt.
                    if (slot != null && slot.transform.parent != null
                        && slot.transform.parent.Pointer == g.transform.Pointer)
                    {
                        kept++;
                    }
                    else
                    {
                        if (slot != null)
                        {
                            Object.Destroy(slot.gameObject);
                            dropped++;
                        }
                        slot = Object.Instantiate(instance._heatmapRegionPrefab, g.transform);
                        // Region ids are spaced per property: reference index 2, region 3 gives id
                        // 2 * 16 + 3 = 35.
                        slot.Create(g, refIndex * MaxRegions + region, instance._heatmapMat);
                        slot.gameObject.SetActive(active);
                        // Only newly built regions subscribe, so a kept grid's callback is not
                        // added a second time.
                        Subscribe(instance, g);
                        built++;
                    }
                    regions.Add(slot);
                    matrices[region] = g.transform.localToWorldMatrix;
                    // Every slice is rebuilt from the grid's current tiles, 1 where GetTile
                    // returns a tile; columns or rows beyond 128 are cut off.
                    for (int x = 0; x < g.Width && x < TextureSize; x++)
                        for (int y = 0; y < g.Height && y < TextureSize; y++)
                            masks[x + TextureSize * (y + TextureSize * region)] =
                                g.GetTile(new Il2CppTiles.Coordinate(x, y)) != null ? 1 : 0;
                }
                // Regions past the new count, left over from a larger grid list, are destroyed.
                for (int region = regionAmount; old != null && region < old.Count; region++)
                    if (old[region] != null) { Object.Destroy(old[region].gameObject); dropped++; }

                // The new lists replace the old ones only after the loop has finished.
                data.Regions = regions;
                data.MaskData = masks;
                data.Matrices = matrices;
                // The reference is read, changed and stored back into the list, so the new
                // RegionAmount holds even when the element is a value copy.
                var reference = refs[refIndex];
                reference.RegionAmount = regionAmount;
                refs[refIndex] = reference;

                // Unlike Set, the redraw here passes no emitter infos.
                if (data.InitialDispatched)
                    instance.DispatchHeatmap(property.PropertyCode, null);
                Core.Log.Msg($"property extension: heatmap of '{property.PropertyCode}' laid " +
                    $"out again for {grids.Count} grids ({why}): {kept} regions kept, {built} built, " +
                    $"{dropped} dropped, redrawn {data.InitialDispatched}");
            }
            catch (System.Exception e)
            {
                Core.Log.Warning($"property extension: heatmap of '{property.PropertyCode}' " +
                    "keeps its old layout (" + why + "): " + e);
            }
        }

        /// <summary>Redraw the heatmap whenever the new grid's temperature emitters change.</summary>
        private static void Subscribe(Il2CppHeatmap.HeatmapManager manager, Il2CppTiles.Grid grid)
        {
            // Wraps DispatchHeatmap in an Il2Cpp delegate so the grid's event forwards its
            // property code and emitter infos.
            Il2CppSystem.Action<string, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Il2CppScheduleOne.Temperature.TemperatureEmitterInfo>> draw =
                new System.Action<string, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Il2CppScheduleOne.Temperature.TemperatureEmitterInfo>>(
                    (code, infos) => manager.DispatchHeatmap(code, infos));
            var current = grid.OnCosmeticTemperatureEmittersChanged;
            // Existing handlers are kept by combining; when the event has none, the new delegate
            // is assigned directly.
            grid.OnCosmeticTemperatureEmittersChanged = current == null
                ? draw
                : Il2CppSystem.Delegate.Combine(current, draw)
                    .Cast<Il2CppSystem.Action<string, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Il2CppScheduleOne.Temperature.TemperatureEmitterInfo>>>();
        }

        /// <summary>The heatmap region a property's Grids slot lays out into.</summary>
        private static int RegionOf(Il2CppScheduleOne.Property.Property property, Il2CppTiles.Grid grid)
        {
            // Native pointers are compared, null slots are skipped by the null-conditional, and
            // the first match wins.
            for (int i = 0; i < property.Grids.Count; i++)
                if (property.Grids[i]?.Pointer == grid.Pointer)
                    return i;
            return -1;
        }
    }
}
