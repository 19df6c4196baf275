// Stand-in for the game's singleton bases (Il2CppScheduleOne.DevUtilities): the one live instance of a manager.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities;

/// <summary>A scene manager reached through Instance; null while none is active in the loaded scenes.</summary>
public class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    private static T _instance;

    public static T Instance => _instance != null ? _instance : _instance = Live.First<T>();
}

/// <summary>The networked form of Singleton: one instance per peer.</summary>
public class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
{
    private static T _instance;

    public static T Instance => _instance != null ? _instance : _instance = Live.First<T>();
}

internal static class Live
{
    /// <summary>The first active object of the type, or null.</summary>
    internal static T First<T>() where T : UnityEngine.Object
    {
        var all = UnityEngine.Object.FindObjectsOfType<T>();
        return all.Length > 0 ? all[0] : null;
    }
}
