// The start's world: the menu, the source scene "Harbour", the game's "Main" world built in code, and the content a
// content mod registers (the harbour expansion, the yard with two world states, one invalid definition).
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Building.Doors;
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Dragging;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Heatmap;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using MapExpansions;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.AI;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.VFX;
using Property = Il2CppScheduleOne.Property.Property;

public static class SampleWorld
{
    /// <summary>What the engine brings before any scene: the lit shader, and a loose model in the mods folder.</summary>
    public static void Setup(string modsDirectory)
    {
        // Unity has no Shader.Create, since shaders ship built with the game; this stub makes a
        // shader by name with these property names, so the Shader.Find in Mat finds it.
        Shader.Create("Universal Render Pipeline/Lit", "_BaseColor", "_BaseMap", "_Smoothness", "_EmissionColor");
        MelonLoader.Utils.MelonEnvironment.ModsDirectory = modsDirectory;
        var models = Path.Combine(modsDirectory, "harbour", "models");
        Directory.CreateDirectory(models);
        File.WriteAllBytes(Path.Combine(models, "buoy.glb"), CubeGlb());
        // A prop the game ships as a resource, outside every scene.
        HostRuntime.AddResource("Props/Barrel", HostRuntime.MakeAsset(Cube("Barrel", null, Vector3.zero, new Vector3(0.6f, 1, 0.6f), false)));
    }

