// Stand-in for Netcode for GameObjects' NetworkObject, NetworkBehaviour, NetworkObjectReference
// and the RPC attributes (the game's stand-in carries its RPCs itself: stubs/Game/GameRpc.cs), plus Unity.Netcode.Components'
// NetworkTransform. Spawn gives an object the next id and lists it in SpawnManager.SpawnedObjects;
// a host also announces spawns of registered prefabs to its clients, which make them too.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        /// <summary>Names the prefab across peers. Not public: the plug-in sets it by reflection.</summary>
        internal uint GlobalObjectIdHash;

        [NonSerialized] private NetworkManager manager;
        [NonSerialized] private ulong networkObjectId;
        [NonSerialized] private ulong ownerClientId;

        public ulong NetworkObjectId => networkObjectId;
        public ulong OwnerClientId => ownerClientId;
        public NetworkManager NetworkManager => manager ?? NetworkManager.Singleton;

        public bool IsSpawned =>
            manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var spawned) &&
            ReferenceEquals(spawned, this);

        public bool IsOwner => NetworkManager != null && NetworkManager.LocalClientId == ownerClientId;

        /// <summary>Lists the object under the next id, owned by the server (a client may spawn locally too).</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var current = NetworkManager.Singleton;
            if (current == null || !current.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (IsSpawned)
                throw new InvalidOperationException("Object is already spawned");
            SpawnAs(current, current.SpawnManager.NextId, NetworkManager.ServerClientId);
        }

        /// <summary>
        /// In this stub the owner field is simply overwritten, with no server check. Clients get no
        /// ownership message, and behaviours get no ownership-change callbacks. The library does
        /// all three.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => ownerClientId = newOwnerClientId;

        internal void SpawnAs(NetworkManager by, ulong id, ulong owner)
        {
            manager = by;
            networkObjectId = id;
            ownerClientId = owner;
            by.SpawnManager.NextId = Math.Max(by.SpawnManager.NextId, id + 1);
            by.SpawnManager.SpawnedObjects[id] = this;
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                if (behaviour.NetworkObject == this)
                    behaviour.OnNetworkSpawn();
            by.AnnounceSpawn(this);
        }

        /// <summary>
        /// This stub lets any peer despawn; the library throws NotServerException when a client
        /// calls Despawn.
        /// </summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
                return;
            Forget();
            if (destroy)
                Destroy(gameObject);
        }

        private void Forget()
        {
            manager.SpawnManager.SpawnedObjects.Remove(networkObjectId);
            manager.AnnounceDespawn(this);
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                if (behaviour.NetworkObject == this)
                    behaviour.OnNetworkDespawn();
        }

        private void OnDestroy()
        {
            if (IsSpawned)
                Forget();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        /// <summary>
        /// Always the singleton here. The library instead takes the manager of the behaviour's
        /// NetworkObject.
        /// </summary>
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        public virtual void OnDestroy()
        {
        }
    }

    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        private ulong networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null)
                throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned)
                throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            networkObjectId = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : null)
        {
        }

        public ulong NetworkObjectId
        {
            get => networkObjectId;
            internal set => networkObjectId = value;
        }

        /// <summary>The spawned object with this id, if there is one.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager ??= NetworkManager.Singleton;
            networkObject = null;
            return networkManager != null &&
                   networkManager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out networkObject) &&
                   networkObject != null;
        }

        public bool Equals(NetworkObjectReference other) => networkObjectId == other.networkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
        public override int GetHashCode() => networkObjectId.GetHashCode();

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObject(NetworkObjectReference reference) =>
            reference.TryGet(out var networkObject) ? networkObject : null;
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
        public static implicit operator GameObject(NetworkObjectReference reference) =>
            reference.TryGet(out var networkObject) ? networkObject.gameObject : null;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>Keeps an object's transform in step across peers; here the transform is only local.</summary>
    public class NetworkTransform : NetworkBehaviour
    {
    }
}
