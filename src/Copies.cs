/*
 * Describes a shop and holds the part of SourceCharacter that dresses avatars. Dress applies a
 * naked appearance, then an optional outfit and impostor texture, with a static flag raised while
 * it runs. Three Harmony postfixes on AvatarAppearance pass every instance that has just had its
 * naked appearance or outfit applied to Restore, tagged 'body' or 'outfit'. That includes the
 * calls Dress makes itself, so those postfixes run while the flag is still raised.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.Core.Avatar;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

namespace MapExpansions;

public sealed class ShopDefinition
{
    public string Id { get; set; }
    public ShopKind Kind { get; set; }

    public string ShopCode { get; set; }

    public string Seller { get; set; }

    public LocalPoint Counter { get; set; }

    public float CounterReach { get; set; } = 1.5f;

    public string ChoiceText { get; set; }

    public string MainFrame { get; set; }

    public string Onto { get; set; }

    /// <summary>
    /// Get-only and created with the object, so callers fill this list rather than replace it.
    /// </summary>
    public List<CopyDefinition> Copies { get; } = new();
}

public sealed partial class SourceCharacter
{
    /// <summary>
    /// True only while Dress runs; the finally block clears it even when an apply call throws, so
    /// it cannot stay raised after a failure.
    /// </summary>
    private static bool _dressing;

    public string ObjectName { get; internal set; }
    public string Id { get; internal set; }
    public string FirstName { get; internal set; }
    public string LastName { get; internal set; }

    public Sprite Mugshot { get; internal set; }

    public Il2CppScheduleOne.NPCs.Framework.BaseNPCDataObject Data { get; internal set; }

    /// <summary>
    /// The body goes on first and the outfit over it; a null outfit or a null impostor texture is
    /// skipped rather than applied.
    /// </summary>
    private static void Dress(Avatar avatar, Il2CppScheduleOne.NPCs.Framework.Appearance look)
    {
        _dressing = true;
        try
        {
            avatar.Appearance.ApplyNakedAppearance(look.DefaultAppearance.Appearance);
            if (look.DefaultOutfit != null) avatar.Appearance.ApplyOutfit(look.DefaultOutfit);
            if (look.Impostor != null) avatar.SetImpostorTexture(look.Impostor);
        }
        finally
        {
            _dressing = false;
        }
    }

    /// <summary>
    /// Keyed by a native-sized integer, each entry pairing a SourceCharacter with an NPC.
    /// </summary>
    private static readonly Dictionary<nint, (SourceCharacter character, Il2CppScheduleOne.NPCs.NPC npc)> Worn = new();

    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Avatar.AvatarAppearance), nameof(Il2CppScheduleOne.Avatar.AvatarAppearance.ApplyNakedAppearance),
        typeof(NakedAppearance))]
    private static class KeepBody
    {
        private static void Postfix(Il2CppScheduleOne.Avatar.AvatarAppearance __instance)
        {
            Restore(__instance, "body");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Avatar.AvatarAppearance), nameof(Il2CppScheduleOne.Avatar.AvatarAppearance.ApplyOutfit), typeof(Il2CppSystem.Collections.Generic.List<SerializedAvatarObject>))]
    private static class KeepOutfit
    {
        private static void Postfix(Il2CppScheduleOne.Avatar.AvatarAppearance __instance)
        {
            Restore(__instance, "outfit");
        }
    }

    /// <summary>
    /// ApplyOutfit has two overloads, one taking a serialized object list and one an Outfit asset;
    /// each Harmony patch attribute selects one overload by its argument types, so each overload
    /// needs its own class.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Avatar.AvatarAppearance), nameof(Il2CppScheduleOne.Avatar.AvatarAppearance.ApplyOutfit), typeof(Outfit))]
    private static class KeepOutfitAsset
    {
        private static void Postfix(Il2CppScheduleOne.Avatar.AvatarAppearance __instance)
        {
            Restore(__instance, "outfit");
        }
    }
}
