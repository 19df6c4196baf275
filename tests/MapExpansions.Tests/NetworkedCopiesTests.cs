/*
 * Tests copies whose templates carry NetworkObject components, running either as host (server and
 * client) or as client only. Scene builders make a garage networked as a whole, lamps with
 * main-world and networked switches, and a yard of nested gates. The host registers each outermost
 * networked template as a spawnable prefab and spawns it at the copy's pose, while a client waits
 * for the host's spawn and binds to it. Copied lamps follow either a main-world switch or a copied
 * one.
 */
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppFishNet.Observing;
using Il2CppScheduleOne.Building.Doors;
using Il2CppScheduleOne.Misc;
using MapExpansions.World;
using UnityEngine;
using Xunit;
using static MapExpansions.Tests.CopiesTests;
using GameProperty = Il2CppScheduleOne.Property.Property;

namespace MapExpansions.Tests;

public class NetworkedCopiesTests
{
    /// <summary>A garage networked as a whole, with a networked door of an owned property nested in it.</summary>
    static void Garage(UnityEngine.SceneManagement.Scene _)
    {
        // Owned, so this property's doors are expected to come up unlocked in a copy.
        var barn = Go("Barn").AddComponent<GameProperty>();
        (barn.PropertyCode, barn.IsOwned) = ("barn", true);
        var garage = Go("Garage", null, new Vector3(30, 0, 0), true);
        // The garage root itself is networked, so the whole garage becomes one spawned part and no
        // local copy remains; the door's NetworkObject is nested inside it.
        garage.AddComponent<NetworkObject>().SceneId = 7;
        var door = Go("Door", garage.transform, new Vector3(0, 0, 1), true);
        door.AddComponent<NetworkObject>().SceneId = 8;
        door.AddComponent<PropertyDoorController>().Property = barn;
    }

    /// <summary>
    /// A snapshot of the objects the server has spawned so far.
    /// </summary>
    static NetworkObject[] Spawned() => InstanceFinder.ServerManager.Objects.Spawned.Values.ToArray();

