// Stand-in for Unity.Netcode: NetworkManager with named custom messages and fast buffers, over an
// in-process loopback. Peers may sit in separate load contexts of one process, so the shared hub
// holds only System types (each peer's inbox, keyed by client id).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// IsOwner is a settable property that defaults to true in this stub, whereas in Netcode it
        /// is read-only and follows the object's actual owner.
        /// </summary>
        public bool IsOwner { get; set; } = true;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        private static ConcurrentDictionary<ulong, ConcurrentQueue<(ulong, string, byte[])>> Hub
        {
            get
            {
                lock (typeof(AppDomain))
                {
                    if (AppDomain.CurrentDomain.GetData("netcode.loopback") is not ConcurrentDictionary<ulong, ConcurrentQueue<(ulong, string, byte[])>> hub)
                        AppDomain.CurrentDomain.SetData("netcode.loopback", hub = new ConcurrentDictionary<ulong, ConcurrentQueue<(ulong, string, byte[])>>());
                    return hub;
                }
            }
        }

        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public bool IsClient => IsListening;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get { var ids = new List<ulong>(Hub.Keys); ids.Sort(); return ids; }
        }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake() { Singleton = this; CustomMessagingManager = new CustomMessagingManager(this); }

        public bool StartHost() => Start(true, ServerClientId);

        /// <summary>Joins the loopback as the given client id.</summary>
        public bool StartClient(ulong clientId) => Start(false, clientId);

        private bool Start(bool server, ulong id)
        {
            IsServer = server;
            LocalClientId = id;
            Hub[id] = new ConcurrentQueue<(ulong, string, byte[])>();
            IsListening = true;
            return true;
        }

        public void Shutdown()
        {
            Hub.TryRemove(LocalClientId, out _);
            IsListening = false;
        }

        internal void Post(ulong target, string name, byte[] bytes)
        {
            if (Hub.TryGetValue(target, out var inbox)) inbox.Enqueue((LocalClientId, name, bytes));
        }

        private void Update()
        {
            if (!IsListening || !Hub.TryGetValue(LocalClientId, out var inbox)) return;
            while (inbox.TryDequeue(out var m)) CustomMessagingManager.Deliver(m.Item1, m.Item2, m.Item3);
        }

        private void OnDestroy() { if (IsListening) Shutdown(); if (Singleton == this) Singleton = null; }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly NetworkManager _net;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager net) { _net = net; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored. Bytes go straight into the target's in-process inbox,
        /// while Netcode sends them over its transport with the chosen delivery.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            _net.Post(clientId, name, messageStream.ToArray());

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = messageStream.ToArray();
            foreach (ulong id in clientIds) _net.Post(id, name, bytes);
        }

        internal void Deliver(ulong sender, string name, byte[] bytes)
        {
            if (_handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(bytes));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream _stream;
        private readonly int _maxSize;

        /// <summary>
        /// The allocator is ignored, and Dispose does nothing because a managed MemoryStream backs
        /// the buffer. Netcode's writer holds native memory that must be disposed.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _stream = new MemoryStream(size);
            _maxSize = Math.Max(size, maxSize);
        }

        public int Length => (int)_stream.Length;

        private void Put(byte[] bytes, int offset, int count)
        {
            if (_stream.Length + count > _maxSize) throw new OverflowException("Writing past the end of the buffer");
            _stream.Write(bytes, offset, count);
        }

        public void WriteValueSafe(in int value) => Put(BitConverter.GetBytes(value), 0, 4);
        public void WriteValueSafe(in bool value) => Put(new[] { value ? (byte)1 : (byte)0 }, 0, 1);
        /// <summary>
        /// Strings are written as an int byte count followed by ASCII or UTF-8 bytes. This is the
        /// stub's own layout, not Netcode's, which uses a character count and one- or two-byte
        /// characters.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            byte[] bytes = oneByteChars ? Encoding.ASCII.GetBytes(s) : Encoding.UTF8.GetBytes(s);
            WriteValueSafe(bytes.Length);
            Put(bytes, 0, bytes.Length);
        }
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => Put(value, offset, size < 0 ? value.Length : size);
        public byte[] ToArray() => _stream.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] _bytes;
        public FastBufferReader(byte[] bytes) { _bytes = bytes; Position = 0; }
        public int Length => _bytes.Length;
        public int Position { get; private set; }

        private int Take(int count)
        {
            if (Position + count > _bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            int at = Position;
            Position += count;
            return at;
        }

        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(_bytes, Take(4));
        public void ReadValueSafe(out bool value) => value = _bytes[Take(1)] != 0;
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int length);
            int at = Take(length);
            s = oneByteChars ? Encoding.ASCII.GetString(_bytes, at, length) : Encoding.UTF8.GetString(_bytes, at, length);
        }
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            value ??= new byte[size];
            Buffer.BlockCopy(_bytes, Take(size), value, offset, size);
        }
        public void Dispose() { }
    }
}
