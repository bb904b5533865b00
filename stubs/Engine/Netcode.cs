// Stand-in for the networking package (Unity.Netcode and its transport): the host's
// NetworkManager is the authority of the one world; spawning, ownership, network variables and
// lists, [Rpc] bodies run at once, connection approval, simulated remote players, direct UDP and
// relay hosting, shutdown and a client that finds no host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Imitates the netcode package inside one process: the host's manager keeps the spawned
    /// objects and connected clients, spawn and despawn run each behaviour's callbacks as its
    /// owner's peer, and network values pass through their own NetworkSerialize on every write. A
    /// started client never reaches a host and shuts itself down after its connect timeout.
    /// </summary>
    public enum SendTo { Server, NotServer, Owner, NotOwner, Everyone, ClientsAndHost }
    public enum RpcDelivery { Reliable, Unreliable }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { Target = target; }
        public SendTo Target { get; }
        public bool RequireOwnership { get; set; }
        public RpcDelivery Delivery { get; set; }
    }

    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }

    public sealed class NetworkConfig
    {
        public byte[] ConnectionData = Array.Empty<byte>();
        public bool ConnectionApproval;
    }

    public sealed class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public sealed class ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public sealed class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
            public bool Pending;
        }

        internal readonly Dictionary<ulong, NetworkObject> Spawned = new();
        readonly Dictionary<ulong, NetworkClient> clients = new();
        ulong nextObjectId = 1, nextClientId = 1;
        double startedAt, clientGivesUpAt = double.MaxValue;
        UdpClient socket;
        internal string RelayCode;

        public NetworkConfig NetworkConfig { get; } = new();
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        /// <summary>
        /// This is always 0 here, even on a started client, whereas the package gives a client the
        /// id that the host assigned to it.
        /// </summary>
        public ulong LocalClientId => ServerClientId;
        public NetworkClient LocalClient => clients.TryGetValue(LocalClientId, out var client) ? client : null;
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public NetworkTime ServerTime => new(IsListening ? World.GameTime - startedAt : 0);
        public string DisconnectReason { get; private set; } = string.Empty;

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action<bool> OnClientStopped;
        public event Action OnTransportFailure;

        UnityTransport Transport => GetComponent<UnityTransport>();

        void Awake() => Singleton = this;
        void OnDestroy()
        {
            if (IsListening) FinishShutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Every peer shares this process, so prefabs need no registration.</summary>
        public void AddNetworkPrefab(GameObject prefab) { }

        public bool StartHost()
        {
            if (IsListening) return false;
            var transport = Transport;
            if (transport.RelayData.HasValue)
            {
                if (!Unity.Services.Relay.RelayRegistry.TryGetCode(transport.RelayData.Value.AllocationId, out RelayCode)) return false;
                Unity.Services.Relay.RelayRegistry.Hosts[RelayCode] = this;
            }
            else
            {
                try { socket = new UdpClient(new IPEndPoint(IPAddress.Parse(transport.ConnectionData.ServerListenAddress), transport.ConnectionData.Port)); }
                catch (Exception exception) when (exception is SocketException or FormatException) { return false; }
            }
            IsServer = IsHost = IsClient = IsListening = true;
            startedAt = World.GameTime;
            DisconnectReason = string.Empty;
            Connect(ServerClientId, NetworkConfig.ConnectionData, out _);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            var transport = Transport;
            // Unlike the package, no connection is attempted here. Update later reports the local
            // client's disconnect and shuts down once MaxConnectAttempts times ConnectTimeoutMS
            // has passed, so 60 × 1000 ms gives 60 seconds.
            IsClient = IsListening = true;
            startedAt = World.GameTime;
            DisconnectReason = string.Empty;
            // Only a host of this process could answer, and this process is the client.
            clientGivesUpAt = World.GameTime + transport.MaxConnectAttempts * transport.ConnectTimeoutMS / 1000.0;
            return true;
        }

        public void Shutdown()
        {
            if (IsListening) ShutdownInProgress = true;
        }

        /// <summary>A remote player's connection, through approval; its client id, or -1 with the reason.</summary>
        public long ConnectRemote(byte[] payload, out string reason) => Connect(nextClientId, payload ?? NetworkConfig.ConnectionData, out reason);

        long Connect(ulong clientId, byte[] payload, out string reason)
        {
            reason = string.Empty;
            // CreatePlayerObject is never read, so approval never spawns a player object. Pending
            // is ignored, so the callback must decide before it returns, whereas the package lets
            // approval finish later.
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = true };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            }
            if (clientId != ServerClientId) nextClientId++;
            if (!response.Approved) { reason = response.Reason ?? string.Empty; return -1; }
            clients[clientId] = new NetworkClient { ClientId = clientId };
            OnClientConnectedCallback?.Invoke(clientId);
            return (long)clientId;
        }

        /// <summary>A remote player leaves: what it owns despawns, then the disconnect callback runs.</summary>
        public bool DisconnectRemote(ulong clientId)
        {
            if (clientId == ServerClientId || !clients.ContainsKey(clientId)) return false;
            foreach (var owned in Spawned.Values.Where(o => o.OwnerClientId == clientId).ToArray()) owned.Despawn();
            clients.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
            return true;
        }

        internal ulong Register(NetworkObject networkObject)
        {
            var id = nextObjectId++;
            Spawned[id] = networkObject;
            return id;
        }

        void Update()
        {
            if (IsClient && !IsServer && !ShutdownInProgress && World.GameTime >= clientGivesUpAt)
            {
                clientGivesUpAt = double.MaxValue;
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                Shutdown();
                return;
            }
            if (ShutdownInProgress) FinishShutdown();
        }

        void FinishShutdown()
        {
            ShutdownInProgress = true;
            foreach (var networkObject in Spawned.Values.ToArray()) networkObject.Despawn();
            var wasHost = IsHost;
            clients.Clear();
            socket?.Dispose(); socket = null;
            if (RelayCode != null) Unity.Services.Relay.RelayRegistry.Hosts.Remove(RelayCode);
            RelayCode = null;
            clientGivesUpAt = double.MaxValue;
            OnClientStopped?.Invoke(wasHost);
            IsServer = IsHost = IsClient = IsListening = ShutdownInProgress = false;
        }

    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        NetworkBehaviour[] Behaviours => GetComponentsInChildren<NetworkBehaviour>(true);

        /// <summary>
        /// Both spawn calls ignore destroyWithScene.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwner(NetworkManager.ServerClientId);

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false)
        {
            SpawnWithOwner(clientId);
            if (NetworkManager.ConnectedClients.TryGetValue(clientId, out var client)) client.PlayerObject = this;
        }

        void SpawnWithOwner(ulong owner)
        {
            var manager = NetworkManager;
            if (manager == null || !manager.IsServer || !manager.IsListening) throw new InvalidOperationException("Only a listening server can spawn network objects.");
            if (IsSpawned) throw new InvalidOperationException("The object is already spawned.");
            NetworkObjectId = manager.Register(this);
            OwnerClientId = owner;
            IsSpawned = true;
            foreach (var behaviour in Behaviours) behaviour.BindVariables();
            // OnNetworkSpawn runs once, as the owner's peer, and OnNetworkDespawn does the same.
            // In the package they run on each peer that holds the object.
            foreach (var behaviour in Behaviours) behaviour.Message(behaviour.OnNetworkSpawn);
        }

        public void Despawn(bool destroy = true)
        {
            // Nothing checks that the caller is the server, whereas the package refuses a despawn
            // that a client asks for.
            if (!IsSpawned) return;
            foreach (var behaviour in Behaviours) behaviour.Message(behaviour.OnNetworkDespawn);
            IsSpawned = false;
            var manager = NetworkManager;
            if (manager != null)
            {
                manager.Spawned.Remove(NetworkObjectId);
                foreach (var client in manager.ConnectedClients.Values) if (client.PlayerObject == this) client.PlayerObject = null;
            }
            if (destroy) Destroy(gameObject);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => IsSpawned && OwnerClientId == World.CurrentPeer;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        /// <summary>Runs a network message on the owner's machine.</summary>
        internal void Message(Action message)
        {
            var peer = World.CurrentPeer;
            World.CurrentPeer = OwnerClientId;
            try { message(); }
            catch (Exception exception) { Debug.LogException(exception); }
            finally { World.CurrentPeer = peer; }
        }

        internal void BindVariables()
        {
            for (var type = GetType(); type != typeof(NetworkBehaviour); type = type.BaseType)
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                    if (field.GetValue(this) is NetworkVariableBase variable) variable.Owner = this;
        }
    }

    public struct NetworkObjectReference
    {
        readonly ulong id;
        /// <summary>
        /// An unspawned object is taken with its id of 0, and TryGet then fails. The package throws
        /// instead when an object that is not spawned is referenced.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { id = networkObject.NetworkObjectId; }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var manager = networkManager ?? NetworkManager.Singleton;
            return manager != null && manager.Spawned.TryGetValue(id, out networkObject);
        }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour Owner;
        public NetworkVariableReadPermission ReadPerm { get; }
        public NetworkVariableWritePermission WritePerm { get; }
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm) { ReadPerm = readPerm; WritePerm = writePerm; }

        public bool CanClientRead(ulong clientId) =>
            ReadPerm == NetworkVariableReadPermission.Everyone || clientId == NetworkManager.ServerClientId || (Owner != null && Owner.IsSpawned && clientId == Owner.OwnerClientId);
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm) => this.value = value;

        public T Value
        {
            get => value;
            // No write permission is checked, so any peer can set the value, whereas the package
            // rejects a write from a peer that WritePerm does not allow.
            set
            {
                var received = Wire.Deliver(value);
                if (EqualityComparer<T>.Default.Equals(this.value, received)) return;
                var previous = this.value;
                this.value = received;
                OnValueChanged?.Invoke(previous, received);
            }
        }
    }

    public class NetworkList<T> : NetworkVariableBase where T : IEquatable<T>
    {
        readonly List<T> items = new();

        public NetworkList(IEnumerable<T> values = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm)
        {
            if (values != null) foreach (var item in values) Add(item);
        }

        public int Count => items.Count;
        public T this[int index] => items[index];
        public void Add(T item) => items.Add(Wire.Deliver(item));
        public void Clear() => items.Clear();
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    internal sealed class WireWriter : IReaderWriter
    {
        public readonly BinaryWriter Writer;
        public WireWriter(Stream stream) { Writer = new BinaryWriter(stream); }
        public bool IsReader => false;
        public bool IsWriter => true;
    }

    internal sealed class WireReader : IReaderWriter
    {
        public readonly BinaryReader Reader;
        public WireReader(Stream stream) { Reader = new BinaryReader(stream); }
        public bool IsReader => true;
        public bool IsWriter => false;
    }

    /// <summary>Writes or reads the values a struct's NetworkSerialize names, in that order.</summary>
    public sealed class BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter readerWriter;
        public BufferSerializer(TReaderWriter readerWriter) { this.readerWriter = readerWriter; }
        public bool IsReader => readerWriter.IsReader;
        public bool IsWriter => readerWriter.IsWriter;
        BinaryReader Reader => ((WireReader)(object)readerWriter).Reader;
        BinaryWriter Writer => ((WireWriter)(object)readerWriter).Writer;

        public void SerializeValue(ref bool value) { if (IsReader) value = Reader.ReadBoolean(); else Writer.Write(value); }
        public void SerializeValue(ref int value) { if (IsReader) value = Reader.ReadInt32(); else Writer.Write(value); }
        public void SerializeValue(ref uint value) { if (IsReader) value = Reader.ReadUInt32(); else Writer.Write(value); }
        public void SerializeValue(ref ulong value) { if (IsReader) value = Reader.ReadUInt64(); else Writer.Write(value); }
        public void SerializeValue(ref float value) { if (IsReader) value = Reader.ReadSingle(); else Writer.Write(value); }
        public void SerializeValue(ref double value) { if (IsReader) value = Reader.ReadDouble(); else Writer.Write(value); }

        public void SerializeValue(ref Vector3 value)
        {
            SerializeValue(ref value.x); SerializeValue(ref value.y); SerializeValue(ref value.z);
        }

        /// <summary>Byte and int enums, and nested serializable structs.</summary>
        public void SerializeValue<TValue>(ref TValue value) where TValue : struct
        {
            var type = typeof(TValue);
            if (type.IsEnum)
            {
                // Every enum that is not backed by byte is written as four bytes through
                // Convert.ToInt32.
                var wide = Enum.GetUnderlyingType(type) != typeof(byte);
                if (IsReader) value = (TValue)Enum.ToObject(type, wide ? Reader.ReadInt32() : Reader.ReadByte());
                else if (wide) Writer.Write(Convert.ToInt32(value)); else Writer.Write(Convert.ToByte(value));
                return;
            }
            if (value is not INetworkSerializable) throw new NotSupportedException("Cannot serialize " + type.Name);
            object boxed = value;
            ((INetworkSerializable)boxed).NetworkSerialize(this);
            value = (TValue)boxed;
        }
    }

    /// <summary>What a peer receives: a serializable value goes through its own NetworkSerialize.</summary>
    public static class Wire
    {
        public static T Deliver<T>(T value)
        {
            if (value is not INetworkSerializable serializable) return value;
            var stream = new MemoryStream();
            serializable.NetworkSerialize(new BufferSerializer<WireWriter>(new WireWriter(stream)));
            stream.Position = 0;
            object received = default(T);
            ((INetworkSerializable)received).NetworkSerialize(new BufferSerializer<WireReader>(new WireReader(stream)));
            return (T)received;
        }

        public static byte[] Bytes(INetworkSerializable value)
        {
            var stream = new MemoryStream();
            value.NetworkSerialize(new BufferSerializer<WireWriter>(new WireWriter(stream)));
            return stream.ToArray();
        }
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>
    /// This is empty, so it copies no transform state, whereas the package's component keeps
    /// position, rotation and scale in step across peers.
    /// </summary>
    public class NetworkTransform : NetworkBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public int MaxConnectAttempts = 60;
        public int ConnectTimeoutMS = 1000;
        public int DisconnectTimeoutMS = 30000;
        public bool UseWebSockets;
        public ConnectionAddressData ConnectionData = new() { Address = "127.0.0.1", Port = 7777, ServerListenAddress = "127.0.0.1" };
        internal Networking.Transport.Relay.RelayServerData? RelayData;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress ?? ipv4Address };
            RelayData = null;
        }

        public void SetRelayServerData(Networking.Transport.Relay.RelayServerData serverData) => RelayData = serverData;
    }
}

namespace Unity.Collections
{
    /// <summary>The parts import this namespace and call nothing in it; one type makes it exist.</summary>
    public enum Allocator { Temp, Persistent }
}
