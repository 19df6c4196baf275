/*
 * Loads the mod through the test host and checks that every Harmony patch class in its assembly
 * resolves to a real method patched by the mod's own Harmony instance. It also checks that the log
 * reports the number of distinct targets and that the CaptureCycles preference exists with the
 * value 1.
 */
using HarmonyLib;
using MapExpansions;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapExpansions.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingTheModAppliesEveryPatchAndCreatesThePreference()
    {
        TestHost.Start();
        var mod = HostRuntime.Mods.Single();

        // Each patch class's HarmonyPatch attributes are merged into one target, then resolved by
        // declaring type, name and argument types; a null means the target could not be resolved.
        var targets = typeof(Core).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
            .Select(t => HarmonyMethodExtensions.GetFromType(t) is var parts && HarmonyMethod.Merge(parts) is var m
                ? AccessTools.Method(m.declaringType, m.methodName, m.argumentTypes) : null)
            .ToList();
        Assert.DoesNotContain(null, targets);
        Assert.All(targets, t => Assert.Contains(mod.HarmonyInstance.Id, Harmony.GetPatchInfo(t).Owners));
        Assert.Contains($"[MapExpansions] initialized; {targets.Distinct().Count()} methods patched", HostRuntime.LogLines);
        Assert.Equal(1, MelonPreferences.GetEntry<int>("MapExpansions", "CaptureCycles").Value);
        TestHost.Leave();
    }
}
