// Stand-in for what the game ships for networking: Unity Netcode for GameObjects (NetworkManager, NetworkObject),
// the Unity Transport component and the Steamworks lobby types (none of them can be had here). No sockets:
// the host and remote clients are state in the NetworkManager.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }

        /// <summary>Asked for every client that connects, the host's own client included; null approves all.</summary>
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private readonly List<ulong> _clients = new List<ulong>();
        private ulong _nextClientId = 1;

        public class ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        private void Awake()
        {
            Singleton = this;
        }

        /// <summary>Starts a server with a local client; false (and not listening) when the local client is refused.</summary>
        public bool StartHost()
        {
            if (IsListening || ShutdownInProgress) return false;

            LocalClientId = ServerClientId;
            _nextClientId = ServerClientId + 1;
            var response = Approve(ServerClientId, Array.Empty<byte>());
            if (!response.Approved)
            {
                GameLog.Write($"connection refused for the host's own client: {response.Reason}");
                return false;
            }

            IsServer = IsClient = IsListening = true;
            _clients.Clear();
            _clients.Add(ServerClientId);
            var transport = GetComponent<Transports.UTP.UnityTransport>();
            string where = transport != null ? " on " + transport.ConnectionData.ListenEndPoint : "";
            GameLog.Write("network: hosting" + where);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>A remote client asks to join: approved ones are given the next client id and connected.</summary>
        public bool ConnectClient(byte[] payload, out ulong clientId)
        {
            clientId = 0;
            if (!IsServer || ShutdownInProgress) return false;

            ulong id = _nextClientId++;
            var response = Approve(id, payload ?? Array.Empty<byte>());
            if (!response.Approved)
            {
                GameLog.Write($"connection refused for client {id}: {response.Reason}");
                return false;
            }

            _clients.Add(id);
            clientId = id;
            GameLog.Write($"network: client {id} connected");
            OnClientConnectedCallback?.Invoke(id);
            return true;
        }

        public void DisconnectClient(ulong clientId)
        {
            if (!IsServer || clientId == LocalClientId || !_clients.Remove(clientId)) return;
            GameLog.Write($"network: client {clientId} disconnected");
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        private ConnectionApprovalResponse Approve(ulong id, byte[] payload)
        {
            var request = new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload };
            var response = new ConnectionApprovalResponse { Approved = ConnectionApprovalCallback == null, CreatePlayerObject = true };
            ConnectionApprovalCallback?.Invoke(request, response);
            // A decision left pending never completes here, so it counts as a refusal.
            if (response.Pending) response.Approved = false;
            if (!response.Approved && string.IsNullOrEmpty(response.Reason)) response.Reason = "not approved";
            return response;
        }

        /// <summary>Like Netcode, the shutdown completes on the next update.</summary>
        public void Shutdown()
        {
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
        }

        private void Update()
        {
            if (!ShutdownInProgress) return;
            var gone = new List<ulong>(_clients);
            _clients.Clear();
            IsServer = IsClient = IsListening = false;
            ShutdownInProgress = false;
            GameLog.Write("network: shut down");
            foreach (ulong id in gone) OnClientDisconnectCallback?.Invoke(id);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }

        public void Spawn()
        {
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned: " + name);
            IsSpawned = false;
            GameLog.Write("despawned " + name);
            if (destroy) Object.Destroy(gameObject);
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        public ConnectionAddressData ConnectionData = new ConnectionAddressData();

        [Serializable]
        public class ConnectionAddressData
        {
            public string Address = "127.0.0.1";
            public ushort Port = 7777;
            /// <summary>Where the server listens; empty means the same as Address.</summary>
            public string ServerListenAddress;

            public string ListenEndPoint =>
                (string.IsNullOrEmpty(ServerListenAddress) ? Address : ServerListenAddress) + ":" + Port;
        }
    }
}

namespace Steamworks
{
    public enum RoomEnter
    {
        Error = 5,
    }
}

namespace Steamworks.Data
{
    public struct Lobby { }
}
