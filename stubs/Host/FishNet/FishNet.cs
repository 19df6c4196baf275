// Stand-in for FishNet (Il2CppFishNet.*) as one local peer: server and client flags, spawned objects by id, spawnable prefab collections, observers.
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Client;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Object;
using Il2CppFishNet.Observing;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Il2CppFishNet
{
    /// <summary>The running network. Setting IsServer/IsClient starts or stops that side; a new NetworkManager starts over.</summary>
    public static class InstanceFinder
    {
        private static NetworkManager _manager;

        static InstanceFinder() => HostRuntime.OnReset += () => _manager = null;

        /// <summary>
        /// The getter creates a fresh NetworkManager when none is set, while FishNet's
        /// InstanceFinder searches the open scenes for one and gives null when none exists.
        /// </summary>
        public static NetworkManager NetworkManager
        {
            get => _manager ??= new NetworkManager();
            set => _manager = value;
        }

        public static ServerManager ServerManager => NetworkManager.ServerManager;
        public static ClientManager ClientManager => NetworkManager.ClientManager;

        /// <summary>
        /// IsServer and IsClient can be set only in this stub, to start or stop a side; in FishNet
        /// they are read-only, and a side is started through ServerManager or ClientManager.
        /// </summary>
        public static bool IsServer
        {
            get => ServerManager.Started;
            set { if (value) ServerManager.StartConnection(); else ServerManager.StopConnection(); }
        }

        public static bool IsClient
        {
            get => ClientManager.Started;
            set { if (value) ClientManager.StartConnection(); else ClientManager.StopConnection(); }
        }
    }
}

namespace Il2CppFishNet.Connection
{
    /// <summary>A client's connection.</summary>
    public class NetworkConnection : Il2CppObjectBase
    {
    }
}

namespace Il2CppFishNet.Managing
{
    /// <summary>
    /// This NetworkManager is a plain object built with new, while FishNet's NetworkManager is a
    /// MonoBehaviour on a GameObject in the scene.
    /// </summary>
    public class NetworkManager : Il2CppObjectBase
    {
        private readonly Dictionary<ushort, PrefabObjects> _collections = new();

        public NetworkManager()
        {
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
            _collections[0] = new SinglePrefabObjects();
        }

        public ServerManager ServerManager { get; }
        public ClientManager ClientManager { get; }

        /// <summary>The default collection, id 0.</summary>
        public PrefabObjects SpawnablePrefabs => _collections[0];

        internal NetworkObject Prefab(ushort collectionId, ushort prefabId) =>
            _collections.TryGetValue(collectionId, out var c) ? c.GetObject(true, prefabId) : null;
    }
}

namespace Il2CppFishNet.Managing.Object
{
    /// <summary>A collection of spawnable prefabs; a prefab's PrefabId is its index in it.</summary>
    public abstract class PrefabObjects : Il2CppObjectBase
    {
        public ushort CollectionId { get; internal set; }
        public abstract NetworkObject GetObject(bool asServer, int id);
        public abstract int GetObjectCount();
        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false);
    }

    public class SinglePrefabObjects : PrefabObjects
    {
        public Il2CppSystem.Collections.Generic.List<NetworkObject> Prefabs = new();

        public override NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < Prefabs.Count ? Prefabs[id] : null;

        public override int GetObjectCount() => Prefabs.Count;

        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false)
        {
            if (checkForDuplicates)
                for (var i = 0; i < Prefabs.Count; i++)
                    if (Prefabs[i] == networkObject) return;
            networkObject.PrefabId = (ushort)Prefabs.Count;
            networkObject.SpawnableCollectionId = CollectionId;
            Prefabs.Add(networkObject);
        }
    }

    /// <summary>The objects spawned on one side, by object id.</summary>
    public abstract class ManagedObjects : Il2CppObjectBase
    {
        protected ManagedObjects(NetworkManager manager) => NetworkManager = manager;

        public NetworkManager NetworkManager { get; }
        public Il2CppSystem.Collections.Generic.Dictionary<int, NetworkObject> Spawned = new();
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public class ServerObjects : ManagedObjects
    {
        internal int NextId;

        internal ServerObjects(NetworkManager manager) : base(manager)
        {
        }

        /// <summary>The object's observers anew: the local client, unless a condition of its NetworkObserver hides it.</summary>
        public void RebuildObservers(NetworkObject networkObject)
        {
            // Only the one local client connection is ever checked, while FishNet rebuilds
            // observers for every connected client; if the client has not started, the object ends
            // with no observers.
            networkObject.Observers.Clear();
            var client = NetworkManager.ClientManager;
            if (!networkObject.IsSpawned || !client.Started) return;
            var observer = networkObject.GetComponent<NetworkObserver>();
            if (observer != null && observer.ObserverConditions != null)
                foreach (var c in observer.ObserverConditions)
                    if (c != null && !c.ConditionMet(client.Connection)) return;
            networkObject.Observers.Add(client.Connection);
        }
    }

    public class ServerManager : Il2CppObjectBase
    {
        internal ServerManager(NetworkManager manager)
        {
            NetworkManager = manager;
            Objects = new ServerObjects(manager);
        }

        public NetworkManager NetworkManager { get; }
        public ServerObjects Objects { get; }
        public bool Started { get; private set; }

        /// <summary>Starts the server and spawns the scene objects of the loaded scenes.</summary>
        public bool StartConnection()
        {
            // The server counts as started at once, and scene objects spawn within this call;
            // FishNet starts its transport asynchronously and reports the server state later
            // through events.
            if (Started) return false;
            Started = true;
            foreach (var n in UnityEngine.Object.FindObjectsOfType<NetworkObject>(true))
                if (n != null && n.IsSceneObject && !n.IsSpawned) Spawn(n);
            return true;
        }

        /// <summary>Stops the server; everything it spawned is despawned.</summary>
        public bool StopConnection()
        {
            if (!Started) return false;
            var all = new List<NetworkObject>();
            foreach (var kv in Objects.Spawned) all.Add(kv.Value);
            foreach (var n in all) Forget(n);
            Started = false;
            return true;
        }

        /// <summary>Spawns a scene object or an instance of a registered prefab for every peer.</summary>
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            // Spawning while the server is stopped throws here, while FishNet logs a warning and
            // returns.
            if (!Started) throw new InvalidOperationException("the server is not started");
            if (nob == null) throw new ArgumentNullException(nameof(nob));
            if (nob.IsSpawned) return;
            if (!nob.IsSceneObject && NetworkManager.Prefab(nob.SpawnableCollectionId, nob.PrefabId) == null)
                throw new InvalidOperationException($"'{nob.name}' is no registered prefab (collection {nob.SpawnableCollectionId}, id {nob.PrefabId})");
            nob.ObjectId = Objects.NextId++;
            nob.IsSpawned = true;
            Objects.Spawned[nob.ObjectId] = nob;
            // Only a client that is already running gets the object in its table; in FishNet, a
            // client that connects later is sent the objects it observes.
            if (NetworkManager.ClientManager.Started) NetworkManager.ClientManager.Objects.Spawned[nob.ObjectId] = nob;
            Objects.RebuildObservers(nob);
        }

        /// <summary>Despawns for every peer: a scene object is switched off, an instance destroyed.</summary>
        public void Despawn(GameObject go)
        {
            var nob = go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob == null || !nob.IsSpawned) return;
            Forget(nob);
            if (nob.IsSceneObject) go.SetActive(false);
            else UnityEngine.Object.Destroy(go);
        }

        internal void Forget(NetworkObject nob)
        {
            Objects.Spawned.Remove(nob.ObjectId);
            NetworkManager.ClientManager.Objects.Spawned.Remove(nob.ObjectId);
            nob.IsSpawned = false;
            nob.Observers.Clear();
        }
    }
}

