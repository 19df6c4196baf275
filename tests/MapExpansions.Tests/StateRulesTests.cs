/*
 * Builds a small main scene, registers expansion "rules" with world states, enters the scene and
 * selects states to check what each object rule does to the world and what is restored when the
 * state goes. Selection goes through MapExpansionsApi.SelectWorldState, followed by one host
 * frame. Blocking is tested with forward raycasts against the host physics colliders. Terrain
 * effects are read back from the detail layer and the first alphamap texture. Collider groups Near
 * and Far are shared statics that World rebuilds, so each test must start the host through Start
 * and leave it in finally.
 */
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Tools;
using MapExpansions.Lifecycle;
using MapExpansions.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static MapExpansions.Tests.PipelineWorld;
using Object = UnityEngine.Object;

namespace MapExpansions.Tests;

/// <summary>A state's rules (cut, cut collision, clear details, paint, hide, remove, move) and their removal, with the
/// colliders they detach from their groups; and the rules these rest on.</summary>
public class StateRulesTests
{
    // Main: a wall 10x4x1 at z 10 (its renderer the one level of its LOD group), a fence 6x1x0.2 at z -40, a lamp, a
    // crate and a 100 m terrain "Ground" at -50,0,-50 with grass everywhere and layers Grass and Dirt; collider groups:
    // "Near" holds lamp, wall and crate, "Far" the lamp. The lamp has a child "Bulb" whose renderer is off.
    internal static readonly Bounds Hole = new(new Vector3(0, 1, 10), new Vector3(2, 3, 4));
    private static readonly Bounds FenceHole = new(new Vector3(0, 0.5f, -40), new Vector3(2, 3, 2));
    private static readonly Bounds Patch = new(new Vector3(0, 0, -20), new Vector3(30, 4, 30));
    /// <summary>
    /// Set by World on each start and read by Texels and Grass.
    /// </summary>
    private static TerrainData Ground;
    private static OptimizedColliderGroup Near, Far;

    internal static void World(Scene _)
    {
        var wall = Cube("Wall", new Vector3(0, 2, 10), new Vector3(10, 4, 1));
        // Gives the wall a one-level LOD group, so the cut test can check that the carved patch
        // joins that level and leaves it again.
        wall.AddComponent<LODGroup>().SetLODs([new LOD(0.5f, [wall.GetComponent<MeshRenderer>()])]);
        Cube("Fence", new Vector3(0, 0.5f, -40), new Vector3(6, 1, 0.2f));
        var lamp = Cube("Lamp", new Vector3(20, 0.5f, 0), Vector3.one);
        Cube("Crate", new Vector3(30, 0.5f, 0), Vector3.one);
        var bulb = Cube("Bulb", new Vector3(20, 1.5f, 0), Vector3.one);
        // Keeps the bulb's world position (20, 1.5, 0) under the lamp, so it is found as
        // "Lamp/Bulb".
        bulb.transform.SetParent(lamp.transform, true);
        // The bulb's renderer starts off, so the Hide test can show that a renderer already off is
        // not held.
        bulb.GetComponent<MeshRenderer>().enabled = false;
        // The 100 m terrain with a 32-cell detail grid gives 3.125 m per detail cell. Its 16-texel
        // alphamap gives 6.25 m per texel.
        Ground = new TerrainData { size = new Vector3(100, 10, 100), alphamapResolution = 16 };
        Ground.terrainLayers = new[] { new TerrainLayer { name = "Grass" }, new TerrainLayer { name = "Dirt" } };
        Ground.detailPrototypes = new[] { new DetailPrototype() };
        Ground.SetDetailResolution(32, 8);
        var grass = new int[32, 32];
        // Fills every one of the 32 x 32 detail cells with 3. For example, i = 33 sets row 1,
        // column 1.
        for (var i = 0; i < grass.Length; i++) grass[i / 32, i % 32] = 3;
        Ground.SetDetailLayer(0, 0, 0, grass);
        var ground = Terrain.CreateTerrainGameObject(Ground);
        ground.name = "Ground";
        ground.transform.position = new Vector3(-50, 0, -50);
        Near = new GameObject("Near").AddComponent<OptimizedColliderGroup>();
        // Near starts as lamp, wall, crate. The group tests check this order after colliders are
        // detached and returned.
        Near.Colliders = new[] { lamp.GetComponent<Collider>(), wall.GetComponent<Collider>(), Find("Crate").GetComponent<Collider>() };
        Far = new GameObject("Far").AddComponent<OptimizedColliderGroup>();
        Far.Colliders = new[] { lamp.GetComponent<Collider>() };
    }

    internal static Transform Find(string path) => MainCopies.FindMain(path);

