// Stand-in for the game's characters: NPCs, their movement, avatars and looks (Il2CppScheduleOne.NPCs*, .Avatar*, .AvatarFramework, .Core.Avatar).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Core.Avatar;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.Core.Avatar
{
    /// <summary>A body look: skin, hair, face.</summary>
    public class NakedAppearance : Il2CppObjectBase
    {
    }

    /// <summary>One worn piece of an outfit.</summary>
    public class SerializedAvatarObject : Il2CppObjectBase
    {
    }

    /// <summary>An outfit asset: its pieces.</summary>
    public class Outfit : Il2CppObjectBase
    {
        public Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> Pieces = new();
    }
}

namespace Il2CppScheduleOne.Avatar
{
    /// <summary>Applies body and outfit looks to an avatar; what it last applied is what shows.</summary>
    public class AvatarAppearance : MonoBehaviour
    {
        public NakedAppearance Naked;
        public Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> Worn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyNakedAppearance(NakedAppearance appearance) => Naked = appearance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyOutfit(Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> outfit) => Worn = outfit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyOutfit(Outfit outfit) => Worn = outfit?.Pieces;
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    /// <summary>A character's avatar: its appearance and the far-away impostor picture.</summary>
    public class Avatar : MonoBehaviour
    {
        public Il2CppScheduleOne.Avatar.AvatarAppearance Appearance;
        public Texture2D ImpostorTexture;

        public void SetImpostorTexture(Texture2D texture) => ImpostorTexture = texture;
    }
}

namespace Il2CppScheduleOne.NPCs.Framework
{
    /// <summary>An NPC's data asset.</summary>
    public class BaseNPCDataObject : Il2CppObjectBase
    {
        public Appearance Appearance;
    }

    /// <summary>A body look as an asset.</summary>
    public class AppearanceAsset : Il2CppObjectBase
    {
        public NakedAppearance Appearance;
    }

    /// <summary>A character's default look: body, outfit and impostor picture (the last two may be missing).</summary>
    public class Appearance : Il2CppObjectBase
    {
        public AppearanceAsset DefaultAppearance;
        public Outfit DefaultOutfit;
        public Texture2D Impostor;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    /// <summary>A non-player character.</summary>
    public class NPC : MonoBehaviour
    {
        public string ID;
        public string FirstName;
        public string LastName;
        public Sprite MugshotSprite;
        public Framework.BaseNPCDataObject Data;
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
    }

    /// <summary>Walks an NPC's agent; an off-mesh link is climbed like a ladder: the NPC is put at its far end at once.</summary>
    public class NPCMovement : MonoBehaviour
    {
        public NavMeshAgent _agent;
        /// <summary>How many links were climbed.</summary>
        public int LaddersClimbed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (_agent == null || !_agent.enabled || !_agent.isOnOffMeshLink) return;
            _agent.transform.position = _agent.currentOffMeshLinkData.endPos + Vector3.up * _agent.baseOffset;
            _agent.CompleteOffMeshLink();
            LaddersClimbed++;
        }
    }
}
