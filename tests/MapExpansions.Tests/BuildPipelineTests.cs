/*
 * Tests the expansion build pipeline on a simulated host. PipelineWorld builds the fixtures: a
 * main-world setup callback, a source scene registered as "Site", an expansion definition placed
 * at x 1000, and helpers for instanced objects, collider groups, cars and lookups. Each test goes
 * through Enter. Enter starts the host, registers Site, creates the realtor conversation,
 * registers the definitions, loads Menu until the capture is logged, and then enters Main. The
 * finally block always calls TestHost.Leave, so every test begins on a fresh host. The assertions
 * then check positions, log lines, dialogue choices, physics results and teardown.
 */
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.Vehicles;
using MapExpansions.Lifecycle;
using MapExpansions.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;
using static MapExpansions.Tests.PipelineWorld;
using Object = UnityEngine.Object;
using Property = Il2CppScheduleOne.Property.Property;
using Resources = UnityEngine.Resources;

namespace MapExpansions.Tests;

/// <summary>Small worlds for the build: a main world with a working pay phone, the realtor's conversation, a bench to
/// copy and a camera; a source scene "Site" with a roof, a walkable floor and a pay phone stand; an expansion "harbor" at x 1000.</summary>
internal static class PipelineWorld
{
    /// <summary>
    /// The expansion's origin, which is added to every local point of Site and Harbor. For example,
    /// the Roof at (0, 4, 0) lands at (1000, 4, 0), and the bench copy at (-6, 0.5, 4) lands at
    /// (994, 0.5, 4).
    /// </summary>
    public static readonly Vector3 At = new(1000f, 0f, 0f);

