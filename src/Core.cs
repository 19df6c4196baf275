/*
 * Mod entry point that registers one preference, then routes scene loads, initializations and
 * unloads to the capture and build stages. It also calls each world system's tick once per frame,
 * or once per physics step for slope assistance.
 */
using System.Linq;
using MelonLoader;
using MapExpansions.Source;
using MapExpansions.Lifecycle;
using MapExpansions.Connections;
using MapExpansions.World;

namespace MapExpansions;

public sealed class Core : MelonMod
{
    internal static MelonPreferences_Entry<int> CaptureCycles;
    internal static MelonLogger.Instance Log { get; private set; }

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        var section = MelonPreferences.CreateCategory("MapExpansions");
        // Defaults to a single capture; the entry is stored in the MapExpansions preference
        // category.
        CaptureCycles = section.CreateEntry(
            "CaptureCycles", 1,
            description: "How often the source scene is captured in the menu. Values above 1 only test repeatability.");
        Log.Msg($"initialized; {HarmonyInstance.GetPatchedMethods().Count()} methods patched");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        SourceCapture.OnSceneLoaded(sceneName);
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        switch (sceneName)
        {
            case "Menu":
                // On every Menu initialization, selections are cleared before the menu capture
                // starts.
                WorldStates.ResetSelections();
                SourceCapture.OnMenuReady();
                break;
            case "Main":
                BuildPipeline.OnMainInitialized();
                break;
        }
    }

    public override void OnUpdate()
    {
        // Called every frame in this fixed order, with no check of which scene is loaded.
        TunnelShadows.Tick();
        WeatherCover.Tick();
        SkyOutsideBounds.Tick();
        PhoneMap.Tick();
        SeparateViews.Tick();
        Properties.Tick();
        MainCopies.Tick();
        SwitchedLamps.Tick();
        Shops.Tick();
    }

    public override void OnFixedUpdate()
    {
        SlopeAssist.FixedTick();
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        // Only leaving Main tears down the build; unloads of other scenes are ignored.
        if (sceneName == "Main") BuildPipeline.OnMainUnloaded();
    }
}
