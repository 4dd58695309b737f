// Stand-in for Unity Netcode for GameObjects: NetworkObject and NetworkBehaviour, not replicated
// between processes (each process spawns its own; only the connection and named messages cross). Spawn
// gives the object an id (from 1), registers it with the NetworkManager and calls OnNetworkSpawn on the
// NetworkBehaviours it carries (on itself and its children, up to a nested NetworkObject); Despawn
// calls OnNetworkDespawn and destroys it; destroying a spawned object despawns it first.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour, IEngineDestroy
    {
        [NonSerialized] internal NetworkManager m_Manager;
        [NonSerialized] internal bool m_IsSceneObject;

        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [field: NonSerialized] public bool IsPlayerObject { get; internal set; }

        public NetworkManager NetworkManager => m_Manager != null ? m_Manager : NetworkManager.Singleton;
        public bool IsOwner => IsSpawned && NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, false);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true);

        void SpawnInternal(ulong owner, bool playerObject)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            if (IsSpawned) { Debug.LogError($"[Netcode] {name} is already spawned"); return; }
            nm.SpawnObject(this, owner, playerObject, sceneObject: false);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) { Debug.LogError($"[Netcode] {name} is not spawned"); return; }
            m_Manager.DespawnObject(this, destroy);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!IsSpawned) { Debug.LogError($"[Netcode] {name} is not spawned"); return; }
            OwnerClientId = newOwnerClientId;
        }

        /// <summary>The NetworkBehaviours this object carries: on it and its children, not under a nested NetworkObject.</summary>
        internal List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var b in gameObject.GetComponentsInChildren<NetworkBehaviour>(true))
                if (ReferenceEquals(b.NetworkObject, this)) list.Add(b);
            return list;
        }

        void IEngineDestroy.EngineBeforeDestroy()
        {
            if (IsSpawned && m_Manager != null) m_Manager.DespawnObject(this, false);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The NetworkObject on this object or the nearest parent.</summary>
        public NetworkObject NetworkObject => gameObject != null ? gameObject.GetComponentInParent<NetworkObject>(true) : null;
        public NetworkManager NetworkManager => Unity.Netcode.NetworkManager.Singleton;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsSpawned { get { var no = NetworkObject; return no != null && no.IsSpawned; } }
        public bool IsOwner { get { var no = NetworkObject; return no != null && no.IsOwner; } }
        public bool IsLocalPlayer { get { var no = NetworkObject; return no != null && no.IsOwner && no.IsPlayerObject; } }
        public ulong OwnerClientId { get { var no = NetworkObject; return no != null ? no.OwnerClientId : 0; } }
        public ulong NetworkObjectId { get { var no = NetworkObject; return no != null ? no.NetworkObjectId : 0; } }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }
}
