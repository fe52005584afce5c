// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections: a host and its
// clients run in one process and reach each other over an in-process loopback. Named messages
// carry the bytes that the sender wrote into a FastBufferWriter to the receiver's handler, which
// reads them back with a FastBufferReader. Messages are delivered at once, in order. A game in
// another load context of the process joins through a link that carries only names, ids and
// bytes (JoinRemoteHost on its side, ConnectRemoteClient on the host's), and RPCs as an object
// id, a method name and plain values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private readonly int maxSize;
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1) { buffer = new byte[size]; this.maxSize = maxSize < size ? size : maxSize; Position = 0; Length = 0; }
        public int Position { get; private set; }
        public int Length { get; private set; }
        public int Capacity => buffer.Length;
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            if (Position + size > buffer.Length)
            {
                if (Position + size > maxSize) throw new OverflowException("Writing past the end of the buffer.");
                Array.Resize(ref buffer, Math.Min(maxSize, Math.Max(buffer.Length * 2, Position + size)));
            }
            T copy = value;
            MemoryMarshal.Write(buffer.AsSpan(Position), in copy);
            Position += size;
            Length = Math.Max(Length, Position);
        }
        public byte[] ToArray() => buffer.AsSpan(0, Length).ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] buffer;
        public FastBufferReader(byte[] data, Collections.Allocator allocator) { buffer = data; Position = 0; }
        public int Position { get; private set; }
        public int Length => buffer.Length;
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            if (Position + size > buffer.Length) throw new OverflowException("Reading past the end of the buffer.");
            value = MemoryMarshal.Read<T>(buffer.AsSpan(Position));
            Position += size;
        }
        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager owner;
        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            NetworkManager peer = owner.Peer(clientId);
            if (peer != null) peer.CustomMessagingManager.Receive(messageName, owner.LocalClientId, messageStream.ToArray());
            else if (owner.links.TryGetValue(clientId, out Action<string, ulong, byte[]> link)) link(messageName, owner.LocalClientId, messageStream.ToArray());
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in clientIds) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, owner.ConnectedClientsIds, messageStream, networkDelivery);

        internal void Receive(string name, ulong sender, byte[] bytes)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(bytes, Collections.Allocator.Temp));
        }
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
        internal ulong nextId = 1;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        // The host of this process, which clients that start join.
        private static NetworkManager host;
        private readonly Dictionary<ulong, NetworkManager> peers = new Dictionary<ulong, NetworkManager>();
        // Games in other load contexts, by client id (the host's, on a client): how bytes reach them.
        internal readonly Dictionary<ulong, Action<string, ulong, byte[]>> links = new Dictionary<ulong, Action<string, ulong, byte[]>>();
        internal readonly Dictionary<ulong, Action<ulong, string, object[]>> rpcLinks = new Dictionary<ulong, Action<ulong, string, object[]>>();
        private ulong nextClientId = 1;

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsClient { get; private set; }
        public bool IsListening => IsServer || IsClient;
        public bool IsConnectedClient => IsClient;
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public NetworkTime ServerTime => new NetworkTime(UnityEngine.Time.time);
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake() { if (Singleton == null) Singleton = this; CustomMessagingManager = new CustomMessagingManager(this); }

        public bool StartHost()
        {
            IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            host = this;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            peers[ServerClientId] = this;
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        // Joins the host that runs in this process.
        public bool StartClient()
        {
            if (host == null || !host.IsServer) return false;
            IsClient = true;
            LocalClientId = host.nextClientId++;
            SpawnManager = host.SpawnManager;
            peers[ServerClientId] = host;
            host.peers[LocalClientId] = this;
            host.ConnectedClients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
            ConnectedClients[LocalClientId] = host.ConnectedClients[LocalClientId];
            host.OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        // Adds a connected client that has no game of its own here: the host sees it, and what is
        // sent to it goes through the link (name, sender, bytes), or is dropped without one.
        public ulong ConnectRemoteClient(Action<string, ulong, byte[]> link = null, Action<ulong, string, object[]> rpcs = null)
        {
            ulong id = nextClientId++;
            ConnectedClients[id] = new NetworkClient { ClientId = id };
            if (link != null) links[id] = link;
            if (rpcs != null) rpcLinks[id] = rpcs;
            OnClientConnectedCallback?.Invoke(id);
            return id;
        }

        // Joins, as the given client, a host whose game runs in another load context; what is sent
        // to the server goes through the link.
        public bool JoinRemoteHost(ulong clientId, Action<string, ulong, byte[]> link, Action<ulong, string, object[]> rpcs = null)
        {
            IsClient = true;
            LocalClientId = clientId;
            ConnectedClients[clientId] = new NetworkClient { ClientId = clientId };
            links[ServerClientId] = link;
            if (rpcs != null) rpcLinks[ServerClientId] = rpcs;
            return true;
        }

        // What a link brings: a named message from the sender, delivered at once.
        public void ReceiveFromLink(string name, ulong sender, byte[] bytes) => CustomMessagingManager.Receive(name, sender, bytes);

        // An RPC that a link brings runs on this game's copy of the object; a Vector3 comes as
        // three floats.
        public void ReceiveRpc(ulong objectId, string method, object[] values)
        {
            if (!SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject target) || !target) return;
            foreach (NetworkBehaviour behaviour in target.GetComponents<NetworkBehaviour>())
            {
                var called = behaviour.GetType().GetMethod(method, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (called == null) continue;
                var types = called.GetParameters();
                called.Invoke(behaviour, values.Select((value, at) => value is float[] xyz && types[at].ParameterType == typeof(Vector3) ? new Vector3(xyz[0], xyz[1], xyz[2]) : value).ToArray());
                return;
            }
        }

        // Raised on the server for each object it spawns, so a link can spawn it on its client.
        public event Action<NetworkObject> OnSpawned;
        internal void Spawned(NetworkObject spawned) => OnSpawned?.Invoke(spawned);

        public void DisconnectClient(ulong clientId)
        {
            if (!ConnectedClients.Remove(clientId)) return;
            if (peers.Remove(clientId, out NetworkManager peer)) peer.Shutdown();
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        public void Shutdown()
        {
            IsServer = IsClient = false;
            if (host == this) host = null;
            peers.Clear();
            links.Clear();
            rpcLinks.Clear();
            ConnectedClients.Clear();
        }

        internal NetworkManager Peer(ulong clientId) =>
            clientId == LocalClientId ? this : peers.TryGetValue(clientId, out NetworkManager peer) && peer.IsClient ? peer : null;

        private void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager.Singleton && NetworkManager.Singleton.LocalClientId == OwnerClientId;

        // On a client, an object that its own scene placed takes the next id, as the host's object
        // placed in the same order has it.
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!manager || !manager.IsListening) throw new InvalidOperationException("Only a started game can spawn objects.");
            SpawnAs(manager.SpawnManager.nextId);
            if (manager.IsServer) manager.Spawned(this);
        }

        // Spawns this object under the id that the host gave its own copy.
        public void SpawnAs(ulong id)
        {
            NetworkManager manager = NetworkManager.Singleton;
            NetworkObjectId = id;
            manager.SpawnManager.nextId = Math.Max(manager.SpawnManager.nextId, id + 1);
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        private void OnDestroy() { if (IsSpawned) NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId); IsSpawned = false; }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsOwner => NetworkManager.Singleton ? NetworkManager.Singleton.LocalClientId == OwnerClientId : true;
        public bool IsServer => NetworkManager.Singleton && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton && NetworkManager.Singleton.IsHost;
        public bool IsClient => NetworkManager.Singleton && NetworkManager.Singleton.IsClient;

        // What Netcode does with an RPC called in this game: a server RPC called on a client goes
        // to the server and runs only there (true: its body is not to run here); a client RPC
        // called on the server runs here and goes to each linked client as well.
        protected bool Relay(string method, params object[] values)
        {
            NetworkManager manager = NetworkManager.Singleton;
            bool toServer = method.EndsWith("ServerRpc", StringComparison.Ordinal);
            if (!manager || !IsSpawned || toServer == manager.IsServer) return false;
            object[] plain = values.Select(value => value is Vector3 v ? new[] { v.x, v.y, v.z } : value).ToArray();
            bool sent = false;
            foreach (var link in manager.rpcLinks)
                if (!toServer || link.Key == NetworkManager.ServerClientId) { link.Value(NetworkObjectId, method, plain); sent = true; }
            return toServer && sent;
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour { }
}
