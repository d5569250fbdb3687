// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): the network state of a ball and of this
// machine, as the example host sets it.
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : Component
    {
        public bool IsSpawned { get; set; }
        public bool IsOwner { get; set; }
        public ulong NetworkObjectId { get; set; }
    }

    public sealed class NetworkManager
    {
        /// <summary>
        /// Settable here, while Netcode's Singleton is read-only.
        /// </summary>
        public static NetworkManager Singleton { get; set; }

        public bool IsServer { get; set; }
    }
}
