// The start: does the host's part around the mod (the loader, the menu, the game's "Main" world and its frames).
using Il2CppFishNet;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Weather;
using MapExpansions;
using UnityEngine;
using Object = UnityEngine.Object;

static void Step(string what) => Console.WriteLine($"---- start: {what}");

var mods = Path.Combine(Path.GetTempPath(), $"mapexpansions-start-{Environment.ProcessId}");
SampleWorld.Setup(mods);
HostRuntime.RegisterScene("Menu", SampleWorld.BuildMenu);
HostRuntime.RegisterScene("Harbour", SampleWorld.BuildSource);
HostRuntime.RegisterScene("Main", SampleWorld.BuildMain);

Step("the loader loads the mod");
HostRuntime.LoadMod(typeof(Core).Assembly);

Step("a content mod registers its expansions (the last one is invalid)");
MapExpansionsApi.Register(SampleWorld.ExampleExpansion());
MapExpansionsApi.Register(SampleWorld.YardExpansion());
MapExpansionsApi.Register(SampleWorld.InvalidExpansion());
MapExpansionsApi.WorldStateApplied += (id, state) => Step($"WorldStateApplied: '{id}' is '{state ?? "dormant"}'");

Step("the menu; the player loads a save while the source scene is captured");
HostRuntime.LoadScene("Menu");
var loads = Singleton<LoadManager>.Instance;
var loadStarted = false;
loads.LoadStarted += _ => loadStarted = true;
loads.StartGame(new SaveInfo { SavePath = "Slot 1" }, false, false);
MapExpansionsApi.SelectWorldState("yard", "open", out _);
HostRuntime.RunUntil(() => loadStarted);

Step("the load runs: Main, then the network as host");
HostRuntime.LoadScene("Main");
// In FishNet these flags are read-only and follow whether the server and client have actually
// started; this stub lets them be set by hand, so the start acts as host here and clears both
// again when Main is left.
InstanceFinder.IsServer = InstanceFinder.IsClient = true;
var env = NetworkSingleton<EnvironmentManager>.Instance;
env.GetComponentInChildren<WeatherEffectController>().Initialise(env._activeWeatherVolumes[0]);
HostRuntime.RunFrames(30);
foreach (var property in Object.FindObjectsOfType<Il2CppScheduleOne.Property.Property>())
    Step($"property '{property.PropertyCode}' stands at {property.transform.position}, price {property.Price}, owned {property.IsOwned}");

Step("evening: every switch goes on; the game re-dresses the dock worker");
foreach (var s in Object.FindObjectsOfType<ModularSwitch>()) s.SetIsOn(true);
Object.FindObjectsOfType<NPC>().First(n => n.name == "Dockworker").Avatar.Appearance.ApplyOutfit(new Outfit());
HostRuntime.RunFrames(30);
foreach (var item in Object.FindObjectsOfType<BuildableItem>())
    Step($"'{item.name}' can be picked up: {item.CanBePickedUp(out _)}");

var camera = Camera.main.transform;
foreach (var (where, at) in new[] { ("under the harbour's shelter", new Vector3(150, 1.7f, 0)), ("in the tunnel", new Vector3(150, 10, 88)), ("back in town", new Vector3(0, 1.7f, 0)) })
{
    Step($"the camera goes {where}");
    camera.position = at;
    env.IsPositionUnderCover(at);
    HostRuntime.RunFrames(60);
}

Step("the yard switches to its state 'built'");
if (!MapExpansionsApi.SelectWorldState("yard", "built", out var error)) Step("switch failed: " + error);
HostRuntime.RunFrames(10);

Step("leaving Main");
HostRuntime.UnloadScene("Main");
InstanceFinder.IsServer = InstanceFinder.IsClient = false;
HostRuntime.RunFrame();
Directory.Delete(mods, true);
return 0;
