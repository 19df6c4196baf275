/*
 * Exercises copies of main-world templates, game prefabs and glTF models that are placed inside a
 * registered expansion. A scene builder such as Shop or Items is handed to TestHost.Start to fill
 * the main world. Enter then registers the "docks" expansion at (100, 0, 0) and enters Main, so
 * the copies are built under the Copies transform. Each test ends with TestHost.Leave in a finally
 * block, because the host, the registries and the GUID manager are shared static state. Go, Near,
 * Enter and Copies are internal so that the networked tests can reuse them.
 */
using System.Reflection;
using System.Text;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Dragging;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Misc;
using MapExpansions.World;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace MapExpansions.Tests;

public class CopiesTests
{
    /// <summary>
    /// Builds a named object, which is a unit cube with a mesh and a collider when cube is set. It
    /// is parented without keeping its world pose, so at becomes its local offset.
    /// </summary>
    internal static GameObject Go(string name, Transform parent = null, Vector3 at = default, bool cube = false)
    {
        var go = cube ? GameObject.CreatePrimitive(PrimitiveType.Cube) : new GameObject();
        go.name = name;
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    /// <summary>
    /// Compares by the length of the whole error vector rather than component by component, so
    /// within bounds the total distance between the two points.
    /// </summary>
    internal static void Near(Vector3 expected, Vector3 actual, float within = 1e-3f) =>
        Assert.True((expected - actual).magnitude < within, $"{expected} expected, {actual} found");

    /// <summary>Registers "docks" at (100, 0, 0) with the given copies, enters Main and lets a frame run.</summary>
    internal static void Enter(params CopyDefinition[] copies)
    {
        var def = new ExpansionDefinition { Id = "docks", At = new LocalPoint(new Vector3(100, 0, 0)) };
        def.Copies.AddRange(copies);
        Assert.True(MapExpansionsApi.Register(def));
        TestHost.EnterMain();
    }

    /// <summary>
    /// Looked up again on every use from the built docks root, so it always shows what the latest
    /// build or state change left there.
    /// </summary>
    internal static Transform Copies => Lifecycle.BuildPipeline.Get("docks").Root.transform.Find("Copies");

    /// <summary>
    /// Main-world scene for the template tests: a Shop cube at (10, 0, 0) whose children each
    /// exercise one trimming rule, plus the collider group, access zone and loaded Brick material
    /// that those rules look up by reference or by name.
    /// </summary>
    static void Shop(UnityEngine.SceneManagement.Scene _)
    {
        var shop = Go("Shop", null, new Vector3(10, 0, 0), true);
        Go("Counter", shop.transform, new Vector3(0, 0.5f, 0), true).transform.localScale = new Vector3(2, 1, 1);
        var lamp = Go("Lamp", shop.transform);
        lamp.AddComponent<Light>().enabled = false;
        Go("Junk", shop.transform);
        Go("Crate", shop.transform).AddComponent<SceneDraggable>();
        // Two colliders off on the original: one held off by its collider group, one off in vanilla.
        var (rail, vent) = (Go("Rail", shop.transform, Vector3.up / 2).AddComponent<BoxCollider>(), Go("Vent", shop.transform).AddComponent<BoxCollider>());
        rail.enabled = vent.enabled = false;
        // An inactive collider reports empty bounds at the world origin.
        Go("Awning", shop.transform, Vector3.up * 3).AddComponent<MeshCollider>().gameObject.SetActive(false);
        // The group lists only Rail, so Rail is held off by the group while Vent is off in its own
        // right; only Rail comes back on in the copy.
        Go("Group").AddComponent<Il2CppScheduleOne.Tools.OptimizedColliderGroup>().Colliders = new Collider[] { rail };
        Go("Zone").AddComponent<AccessZone>().Lights = new[] { lamp.AddComponent<ToggleableLight>() };
        // Created only so that a loaded material named Brick exists for the panel to find by name;
        // nothing here assigns it.
        new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Brick" };
        // A statically batched bench: its seat draws out of the combined mesh in the bench's space.
        var bench = Go("Bench", null, new Vector3(20, 0, 0));
        Go("Seat", bench.transform, new Vector3(0, 0.5f, 0), true);
        // After Combine the seat's renderer draws a slice of a shared mesh, which is why the copy
        // has to carve out a mesh of its own.
        StaticBatchingUtility.Combine(bench);
    }

    [Fact]
    public void TemplateCopiesStandAtTheirPoseTrimmedLitBoxedAndSettled()
    {
        TestHost.Start(Shop);
        try
        {
            // The copy stands at local (2, 0, 5) turned 90 degrees. The Panel and Block corners
            // lie around the shop's main-world x of 10, spanning x 9 to 11, and are measured
            // relative to the template.
            var shop = new CopyDefinition("shop", "Shop", null, new LocalPoint(new Vector3(2, 0, 5), 90))
                { LightsOn = true, LightRange = 7f, OwnMesh = false, Obstacle = true }
                .Panel(new Vector3(9, 0, 3), new Vector3(11, 2, 3.2f), "Brick").Block(new Vector3(9, 0, -1), new Vector3(11, 1, 1));
            shop.Exclude.Add("Junk");
            // One texture repeat per metre, so the uv equals the face's coordinates in metres, as
            // the (11, 2) corner below shows.
            shop.Boxes[0].TileMetres = 1;
            // Three copies in child order: the configured shop, a plain shop at (0, 0, -5) with
            // default settings, and the batched bench with its own mesh.
            Enter(shop, new CopyDefinition("plain", "Shop", null, new LocalPoint(new Vector3(0, 0, -5))),
                new CopyDefinition("bench", "Bench", null, new LocalPoint(Vector3.zero)) { IndependentMesh = true });

            var (copy, plain) = (Copies.GetChild(0), Copies.GetChild(1));
            // The expansion origin (100, 0, 0) plus the copy's local (2, 0, 5) gives (102, 0, 5);
            // the template's own position at x 10 plays no part.
            Near(new Vector3(102, 0, 5), copy.position);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), copy.rotation) < 0.01f);
            Assert.Null(copy.Find("Junk"));
            // Rail was off only because of its collider group, so the copy turns it on; Vent was
            // off by itself and stays off.
            Assert.True(copy.Find("Rail").GetComponent<Collider>().enabled && !copy.Find("Vent").GetComponent<Collider>().enabled);
            var light = copy.Find("Lamp").GetComponent<Light>();
            Assert.True(light.enabled && light.range == 7f && copy.Find("Lamp").GetComponent<ToggleableLight>().isOn);
            // Panels draw without a collider, blocks collide unseen, and the template's own mesh stays behind.
            var panel = copy.Find("MapExpansions.Panel.Panel0");
            Assert.Equal("Brick", panel.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.Null(panel.GetComponent<Collider>());
            // Tiled by box projection, one image a metre; on the back face u runs along +x, and so does its tangent.
            var tiled = panel.GetComponent<MeshFilter>().sharedMesh;
            Assert.Contains(new Vector2(11, 2), tiled.uv.ToArray());
            Assert.All(Enumerable.Range(0, tiled.vertexCount).Where(i => tiled.normals[i].z < -0.5f), i => Assert.True(tiled.tangents[i].x > 0.9f));
            var block = copy.Find("MapExpansions.Block.Block0");
            Assert.True(block.GetComponent<BoxCollider>() != null && block.GetComponent<Renderer>() == null);
            // OwnMesh=false strips the shop cube's own renderer and collider from the copy root,
            // while the plain copy keeps its renderer.
            Assert.True(copy.GetComponent<MeshRenderer>() == null && copy.GetComponent<Collider>() == null);
            Assert.NotNull(plain.GetComponent<MeshRenderer>());
            // The obstacle wraps the counter and the block, not the panel; a plain copy of a standing thing gets none.
            Near(new Vector3(2, 1, 2), copy.GetComponent<NavMeshObstacle>().size);
            Near(new Vector3(0, 0.5f, 0), copy.GetComponent<NavMeshObstacle>().center);
            Assert.Null(plain.GetComponent<NavMeshObstacle>());
            // Draggables take a stable GUID of their own; the zone's lamp is followed in the copy.
            var crate = copy.Find("Crate").GetComponent<SceneDraggable>();
            // The GUID comes from the expansion id, a kind label, and the copy's path with the
            // draggable's index, so the same copy yields the same GUID on every build.
            Assert.Equal(Places.StableGuid("docks", "draggable", "definition/shop/0").ToString(), crate.BakedGUID);
            Assert.Same(crate, GUIDManager.GetObject<SceneDraggable>(new Il2CppSystem.Guid(crate.BakedGUID)));
            // MainCopies.All[0] is the shop copy; its zone light must be the lamp inside the copy,
            // not the original lamp listed by the template's AccessZone.
            Assert.Same(copy.Find("Lamp").GetComponent<ToggleableLight>(), MainCopies.All[0].Built.ZoneLights.Single());
            // The batched seat draws its own mesh, carved out of the batch into its own space.
            var seat = Copies.GetChild(2).Find("Seat");
            Assert.False(seat.GetComponent<MeshRenderer>().enabled);
            var visual = seat.Find("MapExpansions independent visual").GetComponent<MeshFilter>().sharedMesh;
            // The seat cube is unit-sized and centred on its pivot, so once carved out of the
            // bench-space batch its mesh reads centre zero and size one again.
            Near(Vector3.zero, visual.bounds.center);
            Near(Vector3.one, visual.bounds.size);
        }
        finally { TestHost.Leave(); }
    }

    /// <summary>The game's registry with a bench and an inert drying rack, their prefabs registered with the network.</summary>
    static void Items(UnityEngine.SceneManagement.Scene _)
    {
        var registry = Go("Registry").AddComponent<Registry>();
        foreach (var id in new[] { "Bench", "DryingRack" })
        {
            var prefab = HostRuntime.NewAsset(id);
            // Adding the NetworkObject to the spawnable prefabs lets the host spawn copies of the
            // prefab over the network.
            InstanceFinder.NetworkManager.SpawnablePrefabs.AddObject(prefab.AddComponent<NetworkObject>());
            prefab.AddComponent<BoxCollider>();
            // Only the bench is a plain BuildableItem; the rack is a DryingRack, so the build can
            // recognise its type and log the inert warning checked later.
            var item = id == "Bench" ? prefab.AddComponent<BuildableItem>() : prefab.AddComponent<DryingRack>();
            prefab.AddComponent<ModularSwitch>();
            registry.AddToRegistry(new BuildableItemDefinition { ID = id, Name = id, BuiltItem = item });
        }
    }

    [Fact]
    public void GamePrefabsStandAsCopiesAndWithoutAnItemInstanceCannotBePickedUp()
    {
        TestHost.Start(Items);
        try
        {
            (InstanceFinder.IsServer, InstanceFinder.IsClient) = (true, true);
            // The lower-case "bench" still finds the item registered as Bench, and Scale 2 becomes
            // the spawned object's local scale.
            Enter(new CopyDefinition { Id = "bench", Prefab = "bench", At = new LocalPoint(new Vector3(3, 0, 4)), Scale = 2 },
                CopyDefinition.OfPrefab("rack", "DryingRack", new LocalPoint(new Vector3(6, 0, 4))));
            // The spawn lands after entering Main, hence the extra frame before the test reads the
            // server's spawned objects.
            HostRuntime.RunFrame();
            var spawned = InstanceFinder.ServerManager.Objects.Spawned.Values.ToList();
            var bench = spawned.Single(n => n.name == "Bench").transform;
            Near(new Vector3(103, 0, 4), bench.position);
            Near(Vector3.one * 2, bench.localScale);
            Assert.NotNull(bench.GetComponent<NavMeshObstacle>());
            // Lamps following "copy:bench" find its switch once it stands.
            Assert.Same(bench.GetComponent<ModularSwitch>(), MainCopies.SwitchOfCopy("docks", "bench"));
            Assert.Contains(spawned, n => n.name == "DryingRack");
            Assert.True(TestHost.Logged("prefabs: 'DryingRack' is a DryingRack; placed outside a property it stays inert"));
            var item = bench.GetComponent<BuildableItem>();
            // Without an ItemInstance the placed bench refuses pickup; once it is given one,
            // pickup works as usual.
            Assert.False(item.CanBePickedUp(out _));
            item.ItemInstance = new ItemInstance();
            Assert.True(item.CanBePickedUp(out _));
        }
        finally { TestHost.Leave(); }
    }

    /// <summary>A tetrahedron with corners at the origin and on the three unit axes, as a binary glTF file.</summary>
    internal static byte[] Tetra()
    {
        // Four float positions take 4 × 3 × 4 = 48 bytes, and twelve 16-bit indices forming four
        // triangles take 24 more. That makes 72 in all, matching the byteLength values in the
        // JSON.
        var bin = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 }.SelectMany(BitConverter.GetBytes)
            .Concat(new ushort[] { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 }.SelectMany(BitConverter.GetBytes)).ToArray();
        // The JSON is padded with spaces to 412 bytes, a multiple of four, because binary glTF
        // chunks keep four-byte alignment.
        var json = Encoding.UTF8.GetBytes(("{\"asset\":{\"version\":\"2.0\"},\"nodes\":[{\"name\":\"Tetra\",\"mesh\":0}]," +
            "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}],\"buffers\":[{\"byteLength\":72}]," +
            "\"bufferViews\":[{\"buffer\":0,\"byteLength\":48},{\"buffer\":0,\"byteOffset\":48,\"byteLength\":24}]," +
            "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":4,\"type\":\"VEC3\"}," +
            "{\"bufferView\":1,\"componentType\":5123,\"count\":12,\"type\":\"SCALAR\"}]}").PadRight(412));
        var glb = new MemoryStream();
        var w = new BinaryWriter(glb);
        // The 12-byte file header holds the magic, version 2 and the total length, where 28 is
        // that header plus two 8-byte chunk headers. Each chunk then writes its length, its type
        // tag and its bytes.
        w.Write(0x46546C67u); w.Write(2u); w.Write((uint)(28 + json.Length + bin.Length));
        w.Write((uint)json.Length); w.Write(0x4E4F534Au); w.Write(json);
        w.Write((uint)bin.Length); w.Write(0x004E4942u); w.Write(bin);
        return glb.ToArray();
    }

    /// <summary>A content mod's assembly: an empty layer and an embedded model.</summary>
    sealed class ContentMod : Assembly
    {
        /// <summary>
        /// The layer resource holds an empty States object and any .glb name returns the
        /// tetrahedron, so gem.glb is found in the assembly although no such file exists on disk.
        /// </summary>
        public override string[] GetManifestResourceNames() => new[] { "ContentMod.layer.json", "ContentMod.models.gem.glb" };
        public override Stream GetManifestResourceStream(string name) =>
            new MemoryStream(name.EndsWith(".glb") ? Tetra() : "{\"States\":{}}"u8.ToArray());
        public override AssemblyName GetName() => new("ContentMod");
    }

    [Fact]
    public void ModelsComeFromTheModelsFolderOrTheLayersAssemblyWithMeshOrBoxColliders()
    {
        TestHost.Start();
        var mods = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Models are read from the docks/models folder under the mods directory, so pointing
            // that directory at a temporary folder keeps the test away from a real install; the
            // finally block resets it.
            MelonEnvironment.ModsDirectory = mods;
            Directory.CreateDirectory(Path.Combine(mods, "docks", "models"));
            File.WriteAllBytes(Path.Combine(mods, "docks", "models", "tetra.glb"), Tetra());
            // Keeping 40 bytes leaves the 12-byte header, the 8-byte JSON chunk header and 20
            // bytes of JSON. The chunk still declares 412 bytes, so reading fails with the
            // torn-chunk message checked below.
            File.WriteAllBytes(Path.Combine(mods, "docks", "models", "torn.glb"), Tetra()[..40]);
            var def = new ExpansionDefinition { Id = "docks", At = new LocalPoint(new Vector3(100, 0, 0)) };
            // The world state's layer ties the content mod's assembly to docks, and that is where
            // gem.glb comes from.
            def.WorldStates.Add(new WorldStateDefinition { Id = "open" }.UseLayer(new ContentMod(), "ContentMod.layer.json"));
            def.Copies.AddRange(new[] { CopyDefinition.OfModel("tetra", "tetra.glb", new LocalPoint(Vector3.zero)),
                CopyDefinition.OfModel("gem", "gem.glb", new LocalPoint(Vector3.right * 5), ModelCollider.Box),
                CopyDefinition.OfModel("out", "../docks/models/tetra.glb", new LocalPoint(Vector3.zero)),
                CopyDefinition.OfModel("torn", "torn.glb", new LocalPoint(Vector3.zero)) });
            Assert.True(MapExpansionsApi.Register(def));
            TestHost.EnterMain();

            // Of the four model copies only tetra and gem stand: 'out' is refused because its path
            // leaves the models folder, and 'torn' because its file is truncated.
            Assert.Equal(2, Copies.childCount);
            var mesh = Copies.GetChild(0).Find("Tetra").GetComponent<MeshCollider>().sharedMesh;
            // glTF is right-handed: x is mirrored into Unity's left-handed space.
            Assert.Equal(new[] { Vector3.zero, Vector3.left, Vector3.up, Vector3.forward }, mesh.vertices.ToArray());
            Assert.Equal(12, mesh.triangles.Length);
            var box = Copies.GetChild(1).GetComponent<BoxCollider>();
            // After mirroring, the tetrahedron spans x -1..0 and y, z 0..1, which gives this unit
            // box centred at (-0.5, 0.5, 0.5).
            Near(new Vector3(-0.5f, 0.5f, 0.5f), box.center);
            Near(Vector3.one, box.size);
            // The box collider takes the place of the mesh collider rather than being added beside
            // it.
            Assert.Null(Copies.GetChild(1).GetComponentInChildren<MeshCollider>(true));
            Assert.True(TestHost.Logged("models: 'docks' file '../docks/models/tetra.glb' leaves the models folder; it is not read"));
            Assert.True(TestHost.Logged("glb: 'torn' cannot be read: a chunk runs past the end of the file"));
        }
        finally { MelonEnvironment.ModsDirectory = null; Directory.Delete(mods, true); TestHost.Leave(); }
    }

    [Fact]
    public void BrokenCopiesAreLeftOutWithTheirReason()
    {
        TestHost.Start(Shop);
        try
        {
            var at = new LocalPoint(Vector3.zero);
            // Six copies, each broken in a different way. Some failures drop the copy, while
            // others are only logged and the copy still stands.
            Enter(new CopyDefinition("ghost", "Nowhere", null, at), new CopyDefinition(null, "Shop", null, at),
                new CopyDefinition { Id = "res", Resource = "Props/Crate", At = at },
                new CopyDefinition("dim", "Shop/Junk", null, at) { LightsOn = true },
                new CopyDefinition("bare", "Shop/Junk", null, at) { LightSwitch = "copy: " }.Panel(Vector3.zero, Vector3.one, "Chalk"),
                new CopyDefinition("lost", "Shop/Junk", null, at) { LightSwitch = "Nowhere" });
            foreach (var reason in new[] { "'ghost': 'Nowhere' is not in the main world; it is not built", "has a copy without id or template",
                         "resource copies require VisualOnly=true", "copy 'dim' requests lighting but contains no native Light",
                         "no loaded material 'Chalk'; the panel at", "light switch 'copy: ' names no copy", "no ModularSwitch at 'Nowhere'",
                         "'docks' definition: 2/6 copies built" })
                Assert.True(TestHost.Logged(reason), reason);
            // Only two of the six stand, both copies of Shop/Junk named after their template; the
            // first has no children, so nothing was added under it.
            Assert.Equal(new[] { "Junk", "Junk" }, Enumerable.Range(0, 2).Select(i => Copies.GetChild(i).name));
            Assert.Equal(0, Copies.GetChild(0).childCount);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void AStateCopyGivesItsDraggableGuidBackAndClaimsTheSameOneAgain()
    {
        TestHost.Start(Shop);
        try
        {
            var open = new WorldStateDefinition { Id = "open" };
            open.Copies.Add(new CopyDefinition("stall", "Shop/Crate", null, new LocalPoint(Vector3.zero)));
            var def = new ExpansionDefinition { Id = "docks" };
            def.WorldStates.Add(open);
            Assert.True(MapExpansionsApi.Register(def));
            TestHost.EnterMain();
            // Selecting a state takes effect on the next frame. The search includes inactive
            // objects, so a null result means no draggable was built at all, not merely that one
            // is hidden.
            SceneDraggable Select(string state)
            {
                Assert.True(MapExpansionsApi.SelectWorldState("docks", state, out var error), error);
                HostRuntime.RunFrame();
                return Copies.GetComponentInChildren<SceneDraggable>(true);
            }
            var first = Select("open");
            var guid = new Il2CppSystem.Guid(first.BakedGUID);
            Assert.Same(first, GUIDManager.GetObject<SceneDraggable>(guid));
            // Clearing the state must remove the copy and also unregister its GUID, which leaves
            // that GUID free to be claimed again below.
            Assert.Null(Select(null));
            Assert.False(GUIDManager.IsGUIDAlreadyRegistered(guid));
            var again = Select("open");
            Assert.Equal(first.BakedGUID, again.BakedGUID);
            Assert.Same(again, GUIDManager.GetObject<SceneDraggable>(guid));
        }
        finally { TestHost.Leave(); }
    }
}