    /// <summary>
    /// An omitted area is the default Bounds.
    /// </summary>
    internal static ObjectRule Rule(ObjectEffect effect, string name, Bounds area = default) => new() { Effect = effect, Name = name, Area = area };

    internal static void Start(params WorldStateDefinition[] states) => Start(World, states);

    /// <summary>
    /// The world builder runs before the expansion is registered, and the scene is entered only
    /// after registration.
    /// </summary>
    internal static void Start(Action<Scene> world, params WorldStateDefinition[] states)
    {
        TestHost.Start(world);
        var def = new ExpansionDefinition { Id = "rules" };
        def.WorldStates.AddRange(states);
        Assert.True(MapExpansionsApi.Register(def));
        TestHost.EnterMain();
    }

    internal static void Select(string state)
    {
        Assert.True(MapExpansionsApi.SelectWorldState("rules", state, out var error), error);
        // One frame is run so that assertions see the world after the selection's frame.
        HostRuntime.RunFrame();
    }

    /// <summary>
    /// Casts 10 m along +z. From z 5 the ray reaches the wall (z 9.5 to 10.5); from z -45 it
    /// reaches the fence (z -40.1 to -39.9).
    /// </summary>
    internal static bool Blocked(Vector3 from) => Physics.Raycast(from, Vector3.forward, 10f);

    /// <summary>
    /// Each texel is written as red/green, which tracks the weights of the first two layers, Grass
    /// and Dirt.
    /// </summary>
    private static string Texels() => string.Join(",", ((Color32[])Ground.GetAlphamapTexture(0).GetPixels32()).Select(c => $"{c.r}/{c.g}"));

    private static int[] Grass() => Ground.GetDetailLayer(0, 0, 32, 32, 0).Cast<int>().ToArray();

    private static Renderer[] LodRenderers(Transform t) => t.GetComponent<LODGroup>().GetLODs()[0].renderers;

    /// <summary>
    /// Cut slabs are recognised only by their object name.
    /// </summary>
    private static IEnumerable<BoxCollider> Slabs() => Object.FindObjectsOfType<BoxCollider>().Where(b => b.name == "MapExpansions state cut slab");

