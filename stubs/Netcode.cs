// Stand-in for Unity.Netcode / Unity.Collections: a small working replacement for the named-message
// part of Netcode for GameObjects. A host (client 0) listens on TCP 127.0.0.1:port; each accepted
// connection gets the next client id (1, 2, ...). Clients only talk to the host; the host relays a
// client's message addressed to another client. Everything received is queued by socket threads
// and dispatched on the main thread from StubEngine.BeforeUpdate. StartHost(0) runs a lone host
// with no socket that only talks to itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;
        /// <summary>
        /// The struct keeps a reference to the given array and takes no allocator, unlike Unity's
        /// NativeArray, which copies into memory from an allocator and must be disposed; here
        /// ToArray returns a fresh copy.
        /// </summary>
        public NativeArray(T[] array) { items = array; }
        public int Length => items.Length;
        public T[] ToArray() => (T[])items.Clone();
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    internal sealed class ByteBuffer
    {
        internal byte[] Data;
        internal int Length;
        internal int Position;
        internal int MaxCapacity;
        internal ByteBuffer(int size, int max) { Data = new byte[Math.Max(0, size)]; MaxCapacity = max; }

        internal void Ensure(int extra)
        {
            int need = Position + extra;
            if (need > MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
            if (need > Data.Length)
            {
                int n = Math.Max(need, Math.Max(16, Data.Length * 2));
                if (n > MaxCapacity) n = MaxCapacity;
                Array.Resize(ref Data, n);
            }
        }
    }

    /// <summary>A growable write buffer; copies share the same underlying buffer, as in Netcode.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private ByteBuffer buf;

        /// <summary>
        /// The allocator is ignored and the bytes live in a managed array, so Dispose only drops
        /// the reference and frees nothing, unlike Netcode, where the allocator decides where the
        /// memory lives.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            buf = new ByteBuffer(size, maxSize < size ? size : maxSize);
        }

        public bool IsInitialized => buf != null;
        public int Length => buf == null ? 0 : Math.Max(buf.Length, buf.Position);
        public int Position => buf == null ? 0 : buf.Position;
        public int Capacity => buf == null ? 0 : buf.Data.Length;
        public int MaxCapacity => buf == null ? 0 : buf.MaxCapacity;

        private ByteBuffer B => buf ?? throw new InvalidOperationException("FastBufferWriter is not initialized");

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var b = B;
            int n = Marshal.SizeOf<T>();
            T v = value;
            b.Ensure(n);
            MemoryMarshal.Write(new Span<byte>(b.Data, b.Position, n), in v);
            b.Position += n;
            if (b.Position > b.Length) b.Length = b.Position;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            var b = B;
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (size < 0) size = value.Length - offset;
            b.Ensure(size);
            Buffer.BlockCopy(value, offset, b.Data, b.Position, size);
            b.Position += size;
            if (b.Position > b.Length) b.Length = b.Position;
        }

        public byte[] ToArray()
        {
            var b = B;
            var r = new byte[Length];
            Buffer.BlockCopy(b.Data, 0, r, 0, r.Length);
            return r;
        }

        public void Dispose() { buf = null; }
    }

    /// <summary>A read buffer; copies share the read position, as in Netcode.</summary>
    public struct FastBufferReader : IDisposable
    {
        private ByteBuffer buf;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (length < 0) length = buffer.Length - offset;
            buf = new ByteBuffer(length, length) { Length = length };
            Buffer.BlockCopy(buffer, offset, buf.Data, 0, length);
        }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator) : this(writer.ToArray(), allocator) { }

        public bool IsInitialized => buf != null;
        public int Length => buf == null ? 0 : buf.Length;
        public int Position => buf == null ? 0 : buf.Position;

        private ByteBuffer B => buf ?? throw new InvalidOperationException("FastBufferReader is not initialized");

        public void Seek(int position) { B.Position = Math.Max(0, Math.Min(position, B.Length)); }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            var b = B;
            int n = Marshal.SizeOf<T>();
            if (b.Position + n > b.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(b.Data, b.Position, n));
            b.Position += n;
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            var b = B;
            if (size < 0 || b.Position + size > b.Length) throw new OverflowException("Reading past the end of the buffer");
            if (value == null || value.Length < offset + size) throw new ArgumentException("Destination too small", nameof(value));
            Buffer.BlockCopy(b.Data, b.Position, value, offset, size);
            b.Position += size;
        }

        public void Dispose() { buf = null; }
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public object PlayerObject;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        /// <summary>
        /// The delivery argument is ignored in all three send methods. Every message goes over one
        /// TCP stream, or through the local inbox, so it always arrives once and in order, while
        /// Netcode follows the chosen delivery.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => owner.SendMessage(messageName, clientId, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            byte[] payload = messageStream.ToArray();
            foreach (ulong id in clientIds) owner.SendMessage(messageName, id, payload);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong id in new List<ulong>(owner.ConnectedClientsIds)) owner.SendMessage(messageName, id, payload);
        }

        internal void Dispatch(string name, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out var h) || h == null) return;
            var reader = new FastBufferReader(payload, Allocator.None);
            h(sender, reader);
        }
    }

    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>
        /// A client can read this list here. The host's client-list frames fill it, so it holds the
        /// host, itself and the other clients, while in Netcode only the server may read it.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedIds;
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private const byte KindMessage = 0, KindWelcome = 1, KindClientList = 2;

        private readonly List<ulong> connectedIds = new List<ulong>();
        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private readonly Dictionary<ulong, Conn> conns = new Dictionary<ulong, Conn>(); // host: by client id
        private Conn server; // client: the connection to the host
        private TcpListener listener;
        private ulong nextClientId = 1;
        private bool pumping;
        private int generation;

        private sealed class Conn
        {
            internal TcpClient Tcp;
            internal NetworkStream Stream;
            internal ulong Id;
            internal readonly object WriteLock = new object();
            internal volatile bool Closed;
            internal void Close() { Closed = true; try { Tcp.Close(); } catch { } }
        }

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            if (Singleton == null) Singleton = this;
        }

        private void Awake() { if (Singleton == null) Singleton = this; }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Starts as host (client 0). port 0: no socket, just this process.</summary>
        public bool StartHost(int port = 0)
        {
            if (IsListening) return false;
            Reset();
            IsServer = IsHost = IsClient = true;
            LocalClientId = ServerClientId;
            AddClient(ServerClientId);
            if (port > 0)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                int gen = generation;
                var t = new Thread(() => AcceptLoop(listener, gen)) { IsBackground = true, Name = "NetcodeAccept" };
                t.Start();
            }
            IsListening = true;
            StartPump();
            inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(ServerClientId));
            return true;
        }

        /// <summary>Connects to a host on 127.0.0.1:port; blocks until the host has given this client its id.</summary>
        public bool StartClient(int port)
        {
            if (IsListening) return false;
            Reset();
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                tcp.Connect(IPAddress.Loopback, port);
                var c = new Conn { Tcp = tcp, Stream = tcp.GetStream(), Id = ServerClientId };
                tcp.ReceiveTimeout = 10000;
                if (!ReadFrame(c.Stream, out byte kind, out _, out _, out ulong target, out _) || kind != KindWelcome)
                    throw new IOException("No welcome from host");
                tcp.ReceiveTimeout = 0;
                server = c;
                LocalClientId = target;
            }
            catch (Exception)
            {
                try { tcp.Close(); } catch { }
                return false;
            }
            IsClient = true;
            IsServer = IsHost = false;
            IsListening = true;
            AddClient(ServerClientId);
            AddClient(LocalClientId);
            int gen = generation;
            var conn = server;
            new Thread(() => ClientReadLoop(conn, gen)) { IsBackground = true, Name = "NetcodeClient" }.Start();
            StartPump();
            ulong me = LocalClientId;
            inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(me));
            return true;
        }

        /// <summary>
        /// Shutdown takes effect at once and raises no disconnect callback. Bumping generation
        /// makes the socket threads and any action already queued from the earlier session do
        /// nothing, and the drained inbox drops messages that were not yet dispatched.
        /// </summary>
        public void Shutdown()
        {
            generation++;
            try { listener?.Stop(); } catch { }
            listener = null;
            lock (conns) { foreach (var c in conns.Values) c.Close(); conns.Clear(); }
            server?.Close();
            server = null;
            IsServer = IsHost = IsClient = IsListening = false;
            connectedIds.Clear();
            ConnectedClients.Clear();
            while (inbox.TryDequeue(out _)) { }
            if (pumping) { UnityEngine.StubEngine.BeforeUpdate -= Pump; pumping = false; }
        }

        private void Reset()
        {
            Shutdown();
            nextClientId = 1;
            LocalClientId = 0;
        }

        private void StartPump()
        {
            if (pumping) return;
            UnityEngine.StubEngine.BeforeUpdate += Pump;
            pumping = true;
        }

        private void Pump()
        {
            int n = inbox.Count; // only what arrived before this frame; new local sends wait a frame
            for (int i = 0; i < n && inbox.TryDequeue(out var a); i++)
            {
                try { a(); }
                catch (Exception e) { Console.Error.WriteLine("[Netcode stub] handler threw: " + e); }
            }
        }

        private void AddClient(ulong id)
        {
            if (ConnectedClients.ContainsKey(id)) return;
            connectedIds.Add(id);
            ConnectedClients[id] = new NetworkClient { ClientId = id };
        }

        private void RemoveClient(ulong id)
        {
            connectedIds.Remove(id);
            ConnectedClients.Remove(id);
        }

        // ---- sending ----

        internal void SendMessage(string name, ulong target, byte[] payload)
        {
            if (!IsListening) return;
            ulong self = LocalClientId;
            if (target == self)
            {
                inbox.Enqueue(() => CustomMessagingManager.Dispatch(name, self, payload));
                return;
            }
            if (IsServer)
            {
                Conn c;
                lock (conns) conns.TryGetValue(target, out c);
                if (c != null) Send(c, KindMessage, name, self, target, payload);
                return;
            }
            if (server != null) Send(server, KindMessage, name, self, target, payload);
        }

        private static void Send(Conn c, byte kind, string name, ulong sender, ulong target, byte[] payload)
        {
            if (c == null || c.Closed) return;
            byte[] frame;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(0); // length placeholder
                w.Write(kind);
                w.Write(name ?? "");
                w.Write(sender);
                w.Write(target);
                if (payload != null) w.Write(payload);
                w.Flush();
                frame = ms.ToArray();
            }
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), frame.Length - 4);
            try { lock (c.WriteLock) c.Stream.Write(frame, 0, frame.Length); }
            catch (Exception) { c.Close(); }
        }

        private static bool ReadExact(Stream s, byte[] b, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }

        private static bool ReadFrame(Stream s, out byte kind, out string name, out ulong sender, out ulong target, out byte[] payload)
        {
            kind = 0; name = null; sender = target = 0; payload = null;
            var head = new byte[4];
            if (!ReadExact(s, head, 4)) return false;
            int len = BitConverter.ToInt32(head, 0);
            if (len < 1 || len > 64 * 1024 * 1024) return false;
            var body = new byte[len];
            if (!ReadExact(s, body, len)) return false;
            using (var br = new BinaryReader(new MemoryStream(body)))
            {
                kind = br.ReadByte();
                name = br.ReadString();
                sender = br.ReadUInt64();
                target = br.ReadUInt64();
                int rest = (int)(br.BaseStream.Length - br.BaseStream.Position);
                payload = br.ReadBytes(rest);
            }
            return true;
        }

        // ---- host side ----

        private void AcceptLoop(TcpListener l, int gen)
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = l.AcceptTcpClient(); }
                catch (Exception) { return; }
                if (gen != generation) { try { tcp.Close(); } catch { } return; }
                tcp.NoDelay = true;
                Conn c;
                lock (conns)
                {
                    c = new Conn { Tcp = tcp, Stream = tcp.GetStream(), Id = nextClientId++ };
                    conns[c.Id] = c;
                }
                Send(c, KindWelcome, "", ServerClientId, c.Id, null);
                ulong id = c.Id;
                inbox.Enqueue(() =>
                {
                    if (gen != generation) return;
                    AddClient(id);
                    BroadcastClientList();
                    OnClientConnectedCallback?.Invoke(id);
                });
                new Thread(() => HostReadLoop(c, gen)) { IsBackground = true, Name = "NetcodeHost" + id }.Start();
            }
        }

        private void HostReadLoop(Conn c, int gen)
        {
            try
            {
                while (!c.Closed && ReadFrame(c.Stream, out byte kind, out string name, out _, out ulong target, out byte[] payload))
                {
                    if (kind != KindMessage) continue;
                    ulong from = c.Id; // the host trusts the socket, not the claimed sender
                    if (target == ServerClientId)
                    {
                        inbox.Enqueue(() => { if (gen == generation) CustomMessagingManager.Dispatch(name, from, payload); });
                    }
                    else
                    {
                        Conn to;
                        lock (conns) conns.TryGetValue(target, out to);
                        if (to != null) Send(to, KindMessage, name, from, target, payload);
                    }
                }
            }
            catch (Exception) { }
            c.Close();
            ulong id = c.Id;
            lock (conns) { if (conns.TryGetValue(id, out var cur) && cur == c) conns.Remove(id); }
            inbox.Enqueue(() =>
            {
                if (gen != generation || !ConnectedClients.ContainsKey(id)) return;
                RemoveClient(id);
                BroadcastClientList();
                OnClientDisconnectCallback?.Invoke(id);
            });
        }

        private void BroadcastClientList()
        {
            byte[] list;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(connectedIds.Count);
                foreach (ulong id in connectedIds) w.Write(id);
                w.Flush();
                list = ms.ToArray();
            }
            List<Conn> all;
            lock (conns) all = new List<Conn>(conns.Values);
            foreach (var c in all) Send(c, KindClientList, "", ServerClientId, c.Id, list);
        }

        // ---- client side ----

        private void ClientReadLoop(Conn c, int gen)
        {
            try
            {
                while (!c.Closed && ReadFrame(c.Stream, out byte kind, out string name, out ulong sender, out _, out byte[] payload))
                {
                    if (kind == KindMessage)
                        inbox.Enqueue(() => { if (gen == generation) CustomMessagingManager.Dispatch(name, sender, payload); });
                    else if (kind == KindClientList)
                    {
                        var ids = new List<ulong>();
                        using (var br = new BinaryReader(new MemoryStream(payload)))
                        {
                            int n = br.ReadInt32();
                            for (int i = 0; i < n; i++) ids.Add(br.ReadUInt64());
                        }
                        inbox.Enqueue(() =>
                        {
                            if (gen != generation) return;
                            foreach (ulong old in new List<ulong>(connectedIds)) if (!ids.Contains(old)) RemoveClient(old);
                            foreach (ulong id in ids) AddClient(id);
                        });
                    }
                }
            }
            catch (Exception) { }
            c.Close();
            ulong me = LocalClientId;
            inbox.Enqueue(() =>
            {
                if (gen != generation) return;
                IsListening = IsClient = false;
                connectedIds.Clear();
                ConnectedClients.Clear();
                OnClientDisconnectCallback?.Invoke(me);
            });
        }
    }
}
