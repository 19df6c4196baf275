using Il2Cpp;
using Il2CppScheduleOne;
using UnityEngine;

namespace MapExpansions.World;

internal static class GuidLeases
{
    internal static void RequireFree(Il2CppSystem.Guid guid, string what)
    {
        if (!GUIDManager.IsGUIDAlreadyRegistered(guid))
        {
            return;
        }

        var owner = GUIDManager.GetObject<Component>(guid);
        // "is null" tests the plain reference and "!= null" is Unity's liveness test, so only the
        // wrapper of a destroyed object gets past.
        if (owner is null || owner != null)
        {
            throw new InvalidOperationException($"{what} GUID {guid} is already registered");
        }

        // The stale entry is removed so the GUID can be registered again.
        GUIDManager.DeregisterObject(owner.Cast<IGUIDRegisterable>());
        Core.Log.Warning($"property guid: {what} {guid} was held by a destroyed object; the stale entry is removed");
    }
}