    public static GameObject Cube(string name, Vector3 p, Vector3 size, Transform parent = null)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        if (parent != null) go.transform.SetParent(parent, false);
        // The position is set after SetParent(parent, false), so p is always a world position
        // whatever the parent. The scale is local. The primitive brings a BoxCollider, MeshFilter
        // and MeshRenderer, and later tests rely on all three.
        go.transform.position = p;
        go.transform.localScale = size;
        return go;
    }

    public static void MainWorld(Scene _)
    {
        var camera = new GameObject("Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        // The camera stands 4000 m from the expansion at x 1000, so everything near the expansion
        // is far from the viewer.
        camera.transform.position = new Vector3(-3000f, 2f, 0f);
        var phone = new GameObject("PayPhone").AddComponent<PayPhone>();
        // The pay phone with interaction, light and ring sound as children is the working phone
        // that stands are replaced with. The tests check that the copy keeps its IntObj as a
        // child.
        phone.IntObj = new GameObject("Interaction").AddComponent<InteractableObject>();
        phone.Light = new GameObject("Light").AddComponent<ToggleableLight>();
        phone.RingSound = new GameObject("Ring").AddComponent<AudioSource>();
        foreach (var part in new Component[] { phone.IntObj, phone.Light, phone.RingSound })
            part.transform.SetParent(phone.transform, false);
        // The queued call that pay phone copies pick up a couple of frames after the build, unless
        // they already have a call of their own.
        new GameObject("Calls").AddComponent<CallManager>().QueuedCallData = new PhoneCallData { name = "Intro call" };
        // The "bench" CopyDefinition in Harbor finds this object by its name "Bench".
        Cube("Bench", new Vector3(5f, 0.5f, 5f), new Vector3(2f, 1f, 0.5f));
        new GameObject("Vehicles").AddComponent<VehicleManager>();
        var bungalow = new GameObject("Bungalow").AddComponent<Property>();
        (bungalow.PropertyCode, bungalow.Price, bungalow.IsOwned) = ("bungalow", 5000f, true);
        new GameObject("Grid").AddComponent<Grid>().transform.SetParent(bungalow.transform, false);
    }

    /// <summary>Walkable NavMesh data of the first agent type: a floor of that size at height 0 around the origin.</summary>
    public static NavMeshData Floor(float size)
    {
        var box = new Il2CppSystem.Collections.Generic.List<NavMeshBuildSource>();
        // The box is size by 1 by size and is moved down by half its height, so its top face is at
        // height 0. With size 20 it spans -10..10 on x and z, well inside the 100 m build bounds.
        box.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Box, size = new Vector3(size, 1f, size), transform = Matrix4x4.Translate(Vector3.down / 2) });
        return NavMeshBuilder.BuildNavMeshData(NavMesh.GetSettingsByID(0), box, new Bounds(Vector3.zero, Vector3.one * 100f), Vector3.zero, Quaternion.identity);
    }

    public static void Site(Scene _)
    {
        var site = new GameObject("Site");
        Cube("Roof", new Vector3(0f, 4f, 0f), new Vector3(10f, 0.2f, 10f), site.transform);
        var floor = new GameObject("Floor").AddComponent<NavMeshSurface>();
        floor.transform.SetParent(site.transform, false);
        floor.navMeshData = Floor(20f);
        var booth = new GameObject("Booth");
        booth.transform.SetParent(site.transform, false);
        // The booth at (3, 0, 2) and the stand at local (0, 0, 1) put the stand at (3, 0, 3) in
        // Site, which becomes (1003, 0, 3) once placed.
        booth.transform.localPosition = new Vector3(3f, 0f, 2f);
        var stand = new GameObject("PayPhone");
        stand.AddComponent<PayPhone>();
        stand.transform.SetParent(booth.transform, false);
        stand.transform.localPosition = new Vector3(0f, 0f, 1f);
        var closed = new GameObject("Closed");
        closed.transform.SetParent(site.transform, false);
        // This group is inactive, so the pay phone under it is hidden. The pipeline logs it and
        // does not replace it.
        closed.SetActive(false);
        new GameObject("PayPhone").AddComponent<PayPhone>().transform.SetParent(closed.transform, false);
    }

    /// <summary>Content, a bench copy, a property for the realtor, a ground region and a road that climbs into a tunnel.</summary>
    public static ExpansionDefinition Harbor(string id = "harbor", string source = "Site")
    {
        // Source names the captured scene whose content is placed at At. Harbor("pier", null) and
        // similar calls build expansions with no source scene.
        var def = new ExpansionDefinition { Id = id, At = new LocalPoint(At), Source = source };
        def.Copies.Add(new CopyDefinition("bench", "Bench", null, new LocalPoint(new Vector3(-6f, 0.5f, 4f))));
        // The code is derived from the id, so Harbor("quarry") gives "quarry_dock". Root (8, 0, 6)
        // becomes (1008, 0, 6) once placed.
        def.Properties.Add(new PropertyDefinition { Id = "dock", Code = id + "_dock", Name = "Dock", Price = 25000, Root = new LocalPoint(8f, 0f, 6f, 90f) });
        var region = new RegionDefinition { Name = "yard" };
        // A 40 m square around the origin. Placed, it spans x 980..1020 and z -20..20, which is
        // why (1019, 0, -19) is inside and (1021, 0, 0) is outside.
        region.Polygon.AddRange(new[] { new Vector2(-20f, -20f), new Vector2(20f, -20f), new Vector2(20f, 20f), new Vector2(-20f, 20f) });
        def.Regions.Add(region);
        var road = new ConnectionDefinition { Id = "road" };
        // The route runs from (0, 0, -20) as road, climbs 12 m by z -80 where the tunnel starts,
        // and ends flat at (0, 12, -120).
        road.Route.Add(new RoutePoint(new Vector3(0f, 0f, -20f), RouteStyle.Road));
        road.Route.Add(new RoutePoint(new Vector3(0f, 12f, -80f), RouteStyle.Tunnel));
        road.Route.Add(new RoutePoint(new Vector3(0f, 12f, -120f)));
        def.Connections.Add(road);
        return def;
    }

    /// <summary>Starts the host, registers the definitions, captures the source scene in the menu and enters Main.</summary>
    public static void Enter(Action<Scene> main, params ExpansionDefinition[] defs)
    {
        TestHost.Start(main);
        // Site must be registered before Menu loads, because the source capture runs during Menu.
        HostRuntime.RegisterScene("Site", Site);
        // The realtor's conversation is an asset of the game: it outlives every Main.
        var conversation = new Conversation { name = "Realtor_SellProperty" };
        // This creates two nodes with three choices in all: bungalow and EXIT under
        // PROPERTY_CHOICE, and laundromat under BUSINESS_CHOICE. Each choice gets one link, so the
        // conversation starts with 3 node links, and the teardown test checks that it is back to
        // 3.
        foreach (var (label, codes) in new[] { ("PROPERTY_CHOICE", new[] { "bungalow", "EXIT" }), ("BUSINESS_CHOICE", new[] { "laundromat" }) })
        {
            var node = new DialogueNodeData { Guid = label + "-node", DialogueNodeLabel = label };
            node.choices = codes.Select(c => new DialogueChoiceData { Guid = c + "-guid", ChoiceLabel = c, ChoiceText = c }).ToArray();
            foreach (var c in codes)
                conversation.NodeLinks.Add(new NodeLinkData { BaseDialogueOrBranchNodeGuid = node.Guid, BaseChoiceOrOptionGUID = c + "-guid", TargetNodeGuid = c + "-target" });
            conversation.Nodes.Add(node);
        }
        // Definitions are registered before Menu loads, so the capture knows which source scenes
        // to take.
        foreach (var d in defs) MapExpansionsApi.Register(d);
        HostRuntime.LoadScene("Menu");
        // RunUntil is called with a limit of 50. The assert fails if that limit runs out before
        // the capture-done line is logged.
        Assert.True(HostRuntime.RunUntil(() => TestHost.Logged("source: capture done"), 50));
        TestHost.EnterMain();
    }

    /// <summary>Instanced cubes drawn from one baked position texture of the instancing manager, a texel each in their order.</summary>
    public static InstanceObjectData Instanced(params (string Name, Vector3 At)[] objects)
    {
        // The texture is one texel per object in a float format, so each texel's RGB holds that
        // object's exact x, y and z. The tests later read the g channel to see which instances
        // were moved out of the draw.
        var texture = new Texture2D(objects.Length, 1, TextureFormat.RGBAFloat, false, true);
        texture.SetPixels(objects.Select(o => new Color(o.At.x, o.At.y, o.At.z, 1f)).ToArray());
        texture.Apply();
        foreach (var (name, at) in objects)
            Cube(name, at, Vector3.one).AddComponent<InstanceWorldObject>();
        var data = new InstanceObjectData { Id = 1, PositionData = texture };
        // This records the data in the instancing manager's BackedInstanceObjects, which is where
        // the pipeline can find it.
        new GameObject("Instancing").AddComponent<InstancingManager>().BackedInstanceObjects.Add(data);
        return data;
    }

    public static OptimizedColliderGroup Group(string name, Vector3 p)
    {
        var group = new GameObject(name).AddComponent<OptimizedColliderGroup>();
        group.transform.position = p;
        // The group holds one wall collider at its own position. The tests read
        // Colliders[0].enabled to see whether the group was kept on.
        group.Colliders = new[] { Cube(name + " wall", p, Vector3.one, group.transform).GetComponent<Collider>() };
        return group;
    }

    /// <summary>An AI-driven car at full throttle on the route at that fraction of its length, heading along it.</summary>
    public static LandVehicle Car(string name, float along, float throttle = 1f)
    {
        // This reads harbor's first connection curve, so it only works once Enter has built
        // "harbor".
        var curve = BuildPipeline.Get("harbor").Connections[0].Curve;
        var i = curve.IndexAt(curve.Length * along);
        var car = new GameObject(name).AddComponent<LandVehicle>();
        car.transform.position = curve.Points[i];
        // The heading runs from point i-2 to point i+2, so i must lie at least two points from
        // either end. The fractions 0.3 and 0.9 used here keep it there.
        car.transform.rotation = Quaternion.LookRotation(curve.Points[i + 2] - curve.Points[i - 2]);
        car.Rb = car.gameObject.AddComponent<Rigidbody>();
        car.Agent = car.gameObject.AddComponent<VehicleAgent>();
        car.Agent.AutoDriving = true;
        car.currentThrottle = throttle;
        // The car is added to the VehicleManager that MainWorld creates. Without MainWorld in the
        // scene there is no instance to add it to.
        Il2CppScheduleOne.DevUtilities.NetworkSingleton<VehicleManager>.Instance.AllVehicles.Add(car);
        return car;
    }

    public static GameObject Root(string id = "harbor") =>
        SceneManager.GetSceneByName("Main").GetRootGameObjects().FirstOrDefault(r => r.name == "MapExpansions." + id);

    /// <summary>
    /// Single throws unless exactly one active transform has that name. Inactive children are
    /// skipped.
    /// </summary>
    public static Transform Named(GameObject root, string name) => root.GetComponentsInChildren<Transform>().Single(t => t.name == name);

    /// <summary>
    /// FindObjectsOfType without includeInactive skips inactive objects. The hidden Closed phone
    /// and the stripped stand are therefore never counted.
    /// </summary>
    public static PayPhone[] Phones() => Object.FindObjectsOfType<PayPhone>();

    /// <summary>
    /// FindObjectsOfTypeAll is needed because the conversation belongs to no scene.
    /// </summary>
    public static DialogueNodeData Node(string label) => Resources.FindObjectsOfTypeAll<Conversation>()
        .Single(c => c.name == "Realtor_SellProperty").GetDialogueNodeByLabel(label);
}

