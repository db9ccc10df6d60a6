// Stand-in for Unity Netcode: one machine is host and client, objects get ids when spawned, and an Rpc runs where it is called.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsHost { get; private set; }

        public ulong LocalClientId { get; private set; }

        public bool StartHost()
        {
            Singleton = this;
            IsHost = true;
            LocalClientId = 0;
            return true;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong lastId;

        public ulong NetworkObjectId { get; private set; }

        public ulong OwnerClientId { get; private set; }

        // owned by the host
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkObjectId = ++lastId;
            OwnerClientId = NetworkManager.Singleton.LocalClientId;
        }

        /// <summary>
        /// Only sets the owner id; Netcode allows this only on the server and notifies the old and
        /// new owners.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            OwnerClientId = newOwnerClientId;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject
        {
            get { return GetComponentInParent<NetworkObject>(); }
        }

        public ulong NetworkObjectId
        {
            get { return NetworkObject.NetworkObjectId; }
        }

        public bool IsOwner
        {
            get { return NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId; }
        }

        public bool IsHost
        {
            get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost; }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }
}