    // ------------------------------------------------------------------ helpers
    static GameObject Obj(string name, Transform parent, Vector3 at)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = at;
        return go;
    }

    static GameObject Cube(string name, Transform parent, Vector3 at, Vector3 size, bool collider = true)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        if (!collider) Object.DestroyImmediate(go.GetComponent<BoxCollider>());
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.transform.localScale = size;
        return go;
    }

    static Material Mat(string name) => new(Shader.Find("Universal Render Pipeline/Lit")) { name = name };

    static ToggleableLight Lamp(GameObject go)
    {
        go.AddComponent<Light>();
        var lamp = go.AddComponent<ToggleableLight>();
        lamp.lightSurfacesMeshes = new[] { go.GetComponent<MeshRenderer>() };
        lamp.lightOnMat = Mat("Lamp On");
        lamp.lightOffMat = Mat("Lamp Off");
        return lamp;
    }

    /// <summary>A walkable floor baked from the box collider under it.</summary>
    static void Floor(string name, Transform parent, Vector3 at, Vector3 size)
    {
        var go = Obj(name, parent, at);
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0, -0.5f, 0);
        box.size = new Vector3(size.x, 1, size.z);
        var surface = go.AddComponent<NavMeshSurface>();
        surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
        surface.BuildNavMesh();
    }

    // ------------------------------------------------------------------ scenes
    public static void BuildMenu(Scene scene)
    {
        new GameObject("Menu Canvas");
        Obj("LoadManager", null, Vector3.zero).AddComponent<LoadManager>();
    }

    /// <summary>The source scene the harbour expansion names: a quay with its NavMesh, a pay phone stand and a dock worker.</summary>
    public static void BuildSource(Scene scene)
    {
        var root = Obj("Harbour", null, Vector3.zero).transform;
        Floor("Quay", root, Vector3.zero, new Vector3(20, 1, 20));
        Obj("PayPhone", root, new Vector3(3, 0, -3)).AddComponent<PayPhone>();
        var worker = Obj("Dockworker", root, new Vector3(-3, 0, 3));
        var npc = worker.AddComponent<NPC>();
        (npc.ID, npc.FirstName, npc.LastName) = ("dockworker", "Dana", "Quay");
        npc.Data = new() { Appearance = new() { DefaultAppearance = new() { Appearance = new NakedAppearance() }, DefaultOutfit = new Outfit() } };
        var avatar = Obj("Avatar", worker.transform, worker.transform.position);
        npc.Avatar = avatar.AddComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
        npc.Avatar.Appearance = avatar.AddComponent<Il2CppScheduleOne.Avatar.AvatarAppearance>();
    }

    /// <summary>The game's world, around the origin: terrain, streets with their NavMesh, the weather, a pay phone with a
    /// queued call, the realtor's conversation, the bungalow with its grid and loading dock, lamps, switches, an NPC,
    /// an AI car on the harbour road and the objects the yard's world states act on.</summary>
    public static void BuildMain(Scene scene)
    {
        var cam = Obj("Main Camera", null, new Vector3(0, 1.7f, 0));
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();

        var td = new TerrainData { heightmapResolution = 33, size = new Vector3(400, 50, 400), alphamapResolution = 128 };
        td.terrainLayers = new[] { new TerrainLayer { name = "Grass" }, new TerrainLayer { name = "Dirt" } };
        td.SetDetailResolution(128, 16);
        td.detailPrototypes = new[] { new DetailPrototype() };
        var tufts = new int[128, 128];
        for (var y = 0; y < 128; y++) for (var x = 0; x < 128; x++) tufts[y, x] = 3;
        td.SetDetailLayer(0, 0, 0, tufts);
        Terrain.CreateTerrainGameObject(td).transform.position = new Vector3(-200, 0, -200);
        Floor("Street", null, new Vector3(20, 0, 0), new Vector3(240, 1, 20));

        // The weather: bounds of 200 m around the origin, one rainy volume, its rain, clouds and their controller.
        var env = Obj("EnvironmentManager", null, Vector3.zero).AddComponent<EnvironmentManager>();
        (env._weatherBounds, env._weatherBoundsAnchor, env.Player) = (new Vector3(200, 100, 200), env.transform, cam.transform);
        var volume = Obj("Weather Volume", env.transform, Vector3.zero).AddComponent<WeatherVolume>();
        (volume.VolumeSize, volume.BlendAmount, volume.WeatherBounds) = (new Vector3(200, 100, 200), 10, new Vector3(200, 100, 200));
        volume.WeatherProfile = new WeatherProfile { Conditions = { Name = "Rain" } };
        env._activeWeatherVolumes.Add(volume);
        var effects = Obj("Weather Effects", env.transform, new Vector3(0, 30, 0)).AddComponent<WeatherEffectController>();
        effects.visualEffects.Add(new WeatherEffectHandler());
        // Unity's VisualEffectAsset has no Expose, since its exposed properties come from the
        // authored effect graph; here the rain's height range is attached by hand.
        Cube("RainEffect", effects.transform, new Vector3(0, 30, 0), Vector3.one, false).AddComponent<VisualEffect>().visualEffectAsset =
            new VisualEffectAsset().Expose("MinMaxHeight", new Vector2(0, 80));
        Cube("LowCloudsMesh", effects.transform, new Vector3(0, 60, 0), Vector3.one, false);

        // A working pay phone and the call the game has queued for the pay phones.
        var phone = Cube("PayPhone", null, new Vector3(10, 1, 5), new Vector3(0.5f, 2, 0.5f), false).AddComponent<PayPhone>();
        phone.IntObj = Obj("Interaction", phone.transform, phone.transform.position).AddComponent<InteractableObject>();
        phone.Light = Lamp(Cube("Bulb", phone.transform, new Vector3(10, 2, 5), Vector3.one * 0.2f, false));
        phone.RingSound = phone.gameObject.AddComponent<AudioSource>();
        Obj("CallManager", null, Vector3.zero).AddComponent<CallManager>().QueuedCallData = new PhoneCallData { name = "Intro call" };

        // The realtor's sale conversation: a choice per property, each linked to the purchase node.
        var talk = new Conversation { name = "Realtor_SellProperty" };
        foreach (var (label, codes) in new[] { ("PROPERTY_CHOICE", new[] { "bungalow", "barn", "back" }), ("BUSINESS_CHOICE", new[] { "laundromat", "back" }) })
        {
            var node = new DialogueNodeData { Guid = label, DialogueNodeLabel = label };
            node.choices = codes.Select(c => new DialogueChoiceData { Guid = label + "/" + c, ChoiceLabel = c, ChoiceText = c }).ToArray();
            talk.Nodes.Add(node);
            foreach (var c in node.choices)
                talk.NodeLinks.Add(new NodeLinkData { BaseDialogueOrBranchNodeGuid = label, BaseChoiceOrOptionGUID = c.Guid, TargetNodeGuid = "BUY_" + c.ChoiceLabel });
        }

        // The bungalow: a 4x4 grid, its bounds under an audio zone, a loading dock with its parking lot, a planter.
        var house = Obj("Bungalow", null, new Vector3(30, 0, -50));
        var property = house.AddComponent<Property>();
        (property.PropertyCode, property.IsOwned) = ("bungalow", true);
        var grid = Obj("Grid", house.transform, house.transform.position).AddComponent<Grid>();
        (grid._guid, grid._parentProperty) = (Guid.NewGuid().ToString(), property);
        for (var x = 0; x < 4; x++)
            for (var y = 0; y < 4; y++)
            {
                var tile = Obj($"Tile {x},{y}", grid.transform, house.transform.position + new Vector3(x, 0, y) * Grid.TileSize).AddComponent<Tile>();
                (tile.x, tile.y, tile.OwnerGrid) = (x, y, grid);
                grid.RegisterTile(tile);
            }
        grid.SetGridSize();
        property.Grids.Add(grid);
        var zone = Obj("Audio Zone", house.transform, house.transform.position);
        var bounds = Obj("Bounding Box", zone.transform, house.transform.position + new Vector3(1, 1.5f, 1)).AddComponent<BoxCollider>();
        (bounds.isTrigger, bounds.size) = (true, new Vector3(4, 3, 4));
        zone.AddComponent<AudioZoneModifierVolume>();
        (property.BoundingBox, property.propertyBoundsColliders) = (bounds, new[] { bounds });
        var dock = Obj("Loading Dock", house.transform, new Vector3(26, 0, -50)).AddComponent<LoadingDock>();
        dock.BakedGUID = Guid.NewGuid().ToString();
        var lot = Obj("Parking", dock.transform, new Vector3(24, 0, -50)).AddComponent<ParkingLot>();
        lot.BakedGUID = Guid.NewGuid().ToString();
        lot.EntryPoint = Obj("Entry", lot.transform, new Vector3(22, 0, -50)).transform;
        lot.ExitPoint = Obj("Exit", lot.transform, new Vector3(22, 0, -48)).transform;
        lot.HiddenVehicleAccessPoint = Obj("Hidden Access", lot.transform, new Vector3(20, 0, -50)).transform;
        lot.ParkingSpots.Add(Obj("Spot", lot.transform, new Vector3(24, 0, -51)).AddComponent<ParkingSpot>());
        var marking = Obj("Marking", lot.transform, new Vector3(24, 0.5f, -50)).AddComponent<DecalProjector>();
        marking.transform.rotation = Quaternion.Euler(90, 0, 0);
        property.LoadingDocks = new[] { dock };
        Cube("Planter", house.transform, new Vector3(32, 0.3f, -50), new Vector3(0.4f, 0.6f, 0.4f));
        var heat = Obj("HeatmapManager", null, Vector3.zero).AddComponent<HeatmapManager>();
        heat._heatmapRegionPrefab = HostRuntime.NewAsset("Heatmap Region").AddComponent<HeatmapRegion>();
        heat._heatmapMat = Mat("Heatmap");
        heat.SetupProperty(property);
        heat.DispatchHeatmap("bungalow", grid.TemperatureEmitterInfos);
        Obj("DeliveryManager", null, Vector3.zero).AddComponent<DeliveryManager>();

        // Templates the copies take: a kiosk with a lamp the market's opening hours switch, a networked crate and a
        // draggable bin; a lamppost on a wall switch; a networked switch box; a canopy post.
        Mat("Concrete");
        var kiosk = Cube("Kiosk", null, new Vector3(-20, 1, 20), new Vector3(2, 2, 2));
        var kioskLamp = Lamp(Cube("Lamp", kiosk.transform, new Vector3(-20, 2.5f, 20), Vector3.one * 0.3f, false));
        Cube("Sign", kiosk.transform, new Vector3(-20, 3, 21), new Vector3(1, 0.3f, 0.1f), false);
        var crate = Cube("Crate", kiosk.transform, new Vector3(-19, 0.3f, 21.5f), Vector3.one * 0.5f);
        crate.AddComponent<NetworkObject>().SceneId = 1001;
        crate.AddComponent<PropertyDoorController>().Property = property;
        Cube("Bin", kiosk.transform, new Vector3(-21, 0.3f, 21.5f), Vector3.one * 0.5f).AddComponent<SceneDraggable>().BakedGUID = Guid.NewGuid().ToString();
        Obj("Market Zone", null, new Vector3(-20, 0, 20)).AddComponent<AccessZone>().Lights = new[] { kioskLamp };
        var post = Lamp(Cube("Lamppost", null, new Vector3(-30, 2, 20), new Vector3(0.2f, 4, 0.2f)));
        Obj("Wall Switch", null, new Vector3(-28, 1, 20)).AddComponent<ModularSwitch>().LightsToControl = new[] { post };
        var box = Cube("Switch Box", null, new Vector3(-35, 1, 20), new Vector3(0.3f, 0.5f, 0.2f));
        box.AddComponent<NetworkObject>().SceneId = 1002;
        box.AddComponent<ModularSwitch>();
        Cube("Canopy Post", null, new Vector3(-40, 1.5f, 20), new Vector3(0.2f, 3, 0.2f));

        // The game's item registry with a buildable bench, whose built prefab is a registered network prefab.
        var bench = HostRuntime.NewAsset("Bench");
        bench.AddComponent<NetworkObject>();
        var built = bench.AddComponent<BuildableItem>();
        Cube("Seat", bench.transform, new Vector3(0, 0.25f, 0), new Vector3(2, 0.5f, 0.5f));
        InstanceFinder.NetworkManager.SpawnablePrefabs.AddObject(bench.GetComponent<NetworkObject>(), true);
        Obj("Registry", null, Vector3.zero).AddComponent<Registry>().AddToRegistry(new BuildableItemDefinition { ID = "bench", Name = "Bench", BuiltItem = built });

        // Who walks and drives: an NPC heading for the harbour across the seam, an AI van uphill on the harbour road
        // (the road's collider group beside it).
        var walker = Obj("Walker", null, new Vector3(138, 0, 0));
        var agent = walker.AddComponent<NavMeshAgent>();
        agent.SetDestination(new Vector3(150, 0, 0));
        walker.AddComponent<NPC>().ID = "walker";
        walker.AddComponent<NPCMovement>()._agent = agent;
        var van = Cube("Delivery Van", null, new Vector3(150, 4, 50), new Vector3(2, 2, 4)).AddComponent<LandVehicle>();
        van.transform.rotation = Quaternion.LookRotation(new Vector3(0, 8, 40));
        (van.Rb, van.Agent, van.currentThrottle) = (van.gameObject.AddComponent<Rigidbody>(), van.gameObject.AddComponent<VehicleAgent>(), 0.6f);
        van.Agent.AutoDriving = true;
        Obj("VehicleManager", null, Vector3.zero).AddComponent<VehicleManager>().AllVehicles.Add(van);
        var rail = Obj("Roadside", null, new Vector3(154, 0, 40)).AddComponent<OptimizedColliderGroup>();
        rail.Colliders = new Collider[] { Cube("Guardrail", rail.transform, new Vector3(154, 0.5f, 40), new Vector3(0.2f, 1, 8)).GetComponent<BoxCollider>() };

        // What the yard's world states act on: a fence wall in its collider group, a hedge and a mailbox.
        var fence = Obj("Yard Fence", null, new Vector3(0, 0, -45)).AddComponent<OptimizedColliderGroup>();
        fence.Colliders = new Collider[] { Cube("Wall", fence.transform, new Vector3(0, 1, -45), new Vector3(10, 2, 0.5f)).GetComponent<BoxCollider>() };
        Cube("Hedge", null, new Vector3(6, 0.5f, -50), new Vector3(2, 1, 1));
        Cube("Mailbox", null, new Vector3(-6, 0.5f, -50), new Vector3(0.3f, 1, 0.3f));
    }

    // ------------------------------------------------------------------ the content mod's definitions
    /// <summary>The harbour: the captured source scene at (150, 0, 0) past the weather's bounds, with copies of every kind,
    /// a road with a tunnel back towards the town, its ground as weather cover, a seam for NPCs and a loft the realtor sells.</summary>
    public static ExpansionDefinition ExampleExpansion()
    {
        var d = new ExpansionDefinition { Id = "harbour", At = new LocalPoint(150, 0, 0), Source = "Harbour" };
        var kiosk = new CopyDefinition("kiosk", "Kiosk", null, new LocalPoint(5, 1, 5)) { LightsOn = true, LightRange = 12 };
        kiosk.Exclude.Add("Sign");
        d.Copies.Add(kiosk);
        d.Copies.Add(CopyDefinition.OfModel("buoy", "buoy.glb", new LocalPoint(-5, 0, 6), ModelCollider.Box));
        d.Copies.Add(CopyDefinition.OfModel("bollard", "buoy.glb", new LocalPoint(-6, 0, -6)));
        d.Copies.Add(CopyDefinition.OfPrefab("bench", "bench", new LocalPoint(2, 0, -6, 90)));
        d.Copies.Add(new CopyDefinition { Id = "barrel", Resource = "Props/Barrel", VisualOnly = true, At = new LocalPoint(3, 0.5f, 6) });
        d.Copies.Add(new CopyDefinition("shelter", "Canopy Post", null, new LocalPoint(0, 1.5f, 0)) { OwnMesh = false }
            .Panel(new Vector3(-43, 3, 17), new Vector3(-37, 3.2f, 23), "Concrete").Block(new Vector3(-43, 3, 17), new Vector3(-37, 3.2f, 23)));
        d.Copies.Add(new CopyDefinition("lamppost", "Lamppost", null, new LocalPoint(8, 2, 0)) { LightSwitch = "Wall Switch", IndependentMesh = true });
        d.Copies.Add(new CopyDefinition("switchbox", "Switch Box", null, new LocalPoint(8, 1, -2)));
        d.Copies.Add(new CopyDefinition("quay-lamp", "Lamppost", null, new LocalPoint(8, 2, -4)) { LightSwitch = "copy:switchbox" });
        var road = new ConnectionDefinition { Id = "harbour-road" };
        road.Route.Add(new RoutePoint(new Vector3(0, 0, 12)));
        road.Route.Add(new RoutePoint(new Vector3(0, 0, 30), RouteStyle.Road));
        road.Route.Add(new RoutePoint(new Vector3(0, 8, 70), RouteStyle.Tunnel));
        road.Route.Add(new RoutePoint(new Vector3(0, 8, 100), RouteStyle.Road));
        d.Connections.Add(road);
        var ground = new RegionDefinition { Name = "quay" };
        ground.Polygon.AddRange(new[] { new Vector2(-10, -10), new Vector2(10, -10), new Vector2(10, 10), new Vector2(-10, 10) });
        d.Regions.Add(ground);
        d.NavSeams.Add(new NavSeamDefinition { A = new Vector3(-12, 0, 0), B = new Vector3(-8, 0, 0) });
        d.Properties.Add(new PropertyDefinition { Id = "loft", Code = "harbour_loft", Name = "Harbour Loft", Price = 25000, Template = "bungalow", Root = new LocalPoint(12, 0, 8, 180) });
        return d;
    }

    /// <summary>The yard at (0, 0, -50): no content of its own, two world states on the main world around it.</summary>
    public static ExpansionDefinition YardExpansion()
    {
        var d = new ExpansionDefinition { Id = "yard", At = new LocalPoint(0, 0, -50) };
        d.WorldStates.Add(YardState("open", 3));
        var built = YardState("built", 4);
        built.Copies.Add(new CopyDefinition("stall", "Kiosk", null, new LocalPoint(-4, 1, -4)));
        built.Rules.Add(new ObjectRule { Id = "dirt-path", Effect = ObjectEffect.Paint, PaintLayer = "Dirt", PaintWidth = 3, PaintPath = { new Vector2(-8, -60), new Vector2(0, -56), new Vector2(8, -60) } });
        built.Rules.RemoveAll(r => r.Id == "hide-hedge");
        // The layer turns the stall and moves it two metres west.
        d.WorldStates.Add(built.UseLayer(typeof(SampleWorld).Assembly, "yard.layer.json"));
        return d;
    }

    static WorldStateDefinition YardState(string id, int width)
    {
        var s = new WorldStateDefinition { Id = id };
        s.Rules.Add(new ObjectRule { Id = "gate", Effect = ObjectEffect.Cut, Name = "Wall", Area = new Bounds(new Vector3(0, 1, -45), new Vector3(3, 4, 3)) });
        s.Rules.Add(new ObjectRule { Id = "mow", Effect = ObjectEffect.ClearDetails, Area = new Bounds(new Vector3(0, 0, -55), new Vector3(10, 10, 10)) });
        s.Rules.Add(new ObjectRule { Id = "yard-dirt", Effect = ObjectEffect.Paint, PaintLayer = "Dirt", Area = new Bounds(new Vector3(0, 0, -55), new Vector3(8, 10, 8)) });
        s.Rules.Add(new ObjectRule { Id = "hide-hedge", Effect = ObjectEffect.Hide, Name = "Hedge" });
        s.Moves.Add(new ObjectMoveDefinition { Id = "mailbox", Path = "Mailbox", Offset = new Vector3(0, 0, -2) });
        s.WeatherCover.Add(new Bounds(new Vector3(0, 2, -55), new Vector3(10, 4, 10)));
        var ext = new PropertyExtensionDefinition { Id = "yard-lot", PropertyCode = "bungalow" };
        for (var y = 0; y < width; y++) ext.Tiles.Add(new GridCoordinate(4, y));
        ext.Bounds.Add(new Bounds(new Vector3(32.5f, 1.5f, -49), new Vector3(1, 3, 4)));
        ext.Surfaces.Add(new PropertySurfaceDefinition { Id = "yard-wall", Bounds = new Bounds(new Vector3(33, 1.5f, -49), new Vector3(0.2f, 3, 4)) });
        ext.Docks.Add(new PropertyDockDefinition { Id = "yard-dock", Index = 1, At = new LocalPoint(36, 0, -52, 90) });
        var planter = new PropertyFixtureDefinition { Id = "planter", Path = "Bungalow/Planter" };
        planter.Tiles.Add(new GridCoordinate(4, 0));
        ext.Fixtures.Add(planter);
        s.PropertyExtensions.Add(ext);
        return s;
    }

    /// <summary>A definition whose world state acts on the expansion's side: rejected at registration.</summary>
    public static ExpansionDefinition InvalidExpansion()
    {
        var state = new WorldStateDefinition { Id = "flooded" };
        state.Rules.Add(new ObjectRule { Effect = ObjectEffect.Hide, Side = WorldSide.Expansion, Name = "Quay" });
        var d = new ExpansionDefinition { Id = "broken" };
        d.WorldStates.Add(state);
        return d;
    }

    /// <summary>A unit cube as a binary glTF file: positions and indices in one buffer.</summary>
    static byte[] CubeGlb()
    {
        var bin = new MemoryStream();
        var w = new BinaryWriter(bin);
        for (var i = 0; i < 8; i++) { w.Write((i & 1) - 0.5f); w.Write(((i >> 1) & 1) - 0.5f); w.Write(((i >> 2) & 1) - 0.5f); }
        foreach (var k in new[] { 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5 }) w.Write((ushort)k);
        var json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"name\":\"Buoy\",\"mesh\":0}]," +
            "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}],\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":8,\"type\":\"VEC3\"}," +
            "{\"bufferView\":1,\"componentType\":5123,\"count\":36,\"type\":\"SCALAR\"}],\"bufferViews\":[{\"buffer\":0,\"byteLength\":96},{\"buffer\":0,\"byteOffset\":96,\"byteLength\":72}]," +
            "\"buffers\":[{\"byteLength\":168}]}";
        var text = System.Text.Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        var glb = new MemoryStream();
        var g = new BinaryWriter(glb);
        g.Write(0x46546C67); g.Write(2); g.Write(12 + 8 + text.Length + 8 + (int)bin.Length);
        g.Write(text.Length); g.Write(0x4E4F534A); g.Write(text);
        g.Write((int)bin.Length); g.Write(0x004E4942); g.Write(bin.ToArray());
        return glb.ToArray();
    }
}
