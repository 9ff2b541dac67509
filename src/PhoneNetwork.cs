/*
 * Carries the phone's messages over two named Netcode channels, one into the server and one out to
 * the clients. Each send call frames an opcode and body into bytes and places them on one of three
 * queues. Control is sent first and capped per frame. Live drops unsent messages of other frames
 * on the same stream, except a frame already begun. Bulk is paced by its own tokens. Process
 * drains the queues each frame, prefixing each payload with its length. The receive handlers check
 * that length, read the opcode and pass the rest to PhoneServer or PhoneClient. Split and
 * ChunkAssembler cut large payloads into numbered chunks and rebuild them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CompanyPhone
{
    internal static class PhoneNet
    {
        private const string ServerChannel = "CompanyPhone_S";
        private const string ClientChannel = "CompanyPhone_C";

        // Payload bytes per chunk.
        internal const int MaxChunk = 1000;

        // Control messages are not paced by tokens; at most this many are
        // sent per frame.
        private const int ControlPerFrame = 48;

        // Token refill rate for bulk messages.
        private const float BulkPerSecond = 160f;

        /// <summary>
        /// These are token buckets that refill with elapsed time. A message may go out while at
        /// least one token remains, and its full cost is then subtracted, so a balance can go
        /// negative and hold later sends back.
        /// </summary>
        private static float bulkTokens, liveTokens;

        private sealed class Pending
        {
            internal bool ToServer;
            internal ulong[] Targets;   // null = everyone
            internal byte[] Payload;    // opcode byte + body
            internal int Stream;        // live messages only
            internal int Frame;
        }

        private static readonly Queue<Pending> control = new Queue<Pending>();
        private static readonly Queue<Pending> bulk = new Queue<Pending>();
        private static readonly List<Pending> live = new List<Pending>();
        /// <summary>
        /// Maps a live stream to the frame of its most recently sent message, which DropOlder
        /// treats as in progress.
        /// </summary>
        private static readonly Dictionary<int, int> liveStarted = new Dictionary<int, int>();

        private static bool registered;

        internal static NetworkManager NM => NetworkManager.Singleton;
        internal static bool IsServer => NM != null && NM.IsServer;
        internal static bool IsActive => registered && NM != null && NM.IsListening;
        internal static int BulkQueued => bulk.Count;

        internal static void Register()
        {
            // Registering twice does nothing, and nothing registers until a NetworkManager with a
            // messaging manager exists.
            if (registered || NM == null || NM.CustomMessagingManager == null) return;
            NM.CustomMessagingManager.RegisterNamedMessageHandler(ServerChannel, OnServerMessage);
            NM.CustomMessagingManager.RegisterNamedMessageHandler(ClientChannel, OnClientMessage);
            registered = true;
            Plugin.Debug("Network channels registered.");
        }

        internal static void Unregister()
        {
            control.Clear(); bulk.Clear(); live.Clear();
            if (!registered) return;
            registered = false;
            try
            {
                if (NM != null && NM.CustomMessagingManager != null)
                {
                    NM.CustomMessagingManager.UnregisterNamedMessageHandler(ServerChannel);
                    NM.CustomMessagingManager.UnregisterNamedMessageHandler(ClientChannel);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Failed to unregister network channels: " + e.Message); }
        }

        private static byte[] Build(Op op, Action<BinaryWriter> body)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write((byte)op);
                // A null body yields a payload of just the opcode byte, which still passes the
                // receiver's check that the length is at least 1.
                body?.Invoke(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        private static ulong[] Copy(IList<ulong> targets)
        {
            // Snapshots the target list so later changes by the caller do not alter who receives
            // the message; null stays null, meaning every client.
            if (targets == null) return null;
            var a = new ulong[targets.Count];
            targets.CopyTo(a, 0);
            return a;
        }

        internal static void ToServer(Op op, Action<BinaryWriter> body)
        {
            if (!IsActive) return;
            control.Enqueue(new Pending { ToServer = true, Payload = Build(op, body) });
        }

        internal static void ToClients(Op op, Action<BinaryWriter> body, IList<ulong> targets = null)
        {
            if (!IsActive || !IsServer) return;
            // An empty target list sends nothing, whereas null sends to all clients.
            if (targets != null && targets.Count == 0) return;
            control.Enqueue(new Pending { ToServer = false, Targets = Copy(targets), Payload = Build(op, body) });
        }

        internal static void ToClient(Op op, Action<BinaryWriter> body, ulong clientId)
            => ToClients(op, body, new[] { clientId });

        internal static void ToServerBulk(Op op, Action<BinaryWriter> body)
        {
            if (!IsActive) return;
            bulk.Enqueue(new Pending { ToServer = true, Payload = Build(op, body) });
        }

        internal static void ToClientsBulk(Op op, Action<BinaryWriter> body, IList<ulong> targets = null)
        {
            if (!IsActive || !IsServer) return;
            if (targets != null && targets.Count == 0) return;
            bulk.Enqueue(new Pending { ToServer = false, Targets = Copy(targets), Payload = Build(op, body) });
        }

        internal static void ToServerLive(Op op, Action<BinaryWriter> body, int stream, int frame)
        {
            if (!IsActive) return;
            DropOlder(stream, frame);
            live.Add(new Pending { ToServer = true, Payload = Build(op, body), Stream = stream, Frame = frame });
        }

        internal static void ToClientsLive(Op op, Action<BinaryWriter> body, IList<ulong> targets, int stream, int frame)
        {
            if (!IsActive || !IsServer) return;
            if (targets != null && targets.Count == 0) return;
            DropOlder(stream, frame);
            live.Add(new Pending { ToServer = false, Targets = Copy(targets), Payload = Build(op, body), Stream = stream, Frame = frame });
        }

        private static void DropOlder(int stream, int frame)
        {
            // Removes queued live messages for this stream whose frame differs from the new one,
            // except messages of the frame already begun. For example, with frame 7 partly sent
            // and frame 8 waiting, queueing frame 9 discards frame 8 and keeps 7 so its remaining
            // messages still arrive.
            bool had = liveStarted.TryGetValue(stream, out int open);
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Pending p = live[i];
                if (p.Stream != stream || p.Frame == frame) continue;
                if (had && p.Frame == open) continue; // start already sent; keep so the end arrives
                live.RemoveAt(i);
            }
        }

        private const float BulkBurstMax = 12f;
        private const float LiveBurstMax = 16f;

        // Called every frame. Control is capped per frame; live and bulk
        // each spend their own tokens.
        internal static void Process()
        {
            // Whenever not connected, all queues and live-stream progress are discarded rather
            // than held.
            if (!IsActive) { control.Clear(); bulk.Clear(); live.Clear(); liveStarted.Clear(); return; }

            int n = 0;
            // Control goes out before live and bulk, at most 48 per call, and the rest waits for
            // the next frame.
            while (control.Count > 0 && n < ControlPerFrame) { SendSafe(control.Dequeue()); n++; }

            // Elapsed time is capped at 0.1 s, so a long stall refills at most a tenth of a
            // second's tokens, and each bucket is capped again at its burst limit. At 60 fps, bulk
            // gains 160 / 60 ≈ 2.7 tokens per frame.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            liveTokens = Mathf.Min(liveTokens + dt * VideoCall.Current.Budget, LiveBurstMax);
            while (live.Count > 0)
            {
                Pending p = live[0];
                int cost = NetCost(p);
                // Zero-cost messages go out even when the bucket is empty.
                if (cost > 0 && liveTokens < 1f) break;
                live.RemoveAt(0);
                // Recording the frame before sending marks it as in progress for DropOlder.
                liveStarted[p.Stream] = p.Frame;
                SendSafe(p);
                // For example, 1.2 tokens and a fan-out to three clients leave -1.8, and nothing
                // more goes until refills bring the balance back to 1.
                liveTokens -= cost;
            }

            bulkTokens = Mathf.Min(bulkTokens + dt * BulkPerSecond, BulkBurstMax);
            while (bulk.Count > 0)
            {
                int cost = NetCost(bulk.Peek());
                if (cost > 0 && bulkTokens < 1f) break;
                SendSafe(bulk.Dequeue());
                bulkTokens -= cost;
            }
        }

        // Unit cost is one message to the host, or one per connected remote
        // client when the host fans out; the host's own loopback is free.
        private static int NetCost(Pending p)
        {
            NetworkManager m = NM;
            // A client pays one per message. The host pays nothing for its own ToServer messages
            // and otherwise one per remote recipient, so a message aimed only at the host itself
            // costs 0.
            if (m == null || !m.IsServer) return 1;
            if (p.ToServer) return 0;
            ulong self = m.LocalClientId;
            int k = 0;
            if (p.Targets == null)
            {
                foreach (ulong cid in m.ConnectedClientsIds) if (cid != self) k++;
                return k;
            }
            foreach (ulong cid in p.Targets) if (cid != self) k++;
            return k;
        }

        private static void SendSafe(Pending p)
        {
            try { Send(p); }
            catch (Exception e) { Plugin.Log.LogWarning("Send failed: " + e.Message); }
        }

        private static void Send(Pending p)
        {
            CustomMessagingManager mgr = NM.CustomMessagingManager;

            // The capacity is the payload plus room for the 4-byte length prefix.
            using (var writer = new FastBufferWriter(p.Payload.Length + 16, Allocator.Temp))
            {
                int len = p.Payload.Length;
                writer.WriteValueSafe(in len);
                writer.WriteBytesSafe(p.Payload);

                // Every send is reliable and sequenced, so messages on a channel arrive in the
                // order they were sent.
                if (p.ToServer)
                {
                    mgr.SendNamedMessage(ServerChannel, NetworkManager.ServerClientId, writer,
                        NetworkDelivery.ReliableSequenced);
                    return;
                }

                if (p.Targets == null)
                {
                    mgr.SendNamedMessageToAll(ClientChannel, writer, NetworkDelivery.ReliableSequenced);
                    return;
                }

                // Targets that disconnected after queueing are dropped, and nothing is sent if
                // none remain.
                var connected = new List<ulong>(p.Targets.Length);
                foreach (ulong id in p.Targets)
                    if (NM.ConnectedClients.ContainsKey(id)) connected.Add(id);
                if (connected.Count > 0)
                    mgr.SendNamedMessage(ClientChannel, connected, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static BinaryReader Open(FastBufferReader reader, out Op op)
        {
            reader.ReadValueSafe(out int len);
            // Rejects a length outside 1–65536 before allocating. It then returns a reader
            // positioned just after the opcode byte; disposing that reader also disposes the
            // underlying stream.
            if (len <= 0 || len > 65536) throw new InvalidDataException("Invalid length " + len);
            byte[] bytes = new byte[len];
            reader.ReadBytesSafe(ref bytes, len);

            var stream = new MemoryStream(bytes);
            var br = new BinaryReader(stream);
            op = (Op)br.ReadByte();
            return br;
        }

        private static void OnServerMessage(ulong sender, FastBufferReader reader)
        {
            // Only the server acts on this channel. Any failure reading or handling one message is
            // logged with the sender's id and does not propagate.
            if (!IsServer) return;
            try
            {
                using (BinaryReader br = Open(reader, out Op op))
                    PhoneServer.Handle(sender, op, br);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Bad message from client {sender}: {e}"); }
        }

        private static void OnClientMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                using (BinaryReader br = Open(reader, out Op op))
                    PhoneClient.Handle(op, br);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bad message from server: " + e); }
        }

        // Splits a large payload into chunks that each fit in one message.
        // An empty payload still produces one (empty) chunk so the far end
        // still receives a complete set.
        internal static List<byte[]> Split(byte[] data)
        {
            var chunks = new List<byte[]>();
            if (data == null) return chunks;
            // Uses ceiling division with a minimum of one: 2500 bytes give chunks of 1000, 1000
            // and 500, exactly 2000 gives two, and 0 gives one empty chunk. A null payload gives
            // no chunks.
            int total = Math.Max(1, (data.Length + MaxChunk - 1) / MaxChunk);
            for (int i = 0; i < total; i++)
            {
                int o = i * MaxChunk, n = Math.Min(MaxChunk, data.Length - o);
                var part = new byte[Math.Max(0, n)];
                if (n > 0) Buffer.BlockCopy(data, o, part, 0, n);
                chunks.Add(part);
            }
            return chunks;
        }
    }

    // Collects numbered chunks until every one has arrived.
    internal sealed class ChunkAssembler
    {
        private byte[][] parts;
        private int received;
        internal float StartedAt;

        internal bool Add(int index, int count, byte[] data)
        {
            // Accepts 1–8000 chunks, which is up to 8,000,000 bytes at MaxChunk. A count that
            // differs from the current set's length discards the collected parts and starts over.
            if (count <= 0 || count > 8000 || index < 0 || index >= count) return false;
            if (parts == null || parts.Length != count) { parts = new byte[count][]; received = 0; }
            // A repeated index is ignored and only reports whether the set is complete.
            if (parts[index] != null) return received == parts.Length;
            parts[index] = data ?? new byte[0];
            received++;
            return received == parts.Length;
        }

        /// <summary>
        /// Gives the fraction of chunks received, from 0 to 1, and 0 before the first Add.
        /// </summary>
        internal float Progress => parts == null || parts.Length == 0 ? 0f : (float)received / parts.Length;

        internal byte[] Combine()
        {
            // Returns null until every part is present, then concatenates the parts in index
            // order.
            if (parts == null) return null;
            int total = 0;
            foreach (byte[] p in parts) { if (p == null) return null; total += p.Length; }
            var all = new byte[total];
            int o = 0;
            foreach (byte[] p in parts) { Buffer.BlockCopy(p, 0, all, o, p.Length); o += p.Length; }
            return all;
        }
    }
}