    [Fact]
    public void EveryRuleOfAStateIsPutBackExactlyWhenTheStateGoes()
    {
        var state = new WorldStateDefinition { Id = "on", Moves = { new ObjectMoveDefinition { Id = "crate", Path = "Crate", Offset = new Vector3(0, 0, 5) } } };
        state.Rules.AddRange([Rule(ObjectEffect.Cut, "Wall", Hole), Rule(ObjectEffect.CutCollision, "Fence", FenceHole),
            Rule(ObjectEffect.ClearDetails, "Ground", Patch), Rule(ObjectEffect.Paint, "Ground", Patch), Rule(ObjectEffect.Remove, "Lamp"), Rule(ObjectEffect.Hide, "Bush")]);
        // Index 3 is the Paint rule, which is given the Dirt layer.
        state.Rules[3].PaintLayer = "Dirt";
        InstanceObjectData bush = null;
        // Adds an instanced bush at (40, 0.5, 40) to the world and keeps its baked data for the
        // Hide and restore checks.
        Start(s => { World(s); bush = Instanced(("Bush", new Vector3(40, 0.5f, 40))); }, state);
        try
        {
            var (wall, fence, lamp, baked) = (Find("Wall"), Find("Fence"), Find("Lamp"), bush.PositionData);
            // Snapshots the terrain before selection so that restoration can be compared value for
            // value.
            var (texels, grass) = (Texels(), Grass());
            Assert.True(Blocked(new Vector3(0, 1, 5)) && Blocked(new Vector3(0, 0.5f, -45)));
            Select("on");

            // Cut: the hole is open and the rest of the wall stands as slabs; the wall is drawn by a carved patch.
            Assert.False(Blocked(new Vector3(0, 1, 5)));
            // The hole spans x -1..1 and y -0.5..2.5, so rays at x 3 or y 3 still meet a slab.
            Assert.True(Blocked(new Vector3(3, 1, 5)) && Blocked(new Vector3(0, 3, 5)));
            Assert.False(wall.GetComponent<MeshRenderer>().enabled || wall.GetComponent<BoxCollider>().enabled);
            var patch = Assert.Single(Object.FindObjectsOfType<MeshRenderer>(), r => r.name == "MapExpansions state cut Wall" && r.enabled);
            // The wall's renderer stays in its LOD level, and the carved patch is appended after
            // it.
            Assert.Equal([wall.GetComponent<Renderer>(), patch], LodRenderers(wall));
            // The patch is shown exactly while the wall's object is active.
            wall.gameObject.SetActive(false);
            HostRuntime.RunFrame();
            Assert.False(patch.gameObject.activeSelf);
            wall.gameObject.SetActive(true);
            HostRuntime.RunFrame();
            Assert.True(patch.gameObject.activeSelf);
            // Cut collision: the fence is still drawn, but open; the slabs hold all of both boxes but the holes (40 - 5, 1.2 - 0.4).
            Assert.False(Blocked(new Vector3(0, 0.5f, -45)));
            Assert.True(fence.GetComponent<MeshRenderer>().enabled);
            // The wall loses 2 (x) by 2.5 (wall y 0..2.5) by 1 (z), which is 5. The fence loses 2
            // by 1 by 0.2, which is 0.4.
            Assert.Equal(35.8f, Slabs().Sum(s => s.bounds.size.x * s.bounds.size.y * s.bounds.size.z), 3);
            // Shrinking the hole by 0.01 lets slabs that only share a face with it pass.
            Assert.All(Slabs(), s => Assert.False(s.bounds.Intersects(new Bounds(Hole.center, Hole.size - Vector3.one * 0.01f))));
            // Clear details: no grass in the patch (cells x 11..20, y 5..13 of 32), all of it outside.
            Assert.Equal(0, Ground.GetDetailLayer(11, 5, 10, 9, 0).Cast<int>().Sum());
            // Rows 28..31 start 87.5 m into the terrain, which is world z 37.5 or more, well past
            // the patch's z -5.
            Assert.Equal(3, Ground.GetDetailLayer(0, 28, 32, 4, 0).Cast<int>().Min());
            // Paint: the patch's middle texel leans to Dirt.
            Assert.True(Ground.GetAlphamapTexture(0).GetPixel(8, 4).g > 0.5f);
            // Remove: the lamp is neither drawn nor solid. Move: the crate stands 5 m on.
            Assert.False(lamp.GetComponent<MeshRenderer>().enabled || lamp.GetComponent<Collider>().enabled);
            Assert.Equal(new Vector3(30, 0.5f, 5), Find("Crate").position);
            // Hide on an instanced renderer: its instance is out of the draw too.
            Assert.Equal(-100000f, bush.PositionData.GetPixel(0, 0).g);

            Select(null);
            Assert.True(Blocked(new Vector3(0, 1, 5)) && Blocked(new Vector3(0, 0.5f, -45)));
            Assert.True(wall.GetComponent<MeshRenderer>().enabled && wall.GetComponent<BoxCollider>().enabled && fence.GetComponent<BoxCollider>().enabled);
            Assert.Empty(Slabs());
            Assert.DoesNotContain(Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("MapExpansions state cut"));
            Assert.Equal([wall.GetComponent<Renderer>()], LodRenderers(wall));
            Assert.Equal(grass, Grass());
            Assert.Equal(texels, Texels());
            Assert.True(lamp.GetComponent<MeshRenderer>().enabled && lamp.GetComponent<Collider>().enabled);
            Assert.Equal(new Vector3(30, 0.5f, 0), Find("Crate").position);
            Assert.Same(baked, bush.PositionData);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void DetachedCollidersLeaveTheirGroupsAndComeBackOnRemoval()
    {
        // State "one" detaches the wall (cut) and the lamp (remove). State "two" carries only the
        // wall's cut.
        var one = new WorldStateDefinition { Id = "one", Rules = { Rule(ObjectEffect.Cut, "Wall", Hole), Rule(ObjectEffect.Remove, "Lamp") } };
        Start(one, new WorldStateDefinition { Id = "two", Rules = { Rule(ObjectEffect.Cut, "Wall", Hole) } });
        try
        {
            var (wall, lamp, crate) = (Find("Wall").GetComponent<Collider>(), Find("Lamp").GetComponent<Collider>(), Find("Crate").GetComponent<Collider>());
            Select("one");
            Assert.Equal([crate], (Collider[])Near.Colliders);
            Assert.Empty((Collider[])Far.Colliders);
            // The carried cut keeps the wall out of its group; the lamp goes back into both of its groups.
            Select("two");
            // Switching from one to two keeps the shared cut instead of redoing it, as the log
            // line shows.
            Assert.True(TestHost.Logged("kept 0 copies, 1 cuts, 0 extensions"));
            // Returned colliders are appended after the remaining ones, not put back in their old
            // places.
            Assert.Equal([crate, lamp], (Collider[])Near.Colliders);
            Assert.Equal([lamp], (Collider[])Far.Colliders);
            Select(null);
            Assert.Equal([crate, lamp, wall], (Collider[])Near.Colliders);
            Assert.True(wall.enabled && lamp.enabled);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void GenericRulesHoldOnlyWhatWasOnUntilTheLastHolderGoesSelectByParentAloneAndARuleThatMatchesNothingFailsTheState()
    {
        var below = new ObjectRule { Effect = ObjectEffect.Remove, Parent = "Lamp" };
        Start(new WorldStateDefinition { Id = "hide", Rules = { Rule(ObjectEffect.Hide, "Lamp") } }, new WorldStateDefinition { Id = "below", Rules = { below } },
            new WorldStateDefinition { Id = "none", Rules = { Rule(ObjectEffect.Hide, "Nothing") } });
        try
        {
            // A second expansion with its own state that also hides the lamp. It is registered
            // after the scene is entered, and OnMainInitialized is then run before any selection.
            Assert.True(MapExpansionsApi.Register(new ExpansionDefinition { Id = "overlay", WorldStates = { new() { Id = "over", Rules = { Rule(ObjectEffect.Hide, "Lamp") } } } }));
            BuildPipeline.OnMainInitialized();
            var (lamp, child) = (Find("Lamp").GetComponent<MeshRenderer>(), Find("Lamp/Bulb").GetComponent<MeshRenderer>());
            Select("hide");
            Assert.False(lamp.enabled);
            // Only the lamp's renderer is held off. The bulb's renderer was already off, so it is
            // not held.
            Assert.True(ObjectRules.HoldsOff(lamp.Pointer) && !ObjectRules.HoldsOff(child.Pointer));
            Assert.True(Find("Lamp").GetComponent<Collider>().enabled);
            // A second expansion hides the lamp too: it stays off until the last of the two lets it go.
            Assert.True(MapExpansionsApi.SelectWorldState("overlay", "over", out var error), error);
            Select(null);
            // With "rules" cleared, the overlay still holds the lamp off.
            Assert.True(!lamp.enabled && ObjectRules.HoldsOff(lamp.Pointer));
            Assert.True(MapExpansionsApi.SelectWorldState("overlay", null, out error), error);
            // Once the last holder lets go, the lamp comes back on, while the bulb keeps the off
            // state it started with.
            Assert.True(lamp.enabled && !child.enabled && !ObjectRules.HoldsOff(lamp.Pointer));

            // A parent alone selects what stands below it.
            Select("below");
            Assert.False(Find("Lamp/Bulb").GetComponent<Collider>().enabled);
            Assert.True(Find("Lamp").GetComponent<Collider>().enabled);
            Select(null);
            Assert.True(Find("Lamp/Bulb").GetComponent<Collider>().enabled);

            // Selecting a state whose rule matches nothing fails with an error naming the rule,
            // and leaves no active state for "rules".
            Assert.False(MapExpansionsApi.SelectWorldState("rules", "none", out error));
            Assert.Contains("rule 'Hide Main 'Nothing'", error);
            Assert.Contains("matched no applicable targets", error);
            Assert.Null(WorldStates.ActiveState("rules"));
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void ACutLeavesTouchingBoxesAloneAndATurnedBoxInTheAreaFailsWithEverySlabTakenBack()
    {
        // This area spans z 10.5..11.5 and only meets the wall's back face at z 10.5. Nothing is
        // cut, so the wall stays enabled and no slab is made.
        var touching = new Bounds(new Vector3(0, 2, 11), new Vector3(2, 2, 1));
        Start(new WorldStateDefinition { Id = "touch", Rules = { Rule(ObjectEffect.CutCollision, "Wall", touching) } },
            new WorldStateDefinition { Id = "turned", Rules = { Rule(ObjectEffect.CutCollision, "", new Bounds(new Vector3(0, 1, 0), new Vector3(80, 2, 80))) } });
        try
        {
            var wall = Find("Wall").GetComponent<BoxCollider>();
            Select("touch");
            Assert.True(wall.enabled);
            Assert.Empty(Slabs());
            Select(null);
            // Turning the crate 45 degrees makes it a box that the cut refuses.
            Find("Crate").rotation = Quaternion.Euler(0, 45, 0);
            Assert.False(MapExpansionsApi.SelectWorldState("rules", "turned", out var error));
            Assert.Contains("state cut box 'Crate' is not cardinally rotated", error);
            // A frame runs before the slab count, then every slab and collider from the failed
            // selection must be back as before.
            HostRuntime.RunFrame();
            Assert.Empty(Slabs());
            Assert.True(wall.enabled && Find("Lamp").GetComponent<Collider>().enabled && !StateCuts.HoldsOff(wall.Pointer));
        }
        finally { TestHost.Leave(); }
    }
}
