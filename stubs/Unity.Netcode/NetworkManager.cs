// Stand-in for Unity Netcode for GameObjects (package com.unity.netcode.gameobjects): the NetworkManager.
// StartHost makes the local client 0 both server and client and spawns the scene's NetworkObjects and
// the player prefab as client 0's player object; named messages to the local client reach its handlers.
// Between processes (through the transport, UnityTransport) only the connection and named messages
// cross: a client gets its id from the host, both sides raise the connected and disconnected callbacks,
// the host spawns the new client's player object on its side, and named messages reach the other side's
// handlers with their bytes. Objects, network variables and RPCs are not replicated: a client, once
// accepted, spawns the scene's NetworkObjects and its own player object locally and sees no other
// player's. The connection side is kept in one place below ("Connections"), which the transport feeds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        [NonSerialized] readonly Dictionary<ulong, NetworkClient> m_Clients = new Dictionary<ulong, NetworkClient>();
        [NonSerialized] readonly List<NetworkClient> m_ClientList = new List<NetworkClient>();
        [NonSerialized] readonly List<ulong> m_ClientIds = new List<ulong>();
        [NonSerialized] NetworkClient m_LocalClient = new NetworkClient();
        [NonSerialized] ulong m_NextRemoteClientId = 1;

        [field: NonSerialized] public bool IsServer { get; private set; }
        [field: NonSerialized] public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        [field: NonSerialized] public bool IsListening { get; private set; }
        [field: NonSerialized] public bool IsConnectedClient { get; private set; }
        [field: NonSerialized] public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId => m_LocalClient.ClientId;
        public NetworkClient LocalClient => m_LocalClient;

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => m_Clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => m_ClientList;
        public IReadOnlyList<ulong> ConnectedClientsIds => m_ClientIds;

        [field: NonSerialized] public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();
        /// <summary>Made anew on each start, as the package does (null before the first).</summary>
        [field: NonSerialized] public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        void Awake()
        {
            if (Singleton == null) Singleton = this;
            // The package keeps its NetworkManager across scene loads by default.
            DontDestroyOnLoad(gameObject);
        }

        void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        void OnDestroy()
        {
            if (IsServer || IsClient) ShutdownNow();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        // ---------------------------------------------------------------- starting and stopping

        public bool StartHost() => StartSession(server: true, client: true, "Host");
        public bool StartServer() => StartSession(server: true, client: false, "Server");
        public bool StartClient() => StartSession(server: false, client: true, "Client");

        bool StartSession(bool server, bool client, string what)
        {
            if (IsServer || IsClient || IsListening)
            {
                Debug.LogError($"[Netcode] Cannot start {what} while an instance is already running");
                return false;
            }
            var transport = NetworkConfig.NetworkTransport;
            if (transport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }
            if (Singleton == null) Singleton = this;
            ShutdownInProgress = false;
            CustomMessagingManager = new CustomMessagingManager(this);
            m_LocalClient = new NetworkClient { ClientId = ServerClientId };

            if (server)
            {
                if (!transport.StartServerSide(this)) { Debug.LogError($"[Netcode] Server failed to start"); return false; }
                IsServer = true;
                IsClient = client;
                IsListening = true;
                m_NextRemoteClientId = 1;
                SpawnSceneObjects();
                // The host's own client is accepted at once, as a remote server accepts one.
                if (client) HandleConnectedToServer(ServerClientId);
                return true;
            }

            // A client: it stays connecting until a transport reports the connection.
            if (!transport.StartClientSide(this)) { Debug.LogError($"[Netcode] Client failed to start"); return false; }
            IsClient = true;
            IsListening = true;
            return true;
        }

        /// <summary>Stops the session: everything spawned is despawned (objects not placed in the scene
        /// are destroyed), remote clients are dropped (the server hears of each), the local client raises
        /// no disconnected callback of its own; ShutdownInProgress stays true until the network tick.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsServer && !IsClient) return;
            ShutdownNow();
            ShutdownInProgress = true;
        }

        void ShutdownNow()
        {
            bool wasServer = IsServer;
            ulong localId = LocalClientId;
            if (wasServer)
                foreach (var id in m_ClientIds.Where(id => id != localId).ToArray()) HandleRemoteClientDisconnected(id);
            foreach (var no in SpawnManager.SpawnedObjectsList.ToArray())
                if (no != null && no.IsSpawned) DespawnObject(no, !no.m_IsSceneObject);
            SpawnManager.Clear();
            NetworkConfig.NetworkTransport?.ShutdownSide();
            m_Clients.Clear();
            m_ClientList.Clear();
            m_ClientIds.Clear();
            m_LocalClient = new NetworkClient();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
        }

        /// <summary>Once a frame (PlayerLoop's network tick): ends a shutdown and lets the transport work.</summary>
        internal void Tick()
        {
            ShutdownInProgress = false;
            if (IsListening) NetworkConfig.NetworkTransport?.Poll();
        }

        // ---------------------------------------------------------------- spawning

        void SpawnSceneObjects()
        {
            foreach (var no in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                if (no != null && !no.IsSpawned && !no.gameObject.IsAsset)
                    SpawnObject(no, ServerClientId, false, sceneObject: true);
        }

        void SpawnPlayerFor(ulong clientId)
        {
            var prefab = NetworkConfig.PlayerPrefab;
            if (prefab == null) return;
            var go = Instantiate(prefab);
            var no = go.GetComponent<NetworkObject>();
            if (no == null) { Debug.LogError("[Netcode] The player prefab has no NetworkObject"); return; }
            SpawnObject(no, clientId, true, sceneObject: false);
        }

        internal void SpawnObject(NetworkObject no, ulong owner, bool playerObject, bool sceneObject)
        {
            no.NetworkObjectId = s_NextObjectId++;
            no.OwnerClientId = owner;
            no.IsPlayerObject = playerObject;
            no.m_IsSceneObject = sceneObject;
            no.m_Manager = this;
            no.IsSpawned = true;
            SpawnManager.Add(no);
            if (playerObject && m_Clients.TryGetValue(owner, out var client)) client.PlayerObject = no;
            foreach (var b in no.Behaviours()) PlayerLoopGuard(b.OnNetworkSpawn);
        }

        internal void DespawnObject(NetworkObject no, bool destroy)
        {
            foreach (var b in no.Behaviours()) PlayerLoopGuard(b.OnNetworkDespawn);
            SpawnManager.Remove(no);
            no.IsSpawned = false;
            no.m_Manager = null;
            foreach (var c in m_ClientList) if (c.PlayerObject == no) c.PlayerObject = null;
            if (destroy && no.gameObject != null) Destroy(no.gameObject);
        }

        static void PlayerLoopGuard(Action a) => UnityEngine.StandIn.PlayerLoop.Guard(a);

        // ---------------------------------------------------------------- connections
        // Everything a transport reports goes through these methods, on the server or on the client.

        void AddClient(NetworkClient client)
        {
            m_Clients[client.ClientId] = client;
            m_ClientList.Add(client);
            m_ClientIds.Add(client.ClientId);
        }

        void RaiseConnected(ulong clientId) { var cb = OnClientConnectedCallback; if (cb != null) PlayerLoopGuard(() => cb(clientId)); }
        void RaiseDisconnected(ulong clientId) { var cb = OnClientDisconnectCallback; if (cb != null) PlayerLoopGuard(() => cb(clientId)); }

        /// <summary>Server side: a remote client has connected. Gives it the next id (handed to the
        /// transport at once, to send back before anything else), spawns its player object and raises
        /// the connected callback.</summary>
        internal void HandleRemoteClientConnected(Action<ulong> accepted)
        {
            ulong id = m_NextRemoteClientId++;
            AddClient(new NetworkClient { ClientId = id });
            accepted(id);
            SpawnPlayerFor(id);
            RaiseConnected(id);
        }

        /// <summary>Server side: a remote client has gone; its player and owned objects are destroyed.</summary>
        internal void HandleRemoteClientDisconnected(ulong clientId)
        {
            if (!m_Clients.TryGetValue(clientId, out var client)) return;
            foreach (var no in SpawnManager.SpawnedObjectsList.Where(o => o.OwnerClientId == clientId).ToArray())
                DespawnObject(no, true);
            m_Clients.Remove(clientId);
            m_ClientList.Remove(client);
            m_ClientIds.Remove(clientId);
            RaiseDisconnected(clientId);
        }

        /// <summary>The server has accepted this client (the host's own, or one in another process) under
        /// the given id. As Netcode does on a connecting client, the scene's NetworkObjects (those not
        /// spawned yet) and this client's own player object are spawned before the connected callback; a
        /// joined client makes them locally (nothing is replicated, so the other players' objects and
        /// whatever the server spawns later do not appear).</summary>
        internal void HandleConnectedToServer(ulong localClientId)
        {
            m_LocalClient.ClientId = localClientId;
            IsConnectedClient = true;
            AddClient(m_LocalClient);
            SpawnSceneObjects();
            SpawnPlayerFor(localClientId);
            RaiseConnected(localClientId);
        }

        /// <summary>Client side: the connection to the server is lost: the disconnected callback is raised
        /// for this client (a session stopped by its own Shutdown raises none for the local client), then
        /// the session ends.</summary>
        internal void HandleDisconnectedFromServer()
        {
            RaiseDisconnected(LocalClientId);
            Shutdown();
        }

        /// <summary>A named message has arrived from another peer.</summary>
        internal void HandleNamedMessage(ulong senderClientId, string name, byte[] payload)
            => CustomMessagingManager?.Invoke(senderClientId, name, payload);

        /// <summary>Sends a named message to a peer: to the local client's own handlers at once, to
        /// anyone else through the transport.</summary>
        internal void DeliverNamedMessage(ulong targetClientId, string name, byte[] payload)
        {
            if (targetClientId == LocalClientId && (IsServer || IsConnectedClient))
                CustomMessagingManager?.Invoke(LocalClientId, name, payload);
            else if (IsListening)
                NetworkConfig.NetworkTransport?.SendNamed(targetClientId, name, payload);
        }

        // ---------------------------------------------------------------- stand-in state

        static ulong s_NextObjectId = 1;

        /// <summary>Between tests: no Singleton, no spawned object, no handler, ids from 1 again.</summary>
        internal static void ResetAll()
        {
            var nm = Singleton;
            if (!ReferenceEquals(nm, null))
            {
                if (nm.IsServer || nm.IsClient) PlayerLoopGuard(nm.ShutdownNow);
                nm.SpawnManager.Clear();
                nm.CustomMessagingManager = null;
                nm.ShutdownInProgress = false;
            }
            Singleton = null;
            s_NextObjectId = 1;
        }
    }

    /// <summary>A connected client as the server (or the client itself) knows it.</summary>
    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    [Serializable]
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    [Serializable]
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    /// <summary>The list of prefabs the session may spawn (kept; the stand-in spawns any prefab).</summary>
    [Serializable]
    public class NetworkPrefabs
    {
        public List<NetworkPrefab> m_Prefabs = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => m_Prefabs;
        public void Add(NetworkPrefab networkPrefab) { if (!Contains(networkPrefab.Prefab)) m_Prefabs.Add(networkPrefab); }
        public bool Contains(GameObject prefab) => m_Prefabs.Any(p => p.Prefab == prefab);
    }

    /// <summary>The spawned objects, by id.</summary>
    public class NetworkSpawnManager
    {
        readonly Dictionary<ulong, NetworkObject> m_Spawned = new Dictionary<ulong, NetworkObject>();
        readonly HashSet<NetworkObject> m_SpawnedList = new HashSet<NetworkObject>();

        public IReadOnlyDictionary<ulong, NetworkObject> SpawnedObjects => m_Spawned;
        public IReadOnlyCollection<NetworkObject> SpawnedObjectsList => m_SpawnedList;

        public NetworkObject GetLocalPlayerObject()
        {
            var nm = NetworkManager.Singleton;
            return nm == null ? null : GetPlayerNetworkObject(nm.LocalClientId);
        }

        public NetworkObject GetPlayerNetworkObject(ulong clientId)
        {
            foreach (var no in m_SpawnedList)
                if (no != null && no.IsPlayerObject && no.OwnerClientId == clientId) return no;
            return null;
        }

        internal void Add(NetworkObject no) { m_Spawned[no.NetworkObjectId] = no; m_SpawnedList.Add(no); }
        internal void Remove(NetworkObject no) { m_Spawned.Remove(no.NetworkObjectId); m_SpawnedList.Remove(no); }
        internal void Clear() { m_Spawned.Clear(); m_SpawnedList.Clear(); }
    }

    public class NotListeningException : Exception { public NotListeningException(string message) : base(message) { } }
    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
}
