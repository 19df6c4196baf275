/*
 * Exercises property extensions declared in world states. Start builds the test world and
 * registers the expansion definitions before entering the main world. That world holds a property
 * with a two-tile grid and a template property whose loading dock gets copied, plus terrain, a
 * crate, a heatmap and a delivery manager. Each test selects states through
 * MapExpansionsApi.SelectWorldState. It checks that tiles, an optional separate grid, heatmap mask
 * cells, surfaces with their GUIDs, bounds colliders, docks and fixtures go in, and that switching
 * to "off" or failing part-way takes all of them back out. Removal is refused while a dock, tile,
 * parking spot, delivery or mounted item still uses the added content, and docks must fill and
 * leave slots in stack order.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Heatmap;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Vehicles;
using MapExpansions.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;
using static MapExpansions.Tests.CopiesTests;
using Property = Il2CppScheduleOne.Property.Property;

namespace MapExpansions.Tests;

public class PropertyExtensionTests
{
    // Main: property "home" with a grid of tiles (0,0),(1,0) at the origin and its bounding box under an audio zone;
    // template property "bungalow" with a dock, its parking lot and a downward marking; flat terrain at height 0; a
    // crate standing on tile (2,0); the heatmap (drawn once) and the delivery manager.
    private static Property Home;
    private static Grid BaseGrid;
    /// <summary>
    /// The bungalow's dock, kept so tests can check that the copy placed on home leaves the
    /// template's parking lot and marking unchanged.
    /// </summary>
    private static LoadingDock Template;
    private static GameObject Crate;
    private static HeatmapManager Heat;
    private static DeliveryManager Deliveries;
    private static AudioZoneModifierVolume Zone;

    /// <summary>
    /// Builds the world through TestHost.Start, then registers each definition, asserting that
    /// Register accepts it, and only after that enters the main world. Every call reassigns all the
    /// static fields.
    /// </summary>
    private static void Start(params ExpansionDefinition[] defs)
    {
        TestHost.Start(_ =>
        {
            Home = new GameObject("Home").AddComponent<Property>();
            Home.PropertyCode = "home";
            var zone = Go("Zone", Home.transform);
            Home.BoundingBox = Go("Box", zone.transform).AddComponent<BoxCollider>();
            Zone = zone.AddComponent<AudioZoneModifierVolume>();
            BaseGrid = Go("Grid", Home.transform).AddComponent<Grid>();
            // Each tile's x is its grid coordinate, and the grid is sized only once both tiles are
            // registered.
            for (var x = 0; x < 2; x++) { var tile = Go("Tile" + x, BaseGrid.transform).AddComponent<Tile>(); tile.x = x; BaseGrid.RegisterTile(tile); }
            BaseGrid.SetGridSize();
            Home.Grids.Add(BaseGrid);
            var bungalow = new GameObject("Bungalow").AddComponent<Property>();
            bungalow.PropertyCode = "bungalow";
            Template = Go("Dock", bungalow.transform).AddComponent<LoadingDock>();
            var lot = Go("Parking", Template.transform).AddComponent<ParkingLot>();
            lot.EntryPoint = Go("Entry", lot.transform).transform;
            lot.ExitPoint = Go("Exit", lot.transform).transform;
            lot.HiddenVehicleAccessPoint = Go("Hidden", lot.transform).transform;
            lot.ParkingSpots.Add(Go("Spot", lot.transform).AddComponent<ParkingSpot>());
            var marking = Go("Marking", Template.transform, Vector3.up);
            marking.transform.localRotation = Quaternion.Euler(90, 0, 0);
            marking.AddComponent<DecalProjector>();
            bungalow.LoadingDocks = new Il2CppReferenceArray<LoadingDock>(new[] { Template });
            new GameObject("Ground").AddComponent<Terrain>().terrainData = new TerrainData { size = new Vector3(100, 10, 100) };
            Crate = new GameObject("Crate");
            // At x 1 the crate lies over tile (2,0), because tiles are half a metre apart: tile
            // (3,0) is later found at x 1.5.
            Crate.AddComponent<MeshRenderer>().transform.position = new Vector3(1, 0, 0);
            Heat = new GameObject("Heatmap").AddComponent<HeatmapManager>();
            // The region prefab lets the heatmap create one region per grid; the own-grid case
            // expects a second region next to this one.
            Heat._heatmapRegionPrefab = HostRuntime.NewAsset("Region").AddComponent<HeatmapRegion>();
            Heat.SetupProperty(Home);
            Heat.DispatchHeatmap("home", null);
            Deliveries = new GameObject("Deliveries").AddComponent<DeliveryManager>();
        });
        foreach (var def in defs) Assert.True(MapExpansionsApi.Register(def));
        TestHost.EnterMain();
    }

    /// <summary>
    /// The slot index sets the dock's x as 20 + 5 × index, so slots 0, 1 and 2 land at 20, 25 and
    /// 30. Every dock shares the entry point (25, 0, 20) and a 90° turn.
    /// </summary>
    private static PropertyDockDefinition Dock(string id, int index) =>
        new() { Id = id, Index = index, At = new LocalPoint(new Vector3(20 + 5 * index, 2, 20), 90), Entry = new LocalPoint(new Vector3(25, 0, 20)) };

    // Tiles (2,0),(3,0), a standalone wall, one bounds box, dock "d" at slot 0 and the crate as fixture on (2,0).
    private static PropertyExtensionDefinition Ext(Vector3? origin = null, params PropertyDockDefinition[] docks)
    {
        var ext = new PropertyExtensionDefinition
        {
            Id = "ext", PropertyCode = "home", GridOrigin = origin, Tiles = { new(2, 0), new(3, 0) },
            Bounds = { new Bounds(new Vector3(0, 1, 4), new Vector3(4, 2, 4)) },
            Surfaces = { new PropertySurfaceDefinition { Id = "wall", Bounds = new Bounds(new Vector3(0, 1, 6), Vector3.one) } },
            Fixtures = { new PropertyFixtureDefinition { Id = "crate", Path = "Crate", Tiles = { new(2, 0) } } },
        };
        // With no docks given, the extension gets the single dock "d" in slot 0; passing any docks
        // replaces it rather than adding to it.
        ext.Docks.AddRange(docks.Length > 0 ? docks : new[] { Dock("d", 0) });
        return ext;
    }

    /// <summary>
    /// State "on" carries the given extensions and "off" carries none, so selecting "off" is how a
    /// test takes an extension back out.
    /// </summary>
    private static ExpansionDefinition Def(string id, params PropertyExtensionDefinition[] on)
    {
        var state = new WorldStateDefinition { Id = "on" };
        state.PropertyExtensions.AddRange(on);
        return new ExpansionDefinition { Id = id, WorldStates = { state, new WorldStateDefinition { Id = "off" } } };
    }

    private static bool Select(string id, string state, out string error) => MapExpansionsApi.SelectWorldState(id, state, out error);

    /// <summary>
    /// A tile counts as open while the grid reports it valid at that coordinate; a standing fixture
    /// should make its tile read closed.
    /// </summary>
    private static bool Open(Grid grid, int x) => grid.IsTileValidAtCoordinate(new Coordinate(x, 0));

    private static bool Registered(string guid) => GUIDManager.IsGUIDAlreadyRegistered(new Il2CppSystem.Guid(guid));

    /// <summary>
    /// Reads one cell of home's heatmap mask, laid out as 128 × 128 cells per region: x 3 in region
    /// 1 reads index 3 + 16384 = 16387.
    /// </summary>
    private static int Mask(int x, int region) => Heat._propertyGridMasks["home"].MaskData[x + 128 * 128 * region];

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StateExtendsPropertyWithTilesOrOwnGridSurfaceBoundsDockAndTakesThemBackOut(bool ownGrid)
    {
        Start(Def("x", Ext(ownGrid ? new Vector3(10, 0, 0) : null)));
        try
        {
            // With the own grid at x 10, tile (2,0) lies at 10 + 2 × 0.5 = 11, so the crate is
            // moved there to stay on its fixture tile.
            if (ownGrid) Crate.transform.position = new Vector3(11, 0, 0);
            // Draws is read before selecting, so the later comparison proves the heatmap was drawn
            // again for the added tiles.
            var data = Heat._propertyGridMasks["home"];
            var draws = data.Draws;
            Assert.True(Select("x", "on", out var error), error);
            // The extension's grid is the last in the list: the new grid when the extension has
            // its own origin, otherwise the base grid grown from 2 to 4 tiles.
            var grid = Home.Grids[Home.Grids.Count - 1];
            var region = ownGrid ? 1 : 0;
            Assert.Equal(ownGrid ? 2 : 1, Home.Grids.Count);
            Assert.Equal(ownGrid ? 2 : 4, grid.Tiles.Count);
            Near(new Vector3(ownGrid ? 11.5f : 1.5f, 0, 0), grid.GetTile(new Coordinate(3, 0)).transform.position);
            // Tile x 3 is marked in region 1 for an own grid and in region 0 for the grown base
            // grid.
            Assert.Equal(1, Mask(3, region));
            Assert.Equal(ownGrid ? 2 : 1, data.Regions.Count);
            Assert.True(data.Draws > draws);
            var surface = Home.GetComponentsInChildren<Surface>().Single();
            Assert.Same(Home, surface.ParentProperty);
            Assert.True(Registered(surface.BakedGUID));
            var box = Home.propertyBoundsColliders.Single();
            Assert.Contains(box, Zone._colliders);
            var dock = Home.LoadingDocks.Single();
            var lot = dock.GetComponentInChildren<ParkingLot>();
            Assert.True(dock.transform.IsChildOf(Home.transform));
            Near(new Vector3(20, 2, 20), dock.transform.position);
            Near(new Vector3(25, 0, 20), lot.EntryPoint.position);
            // The template's entry point stays at the world origin, which shows the dock was
            // copied onto home rather than moved.
            Assert.Equal(Vector3.zero, Template.GetComponentInChildren<ParkingLot>().EntryPoint.position);
            Assert.True(Registered(lot.BakedGUID));
            // The copied marking reaches down to the ground 2 m below it; the template's stays as it was.
            Assert.Equal(3.05f, dock.GetComponentInChildren<DecalProjector>().size.z, 3);
            Assert.Equal(1f, Template.GetComponentInChildren<DecalProjector>().size.z);
            // The crate closes its tile only.
            Assert.False(Open(grid, 2));
            Assert.True(Open(grid, 3));

            // A frame is run after "off" so that destroyed objects are gone before the held
            // references are compared to null.
            Assert.True(Select("x", "off", out error), error);
            HostRuntime.RunFrame();
            Assert.Equal(1, Home.Grids.Count);
            Assert.Equal(2, BaseGrid.Tiles.Count);
            Assert.Null(BaseGrid.GetTile(new Coordinate(2, 0)));
            Assert.Equal(0, Mask(3, 0));
            Assert.Single(data.Regions);
            Assert.Empty(Home.GetComponentsInChildren<Surface>(true));
            Assert.False(Registered(surface.BakedGUID));
            Assert.False(Registered(lot.BakedGUID));
            Assert.Empty(Home.LoadingDocks);
            Assert.Empty(Home.propertyBoundsColliders);
            Assert.Single(Zone._colliders);
            Assert.Empty(PropertyFixtures.Registered);
            // The collider and dock held from before compare equal to null through Unity's
            // destroyed-object check once that frame has run.
            Assert.True(box == null && dock == null);
        }
        finally { TestHost.Leave(); }
    }

    [Theory]
    [InlineData("inactive")]
    [InlineData("destroyed")]
    [InlineData("hidden")]
    [InlineData("moved")]
    [InlineData("released")]
    public void FixtureClosesItsTileOnlyWhileItStands(string change)
    {
        Start(Def("x", Ext()));
        try
        {
            Assert.True(Select("x", "on", out var error), error);
            Assert.False(Open(BaseGrid, 2));
            // Each case takes the crate off its tile in a different way; after one frame the tile
            // must read open again.
            switch (change)
            {
                case "inactive": Crate.SetActive(false); break;
                case "destroyed": UnityEngine.Object.Destroy(Crate); break;
                case "hidden": Crate.GetComponent<MeshRenderer>().enabled = false; break;
                // At x 5 the crate lies over tile (10,0), away from both extension tiles.
                case "moved": Crate.transform.position = new Vector3(5, 0, 0); break;
                case "released": Assert.True(PropertyFixtures.SetReleased(Crate, true)); break;
            }
            HostRuntime.RunFrame();
            Assert.True(Open(BaseGrid, 2));
            // Release is the only change that can be undone, and undoing it closes the tile at
            // once, without running a frame.
            if (change == "released")
            {
                PropertyFixtures.SetReleased(Crate, false);
                Assert.False(Open(BaseGrid, 2));
            }
        }
        finally { TestHost.Leave(); }
    }

    [Theory]
    [InlineData("in use", "dock 0 is occupied")]
    [InlineData("occupied", "added tile 3,0 is occupied")]
    [InlineData("parked", "has a parked vehicle")]
    [InlineData("delivery", "referenced by delivery 'order'")]
    [InlineData("history", "retained delivery history")]
    [InlineData("mounted", "surface 'MapExpansions.x.ext.Surface.wall' has a mounted item")]
    [InlineData("completed", null)]
    [InlineData("other dock", null)]
    public void RemovalWaitsForTheDockAndSurfaceToBeFree(string blocker, string refusal)
    {
        Start(Def("x", Ext()));
        try
        {
            Assert.True(Select("x", "on", out var error), error);
            var (dock, tile) = (Home.LoadingDocks[0], BaseGrid.GetTile(new Coordinate(3, 0)));
            var lot = dock.GetComponentInChildren<ParkingLot>();
            // The shelf names the extension's surface as its parent in every case, but only the
            // "mounted" case adds it to home's buildable items, and that is what blocks removal.
            var item = new GameObject("Shelf").AddComponent<SurfaceItem>();
            item.ParentSurface = Home.GetComponentInChildren<Surface>();
            switch (blocker)
            {
                case "in use": dock.IsInUse = true; break;
                case "occupied": tile.BuildableOccupants.Add(new GameObject("Item").AddComponent<BuildableItem>()); break;
                case "parked": lot.ParkingSpots[0].OccupantVehicle = new GameObject("Van").AddComponent<LandVehicle>(); break;
                case "history": Deliveries.DisplayedDeliveryHistory.Add(new DeliveryReceipt { DestinationCode = "home" }); break;
                case "mounted": Home.BuildableItems.Add(item); break;
                // The remaining cases add an order for home. One in transit at dock 0 blocks
                // removal; a completed one, or one at dock 1, does not, so removal goes ahead.
                default:
                    Deliveries.Deliveries.Add(new DeliveryInstance { DeliveryID = "order", DestinationCode = "home", LoadingDockIndex = blocker == "other dock" ? 1 : 0,
                        Status = blocker == "completed" ? EDeliveryStatus.Completed : EDeliveryStatus.InTransit });
                    break;
            }
            // After a refusal every possible blocker is cleared, whichever one was set, and the
            // same selection must then pass.
            if (refusal != null)
            {
                Assert.False(Select("x", "off", out error));
                Assert.Contains(refusal, error);
                // A refused removal leaves everything standing.
                Assert.Single(Home.LoadingDocks);
                Assert.Single(Home.propertyBoundsColliders);
                Assert.Same(tile, BaseGrid.GetTile(new Coordinate(3, 0)));
                dock.IsInUse = false;
                tile.BuildableOccupants.Clear();
                lot.ParkingSpots[0].OccupantVehicle = null;
                Deliveries.DisplayedDeliveryHistory.Clear();
                Home.BuildableItems.Clear();
                Deliveries.Deliveries.Clear();
            }
            Assert.True(Select("x", "off", out error), error);
            Assert.Empty(Home.LoadingDocks);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void DocksTakeTheNextFreeSlotAndLeaveFromTheTop()
    {
        // Builds an extension of home that holds only the given docks, with no tiles, bounds or
        // surfaces.
        PropertyExtensionDefinition Docks(params PropertyDockDefinition[] docks)
        {
            var ext = new PropertyExtensionDefinition { Id = "ext", PropertyCode = "home" };
            ext.Docks.AddRange(docks);
            return ext;
        }
        Start(Def("a", Docks(Dock("d0", 0), Dock("d1", 1))), Def("b", Docks(Dock("d2", 2))));
        try
        {
            // Before "a" takes slots 0 and 1, "b" asks for slot 2 while the next free slot is 0,
            // so it is refused.
            Assert.False(Select("b", "on", out var error));
            Assert.Contains("slot 2 is not the next free slot of 'home' (0)", error);
            Assert.True(Select("a", "on", out error), error);
            Assert.True(Select("b", "on", out error), error);
            // The slots 0, 1 and 2 give x positions 20 + 5 × index.
            Assert.Equal(new[] { 20f, 25f, 30f }, Home.LoadingDocks.Select(d => d.transform.position.x));
            // A dock cannot leave while one above it stays; the two of one state leave together.
            Assert.False(Select("a", "off", out error));
            Assert.Contains("dock 0 cannot go while dock 2 above it stays", error);
            Assert.Equal(3, Home.LoadingDocks.Length);
            Assert.True(Select("b", "off", out error), error);
            Assert.True(Select("a", "off", out error), error);
            Assert.Empty(Home.LoadingDocks);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void FailedApplyTakesThePartialExtensionBackOut()
    {
        var def = Def("x", Ext());
        // State "bad" repeats the extension, but its dock has only an Id and an Index and no At
        // placement.
        def.WorldStates.Add(new WorldStateDefinition { Id = "bad", PropertyExtensions = { Ext(null, new PropertyDockDefinition { Id = "late", Index = 0 }) } });
        Start(def);
        try
        {
            // The dock fails after the tiles, bounds and surface went in.
            Assert.False(Select("x", "bad", out var error));
            Assert.Contains("has no placement (At) yet", error);
            Assert.Equal(2, BaseGrid.Tiles.Count);
            Assert.Null(BaseGrid.GetTile(new Coordinate(2, 0)));
            // Mask cell x 2 in region 0 is cleared again along with the tile.
            Assert.Equal(0, Mask(2, 0));
            Assert.Empty(Home.propertyBoundsColliders);
            Assert.Single(Zone._colliders);
            Assert.Empty(Home.LoadingDocks);
            // The same tiles, surface guid and fixture go in again cleanly.
            Assert.True(Select("x", "on", out error), error);
            Assert.Equal(4, BaseGrid.Tiles.Count);
            Assert.False(Open(BaseGrid, 2));
        }
        finally { TestHost.Leave(); }
    }
}
