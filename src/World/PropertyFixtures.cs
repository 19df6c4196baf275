/*
 * Tracks fixtures: scene objects tied to tiles of a property grid. While such an object still
 * stands, the game's tile validity check reports those tiles as invalid. Register builds a
 * world-space X/Z box from the tiles and indexes the fixture by the grid's native pointer and a
 * packed tile key. The Harmony postfix on Grid.IsTileValidAtCoordinate looks tiles up through
 * Closes, which asks Stands for an Evaluate verdict cached once per frame. SetReleased frees or
 * reclaims a target and clears that cache, and Unregister undoes the indexing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace MapExpansions.World;

internal static class PropertyFixtures
{
    /// <summary>
    /// Only Standing makes a fixture close its tiles; every other verdict leaves them free.
    /// </summary>
    internal enum Verdict
    {
        Standing,
        Missing,
        Inactive,
        NoRenderer,
        MovedAway,
        Released
    }

    internal sealed class Fixture
    {
        internal string ExtensionId;
        internal string Id;
        internal string Path;
        internal string PropertyCode;
        internal Grid Grid;
        internal IntPtr GridPointer;
        internal Transform Target;
        internal readonly List<(int x, int y)> Tiles = new();
        internal bool Released;
        /// <summary>
        /// World-space X/Z bounds of the fixture's tiles, padded by one tile size on each side;
        /// Evaluate reports MovedAway when the target leaves them.
        /// </summary>
        internal float MinX, MaxX, MinZ, MaxZ;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first Stands call always evaluates.
        /// </summary>
        internal int CachedFrame = -1;
        internal Verdict Cached;
        internal string Label => ExtensionId + "/" + Id;
    }

    /// <summary>
    /// Grid pointer to packed tile key to every fixture on that tile; several fixtures may share
    /// one tile.
    /// </summary>
    private static readonly Dictionary<IntPtr, Dictionary<long, List<Fixture>>> ByGrid = new();
    private static readonly List<Fixture> All = new();
    /// <summary>
    /// Static and never reset, so only the first postfix exception is logged.
    /// </summary>
    private static bool _postfixFailureLogged;

    private static long Key(int x, int y)
    {
        // x goes in the high 32 bits and y, cast to uint, in the low 32 bits, so a negative y
        // cannot sign-extend into x: (1,-1) gives 0x1_FFFFFFFF and (0,-1) gives 0x0_FFFFFFFF.
        return ((long)x << 32) ^ (uint)y;
    }

    /// <summary>
    /// The fixture is indexed and added to owner before its target is checked. A missing or fallen
    /// target therefore stays registered, but while Evaluate does not return Standing it closes
    /// nothing.
    /// </summary>
    internal static void Register(string expansion, PropertyExtensionDefinition ext, PropertyFixtureDefinition def, Property prop, Grid grid, List<Fixture> owner)
    {
        Fixture fixture = new Fixture
        {
            ExtensionId = ext.Id,
            Id = def.Id,
            Path = def.Path,
            PropertyCode = prop.PropertyCode,
            Grid = grid,
            GridPointer = grid.Pointer,
            Target = MainCopies.FindMain(def.Path)
        };
        float tileSize = Grid.TileSize;
        // Starting at the extremes lets the first tile set the bounds. With no tiles, Min stays
        // above Max, so Evaluate reports MovedAway for any position.
        fixture.MinX = fixture.MinZ = float.MaxValue;
        fixture.MaxX = fixture.MaxZ = float.MinValue;
        foreach (GridCoordinate tile in def.Tiles)
        {
            fixture.Tiles.Add((tile.X, tile.Y));
            // TransformPoint applies the grid's position, rotation and scale to the tile corner.
            // With a tile size of 0.5 and a corner at world x=10, the box spans 9.5 to 10.5 on x.
            Vector3 corner = grid.transform.TransformPoint(new Vector3(tile.X * tileSize, 0f, tile.Y * tileSize));
            fixture.MinX = Mathf.Min(fixture.MinX, corner.x - tileSize);
            fixture.MaxX = Mathf.Max(fixture.MaxX, corner.x + tileSize);
            fixture.MinZ = Mathf.Min(fixture.MinZ, corner.z - tileSize);
            fixture.MaxZ = Mathf.Max(fixture.MaxZ, corner.z + tileSize);
        }
        if (!ByGrid.TryGetValue(grid.Pointer, out var byTile))
        {
            ByGrid[grid.Pointer] = byTile = new Dictionary<long, List<Fixture>>();
        }
        foreach (var (x, y) in fixture.Tiles)
        {
            if (!byTile.TryGetValue(Key(x, y), out var fixtures))
            {
                byTile[Key(x, y)] = fixtures = new List<Fixture>();
            }
            fixtures.Add(fixture);
        }
        All.Add(fixture);
        owner.Add(fixture);
        if (fixture.Target == null)
        {
            Core.Log.Msg($"fixture '{def.Id}': no object at '{def.Path}', its tiles are free");
            return;
        }
        // The verdict at apply time only chooses the log line; a fixture that is not standing is
        // still kept.
        Verdict verdict = Evaluate(fixture);
        if (verdict != Verdict.Standing)
        {
            Core.Log.Msg($"fixture '{def.Id}': '{def.Path}' is gone at apply ({Describe(verdict)}), its tiles are free");
            return;
        }
        // Diagnostic only: occupied tiles are reported, and nothing on them is moved or cleared.
        foreach (var (x, y) in fixture.Tiles)
        {
            Tile gridTile = grid.GetTile(new Coordinate(x, y));
            if (gridTile != null && ((gridTile.BuildableOccupants?.Count ?? 0) > 0 || (gridTile.OccupantTiles?.Count ?? 0) > 0))
            {
                Core.Log.Warning($"fixture '{def.Id}': tile {x},{y} already has {gridTile.BuildableOccupants?.Count ?? 0} occupants while '{def.Path}' stands on it");
            }
        }
        Core.Log.Msg($"fixture '{def.Id}': '{def.Path}' stands, {fixture.Tiles.Count} tiles closed for building ({expansion}/{ext.Id})");
    }

    /// <summary>
    /// Removes emptied tile lists and grid maps, so ByGrid.Count can return to zero and the postfix
    /// skips its lookups. The caller's owner list is left untouched.
    /// </summary>
    internal static void Unregister(Fixture fixture)
    {
        if (ByGrid.TryGetValue(fixture.GridPointer, out var byTile))
        {
            foreach (var (x, y) in fixture.Tiles)
            {
                if (byTile.TryGetValue(Key(x, y), out var fixtures))
                {
                    fixtures.Remove(fixture);
                    if (fixtures.Count == 0)
                    {
                        byTile.Remove(Key(x, y));
                    }
                }
            }
            if (byTile.Count == 0)
            {
                ByGrid.Remove(fixture.GridPointer);
            }
        }
        All.Remove(fixture);
    }

    internal static string Describe(Verdict v)
    {
        return v switch
        {
            Verdict.Standing => "standing",
            Verdict.Missing => "missing",
            Verdict.Inactive => "inactive",
            Verdict.NoRenderer => "no visible renderer",
            Verdict.MovedAway => "moved away",
            Verdict.Released => "released",
            _ => v.ToString(),
        };
    }

    /// <summary>
    /// Checks run from target absence to placement. Released is tested last, so a released target
    /// that was also moved reports MovedAway.
    /// </summary>
    internal static Verdict Evaluate(Fixture f)
    {
        if (f.Target == null)
        {
            return Verdict.Missing;
        }
        if (!f.Target.gameObject.activeInHierarchy)
        {
            return Verdict.Inactive;
        }
        bool visible = false;
        // Inactive children are skipped; one enabled renderer is enough to count as visible.
        foreach (Renderer renderer in f.Target.GetComponentsInChildren<Renderer>(false))
        {
            if (renderer != null && renderer.enabled)
            {
                visible = true;
                break;
            }
        }
        if (!visible)
        {
            return Verdict.NoRenderer;
        }
        // Only X and Z are compared; height is ignored.
        Vector3 position = f.Target.position;
        if (position.x < f.MinX || position.x > f.MaxX || position.z < f.MinZ || position.z > f.MaxZ)
        {
            return Verdict.MovedAway;
        }
        if (f.Released)
        {
            return Verdict.Released;
        }
        return Verdict.Standing;
    }

    /// <summary>
    /// The postfix can run for many tiles in one frame, so Evaluate runs at most once per fixture
    /// per frame.
    /// </summary>
    private static bool Stands(Fixture f)
    {
        int frameCount = Time.frameCount;
        if (f.CachedFrame != frameCount)
        {
            f.Cached = Evaluate(f);
            f.CachedFrame = frameCount;
        }
        return f.Cached == Verdict.Standing;
    }

    internal static Fixture Find(GameObject obj)
    {
        if (obj == null)
        {
            return null;
        }
        foreach (Fixture item in All)
        {
            // Targets are compared by native pointer; the first match in registration order is
            // returned.
            if (item.Target != null && item.Target.gameObject.Pointer == obj.Pointer)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Updates every fixture that uses this target, not only the first. Resetting CachedFrame lets
    /// the change apply within the current frame. Returns false when nothing matched.
    /// </summary>
    internal static bool SetReleased(GameObject obj, bool released)
    {
        bool result = false;
        foreach (Fixture item in All)
        {
            if (item.Target != null && obj != null && item.Target.gameObject.Pointer == obj.Pointer)
            {
                item.Released = released;
                item.CachedFrame = -1;
                result = true;
                Core.Log.Msg("fixture '" + item.Label + "': " + (released ? "released" : "taken back"));
            }
        }
        return result;
    }

    internal static Fixture FindById(string id)
    {
        foreach (Fixture fixture in All)
        {
            // Accepts either the bare Id or the "extension/id" label; the first match wins.
            if (fixture.Id == id || fixture.Label == id)
            {
                return fixture;
            }
        }
        return null;
    }

    internal static bool Closes(Grid grid, int x, int y)
    {
        if (!ByGrid.TryGetValue(grid.Pointer, out var byTile))
        {
            return false;
        }
        if (!byTile.TryGetValue(Key(x, y), out var fixtures))
        {
            return false;
        }
        // Closed if any fixture on the tile stands.
        foreach (Fixture fixture in fixtures)
        {
            if (Stands(fixture))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A read-only view of the live list, not a copy.
    /// </summary>
    internal static IReadOnlyList<Fixture> Registered => All;

    /// <summary>
    /// Reached counts postfix calls on indexed tiles, and Blocked counts those turned invalid.
    /// Setting Bypass to true stops all blocking.
    /// </summary>
    internal static long Reached;
    internal static long Blocked;
    internal static bool Bypass;

    [HarmonyPatch(typeof(Grid), "IsTileValidAtCoordinate")]
    internal static class IsTileValidPatch
    {
        /// <summary>
        /// Can only turn a valid result into invalid, never the reverse. The cheap checks run
        /// first, and ContainsKey lets Reached count only tiles that fixtures use.
        /// </summary>
        private static void Postfix(Grid __instance, Coordinate gridCoord, ref bool __result)
        {
            if (__result && !Bypass && ByGrid.Count != 0 && __instance != null && gridCoord is not null)
            {
                try
                {
                    if (ByGrid.TryGetValue(__instance.Pointer, out var byTile) && byTile.ContainsKey(Key(gridCoord.x, gridCoord.y)))
                    {
                        Reached++;
                        if (Closes(__instance, gridCoord.x, gridCoord.y))
                        {
                            Blocked++;
                            __result = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On failure the game's own result stands.
                    if (!_postfixFailureLogged)
                    {
                        _postfixFailureLogged = true;
                        Core.Log.Error($"fixtures: the tile check failed, fixtures do not block this call: {ex}");
                    }
                }
            }
        }
    }
}
