/*
 * Tests switching between world states built on StateRulesTests' world. What two states share
 * stays in place, while the rest is removed in reverse order. A failed switch restores the
 * previous state, or else leaves it broken and blocks saving and property loading. Nav links that
 * the mod adds between probe points walk NPCs across and warn when one paces back and forth.
 * Helpers build a state with a cut rule, copies and a property-extension tile, a state with a
 * remove rule, and a state whose move targets a missing object.
 */
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Tiles;
using MapExpansions.Lifecycle;
using MapExpansions.Source;
using MapExpansions.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;
using static MapExpansions.Tests.PipelineWorld;
using static MapExpansions.Tests.StateRulesTests;
using Object = UnityEngine.Object;
using Property = Il2CppScheduleOne.Property.Property;

namespace MapExpansions.Tests;

/// <summary>Switching world states (carry, reverse removal, recovery, the save and property-load blocks) and NPCs on the mod's nav links.</summary>
public class StateSwitchTests
{
    /// <summary>
    /// Home's empty grid, which the extension tile (5,0) is added to and taken from.
    /// </summary>
    private static Grid Yard;

    // The rules world plus templates "Shed" and "Hut", property "home" with an empty grid, and walkable floor 40 m
    // square at height 0 around the origin.
    private static void World(Scene scene)
    {
        StateRulesTests.World(scene);
        Cube("Shed", new Vector3(0, 0.5f, 60), Vector3.one);
        Cube("Hut", new Vector3(5, 0.5f, 60), Vector3.one);
        var home = new GameObject("Home").AddComponent<Property>();
        home.PropertyCode = "home";
        Yard = new GameObject("Yard").AddComponent<Grid>();
        Yard.transform.SetParent(home.transform, false);
        home.Grids.Add(Yard);
        NavMesh.AddNavMeshData(Floor(40));
    }

    private static void Start(params WorldStateDefinition[] states) => StateRulesTests.Start(World, states);

    private static WorldStateDefinition Built(string id, params string[] copies)
    {
        var state = new WorldStateDefinition { Id = id, Rules = { Rule(ObjectEffect.Cut, "Wall", Hole) } };
        // Each copy is placed at an x equal to its name's length, so Shed goes to 4 and Hut to 3,
        // at height 0.5 and z 70.
        foreach (var copy in copies) state.Copies.Add(new CopyDefinition(copy, copy, null, new LocalPoint(copy.Length, 0.5f, 70)));
        state.PropertyExtensions.Add(new PropertyExtensionDefinition { Id = "yard", PropertyCode = "home", Tiles = { new GridCoordinate(5, 0) } });
        return state;
    }

    /// <summary>
    /// Returns null when no placed copy has that id.
    /// </summary>
    private static GameObject Copy(string id) => MainCopies.All.SingleOrDefault(p => p.Built.Def.Id == id)?.Built.Local;

    private static WorldStateDefinition Remove(string id) => new() { Id = id, Rules = { Rule(ObjectEffect.Remove, "Lamp") } };

    /// <summary>
    /// Its move names a path with no object, so applying this state fails.
    /// </summary>
    private static WorldStateDefinition Bad => new() { Id = "bad", Moves = { new ObjectMoveDefinition { Id = "gone", Path = "Nowhere" } } };

