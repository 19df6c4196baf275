using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace MapExpansions;

/// <summary>
/// A character of a captured source scene with the look it wore there. A placed NPC dressed in it keeps
/// it: whenever the game re-dresses that NPC, the captured look is put back.
/// </summary>
public sealed partial class SourceCharacter
{
    /// <summary>The look the character wore in its source scene.</summary>
    internal Il2CppScheduleOne.NPCs.Framework.Appearance Look { get; private set; }

    internal static SourceCharacter Of(NPC npc) => new()
    {
        ObjectName = npc.gameObject.name,
        Id = npc.ID,
        FirstName = npc.FirstName,
        LastName = npc.LastName,
        Mugshot = npc.MugshotSprite,
        Data = npc.Data,
        Look = npc.Data?.Appearance,
    };

    /// <summary>
    /// Dresses this character's NPC in the placed content (the NPC with its id where it has one, else the first
    /// of its object name) in the captured look, and keeps it dressed so from then on.
    /// </summary>
    internal void DressPlaced(GameObject content)
    {
        var npcs = content.GetComponentsInChildren<NPC>(true);
        var npc = (string.IsNullOrEmpty(Id) ? null : npcs.FirstOrDefault(n => n.ID == Id)) ?? npcs.FirstOrDefault(n => n.gameObject.name == ObjectName);
        var missing = npc == null ? "no NPC of that id or name in the placed content"
            : npc.Avatar == null || npc.Avatar.Appearance == null ? "its NPC has no avatar appearance"
            : Look == null ? "no look was captured" : null;
        if (missing != null)
        {
            Core.Log.Warning($"source: character '{Id}' ('{ObjectName}') is not dressed: {missing}");
            return;
        }
        Dress(npc.Avatar, Look);
        Worn[npc.Avatar.Appearance.Pointer] = (this, npc);
        Core.Log.Msg($"source: '{FirstName} {LastName}' ('{Id}') wears the look of its source scene");
    }

    /// <summary>
    /// Runs after each of the game's appearance calls: an NPC dressed by <see cref="DressPlaced"/> gets its
    /// captured look back. Dress's own calls and other avatars are left alone; destroyed NPCs are forgotten.
    /// </summary>
    private static void Restore(Il2CppScheduleOne.Avatar.AvatarAppearance appearance, string part)
    {
        if (_dressing || appearance == null)
            return;
        foreach (var gone in Worn.Where(w => w.Value.npc == null).Select(w => w.Key).ToList())
            Worn.Remove(gone);
        if (!Worn.TryGetValue(appearance.Pointer, out var worn))
            return;
        Dress(worn.npc.Avatar, worn.character.Look);
        Core.Log.Msg($"source: the game changed the {part} of '{worn.npc.name}'; the look of '{worn.character.Id}' is put back");
    }
}
