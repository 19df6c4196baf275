using HarmonyLib;
using Il2CppScheduleOne.Persistence;

namespace MapExpansions.Source;

/// <summary>
/// A load that arrives while the scene capture is still busy is deferred until the
/// capture is done; only the latest deferred load is kept.
/// </summary>
internal static class LoadGate
{
    /// <summary>
    /// Holds only the newest deferred load; a later Defer overwrites it.
    /// </summary>
    private static Action _pending;

    /// <summary>
    /// Returns true when the load was deferred and the caller must skip it, false when it should
    /// run now.
    /// </summary>
    public static bool Defer(string what, Action resume)
    {
        if (!SourceCapture.Busy) return false;
        if (_pending != null)
            Core.Log.Warning($"load gate: {what} replaces an earlier deferred load");
        _pending = resume;
        Core.Log.Msg($"load gate: {what} deferred until the capture is finished");
        return true;
    }

    public static void Release()
    {
        // Cleared before resuming, so a resume that defers again keeps its new pending load and a
        // second Release never repeats it.
        var resume = _pending;
        _pending = null;
        if (resume == null) return;
        Core.Log.Msg("load gate: starting the deferred load");
        try
        {
            resume();
        }
        catch (Exception e)
        {
            Core.Log.Error($"load gate: deferred load failed: {e}");
        }
    }
}

[HarmonyPatch(typeof(LoadManager), nameof(LoadManager.StartGame))]
internal static class StartGamePatch
{
    private static bool Prefix(LoadManager __instance, SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
    {
        // The resume calls StartGame again through this prefix, which lets it through once the
        // capture is no longer busy.
        return !LoadGate.Defer(nameof(LoadManager.StartGame), () => __instance.StartGame(info, allowLoadStacking, allowSaveBackup));
    }
}

/// <summary>
/// Client load is deferred the same way as a host load.
/// </summary>
[HarmonyPatch(typeof(LoadManager), nameof(LoadManager.LoadAsClient))]
internal static class LoadAsClientPatch
{
    private static bool Prefix(LoadManager __instance, string steamId64)
    {
        return !LoadGate.Defer(nameof(LoadManager.LoadAsClient), () => __instance.LoadAsClient(steamId64));
    }
}
