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

    /// <summary>
    /// Gives back the GUID the object holds, so a later RequireFree for it passes; only while the
    /// registration is still this object's. Never throws.
    /// </summary>
    internal static void Release(Component owner, string what)
    {
        // "is null" again, so the wrapper of an object Unity already destroyed still gives its GUID back.
        if (owner is null)
        {
            return;
        }

        try
        {
            var registerable = owner.Cast<IGUIDRegisterable>();
            var guid = registerable.GUID;
            if (!GUIDManager.IsGUIDAlreadyRegistered(guid) || GUIDManager.GetObject<Component>(guid)?.Pointer != owner.Pointer)
            {
                return;
            }

            GUIDManager.DeregisterObject(registerable);
            Core.Log.Msg($"property guid: {what} gives back {guid}");
        }
        catch (Exception e)
        {
            Core.Log.Warning($"property guid: {what} could not give back its GUID: {e.Message}");
        }
    }
}
