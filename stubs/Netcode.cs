// Stand-in for Netcode for GameObjects (Unity.Netcode): one host and no transport. StartHost makes
// this side the server; a named message sent to all arrives at once at the host's own handler;
// FastBufferWriter/Reader keep unmanaged values and byte runs. Called members only.
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Imitates Netcode for GameObjects on a single host: spawning gives each object an id counted
    /// up from one and records it in the shared SpawnedObjects table, and named messages go
    /// straight to the handler registered under the same name.
    /// </summary>
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsServer = true;
            CustomMessagingManager = new CustomMessagingManager();
            return true;
        }
    }

    public class NetworkSpawnManager
    {
        internal ulong lastId;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : Behaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            var sm = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = ++sm.lastId;
            IsSpawned = true;
            sm.SpawnedObjects[NetworkObjectId] = this;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>
        /// IsOwner simply mirrors IsServer, unlike Netcode, which compares the object's owner with
        /// the local client.
        /// </summary>
        public bool IsOwner => IsServer;
        public NetworkObject NetworkObject
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.TryGetComponent<NetworkObject>(out var no)) return no;
                return null;
            }
        }
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public virtual void OnDestroy() { }
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery mode is ignored, and the payload reaches the local handler at once, with
        /// the server as sender.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Deliver(messageName, NetworkManager.ServerClientId, messageStream);

        /// <summary>The stand-in's wire: a message arriving at this host from the given sender.</summary>
        public void Deliver(string messageName, ulong sender, FastBufferWriter message)
        {
            if (handlers.TryGetValue(messageName, out var handler)) handler(sender, new FastBufferReader(message.ToArray()));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;
        /// <summary>
        /// Allocator and maxSize are ignored and the stream grows without limit, unlike Netcode,
        /// where a safe write past maxSize (or past size when maxSize is -1) throws
        /// OverflowException.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { stream = new MemoryStream(size); }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            stream.Write(new ReadOnlySpan<byte>(&copy, sizeof(T)));
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => stream.Write(value, offset, size < 0 ? value.Length : size);
        internal byte[] ToArray() => stream.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] data;
        private int position;
        internal FastBufferReader(byte[] data) { this.data = data; }

        private void Need(int bytes)
        {
            if (bytes < 0 || position + bytes > data.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            Need(sizeof(T));
            fixed (byte* p = &data[position]) value = *(T*)p;
            position += sizeof(T);
        }

        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0)
        {
            Need(bytesToRead);
            Array.Copy(data, position, value, offset, bytesToRead);
            position += bytesToRead;
        }
    }
}