    [Fact]
    public void NetworkedCopiesAreRegisteredSpawnedByTheHostAndStateCopiesReserved()
    {
        TestHost.Start(Garage);
        try
        {
            (InstanceFinder.IsServer, InstanceFinder.IsClient) = (true, true);
            var open = new WorldStateDefinition { Id = "open" };
            // The kiosk exists only in the open state, yet its prefab slot is taken from the
            // start, as the prefab count of 2 below shows.
            open.Copies.Add(new CopyDefinition("kiosk", "Garage", null, new LocalPoint(new Vector3(0, 0, 20))));
            var def = new ExpansionDefinition { Id = "docks", At = new LocalPoint(new Vector3(100, 0, 0)) };
            def.Copies.Add(new CopyDefinition("garage", "Garage", null, new LocalPoint(new Vector3(0, 0, 10))));
            def.WorldStates.Add(open);
            Assert.True(MapExpansionsApi.Register(def));
            TestHost.EnterMain();
            HostRuntime.RunFrame();

            // Networked as a whole: no local copy, one registered prefab spawned at the copy's pose, its owned door open.
            Assert.Equal(0, Copies.childCount);
            var prefabs = InstanceFinder.NetworkManager.SpawnablePrefabs;
            Assert.Equal(2, prefabs.GetObjectCount());      // the garage and the kiosk's reserved slot
            var garage = Assert.Single(Spawned());
            // The garage holds slot 0, which leaves slot 1 for the kiosk.
            Assert.Equal(0, garage.PrefabId);
            // The expansion origin (100, 0, 0) plus the copy's (0, 0, 10).
            Near(new Vector3(100, 0, 10), garage.transform.position);
            Assert.False(garage.GetComponentInChildren<PropertyDoorController>(true).IsLocked);

            // The state copy takes the slot reserved for it and leaves again with its state.
            Assert.True(MapExpansionsApi.SelectWorldState("docks", "open", out var error), error);
            HostRuntime.RunFrame();
            Assert.Equal(2, prefabs.GetObjectCount());
            var kiosk = Spawned().Single(n => n != garage);
            Assert.Equal(1, kiosk.PrefabId);
            Near(new Vector3(100, 0, 20), kiosk.transform.position);
            Assert.True(MapExpansionsApi.SelectWorldState("docks", null, out error), error);
            HostRuntime.RunFrame();
            // kiosk == null uses Unity's overloaded equality, which becomes true once the
            // despawned object has been destroyed.
            Assert.True(kiosk == null && Spawned().Single() == garage);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void AClientBindsTheHostsSpawnOfTheSamePrefabWithinHalfAUnit()
    {
        TestHost.Start(Garage);
        try
        {
            // Client only: nothing is spawned locally, so the part waits for a matching arrival
            // from the host.
            InstanceFinder.IsClient = true;
            Enter(new CopyDefinition("garage", "Garage", null, new LocalPoint(new Vector3(0, 0, 10))));
            var part = MainCopies.All.Single().Built.Parts.Single();
            var id = part.Template.GetComponent<NetworkObject>().PrefabId;
            var objects = InstanceFinder.ClientManager.Objects;
            // 0.6 units off on x, just beyond the half-unit binding radius.
            var far = objects.Arrive(1, 0, id, new Vector3(100.6f, 0, 10), Quaternion.identity);
            // Another prefab at the very spot, and the right one 0.6 u off, are passed over.
            InstanceFinder.NetworkManager.SpawnablePrefabs.AddObject(HostRuntime.NewAsset("Other").AddComponent<NetworkObject>());
            objects.Arrive(2, 0, (ushort)(id + 1), new Vector3(100, 0, 10), Quaternion.identity);
            // Neither the far match nor the wrong prefab at the exact spot is bound, even after
            // several frames.
            HostRuntime.RunFrames(3);
            Assert.Null(part.Instance);
            var near = objects.Arrive(3, 0, id, new Vector3(100.4f, 0, 10), Quaternion.identity);
            // 0.4 units off is within half a unit, so this arrival is bound; binding unlocks its
            // owned door, while the unbound far one keeps its lock.
            HostRuntime.RunFrames(60);
            Assert.Same(near, part.Instance);
            Assert.False(near.GetComponentInChildren<PropertyDoorController>(true).IsLocked);
            Assert.True(far.GetComponentInChildren<PropertyDoorController>(true).IsLocked);
        }
        finally { TestHost.Leave(); }
    }

    /// <summary>A switch of the main world, a street lamp with a glowing bulb, and a networked switch box.</summary>
    static void Lamps(UnityEngine.SceneManagement.Scene _)
    {
        var main = Go("Switch").AddComponent<ModularSwitch>();
        var lit = Shader.Find("Universal Render Pipeline/Lit");
        var lamp = Go("StreetLamp", null, new Vector3(40, 0, 0), true);
        lamp.AddComponent<Light>();
        var bulb = lamp.AddComponent<ToggleableLight>();
        bulb.lightSurfacesMeshes = new[] { lamp.GetComponent<MeshRenderer>() };
        (bulb.lightOnMat, bulb.lightOffMat) = (new Material(lit) { name = "Glow" }, new Material(lit) { name = "Dark" });
        var box = Go("SwitchBox", null, new Vector3(50, 0, 0), true);
        box.AddComponent<NetworkObject>().SceneId = 9;
        var boxSwitch = box.AddComponent<ModularSwitch>();
        (boxSwitch.isOn, boxSwitch.LightsToControl) = (true, new[] { bulb });
        // This saved switchedOff call reaches the main-world switch, which is why the copied box
        // must let go of it.
        boxSwitch.switchedOff.AddPersistentListener(main, "SetIsOn");
    }

    [Fact]
    public void CopiedLampsFollowAMainSwitchAndACopiedOneOnceItStands()
    {
        TestHost.Start(Lamps);
        try
        {
            (InstanceFinder.IsServer, InstanceFinder.IsClient) = (true, true);
            // lampA follows the main Switch, which starts off, and lampB follows the copied box,
            // which starts on, hence Dark(0) and Lit(1) below.
            Enter(new CopyDefinition("lampA", "StreetLamp", null, new LocalPoint(Vector3.zero)) { LightSwitch = "Switch" },
                new CopyDefinition("lampB", "StreetLamp", null, new LocalPoint(Vector3.right)) { LightSwitch = "copy:box" },
                new CopyDefinition("box", "SwitchBox", null, new LocalPoint(Vector3.back)));
            HostRuntime.RunFrames(15);
            // Lit and Dark check both the Light and the bulb material that the ToggleableLight
            // swaps.
            bool Lit(int i) => Copies.GetChild(i).GetComponent<Light>().enabled && Glow(i) == "Glow";
            bool Dark(int i) => !Copies.GetChild(i).GetComponent<Light>().enabled && Glow(i) == "Dark";
            string Glow(int i) => Copies.GetChild(i).GetComponent<MeshRenderer>().sharedMaterial.name;
            Assert.True(Dark(0) && Lit(1));
            // Turning the main switch on and the copied box off should swap the two lamps.
            UnityEngine.Object.FindObjectsOfType<ModularSwitch>().First(s => s.name == "Switch").SetIsOn(true);
            var copied = MainCopies.SwitchOfCopy("docks", "box");
            copied.SetIsOn(false);
            HostRuntime.RunFrames(15);
            Assert.True(Lit(0) && Dark(1));
            // The copied switch lets go of the main lamp and of its saved call on the main switch.
            Assert.Empty(copied.LightsToControl);
            Assert.Equal(UnityEngine.Events.UnityEventCallState.Off, copied.switchedOff.GetPersistentListenerState(0));
        }
        finally { TestHost.Leave(); }
    }

    /// <summary>
    /// Rejects every connection, so GateA's observer would hide it from all clients; the final
    /// assertion shows the spawned gates are still seen.
    /// </summary>
    sealed class Nobody : ObserverCondition
    {
        public override bool ConditionMet(NetworkConnection connection) => false;
    }

    [Fact]
    public void OnlyOutermostNetworkedObjectsBecomePartsEachSeenByEveryClient()
    {
        TestHost.Start(_ =>
        {
            var yard = Go("Yard", null, new Vector3(60, 0, 0));
            Go("Fence", yard.transform, default, true);
            var gate = Go("GateA", yard.transform, Vector3.right);
            gate.AddComponent<NetworkObject>().SceneId = 11;
            gate.AddComponent<NetworkObserver>().ObserverConditions.Add(new Nobody());
            // Latch is networked but nested in GateA, so it travels inside GateA's part instead of
            // becoming a part of its own.
            Go("Latch", gate.transform).AddComponent<NetworkObject>().SceneId = 12;
            Go("GateB", yard.transform, Vector3.left).AddComponent<NetworkObject>().SceneId = 13;
        });
        try
        {
            (InstanceFinder.IsServer, InstanceFinder.IsClient) = (true, true);
            Enter(new CopyDefinition("yard", "Yard", null, new LocalPoint(new Vector3(0, 0, 30))));
            HostRuntime.RunFrame();
            var yard = Copies.Find("Yard");
            // Fence stays in the local copy, while both networked gates are removed from it and
            // spawned as parts.
            Assert.True(yard.Find("Fence") != null && yard.Find("GateA") == null && yard.Find("GateB") == null);
            // Part keys number only the outermost networked objects, in order: GateA is 0 and
            // GateB is 1.
            Assert.Equal(new[] { "copy:docks/definition/yard/0", "copy:docks/definition/yard/1" },
                MainCopies.All.Single().Built.Parts.Select(p => p.Key));
            var gates = Spawned().OrderBy(n => n.name).ToArray();
            Assert.Equal(new[] { "GateA", "GateB" }, gates.Select(n => n.name));
            // The yard copy stands at (100, 0, 30); GateA's local +1 on x gives 101 and GateB's -1
            // gives 99.
            Near(new Vector3(101, 0, 30), gates[0].transform.position);
            Near(new Vector3(99, 0, 30), gates[1].transform.position);
            Assert.NotNull(gates[0].transform.Find("Latch").GetComponent<NetworkObject>());
            Assert.All(gates, g => Assert.Contains(InstanceFinder.ClientManager.Connection, g.Observers));
        }
        finally { TestHost.Leave(); }
    }
}
