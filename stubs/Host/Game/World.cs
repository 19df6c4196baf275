// Stand-in for the game's world objects: lamps and switches, access zones and parking, pay phones and calls, dialogue, draggables, collider groups, vehicles, instanced objects (Il2CppScheduleOne.Misc, .Map, .Calling, .Interaction, .Dialogue, .Dragging, .Tools, .Vehicles, .Instancing, .Law, .Noise, .Equipping).
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Misc
{
    /// <summary>A lamp: its surfaces show the on or off material in one slot.</summary>
    public class ToggleableLight : MonoBehaviour
    {
        private bool _on;
        public Il2CppReferenceArray<MeshRenderer> lightSurfacesMeshes;
        public int MaterialIndex;
        public Material lightOnMat;
        public Material lightOffMat;

        public bool isOn
        {
            get => _on;
            set
            {
                _on = value;
                if (lightSurfacesMeshes == null) return;
                foreach (var r in lightSurfacesMeshes)
                {
                    if (r == null) continue;
                    var mats = r.sharedMaterials;
                    if (MaterialIndex < 0 || MaterialIndex >= mats.Length) continue;
                    mats[MaterialIndex] = value ? lightOnMat : lightOffMat;
                    r.sharedMaterials = mats;
                }
            }
        }
    }

    /// <summary>A wall switch: switches its lamps, the switches synced with it, and fires its events.</summary>
    public class ModularSwitch : MonoBehaviour
    {
        public bool isOn;
        public Il2CppReferenceArray<ToggleableLight> LightsToControl;
        public Il2CppSystem.Collections.Generic.List<ModularSwitch> SwitchesToSyncWith = new();
        public UnityEvent switchedOn = new();
        public UnityEvent switchedOff = new();

        public void SetIsOn(bool on) => Set(on, true);

        private void Set(bool on, bool sync)
        {
            isOn = on;
            if (LightsToControl != null)
                foreach (var l in LightsToControl)
                    if (l != null) l.isOn = on;
            if (sync && SwitchesToSyncWith != null)
                foreach (var s in SwitchesToSyncWith)
                    if (s != null) s.Set(on, false);
            (on ? switchedOn : switchedOff)?.Invoke();
        }
    }

    /// <summary>Switches its light through the game's light optimiser.</summary>
    public class OptimizedLight : MonoBehaviour
    {
        public bool Enabled
        {
            get => GetComponent<Light>() is { } l && l.enabled;
            set
            {
                var l = GetComponent<Light>();
                if (l != null) l.enabled = value;
            }
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>An area with opening hours and the lamps it switches.</summary>
    public class AccessZone : MonoBehaviour
    {
        public Il2CppReferenceArray<ToggleableLight> Lights;
    }

    public class ParkingSpot : MonoBehaviour
    {
        public LandVehicle OccupantVehicle;
    }

    /// <summary>A parking lot; registered under its GUID when it wakes.</summary>
    public class ParkingLot : MonoBehaviour
    {
        public string BakedGUID;
        public Il2CppSystem.Collections.Generic.List<ParkingSpot> ParkingSpots = new();
        /// <summary>Where vehicles drive in and out, and where a hidden vehicle comes out.</summary>
        public Transform EntryPoint;
        public Transform ExitPoint;
        public Transform HiddenVehicleAccessPoint;

        public void Awake()
        {
            if (!string.IsNullOrEmpty(BakedGUID)) GUIDManager.RegisterObject(this, BakedGUID);
        }
    }
}

namespace Il2CppScheduleOne.Interaction
{
    /// <summary>Something the player can interact with.</summary>
    public class InteractableObject : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Calling
{
    /// <summary>A phone call's script.</summary>
    public class PhoneCallData : UnityEngine.Object
    {
    }

    /// <summary>Holds the call queued for the pay phones.</summary>
    public class CallManager : Singleton<CallManager>
    {
        public PhoneCallData QueuedCallData;
    }

    /// <summary>A pay phone: rings and lights up while a call is queued on it.</summary>
    public class PayPhone : MonoBehaviour
    {
        public Interaction.InteractableObject IntObj;
        public ToggleableLight Light;
        public AudioSource RingSound;
        public PhoneCallData QueuedCall;

        public void UpdateCallState()
        {
            var ringing = QueuedCall != null;
            if (Light != null) Light.isOn = ringing;
            if (RingSound != null) RingSound.enabled = ringing;
        }
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    public class DialogueChoiceData : Il2CppObjectBase
    {
        public string Guid;
        public string ChoiceLabel;
        public string ChoiceText;

        public DialogueChoiceData GetCopy() => (DialogueChoiceData)MemberwiseClone();
    }

    public class DialogueNodeData : Il2CppObjectBase
    {
        public string Guid;
        public string DialogueNodeLabel;
        public Il2CppReferenceArray<DialogueChoiceData> choices = new(0);
    }

    /// <summary>Leads from a node's choice to the next node.</summary>
    public class NodeLinkData : Il2CppObjectBase
    {
        public string BaseDialogueOrBranchNodeGuid;
        public string BaseChoiceOrOptionGUID;
        public string TargetNodeGuid;
    }

    /// <summary>A conversation asset: its nodes and the links between them.</summary>
    public class Conversation : UnityEngine.Object
    {
        public Il2CppSystem.Collections.Generic.List<DialogueNodeData> Nodes = new();
        public Il2CppSystem.Collections.Generic.List<NodeLinkData> NodeLinks = new();

        public DialogueNodeData GetDialogueNodeByLabel(string label)
        {
            foreach (var n in Nodes)
                if (n.DialogueNodeLabel == label) return n;
            return null;
        }

        public NodeLinkData GetLink(string choiceGuid)
        {
            foreach (var l in NodeLinks)
                if (l.BaseChoiceOrOptionGUID == choiceGuid) return l;
            return null;
        }
    }
}

namespace Il2CppScheduleOne.Dragging
{
    /// <summary>An object the player can drag; registered under its baked GUID when it wakes.</summary>
    public class SceneDraggable : MonoBehaviour
    {
        public string BakedGUID;

        public void Awake()
        {
            if (!string.IsNullOrEmpty(BakedGUID)) GUIDManager.RegisterObject(this, BakedGUID);
        }
    }
}

namespace Il2CppScheduleOne.Tools
{
    /// <summary>Colliders switched on only while the player (the main camera) is within the squared distance.</summary>
    public class OptimizedColliderGroup : MonoBehaviour
    {
        public Il2CppReferenceArray<Collider> Colliders = new(0);
        public float ColliderEnableMaxDistance = 50f;
        public float sqrColliderEnableMaxDistance = 2500f;
        public bool collidersEnabled = true;

        public void SetCollidersEnabled(bool enabled)
        {
            collidersEnabled = enabled;
            foreach (var c in Colliders)
                if (c != null) c.enabled = enabled;
        }

        public void Update()
        {
            var cam = Camera.main;
            if (cam == null) return;
            var near = (cam.transform.position - transform.position).sqrMagnitude <= sqrColliderEnableMaxDistance;
            if (near != collidersEnabled) SetCollidersEnabled(near);
        }
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    /// <summary>A vehicle's AI driver.</summary>
    public class VehicleAgent : MonoBehaviour
    {
        public bool AutoDriving;
    }

    public class LandVehicle : MonoBehaviour
    {
        public Rigidbody Rb;
        public bool LocalPlayerIsDriver;
        public VehicleAgent Agent;
        public float currentThrottle;
    }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public Il2CppSystem.Collections.Generic.List<LandVehicle> AllVehicles = new();
    }
}

namespace Il2CppScheduleOne.Instancing
{
    /// <summary>A world object drawn through the instancing manager.</summary>
    public class InstanceWorldObject : MonoBehaviour
    {
    }

    /// <summary>One baked set of instances: a texel per instance holding its position less PositionOffset.</summary>
    public class InstanceObjectData : Il2CppObjectBase
    {
        public int Id;
        public Texture2D PositionData;
        public Vector3 PositionOffset;
    }

    public class InstancingManager : Singleton<InstancingManager>
    {
        public Il2CppSystem.Collections.Generic.List<InstanceObjectData> BackedInstanceObjects = new();
    }
}

namespace Il2CppScheduleOne.Law
{
    /// <summary>The namespace's types are not used.</summary>
    internal static class Anchor
    {
    }
}

namespace Il2CppScheduleOne.Noise
{
    /// <summary>The namespace's types are not used.</summary>
    internal static class Anchor
    {
    }
}

namespace Il2CppScheduleOne.Equipping
{
    /// <summary>The namespace's types are not used.</summary>
    internal static class Anchor
    {
    }
}