    [Fact]
    public void SwitchingCarriesUnchangedCopiesCutsAndExtensionsAndRemovesTheRestInReverseOrder()
    {
        var a = Built("a", "Shed", "Hut");
        a.Rules.Add(Rule(ObjectEffect.Remove, "Lamp"));
        // Both moves of the crate add up: from (30, 0.5, 0), where state b leaves it, to (33, 0.5,
        // 5).
        a.Moves.AddRange([new() { Id = "on", Path = "Crate", Offset = new Vector3(0, 0, 5) }, new() { Id = "up", Path = "Crate", Offset = new Vector3(3, 0, 0) }]);
        Start(a, Built("b", "Shed"));
        try
        {
            Select("a");
            var (shed, hut, slabs, tile) = (Copy("Shed"), Copy("Hut"), Object.FindObjectsOfType<BoxCollider>().Where(b => b.name.Contains("slab")).ToList(), Yard.GetTile(new Coordinate(5, 0)));
            Assert.True(shed != null && hut != null && tile != null && slabs.Count > 0);
            Assert.Equal(new Vector3(33, 0.5f, 5), Find("Crate").position);

            // Shed, the cut on Wall and tile (5,0) are identical in both states and stay. Hut, the
            // lamp removal and the moves belong only to a and are undone.
            Select("b");
            Assert.True(TestHost.Logged("kept 1 copies, 1 cuts, 1 extensions"));
            Assert.Same(shed, Copy("Shed"));
            Assert.True(shed != null && hut == null && Copy("Hut") == null);
            Assert.All(slabs, s => Assert.True(s != null && s.enabled && s.gameObject.activeInHierarchy));
            Assert.Same(tile, Yard.GetTile(new Coordinate(5, 0)));
            Assert.True(tile != null);
            Assert.Equal(new Vector3(30, 0.5f, 0), Find("Crate").position);
            Assert.True(Find("Lamp").GetComponent<Collider>().enabled);

            // Selecting null removes everything, so Wall's collider, which was cut while a state
            // stood, is enabled again.
            Select(null);
            Assert.True(shed == null && tile == null && Yard.GetTile(new Coordinate(5, 0)) == null);
            Assert.All(slabs, s => Assert.True(s == null));
            Assert.True(Find("Wall").GetComponent<BoxCollider>().enabled);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void AFailedTransitionRestoresThePreviousStateAndPropertyLoadingGoesOn()
    {
        Start(Remove("a"), Bad);
        try
        {
            Select("a");
            Assert.False(MapExpansionsApi.SelectWorldState("rules", "bad", out var error));
            Assert.Contains("no main-world object at 'Nowhere'", error);
            Assert.True(TestHost.Logged("'rules' restored previous state 'a' after the failed transition"));
            Assert.Equal("a", WorldStates.ActiveState("rules"));
            // Lamp's renderer stays off because the restored state is a, whose remove rule applies
            // again.
            Assert.False(Find("Lamp").GetComponent<MeshRenderer>().enabled);
            var loader = new PropertyLoader();
            loader.Load("slot");
            // The property loader runs normally because the restored state counts as applied.
            Assert.Equal(["slot"], loader.Loaded);
            Assert.True(WorldStates.IsApplied("rules"));
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void AStateThatCannotBeRestoredStaysBrokenAndBlocksSavingAndPropertyLoadingUntilASelectionStands()
    {
        Start(Remove("a"), Bad);
        try
        {
            var saves = new GameObject("Saves").AddComponent<SaveManager>();
            Select("a");
            // Destroying Lamp means state a cannot be applied again after bad fails.
            Object.DestroyImmediate(Find("Lamp").gameObject);
            Assert.False(MapExpansionsApi.SelectWorldState("rules", "bad", out var error));
            Assert.Contains("previous state restoration failed, the state stays broken", error);
            Assert.Null(WorldStates.ActiveState("rules"));
            saves.Save("slot");
            Assert.Equal(0, saves.SavesWritten);
            Assert.True(TestHost.Logged("save blocked: required world state failed"));
            var loader = new PropertyLoader();
            Assert.Throws<InvalidOperationException>(() => loader.Load("slot"));
            Assert.Throws<InvalidOperationException>(() => loader.Load(new PropertyData { PropertyCode = "home" }, "slot"));
            Assert.Empty(loader.Loaded);

            // Clearing the selection lifts the block, and the next save is written.
            Select(null);
            saves.Save("slot");
            Assert.Equal(1, saves.SavesWritten);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void AnNpcOnASeamOfTheModIsWalkedAcrossAndWarnedOnceWhenItPaces()
    {
        var walk = new WorldStateDefinition { Id = "walk", NavigationBounds = new Bounds(new Vector3(0, 1, 0), new Vector3(10, 2, 10)),
            NavigationProbes = { new Vector3(5, 0, 0), new Vector3(-5, 0, 0) }, NavigationExistingFloor = { new Bounds(new Vector3(0, -0.4f, 0), new Vector3(10, 1, 10)) } };
        Start(walk);
        try
        {
            Select("walk");
            // One link per probe gives two nav links, and both are removed when the selection is
            // cleared.
            Assert.Equal(2, NavLinks.Count);
            NavMesh.AddLink(new NavMeshLinkData { startPosition = new Vector3(0, 0, 10), endPosition = new Vector3(0, 0, 12), width = 1, bidirectional = true });
            // The NPC's movement gets its agent assigned directly, so the mod's link handling and
            // the ladder count can act on it.
            NavMeshAgent Npc(string name, Vector3 at, Vector3 to)
            {
                var agent = new GameObject(name).AddComponent<NavMeshAgent>();
                agent.gameObject.AddComponent<NPCMovement>()._agent = agent;
                agent.transform.position = at;
                agent.destination = to;
                return agent;
            }
            var walker = Npc("Walker", new Vector3(4, 0, 0), new Vector3(10, 0, 0));
            var climber = Npc("Climber", new Vector3(0, 0, 10), new Vector3(0, 0, 20));
            HostRuntime.RunFrame();
            // The game's own link is climbed at once; ours is walked, a step a frame.
            Assert.Equal(1, climber.GetComponent<NPCMovement>().LaddersClimbed);
            // One frame moves the walker only a small step across the mod's link; the crossing
            // later ends at exactly (6, 0, 0), with no ladder climbed.
            Assert.InRange(walker.transform.position.x, 4.01f, 4.2f);
            Assert.True(HostRuntime.RunUntil(() => TestHost.Logged("Walker crossed a seam for the first time"), 60));
            Assert.Equal(new Vector3(6, 0, 0), walker.transform.position);
            Assert.Equal(0, walker.GetComponent<NPCMovement>().LaddersClimbed);

            // Back and forth toward one goal: entered toward an end, then carried on with the goal between both ends.
            int Warnings() => HostRuntime.LogLines.Count(l => l.Contains("Walker crossed the seam") && l.Contains("back and forth"));
            // Each pass heads toward one end, then moves the goal to (5, 0, 3), between both ends.
            // Passes 2 to 5 log nothing, and from pass 6 on exactly one warning stands, so it is
            // given only once.
            for (var crossing = 2; crossing <= 8; crossing++)
            {
                walker.destination = new Vector3(crossing % 2 == 0 ? 0 : 10, 0, 0);
                HostRuntime.RunFrame();
                walker.destination = new Vector3(5, 0, 3);
                Assert.True(HostRuntime.RunUntil(() => !walker.isOnOffMeshLink, 60));
                Assert.Equal(crossing < 6 ? 0 : 1, Warnings());
            }

            Select(null);
            Assert.Equal(0, NavLinks.Count);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void AFailedSeamTakesBackOnlyItsOwnLinks()
    {
        Start();
        try
        {
            var (a, b) = (new Vector3(4, 0, 0), new Vector3(6, 0, 0));
            var other = NavMesh.AddAgentType("Other").agentTypeID;
            // The first call registers one owned link for agent type 0, and that link survives the
            // second call's failure.
            var kept = NavLinks.AddOwned(a, b, 1, [0]);
            // Asking for agent 0 and the new agent type fails for lack of an endpoint for the
            // second. The links that call made for agent 0 are taken back, so the count stays at
            // 1.
            Assert.Contains("missing endpoint for agent " + other, Assert.Throws<InvalidOperationException>(() => NavLinks.AddOwned(a, b, 1, [0, other])).Message);
            Assert.Equal(1, NavLinks.Count);
            Assert.True(kept.Links.Single().valid);
            // Disposing the kept handle removes its link, and the count drops to zero.
            kept.Dispose();
            Assert.Equal(0, NavLinks.Count);
        }
        finally { TestHost.Leave(); }
    }
}
