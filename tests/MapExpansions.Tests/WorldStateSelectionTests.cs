/*
 * Checks registering expansions with world states, selecting states through MapExpansionsApi
 * before and after the Main world is placed, the WorldStateApplied event, layer sections read from
 * JSON, the carry plan, signatures that do not depend on culture, and validation. Host tests start
 * a world with one crate at (1,0,0), kept in the static crate field, then register definitions,
 * enter Main, and check where the crate ended up and what was logged. The other tests call
 * WorldStatePlan, WorldStateSignatures, Layers and WorldStates.Validate directly, with no scene.
 * Host tests always leave in finally, so no registered expansion or subscriber carries over.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using MapExpansions.Lifecycle;
using MapExpansions.World;
using UnityEngine;
using Xunit;

namespace MapExpansions.Tests;

/// <summary>Registering expansions, selecting their world states and the applied event, and layers; and the rules they rest on.</summary>
public class WorldStateSelectionTests
{
    /// <summary>
    /// Set again by every StartWithCrate call, so At always reads the crate of the current world.
    /// </summary>
    private static Transform crate;

    /// <summary>A Main world with one crate at (1,0,0), which the states below move.</summary>
    private static void StartWithCrate() => TestHost.Start(_ => (crate = new GameObject("Crate").transform).position = new Vector3(1, 0, 0));

    /// <summary>
    /// Selecting the state moves Crate from (1,0,0) by the offset, and clearing the state puts it
    /// back. For example, Lift("s", Vector3.up) gives (1,1,0).
    /// </summary>
    private static WorldStateDefinition Lift(string id, Vector3 offset) =>
        new() { Id = id, Moves = { new ObjectMoveDefinition { Id = "lift", Path = "Crate", Offset = offset } } };

    /// <summary>
    /// Uses Unity's Vector3 ==, which tolerates tiny float error, and puts the actual position in
    /// the failure message.
    /// </summary>
    private static void At(float x, float y, float z) => Assert.True(crate.position == new Vector3(x, y, z), $"crate at {crate.position}");

    [Fact]
    public void RegisteringRejectsBadStatesAndOnlyARegisteredStateCanBeSelected()
    {
        StartWithCrate();
        try
        {
            // "good" registers. "bad" is rejected as a whole, even though its state "s" is fine,
            // because one move of state "t" has no path.
            Assert.True(MapExpansionsApi.Register(new ExpansionDefinition { Id = "good", WorldStates = { Lift("s", Vector3.up) } }));
            var bad = new ExpansionDefinition { Id = "bad", WorldStates = { Lift("s", Vector3.up), new() { Id = "t", Moves = { new() { Id = "m" } } } } };
            Assert.False(MapExpansionsApi.Register(bad));
            Assert.True(TestHost.Logged("'bad' rejected: state 't' move 'm' needs a path"));
            // A repeated id and a missing id are both refused.
            Assert.False(MapExpansionsApi.Register(new ExpansionDefinition { Id = "good" }));
            Assert.False(MapExpansionsApi.Register(new ExpansionDefinition()));

            // Selecting a state of a rejected or unknown expansion fails with the same "unknown or
            // rejected" error. An unknown state of a known expansion fails with its own error.
            Assert.False(MapExpansionsApi.SelectWorldState("bad", "s", out var error));
            Assert.Contains("unknown or rejected", error);
            Assert.False(MapExpansionsApi.SelectWorldState("none", "s", out error));
            Assert.Contains("unknown or rejected", error);
            Assert.False(MapExpansionsApi.SelectWorldState("good", "t", out error));
            Assert.Contains("has no state 't'", error);
            // Once in Main, the rejected expansion has no pipeline, and selecting "s" lifts the
            // crate to (1,1,0).
            TestHost.EnterMain();
            Assert.Null(BuildPipeline.Get("bad"));
            Assert.True(MapExpansionsApi.SelectWorldState("good", "s", out error), error);
            At(1, 1, 0);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void AStateSelectedBeforeMainWaitsIsAppliedWhenPlacedAndAThrowingSubscriberIsContained()
    {
        var heard = new List<(string, string)>();
        Action<string, string> thrower = (_, _) => throw new InvalidOperationException("subscriber boom");
        Action<string, string> listener = (id, state) => heard.Add((id, state));
        // The thrower is added before the listener, so the test shows that a subscriber that
        // throws does not keep a later subscriber from hearing the event.
        MapExpansionsApi.WorldStateApplied += thrower;
        MapExpansionsApi.WorldStateApplied += listener;
        StartWithCrate();
        try
        {
            Assert.True(MapExpansionsApi.Register(new ExpansionDefinition { Id = "gate", WorldStates = { Lift("open", new Vector3(0, 3, 0)) } }));
            // On the Menu scene the selection is accepted but held back: it is logged as waiting,
            // and no event fires.
            HostRuntime.LoadScene("Menu");
            Assert.True(MapExpansionsApi.SelectWorldState("gate", "open", out var error), error);
            Assert.True(TestHost.Logged("'gate' selected 'open', waiting for world placement"));
            Assert.Empty(heard);

            // Entering Main applies the held selection: the crate rises to (1,3,0), the event is
            // heard once, and the thrower's failure is logged rather than escaping.
            TestHost.EnterMain();
            At(1, 3, 0);
            Assert.Equal([("gate", "open")], heard);
            Assert.True(WorldStates.IsApplied("gate"));
            Assert.True(TestHost.Logged("a WorldStateApplied subscriber failed for 'gate/open'"));

            // Selecting null clears the state: the crate returns to (1,0,0), and the event reports
            // a null state.
            Assert.True(MapExpansionsApi.SelectWorldState("gate", null, out error), error);
            At(1, 0, 0);
            Assert.Null(WorldStates.ActiveState("gate"));
            Assert.Equal(("gate", null), heard[^1]);
        }
        finally
        {
            // The event is static, so leaving these handlers subscribed would affect later tests.
            MapExpansionsApi.WorldStateApplied -= thrower;
            MapExpansionsApi.WorldStateApplied -= listener;
            TestHost.Leave();
        }
    }

    [Fact]
    public void TheLayerNamedWithUseLayerIsReadAtBuildAndABreakingSectionKeepsThePreviousForm()
    {
        StartWithCrate();
        try
        {
            // The layer comes from the test assembly's resource selection.layer.json and is read
            // when Main is built. The assertions show that its "open" section changes the lift to
            // (1,7,0), while its "shut" section is refused.
            var open = Lift("open", Vector3.up).UseLayer(typeof(WorldStateSelectionTests).Assembly, "selection.layer.json");
            Assert.True(MapExpansionsApi.Register(new ExpansionDefinition { Id = "layered", WorldStates = { open, Lift("shut", new Vector3(0, 0, 2)) } }));
            HostRuntime.LoadScene("Menu");
            Assert.True(MapExpansionsApi.SelectWorldState("layered", "open", out var error), error);
            TestHost.EnterMain();
            At(1, 7, 0);
            // The refused section leaves "shut" with its declared offset of (0,0,2), which the
            // later selection confirms.
            Assert.True(TestHost.Logged("'layered' state 'shut' with its layer section breaks the rules of a state, so it keeps its previous form: state 'shut' move 'pathless' needs a path"));
            Assert.True(TestHost.Logged("'layered' states resolved, 1 with a layer section, 1 kept their previous form"));
            Assert.True(MapExpansionsApi.SelectWorldState("layered", "shut", out error), error);
            At(1, 0, 2);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void TheCarryPlanKeepsOnlyUnchangedPartsWhoseCarriersStay()
    {
        // Each pair of lists is given as a previous plan and then the current definitions, with
        // each item's signature, carriers and damaged flag.
        WorldStatePlan.Copy C(string id, string sig) => new(id, sig);
        WorldStatePlan.Extension E(string id, string sig, bool damaged = false, params string[] carriers) => new(id, sig, carriers, damaged);
        var (extensions, copies) = WorldStatePlan.Plan(
            [E("same", "1", false, "kept"), E("onRebuilt", "2", false, "changed"), E("onDefinition", "3", false, "definitionCopy"),
             E("damaged", "4", true), E("changedSig", "5"), E("onGone", "6", false, "gone"), E("unsigned", null)],
            [C("kept", "k"), C("changed", "c"), C("gone", "g"), C("unsigned", null)],
            [E("same", "1"), E("onRebuilt", "2"), E("onDefinition", "3"), E("damaged", "4"), E("changedSig", "5b"), E("onGone", "6"), E("unsigned", null)],
            [C("kept", "k"), C("changed", "c2"), C("unsigned", null)]);
        // Only "kept" keeps both its signature and its presence. "changed" has a new signature,
        // "gone" is missing from the current copies, and "unsigned" has no signature.
        Assert.Equal(["kept"], copies);
        // "same" keeps its signature and its carrier "kept" stays. "onDefinition" is carried by a
        // copy outside the copy lists. Damaged, re-signed, unsigned extensions, and those on a
        // changed or gone carrier, are dropped. Order() sorts the result so the comparison does
        // not depend on enumeration order.
        Assert.Equal(["onDefinition", "same"], extensions.Order());
    }

    [Fact]
    public void SignaturesAndStableGuidsAreTheSameInEveryCultureAndFollowTheContent()
    {
        // A fractional position, yaw and width would print as "1,5" under de-DE if the formatting
        // followed the current culture, so comparing the two runs catches any such formatting.
        var copy = new CopyDefinition("c", "Crate", null, new LocalPoint(new Vector3(1.5f, 0, -2.25f), 90.5f)) { Scale = 1.25f }.Block(Vector3.zero, Vector3.one);
        var extension = new PropertyExtensionDefinition { Id = "x", PropertyCode = "P", Tiles = { new GridCoordinate(1, 2) },
            Surfaces = { new() { Id = "a", CopyId = "c" }, new() { Id = "b", CopyId = "c" }, new() { Id = "s" } } };
        var rule = new ObjectRule { Effect = ObjectEffect.Paint, Name = "Ground", PaintLayer = "dirt", PaintWidth = 0.5f, PaintPath = { new Vector2(1.5f, 2) } };
        string Texts() => WorldStateSignatures.Of(copy) + "|" + WorldStateSignatures.Of(extension) + "|" + rule.MadeId();
        var saved = CultureInfo.CurrentCulture;
        string invariant, german;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            invariant = Texts();
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            german = Texts();
        }
        finally { CultureInfo.CurrentCulture = saved; }
        Assert.Equal(invariant, german);
        Assert.Contains("(1.5,0,-2.25)@90.5", invariant);
        Assert.Contains("paint 'dirt' width 0.5 strength 1 path [(1.5,2)]", invariant);
        // Surfaces "a" and "b" both name copy "c" and "s" names none, so the carriers reduce to
        // the single "c".
        Assert.Equal(["c"], WorldStateSignatures.Carriers(extension));

        var before = WorldStateSignatures.Of(copy);
        // Changing a box material changes the copy's signature. Cut and CutCollision rules with
        // the same name also sign differently.
        copy.Boxes[0].Material = "m";
        Assert.NotEqual(before, WorldStateSignatures.Of(copy));
        Assert.NotEqual(WorldStateSignatures.OfRule(new ObjectRule { Effect = ObjectEffect.Cut, Name = "A" }),
            WorldStateSignatures.OfRule(new ObjectRule { Effect = ObjectEffect.CutCollision, Name = "A" }));

        // Guids differ when only the middle part differs, here "dock" against "dock-parking".
        Assert.NotEqual(Places.StableGuid("e", "dock", "x/d"), Places.StableGuid("e", "dock-parking", "x/d"));
    }

    [Fact]
    public void ALayerSectionMergesPartsByIdAndLeavesTheDeclaredStateAlone()
    {
        var declared = new WorldStateDefinition
        {
            Id = "s", NavigationAgents = { "a", "b" },
            Copies = { new CopyDefinition("a", "Crate", null, default).Block(Vector3.zero, Vector3.one) },
            Moves = { new() { Id = "gone", Path = "X" }, new() { Id = "stay", Path = "Y" } },
            Rules = { new ObjectRule { Effect = ObjectEffect.Hide, Name = "Lamp" } },
        };
        var def = new ExpansionDefinition { Id = "merge", WorldStates = { declared } };
        // The section replaces NavigationAgents, removes "gone", moves copy "a" and adds a box
        // whose Min and Max are swapped, and adds a new copy.
        var section = JsonNode.Parse("""
            { "NavigationAgents": ["walker"], "Moves": [ { "Id": "gone", "Remove": true } ],
              "Copies": [ { "Id": "a", "At": [1, 2, 3, 90], "Boxes": [ { "Kind": "Block", "Box": { "Min": [2, 2, 2], "Max": [0, 0, 0] } } ] },
                          { "Id": "new", "Template": "Crate" } ] }
            """)!;
        // The rule is matched by the MadeId of the declared rule, so the section renames it
        // instead of adding a second rule.
        section["Rules"] = new JsonArray(new JsonObject { ["Id"] = declared.Rules[0].MadeId(), ["Name"] = "Lamp2" });
        var scratch = new Layers.State();
        var state = Layers.ResolveState(def, declared, section, scratch);

        Assert.Equal(["walker"], state.NavigationAgents);
        Assert.Equal(["stay"], state.Moves.Select(m => m.Id));
        Assert.Equal(["a", "new"], state.Copies.Select(c => c.Id));
        Assert.True(state.Copies[0].At.Position == new Vector3(1, 2, 3) && state.Copies[0].At.Yaw == 90);
        // Boxes without ids are numbered per kind, and the swapped corners come back ordered from
        // (0,0,0) to (2,2,2).
        Assert.Equal(["Block0", "Block1"], state.Copies[0].Boxes.Select(b => b.Id));
        Assert.True(state.Copies[0].Boxes[1].Box.min == Vector3.zero && state.Copies[0].Boxes[1].Box.max == new Vector3(2, 2, 2));
        Assert.True(state.Copies[1].Added && !state.Copies[0].Added);
        Assert.Equal("Lamp2", Assert.Single(state.Rules).Name);
        // The scratch State records the applied section under the state's id.
        Assert.True(scratch.Sections.ContainsKey("s"));
        // The declared state is untouched.
        Assert.Equal(["a", "b"], declared.NavigationAgents);
        Assert.Equal(2, declared.Moves.Count);
        Assert.Single(declared.Copies[0].Boxes);
        Assert.Equal("Lamp", declared.Rules[0].Name);

        // Each malformed section throws a FormatException whose message names the fault: an
        // unknown member, a removal of an absent id, a place with two numbers, or an unknown
        // effect name.
        foreach (var (json, message) in new[] { ("""{ "Nope": 1 }""", "has no member 'Nope'"),
                     ("""{ "Moves": [ { "Id": "x", "Remove": true } ] }""", "has no 'x' to remove"),
                     ("""{ "Copies": [ { "Id": "a", "At": [1, 2] } ] }""", "a place is [x, y, z] or [x, y, z, yaw]"),
                     ("""{ "Rules": [ { "Id": "r", "Effect": "Melt" } ] }""", "'Melt' is no ObjectEffect") })
            Assert.Contains(message, Assert.Throws<FormatException>(() => Layers.ResolveState(def, declared, JsonNode.Parse(json), null)).Message);
    }

    private static PropertyExtensionDefinition Ext(WorldStateDefinition s, string code = "P")
    {
        // Always returns the first extension, so a second call on the same state hands back the
        // one that was added first.
        s.PropertyExtensions.Add(new() { Id = "x", PropertyCode = code });
        return s.PropertyExtensions[0];
    }

    private static Bounds Box(Vector3 center, float size) => new(center, Vector3.one * size);

    /// <summary>
    /// Each row gives a name, an edit to a fresh definition "validate." + name holding the state
    /// "s", and a text that an error must contain, or null when the edit should pass. "valid" fills
    /// every checked part correctly at once.
    /// </summary>
    public static TheoryData<string, Action<ExpansionDefinition, WorldStateDefinition>, string> BadStates => new()
    {
        { "valid", (d, s) => { d.Copies.Add(new CopyDefinition("d", "T", null, default).Block(Vector3.zero, Vector3.one, "b"));
            Ext(s).Surfaces.Add(new() { Id = "f", CopyId = "d", BoxId = "b" });
            s.NavigationBounds = Box(Vector3.zero, 4); s.NavigationProbes.AddRange([Vector3.zero, Vector3.one]);
            s.NavigationAgents.Add("walker"); s.NavigationExistingFloor.Add(Box(Vector3.zero, 1)); s.WeatherCover.Add(Box(Vector3.zero, 2)); }, null },
        { "source", (d, s) => d.Source = "Scene", "switchable world states require Source=null" },
        { "state id", (d, s) => d.WorldStates.Add(new() { Id = "s" }), "world state has a missing or repeated id" },
        { "rule side", (d, s) => s.Rules.Add(new() { Name = "A", Side = WorldSide.Expansion }), "rule must select the main world" },
        { "rule repeat", (d, s) => s.Rules.AddRange([new() { Name = "A" }, new() { Name = "A" }]), "repeats rule 'Hide Main 'A'" },
        { "copy id", (d, s) => s.Copies.AddRange([new() { Id = "c" }, new() { Id = "c" }]), "missing or repeated copy id" },
        { "resource", (d, s) => s.Copies.Add(new() { Id = "c", Resource = "r" }), "resource copies require VisualOnly=true" },
        { "prefab", (d, s) => s.Copies.Add(CopyDefinition.OfPrefab("c", "item", default)), "prefabs require a network lifecycle" },
        { "template side", (d, s) => s.Copies.Add(new() { Id = "c", TemplateSide = WorldSide.Expansion }), "copy must use the main world" },
        { "extension", (d, s) => Ext(s, null), "property extension needs unique id and property code" },
        { "tiles", (d, s) => Ext(s).Tiles.AddRange([new(1, 1), new(1, 1)]), "repeats tile coordinates" },
        { "fixture", (d, s) => Ext(s).Fixtures.Add(new() { Id = "f", Path = "P" }), "fixture 'f' needs at least one tile" },
        { "panel", (d, s) => { s.Copies.Add(new CopyDefinition("c", "T", null, default).Panel(Vector3.zero, Vector3.one, "m"));
            Ext(s).Surfaces.Add(new() { Id = "f", CopyId = "c", BoxId = "Panel0" }); }, "a surface needs a block" },
        { "unknown copy", (d, s) => Ext(s).Surfaces.Add(new() { Id = "f", CopyId = "z" }), "which neither the state nor the definition has" },
        { "standalone", (d, s) => Ext(s).Surfaces.Add(new() { Id = "f" }), "standalone surface 'f' has invalid bounds" },
        { "dock slot", (d, s) => { var t = new WorldStateDefinition { Id = "t" }; d.WorldStates.Add(t); foreach (var (state, index) in new[] { (s, 1), (t, 2) })
            Ext(state).Docks.Add(new() { Id = "d", Index = index, At = new LocalPoint(Vector3.one) }); },
            "state 't' changes the permanent slot of dock 'x/d'" },
        { "agents", (d, s) => s.NavigationAgents.Add("walker"), "declares navigation agents without a navigation volume" },
        { "probes", (d, s) => { s.NavigationBounds = Box(Vector3.zero, 4); s.NavigationProbes.Add(Vector3.zero); }, "at least two doorway probes" },
        { "floor", (d, s) => { s.NavigationBounds = Box(Vector3.zero, 4); s.NavigationProbes.AddRange([Vector3.zero, Vector3.one]);
            s.NavigationExistingFloor.Add(Box(Vector3.one * 9, 1)); }, "existing floor boxes must be valid and lie in the navigation volume" },
        { "cover", (d, s) => s.WeatherCover.Add(Box(Vector3.zero, 0)), "weather cover boxes must be valid" },
    };

    [Theory]
    [MemberData(nameof(BadStates))]
    public void ValidateReportsEachBrokenRuleOfAState(string name, Action<ExpansionDefinition, WorldStateDefinition> edit, string expected)
    {
        var state = new WorldStateDefinition { Id = "s" };
        var def = new ExpansionDefinition { Id = "validate." + name, WorldStates = { state } };
        // Edits may change the definition as well as the state, as in the repeated "s" state,
        // Source, and the second state with its own dock slot.
        edit(def, state);
        var errors = WorldStates.Validate(def).ToList();
        // A null expectation requires no errors at all. Otherwise it is enough for one error to
        // contain the text, and other errors may also appear.
        if (expected == null)
            Assert.Empty(errors);
        else
            Assert.Contains(errors, e => e.Contains(expected));
    }
}
