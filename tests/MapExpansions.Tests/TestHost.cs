using System.Collections;
using System.Reflection;
using MapExpansions.Lifecycle;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MapExpansions.Tests;

/// <summary>
/// Starts each test on a clean host with the mod loaded as the loader loads it and no expansion registered;
/// the test's own builders fill the menu and Main scenes.
/// </summary>
internal static class TestHost
{
    public static void Start(Action<Scene> main = null, Action<Scene> menu = null)
    {
        HostRuntime.Reset();
        HostRuntime.EchoToConsole = false;
        // Registrations live as long as the process; each test starts without the earlier tests' expansions.
        foreach (var name in new[] { "All", "States" })
        {
            var value = typeof(Registry).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
            if (value is IList list) list.Clear();
            else ((IDictionary)value!).Clear();
        }
        // So do the selected world states and their failures; an earlier test's selection would be applied in Main.
        foreach (var name in new[] { "Selections", "Failures" })
            ((IDictionary)typeof(WorldStates).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        Shader.Create("Universal Render Pipeline/Lit", "_BaseColor", "_BaseMap", "_Smoothness", "_EmissionColor");
        HostRuntime.RegisterScene("Menu", menu ?? (_ => new GameObject("MenuCanvas")));
        HostRuntime.RegisterScene("Main", main ?? (_ => new GameObject("World")));
        HostRuntime.LoadMod(typeof(Core).Assembly);
    }

    /// <summary>Loads Main as the game does after a load and lets one frame run.</summary>
    public static void EnterMain()
    {
        HostRuntime.LoadScene("Main");
        HostRuntime.RunFrame();
    }

    /// <summary>Leaves Main (the mod's teardown runs) and clears the host.</summary>
    public static void Leave()
    {
        if (SceneManager.GetSceneByName("Main").isLoaded) HostRuntime.UnloadScene("Main");
        HostRuntime.RunFrame();
        HostRuntime.Reset();
    }

    public static bool Logged(string part) => HostRuntime.LogLines.Any(l => l.Contains(part));
}