namespace Il2CppFishNet.Managing.Client
{
    public class ClientObjects : ManagedObjects
    {
        internal ClientObjects(NetworkManager manager) : base(manager)
        {
        }

        /// <summary>A spawn from the host reaching this client: an instance of the registered prefab at the pose.</summary>
        public NetworkObject Arrive(int objectId, ushort collectionId, ushort prefabId, Vector3 position, Quaternion rotation)
        {
            var prefab = NetworkManager.Prefab(collectionId, prefabId);
            if (prefab == null) throw new InvalidOperationException($"no prefab {prefabId} in collection {collectionId}");
            var go = UnityEngine.Object.Instantiate(prefab.gameObject, position, rotation);
            go.SetActive(true);
            var nob = go.GetComponent<NetworkObject>();
            nob.ObjectId = objectId;
            nob.IsSpawned = true;
            Spawned[objectId] = nob;
            return nob;
        }
    }

    public class ClientManager : Il2CppObjectBase
    {
        internal ClientManager(NetworkManager manager) => Objects = new ClientObjects(manager);

        public ClientObjects Objects { get; }
        public bool Started { get; private set; }
        /// <summary>This client's connection.</summary>
        public NetworkConnection Connection { get; } = new();

        /// <summary>
        /// The client counts as started at once, with no connection made to the server, and its
        /// single Connection object never changes.
        /// </summary>
        public bool StartConnection() => !Started && (Started = true);

        public bool StopConnection()
        {
            if (!Started) return false;
            Objects.Spawned.Clear();
            Started = false;
            return true;
        }
    }
}

namespace Il2CppFishNet.Object
{
    /// <summary>A networked object: a scene object (SceneId set) or an instance of a registered prefab.</summary>
    public class NetworkObject : MonoBehaviour
    {
        /// <summary>Unset is ushort.MaxValue.</summary>
        public ushort PrefabId = ushort.MaxValue;
        public ushort SpawnableCollectionId;
        public ulong SceneId;

        public bool IsSceneObject => SceneId != 0;

        [field: NonSerialized] public int ObjectId { get; internal set; } = -1;
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [NonSerialized] public readonly HashSet<NetworkConnection> Observers = new();

        protected internal override void OnDestroyed()
        {
            if (IsSpawned && InstanceFinder.ServerManager.Objects.Spawned.ContainsKey(ObjectId)) InstanceFinder.ServerManager.Forget(this);
            else if (IsSpawned) InstanceFinder.ClientManager.Objects.Spawned.Remove(ObjectId);
        }
    }
}

namespace Il2CppFishNet.Observing
{
    /// <summary>Decides whether a connection observes the object.</summary>
    public abstract class ObserverCondition : Il2CppObjectBase
    {
        public abstract bool ConditionMet(NetworkConnection connection);
    }

    /// <summary>The conditions an object's observers must meet.</summary>
    public class NetworkObserver : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ObserverCondition> ObserverConditions = new();
    }
}
