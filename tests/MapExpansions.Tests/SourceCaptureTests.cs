/*
 * Tests source capture. A registered expansion that names a Source scene has that scene loaded and
 * captured in the menu a configured number of times, and game loads are held back until the
 * capture is done. Captured objects stay under one inactive root, with pay-phone paths, nav meshes
 * and characters recorded. A SourceCharacter then dresses the matching NPC in the placed content
 * and puts its look back whenever the game re-dresses it. StripVisual cuts a copy down to
 * renderers, mesh filters, LOD groups and lights. Every test leaves its TestHost in a finally
 * block.
 */
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.Persistence;
using MapExpansions.Lifecycle;
using MapExpansions.Source;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

namespace MapExpansions.Tests;

public class SourceCaptureTests
{
    /// <summary>An NPC named <paramref name="name"/> wearing <paramref name="look"/> in its data; with an avatar unless told.</summary>
    private static NPC Character(string name, Appearance look, Transform parent = null, bool avatar = true)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        var npc = go.AddComponent<NPC>();
        npc.ID = name.ToLowerInvariant();
        npc.Data = look == null ? null : new BaseNPCDataObject { Appearance = look };
        if (avatar)
        {
            npc.Avatar = go.AddComponent<Avatar>();
            npc.Avatar.Appearance = go.AddComponent<AvatarAppearance>();
        }
        return npc;
    }

    /// <summary>
    /// Each call creates its own naked appearance, one-piece outfit and 2×2 impostor texture, so
    /// tests can tell two looks apart by reference.
    /// </summary>
    private static Appearance Look() => new()
    {
        DefaultAppearance = new AppearanceAsset { Appearance = new NakedAppearance() },
        DefaultOutfit = new Outfit { Pieces = { new SerializedAvatarObject() } },
        Impostor = new Texture2D(2, 2),
    };

    /// <summary>A clean host with the game's load manager in the menu, capturing <paramref name="cycles"/> times.</summary>
    private static void StartWithCycles(int cycles)
    {
        TestHost.Start(menu: _ => new GameObject("LoadManager").AddComponent<LoadManager>());
        // Sets how many times each source scene is loaded and captured; the tests count one log
        // line or one scene visit per cycle.
        MelonPreferences.GetEntry<int>("MapExpansions", "CaptureCycles").Value = cycles;
    }

    [Fact]
    public void MenuCapturesTheSourceCycleTimesAndStartsOnlyTheNewestDeferredLoadAfter()
    {
        StartWithCycles(3);
        try
        {
            HostRuntime.RegisterScene("Yard", _ =>
            {
                var shed = new GameObject("Shed");
                new GameObject("Door").transform.SetParent(shed.transform, false);
                new GameObject("Phone").AddComponent<PayPhone>().transform.SetParent(shed.transform, false);
                new GameObject("Ground").AddComponent<NavMeshSurface>().navMeshData = new NavMeshData();
                Character("Vendor", Look());
            });
            Assert.True(MapExpansionsApi.Register(new ExpansionDefinition { Id = "yard", Source = "Yard" }));
            HostRuntime.LoadScene("Menu");
            var loads = LoadManager.Instance;
            // Both loads arrive before the capture is done. The later LoadAsClient replaces the
            // deferred StartGame, so exactly one load starts, as a client of "7656" with no save
            // info.
            loads.StartGame(new SaveInfo { SavePath = "slot1" }, false, true);
            loads.LoadAsClient("7656");
            Assert.Equal(0, loads.LoadsStarted);
            Assert.True(HostRuntime.RunUntil(() => loads.LoadsStarted > 0));
            HostRuntime.RunFrames(5);

            Assert.Equal(3, HostRuntime.LogLines.Count(l => l.Contains("source: scene 'Yard' captured (cycle")));
            Assert.Equal((1, "7656", (SaveInfo)null), (loads.LoadsStarted, loads.ClientHostId, loads.ActiveSaveInfo));
            Assert.True(TestHost.Logged("LoadAsClient replaces an earlier deferred load"));
            // The scene is gone; its objects stay, inactive, below one root that outlives it.
            var yard = SourceCapture.Captured("Yard");
            Assert.False(SceneManager.GetSceneByName("Yard").IsValid());
            Assert.Single(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "MapExpansions.Source.Yard");
            Assert.False(yard.Root.activeSelf);
            // Door and Phone stay under Shed, so the root's children are the scene's three
            // top-level objects in their order.
            Assert.Equal(new[] { "Shed", "Ground", "Vendor" }, Enumerable.Range(0, yard.Root.transform.childCount).Select(i => yard.Root.transform.GetChild(i).name));
            Assert.Equal("Shed/Phone", yard.PayPhones.Single().Path);
            // Indices walk the path by child index: Shed is child 0 of the root, and Phone is
            // child 1 of Shed, after Door.
            Assert.Equal(new[] { 0, 1 }, yard.PayPhones[0].Indices);
            Assert.Single(yard.NavMeshes);
            // The captured nav-mesh surface is kept but disabled.
            Assert.False(yard.Root.GetComponentInChildren<NavMeshSurface>(true).enabled);
            Assert.Equal("vendor", yard.Characters.Single().Id);

            // Once the capture is done, a load passes at once.
            loads.StartGame(new SaveInfo(), true, true);
            Assert.Equal(2, loads.LoadsStarted);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void CaptureGoesOnPastAMissingSceneWarnsOfAChangingOneAndIsNotRestartedWhileBusy()
    {
        StartWithCycles(2);
        try
        {
            var visits = 0;
            HostRuntime.RegisterScene("Shifting", _ =>
            {
                // Each visit creates one more walker than the last, so the two cycles capture 1
                // and then 2 characters and their results differ.
                for (var i = 0; i <= visits; i++) Character("Walker" + i, null);
                visits++;
            });
            MapExpansionsApi.Register(new ExpansionDefinition { Id = "lost", Source = "Nowhere" });
            MapExpansionsApi.Register(new ExpansionDefinition { Id = "shifting", Source = "Shifting" });
            HostRuntime.LoadScene("Menu");
            var loads = LoadManager.Instance;
            loads.StartGame(new SaveInfo(), false, true);
            // Initializing the menu again during the capture is refused as already running; visits
            // ending at 2 shows that no second run loaded the scene.
            HostRuntime.Mods.Single().OnSceneWasInitialized(0, "Menu");
            Assert.True(HostRuntime.RunUntil(() => !SourceCapture.Busy));
            HostRuntime.RunFrames(3);

            Assert.True(TestHost.Logged("source: a capture is already running"));
            Assert.Equal(2, visits);
            // The missing scene fails once in each cycle, yet the capture goes on to the other
            // scene.
            Assert.Equal(2, HostRuntime.LogLines.Count(l => l.Contains("scene 'Nowhere' cannot be loaded")));
            Assert.True(TestHost.Logged("source: scene 'Shifting' captured differently from the cycle before"));
            Assert.Equal(1, loads.LoadsStarted);

            TestHost.EnterMain();
            // On entering main, the expansion whose scene never loaded is not placed, while the
            // changing one still gets a build.
            Assert.True(TestHost.Logged("build: 'lost' could not be placed"));
            Assert.NotNull(BuildPipeline.Get("shifting"));
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void PlacedSourceCharacterKeepsItsCapturedLookWhenTheGameReDressesIt()
    {
        AvatarAppearance passer = null;
        // Passer is created in the main world with no look, as a control for an avatar the mod did
        // not place.
        TestHost.Start(main: _ => passer = Character("Passer", null).Avatar.Appearance);
        try
        {
            var look = Look();
            HostRuntime.RegisterScene("Plaza", _ => Character("Vendor", look));
            MapExpansionsApi.Register(new ExpansionDefinition { Id = "plaza", Source = "Plaza", At = new LocalPoint(new Vector3(50, 0, 0)) });
            HostRuntime.LoadScene("Menu");
            Assert.True(HostRuntime.RunUntil(() => !SourceCapture.Busy));
            TestHost.EnterMain();

            // Searches inactive children too, since placed content may hold the NPC inactive.
            var npc = BuildPipeline.Get("plaza").Content.GetComponentInChildren<NPC>(true);
            var worn = npc.Avatar.Appearance;
            Assert.Same(look.DefaultAppearance.Appearance, worn.Naked);
            Assert.Same(look.DefaultOutfit.Pieces, worn.Worn);
            Assert.Same(look.Impostor, npc.Avatar.ImpostorTexture);

            // Three re-dresses, one naked appearance and two outfit overloads, are each undone and
            // each logged, which gives three log lines.
            worn.ApplyNakedAppearance(new NakedAppearance());
            worn.ApplyOutfit(new Outfit());
            worn.ApplyOutfit(new Il2CppSystem.Collections.Generic.List<SerializedAvatarObject>());
            Assert.Same(look.DefaultAppearance.Appearance, worn.Naked);
            Assert.Same(look.DefaultOutfit.Pieces, worn.Worn);
            Assert.Equal(3, HostRuntime.LogLines.Count(l => l.Contains("the look of 'vendor' is put back")));

            // Another avatar keeps what the game gives it.
            var other = new NakedAppearance();
            passer.ApplyNakedAppearance(other);
            Assert.Same(other, passer.Naked);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void DressPlacedFindsItsNpcByIdWhereItHasOneThenByNameSkipsWhatItCannotDressAndForgetsDestroyedNpcs()
    {
        TestHost.Start();
        try
        {
            var (look, other) = (Look(), Look());
            var content = new GameObject("Content").transform;
            var (first, second, vendor) = (Character("Porter", null, content), Character("Porter", null, content), Character("Vendor", null, content));
            var (guard, sweeper) = (Character("Guard", null, content), Character("Sweeper", null, content));
            (first.ID, second.ID, vendor.ID, guard.ID, sweeper.ID) = ("porter-1", "porter-2", "stall", "", "");
            Character("Mute", null, content, avatar: false);
            var sources = new[] { Character("Porter", look), Character("Porter", other), Character("Vendor", look), Character("Guard", look), Character("Sweeper", other),
                Character("Mute", look), Character("Blank", null), Character("Gone", look) };
            (sources[0].ID, sources[1].ID, sources[3].ID, sources[4].ID) = ("porter-2", "porter-1", "", "");
            // Characters are taken from the sources before the placed Blank exists. Blank is added
            // afterwards, so the only reason it goes undressed is that no look was captured.
            var characters = sources.Select(SourceCharacter.Of).ToList();
            Character("Blank", null, content);
            foreach (var c in characters) c.DressPlaced(content.gameObject);

            // Each porter wears the look of its own id; the vendor, whose id matches none, and the guard and sweeper, who have none, that of their names.
            Assert.Equal([other.DefaultAppearance.Appearance, look.DefaultAppearance.Appearance, look.DefaultAppearance.Appearance, look.DefaultAppearance.Appearance, other.DefaultAppearance.Appearance],
                new[] { first, second, vendor, guard, sweeper }.Select(n => n.Avatar.Appearance.Naked));
            Assert.True(TestHost.Logged("character 'mute' ('Mute') is not dressed: its NPC has no avatar appearance"));
            Assert.True(TestHost.Logged("character 'blank' ('Blank') is not dressed: no look was captured"));
            Assert.True(TestHost.Logged("character 'gone' ('Gone') is not dressed: no NPC of that id or name in the placed content"));

            var appearance = first.Avatar.Appearance;
            // DestroyImmediate removes only the NPC component. Its appearance then keeps whatever
            // is applied, which shows the look is no longer held for a destroyed NPC.
            Object.DestroyImmediate(first);
            var given = new NakedAppearance();
            appearance.ApplyNakedAppearance(given);
            Assert.Same(given, appearance.Naked);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void StripVisualKeepsRenderersInOrderLodGroupsAndLightsAndDropsTheRestAtOnce()
    {
        TestHost.Start();
        try
        {
            var copy = new GameObject("Kiosk");
            copy.AddComponent<MeshFilter>();
            var body = copy.AddComponent<MeshRenderer>();
            copy.AddComponent<BoxCollider>();
            copy.AddComponent<NetworkObject>();
            var sign = new GameObject("Sign");
            sign.transform.SetParent(copy.transform, false);
            var skin = sign.AddComponent<SkinnedMeshRenderer>();
            var lods = sign.AddComponent<LODGroup>();
            sign.AddComponent<PayPhone>();
            var lamp = new GameObject("Lamp");
            lamp.transform.SetParent(sign.transform, false);
            var light = lamp.AddComponent<Light>();
            var glow = lamp.AddComponent<MeshRenderer>();

            // Three components go: the box collider, the network object and the pay phone. The
            // mesh filter, the three renderers in hierarchy order, the LOD group and the light
            // remain.
            SourceCapture.StripVisual(copy);

            Assert.Equal(new Renderer[] { body, skin, glow }, copy.GetComponentsInChildren<Renderer>(true));
            Assert.NotNull(copy.GetComponent<MeshFilter>());
            Assert.Same(lods, copy.GetComponentInChildren<LODGroup>(true));
            Assert.Same(light, copy.GetComponentInChildren<Light>(true));
            Assert.Empty(copy.GetComponentsInChildren<NetworkObject>(true));
            Assert.Empty(copy.GetComponentsInChildren<Collider>(true));
            Assert.Empty(copy.GetComponentsInChildren<MonoBehaviour>(true));
            Assert.True(TestHost.Logged("source: 'Kiosk' stripped to its visuals, 3 components removed"));
        }
        finally { TestHost.Leave(); }
    }
}