public class BuildPipelineTests
{
    [Fact]
    public void MainPlacesTheExpansionWithContentCopiesPhonesListingCoverAndConnection()
    {
        try
        {
            var harbor = Harbor();
            // A seam from z -9 to z -11 is 2 m wide, hence the expected log "width 2: added for 1
            // agent types".
            harbor.NavSeams.Add(new NavSeamDefinition { A = new Vector3(0f, 0f, -9f), B = new Vector3(0f, 0f, -11f) });
            InstanceObjectData bushes = null;
            Enter(s =>
            {
                MainWorld(s);
                // In the tunnel's way a rock (a box collider) and a cliff (a mesh collider); instanced bushes on the road and beside it.
                Cube("Rock", new Vector3(1000f, 14f, -95f), Vector3.one * 2f);
                var cliff = Cube("Cliff", new Vector3(1000f, 14f, -110f), Vector3.one * 2f);
                Object.DestroyImmediate(cliff.GetComponent<BoxCollider>());
                cliff.AddComponent<MeshCollider>().sharedMesh = cliff.GetComponent<MeshFilter>().sharedMesh;
                // One bush sits on the road centre line. The other is 15 m aside, beyond the 8 m
                // road width.
                bushes = Instanced(("Bush", new Vector3(1000f, 2f, -30f)), ("Bush beside", new Vector3(1015f, 2f, -30f)));
            }, harbor);
            var root = Root();
            Assert.Equal(new Vector3(1000f, 4f, 0f), Named(root, "Roof").position);
            Assert.Equal(new Vector3(994f, 0.5f, 4f), Named(root, "Bench").position);
            // Exactly one active phone is under the expansion root: the working copy. The stripped
            // stand and the Closed phone are inactive.
            Assert.Single(Phones(), p => p.transform.root == root.transform);
            // The captured floor walks at the expansion's place, and the seam is linked for its agent type.
            Assert.True(NavMesh.SamplePosition(new Vector3(1009f, 0f, 9f), out _, 0.1f, new NavMeshQueryFilter { areaMask = -1 }));
            Assert.True(TestHost.Logged("width 2: added for 1 agent types"));
            // The new listing is inserted before EXIT, not appended after it.
            Assert.Equal(new[] { "bungalow", "harbor_dock", "EXIT" }, Node("PROPERTY_CHOICE").choices.Select(c => c.ChoiceLabel));
            // The listed property stands at its Root, unowned, with its price, and its grid under a GUID of its own.
            var dock = Object.FindObjectsOfType<Property>().Single(p => p.PropertyCode == "harbor_dock");
            Assert.Equal((new Vector3(1008f, 0f, 6f), 25000f, false), (dock.transform.position, dock.Price, dock.IsOwned));
            // The grid GUID is derived from the expansion id, a kind and "dock/0". The quarry test
            // clashes this on purpose by reusing the property id "dock".
            Assert.Equal(Places.StableGuid("harbor", "property-grid", "dock/0").ToString(), dock.GetComponentInChildren<Grid>()._guid);
            Assert.True(WeatherCover.InArea(new Vector3(1019f, 0f, -19f)));
            Assert.False(WeatherCover.InArea(new Vector3(1021f, 0f, 0f)));
            var road = BuildPipeline.Get("harbor").Connections.Single();
            Assert.Equal(new Vector3(1000f, 0f, -20f), road.Curve.Points[0]);
            Assert.True(new Vector3(1000f, 12f, -120f) == road.Curve.Points[^1]);
            // The interior holds a point inside the tunnel at z -100 and height 14, but not one
            // above the road leg at z -40.
            Assert.Contains(road.Interior, box => box.Contains(new Vector3(1000f, 14f, -100f)));
            Assert.DoesNotContain(road.Interior, box => box.Contains(new Vector3(1000f, 3f, -40f)));
            // The road leg is driven on, the tunnel's interior is clear, the bush on the road is out of the draw and the one beside it is not.
            Assert.True(Physics.Raycast(new Vector3(1000f, 30f, -50f), Vector3.down, 50f) && !Physics.Raycast(new Vector3(1020f, 30f, -50f), Vector3.down, 50f));
            // The ray runs from z -85 back to z -115, through where the rock and the cliff stand.
            // No hit means both are out of the tunnel.
            Assert.False(Physics.Raycast(new Vector3(1000f, 14f, -85f), Vector3.back, 30f));
            // Texels keep the order of the objects: the bush on the road has g = -100000, while
            // the one beside it keeps its height of 2.
            Assert.Equal(new[] { -100000f, 2f }, bushes.PositionData.GetPixels().Select(t => t.g));
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void PayPhoneStandsBecomeWorkingCopiesThatGetTheQueuedCall()
    {
        try
        {
            Enter(MainWorld, Harbor());
            var root = Root();
            // The replaced stand is renamed "PayPhone (stripped)" and deactivated, so it can only
            // be found with includeInactive true.
            var stand = root.GetComponentsInChildren<Transform>(true).Single(t => t.name == "PayPhone (stripped)");
            var main = Phones().Single(p => p.transform.root != root.transform);
            var copy = Phones().Single(p => p.transform.root == root.transform);
            Assert.False(stand.gameObject.activeSelf);
            // The copy takes the stand's exact parent and local position.
            Assert.Equal((stand.parent, stand.localPosition), (copy.transform.parent, copy.transform.localPosition));
            Assert.True(copy.IntObj.transform.IsChildOf(copy.transform));
            Assert.Null(copy.QueuedCall);
            // The queued call reaches the copy only after frames run, which is why QueuedCall is
            // still null just before this.
            HostRuntime.RunFrames(2);
            Assert.Equal("Intro call", copy.QueuedCall.name);
            Assert.True(copy.Light.isOn);
            // Only the copy gets the call; the main phone's QueuedCall stays null.
            Assert.Null(main.QueuedCall);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void AHiddenStandIsLeftACopyDropsItsLightmapSlotAndACopyWithACallOfItsOwnKeepsIt()
    {
        try
        {
            Enter(s =>
            {
                MainWorld(s);
                var phone = s.GetRootGameObjects().Single(r => r.name == "PayPhone").transform;
                Cube("Body", Vector3.zero, Vector3.one, phone).GetComponent<MeshRenderer>().lightmapIndex = 3;
                Cube("Glass", Vector3.zero, Vector3.one, phone).GetComponent<MeshRenderer>().lightmapIndex = 65534;
            }, Harbor());
            var root = Root();
            var copy = Phones().Single(p => p.transform.root == root.transform);
            // Renderers come main phone first, then copy. The main phone's indices 3 and 65534
            // stay as they are. In the copy, 3 becomes -1 while 65534 is kept unchanged.
            Assert.Equal(new[] { 3, 65534, -1, 65534 }, Phones().SelectMany(p => p.GetComponentsInChildren<MeshRenderer>()).Select(r => r.lightmapIndex));
            Assert.True(TestHost.Logged("'Site/Closed/PayPhone' is hidden in the expansion; it is not replaced"));
            // A call set on the copy before the frames run survives them rather than being
            // replaced by "Intro call".
            copy.QueuedCall = new PhoneCallData { name = "Own call" };
            HostRuntime.RunFrames(2);
            Assert.Equal("Own call", copy.QueuedCall.name);
        }
        finally { TestHost.Leave(); }
    }

    /// <summary>Only the horizontal distance counts, strictly within the road width (8 m) of a route point.</summary>
    [Fact]
    public void CollidersAlongAConnectionStayOnHoweverFarThePlayerIs()
    {
        try
        {
            Enter(s =>
            {
                MainWorld(s);
                // "above" stands 60 m over the route and still counts, since only horizontal
                // distance matters. "edge in" is 7.9 m aside and "edge out" is 8.1 m aside.
                foreach (var (name, x, y) in new[] { ("above", 1000f, 60f), ("edge in", 1007.9f, 0f), ("edge out", 1008.1f, 0f) })
                    Group(name, new Vector3(x, y, -50f));
            }, Harbor());
            // A single frame is enough to settle which groups are kept on.
            HostRuntime.RunFrame();
            var on = Object.FindObjectsOfType<OptimizedColliderGroup>().Where(g => g.Colliders[0].enabled).Select(g => g.name);
            Assert.Equal(new[] { "above", "edge in" }, on);
        }
        finally { TestHost.Leave(); }
    }

    /// <summary>Each car differs from a pushed one in one point: then it gets no push.</summary>
    [Fact]
    public void SlopeAssistHelpsOnlyAiDrivenUphillCarsOnTheRouteInProportionToTheThrottle()
    {
        try
        {
            Enter(MainWorld, Harbor());
            // At 0.3 of the length the car is on the climb between z -20 and z -80. At 0.9
            // ("flat") it is on the level tunnel leg.
            var full = Car("full", 0.3f);
            var half = Car("half", 0.3f, 0.5f);
            // A throttle of 3 gives the same push as 1, so the throttle is capped at full.
            var over = Car("over", 0.3f, 3f);
            Car("idle", 0.3f, 0f);
            var down = Car("down", 0.3f);
            // Reversing the heading makes this car point downhill.
            down.transform.forward = -down.transform.forward;
            Car("kinematic", 0.3f).Rb.isKinematic = true;
            Car("parked", 0.3f).Agent.AutoDriving = false;
            // "aside" is 9 m off the route, beyond the 8 m width. "below" is 6 m under it.
            Car("aside", 0.3f).transform.position += new Vector3(9f, 0f, 0f);
            Car("below", 0.3f).transform.position += new Vector3(0f, -6f, 0f);
            Car("flat", 0.9f);
            Car("player", 0.3f).LocalPlayerIsDriver = true;
            HostRuntime.RunFrame();
            var push = full.Rb.velocity.magnitude;
            // One physics step of the gravity along the heading: 9.81 * sin(slope) * 0.02 s.
            Assert.Equal(9.81f * full.transform.forward.y * 0.02f, push, 3);
            Assert.Equal(push * 0.5f, half.Rb.velocity.magnitude, 4);
            Assert.Equal(push, over.Rb.velocity.magnitude, 4);
            // The cars are listed in creation order. Each differs from "full" in one respect only,
            // so each of these must have zero velocity.
            Assert.Equal(new[] { "idle", "down", "kinematic", "parked", "aside", "below", "flat", "player" },
                Object.FindObjectsOfType<LandVehicle>().Where(v => v.Rb.velocity == Vector3.zero).Select(v => v.name));
            // The idle car is logged even though it gets no push, while the downhill car is not
            // logged at all.
            Assert.Contains(HostRuntime.LogLines, l => l.Contains("AI car 'idle' on a connection slope"));
            Assert.DoesNotContain(HostRuntime.LogLines, l => l.Contains("AI car 'down'"));
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void LeavingMainTakesEverythingOutAndASecondMainBuildsItAgain()
    {
        try
        {
            Enter(MainWorld, Harbor());
            var built = BuildPipeline.Get("harbor");
            var ran = false;
            built.OnTeardown.Add(() => ran = true);
            // Own ties the material to the build, so teardown destroys it.
            var owned = built.Own(new Material(Shader.Find("Universal Render Pipeline/Lit")));
            HostRuntime.UnloadScene("Main");
            HostRuntime.RunFrame();
            Assert.True(ran);
            // The comparison uses Unity's == so that a destroyed object compares equal to null.
            Assert.True(owned == null);
            Assert.Empty(BuildPipeline.All);
            Assert.Empty(MainCopies.All);
            Assert.Equal(new[] { "bungalow", "EXIT" }, Node("PROPERTY_CHOICE").choices.Select(c => c.ChoiceLabel));
            // Back to the conversation's original three links, so the link added for harbor_dock
            // was removed.
            Assert.Equal(3, Resources.FindObjectsOfTypeAll<Conversation>().Single().NodeLinks.Count);
            // The log is cleared so the Logged checks below can only match lines from the second
            // build.
            HostRuntime.LogLines.Clear();
            TestHost.EnterMain();
            var root = Root();
            Assert.NotSame(built.Root, root);
            Assert.Single(Phones(), p => p.transform.root == root.transform);
            Assert.Equal(new[] { "bungalow", "harbor_dock", "EXIT" }, Node("PROPERTY_CHOICE").choices.Select(c => c.ChoiceLabel));
            Assert.Equal(2, WeatherCover.AreaCount);
            // The total equals harbor's own 166 points, so no route points from the first Main
            // remain.
            Assert.True(TestHost.Logged("slope assist: road adds 166 route points (166 in all)"));
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void ABuildOnlyPlacesWhatIsMissingAndAFailedExpansionStaysOut()
    {
        try
        {
            var broken = Harbor("broken");
            // Removing points 1 and 2 leaves the road with a single route point, and this
            // expansion cannot be placed.
            broken.Connections[0].Route.RemoveRange(1, 2);
            var unknown = Harbor("unknown", "Nowhere");
            var rejected = Harbor("rejected");
            // An empty WorldStateDefinition is enough for this expansion to stay out.
            rejected.WorldStates.Add(new WorldStateDefinition());
            Enter(MainWorld, Harbor(), broken, unknown, rejected);
            Assert.Equal(new[] { "harbor" }, BuildPipeline.All.Select(b => b.Id));
            Assert.True(TestHost.Logged("build: 'broken' could not be placed"));
            Assert.True(TestHost.Logged("source 'Nowhere' was not captured"));
            Assert.True(TestHost.Logged("build: 1/3 expansions placed, 1 stand in the world"));
            HostRuntime.RunFrame();
            Assert.Null(Root("broken"));
            var first = Root();
            // A property whose template stands nowhere is left out and not listed; the rest of the expansion stands.
            var pier = Harbor("pier", null);
            pier.Properties[0].Template = "castle";
            MapExpansionsApi.Register(pier);
            // Building again after Main is initialized adds pier but keeps the existing harbor
            // root, as Assert.Same checks.
            BuildPipeline.OnMainInitialized();
            Assert.True(TestHost.Logged("build: 1/3 expansions placed, 2 stand in the world"));
            Assert.True(TestHost.Logged("property 'pier_dock': no property 'castle' stands to copy"));
            Assert.DoesNotContain("pier_dock", Node("PROPERTY_CHOICE").choices.Select(c => c.ChoiceLabel));
            Assert.Same(first, Root());
            Assert.NotNull(Root("pier"));
            // One that fails at its road, a box turned 45° in its tunnel, leaves none of its property, route or kept-on groups behind.
            var slant = Harbor("slant", null);
            // slant sits 1000 m further along x, so its tunnel and the Slant cube are at x 2000.
            slant.At = new LocalPoint(At + new Vector3(1000f, 0f, 0f));
            Cube("Slant", new Vector3(2000f, 14f, -95f), Vector3.one * 2f).transform.rotation = Quaternion.Euler(0f, 45f, 0f);
            // This wall is near slant's road. It must stay off once slant fails.
            var wall = Group("wall", new Vector3(2000f, 0f, -50f));
            // Nor does one whose second property clashes with the GUIDs of its first.
            var quarry = Harbor("quarry", null);
            // The same property id "dock" gives the same grid GUID as the first property, so
            // quarry fails.
            quarry.Properties.Add(new PropertyDefinition { Id = "dock", Code = "quarry_shed" });
            MapExpansionsApi.Register(slant);
            MapExpansionsApi.Register(quarry);
            BuildPipeline.OnMainInitialized();
            Assert.True(TestHost.Logged("build: 'slant' could not be placed"));
            Assert.True(TestHost.Logged("property 'quarry_shed' grid 'Grid' GUID"));
            Assert.DoesNotContain(Object.FindObjectsOfType<Property>(true), p => p.PropertyCode.StartsWith("slant") || p.PropertyCode.StartsWith("quarry"));
            Assert.Equal(new[] { "bungalow", "harbor_dock", "EXIT" }, Node("PROPERTY_CHOICE").choices.Select(c => c.ChoiceLabel));
            var car = Car("car", 0.3f);
            // The car is shifted onto where slant's road would be. It gets no push, so slant left
            // no route points behind.
            car.transform.position += new Vector3(1000f, 0f, 0f);
            HostRuntime.RunFrame();
            Assert.Equal(Vector3.zero, car.Rb.velocity);
            Assert.False(wall.Colliders[0].enabled);
        }
        finally { TestHost.Leave(); }
    }
}
