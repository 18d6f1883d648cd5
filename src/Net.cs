/*
 * Carries clip sharing, day lists, reel packets, skip votes, lobby settings and archive traffic
 * between host and clients as Netcode named messages. Register installs one handler per message
 * name, and every handler checks that it runs on the side allowed to receive it before passing the
 * payload on to Share, DayClips, ClipReel, Settings or ServerArchive. Small payloads go out at
 * once as length-prefixed UTF-8 or Netcode strings. Binary payloads are cut into chunks and
 * queued, Tick sends them one at a time and drops incoming transfers that stay incomplete, and
 * OnChunk rebuilds each one. Register must run after the NetworkManager starts listening, and Tick
 * must be called every frame to drain the queue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace LannoDor
{
    // Clip sharing over Netcode's NamedMessageHandler. Server relays a
    // client's clip to everyone except its sender so other clients
    // still see it; the host plays its own clip directly.
    internal static class Net
    {
        /// <summary>
        /// Each name must match on host and clients; a message sent under a name with no handler on
        /// the receiver is not delivered to any code here.
        /// </summary>
        private const string ShareMsg = "LannoDor.Share";
        private const string DayListMsg = "LannoDor.DayList";
        private const string ReelMsg = "LannoDor.Reel";
        private const string VoteMsg = "LannoDor.Vote";
        private const string HostCfgMsg = "LannoDor.HostCfg";
        private const string ArcIdxMsg = "LannoDor.ArcIdx";
        private const string ArcUpMsg = "LannoDor.ArcUp";
        private const string ArcReqMsg = "LannoDor.ArcReq";
        private const string ArcDataMsg = "LannoDor.ArcData";
        private const string ArcHelloMsg = "LannoDor.ArcHello";
        private const string ChunkMsg = "LannoDor.Chunk";

        /// <summary>
        /// The channel byte is the first byte of every chunk packet and tells OnChunk which
        /// receiver gets the rebuilt payload.
        /// </summary>
        private const byte ChanShare = 1;
        private const byte ChanArcUp = 2;
        private const byte ChanArcData = 3;

        internal static bool HasOutgoingChunks => OutChunks.Count > 0;
        /// <summary>
        /// True while chunks still wait to be sent or partial transfers are still held, so callers
        /// can hold off on work that needs the link to be idle.
        /// </summary>
        internal static bool HasPendingTransfers => OutChunks.Count > 0 || InTransfers.Count > 0;

        internal static bool Registered { get; private set; }

        /// <summary>Clear per-round transfer state.</summary>
        internal static void Reset()
        {
            // Handlers are not unregistered here, so Register has to be called again for the next
            // session before Registered is true again.
            Registered = false;
            OutChunks.Clear();
            InTransfers.Clear();
            _nextChunkSend = 0;
            Settings.RefreshLocalHostConfig();
        }

        internal static void Register()
        {
            var net = NetworkManager.Singleton;
            var cmm = net?.CustomMessagingManager;
            if (cmm == null) return;
            // The server passes a client's clip to Share.OnHost along with the sender id, while a
            // client accepts a clip only when the server sent it; the 4608 KiB cap makes Unpacked
            // reject larger or truncated bodies.
            cmm.RegisterNamedMessageHandler(ShareMsg, (sender, reader) =>
            {
                var json = Unpacked(reader, 4608 * 1024);
                if (json == null) return;
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    Share.OnHost(sender, json);
                else if (sender == NetworkManager.ServerClientId)
                    Share.Receive(json);
            });
            cmm.RegisterNamedMessageHandler(DayListMsg, (sender, reader) =>
            {
                // Day lists, reel packets, host settings and archive index/data flow only from the
                // server, so these handlers ignore any other sender.
                if (sender != NetworkManager.ServerClientId) return;
                DayClips.OnList(ReadStr(reader));
            });
            cmm.RegisterNamedMessageHandler(ReelMsg, (sender, reader) =>
            {
                if (sender != NetworkManager.ServerClientId) return;
                var pkt = Parse<ReelPacket>(ReadStr(reader));
                if (pkt != null) ClipReel.OnPacket(pkt);
            });
            cmm.RegisterNamedMessageHandler(VoteMsg, (sender, reader) =>
            {
                // Votes, archive hellos, uploads and requests are acted on only by the server; a
                // client that gets one does nothing.
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                reader.ReadValueSafe(out int clipIndex);
                ClipReel.HostSkipVote(sender, clipIndex);
            });
            cmm.RegisterNamedMessageHandler(HostCfgMsg, (sender, reader) =>
            {
                if (sender != NetworkManager.ServerClientId) return;
                // A config that does not parse comes back null and is dropped, so the local
                // settings stay as they were.
                var cfg = LobbyHostConfig.FromJson(ReadStr(reader));
                if (cfg != null) Settings.ApplyRemoteHostConfig(cfg);
            });
            cmm.RegisterNamedMessageHandler(ArcHelloMsg, (sender, reader) =>
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                ServerArchive.HostSyncToClient(sender);
            });
            cmm.RegisterNamedMessageHandler(ArcIdxMsg, (sender, reader) =>
            {
                if (sender != NetworkManager.ServerClientId) return;
                var json = Unpacked(reader, 256 * 1024);
                if (json != null) ServerArchive.OnClientIndex(json);
            });
            cmm.RegisterNamedMessageHandler(ArcUpMsg, (sender, reader) =>
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                var json = Unpacked(reader, 4736 * 1024);
                if (json != null) ServerArchive.OnHostUpload(sender, json);
            });
            cmm.RegisterNamedMessageHandler(ArcReqMsg, (sender, reader) =>
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                // Field order must match SendArchiveRequest: the clip id string first, then the
                // full-clip flag.
                reader.ReadValueSafe(out string clipId);
                reader.ReadValueSafe(out bool full);
                ServerArchive.OnHostRequest(sender, clipId, full);
            });
            cmm.RegisterNamedMessageHandler(ArcDataMsg, (sender, reader) =>
            {
                if (sender != NetworkManager.ServerClientId) return;
                var json = Unpacked(reader, 4736 * 1024);
                if (json != null) ServerArchive.OnClientData(json);
            });
            cmm.RegisterNamedMessageHandler(ChunkMsg, OnChunk);
            Registered = true;
            // The host loads its own settings and archive, while a client announces itself with a
            // small hello so the host answers through ServerArchive.HostSyncToClient.
            if (net.IsServer)
            {
                Settings.RefreshLocalHostConfig();
                ServerArchive.HostEnsureLoaded();
            }
            else
            {
                using var hello = new FastBufferWriter(4, Allocator.Temp);
                // The version number is written but the server handler never reads it; any hello
                // triggers the sync.
                int helloVer = 1;
                hello.WriteValueSafe(ref helloVer);
                cmm.SendNamedMessage(ArcHelloMsg, NetworkManager.ServerClientId, hello,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>Find the player, alive or dead, controlled by the given client.</summary>
        internal static PlayerControllerB SenderPlayer(ulong clientId)
        {
            // Returns null when no round object exists yet, or when no slot belongs to the client
            // and is either controlled or dead, which skips empty and disconnected slots.
            var start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null) return null;
            foreach (var p in start.allPlayerScripts)
                if (p != null && p.actualClientId == clientId && (p.isPlayerControlled || p.isPlayerDead)) return p;
            return null;
        }

        // --- Binary chunked transfers -----

        // Outbound: bounded enqueue + drain over several frames, one chunk
        // at a time, slower while the ship is landed on a moon.
        private static int _nextTransferId = 1;
        /// <summary>
        /// A 2560 KiB payload, the largest accepted, needs 2,621,440 / 32,768 = 80 chunks, which is
        /// under MaxChunks.
        /// </summary>
        private const int ChunkBytes = 32 * 1024;
        private const int MaxChunks = 96;
        private const int MaxReassembleBytes = 2560 * 1024;
        /// <summary>
        /// Seconds between chunk sends: in orbit 80 chunks take about 6.8 s, on a moon about 14.4
        /// s.
        /// </summary>
        private const float ChunkIntervalOrbit = 0.085f;
        private const float ChunkIntervalMoon = 0.18f;

        private sealed class OutChunk
        {
            /// <summary>
            /// SingleTarget is used only when Targets is null; all chunks of one relay share the
            /// same Targets list instance.
            /// </summary>
            internal ulong SingleTarget;
            internal List<ulong> Targets;
            internal byte[] Packet;
        }

        private sealed class InTransfer
        {
            /// <summary>
            /// Parts is indexed by chunk index; a null slot marks a chunk that has not arrived, and
            /// Received counts the filled slots.
            /// </summary>
            internal byte[][] Parts;
            internal int Received;
            internal int TotalBytes;
            /// <summary>
            /// Unscaled time of the first chunk, which the prune in Tick compares against a 90 s
            /// limit.
            /// </summary>
            internal float CreatedAt;
        }

        private static readonly Queue<OutChunk> OutChunks = new Queue<OutChunk>();
        /// <summary>
        /// Keyed by sender, channel and transfer id, so equal ids coming from different senders or
        /// channels never mix.
        /// </summary>
        private static readonly Dictionary<string, InTransfer> InTransfers = new Dictionary<string, InTransfer>();
        private static float _nextChunkPrune;
        private static float _nextChunkSend;

        internal static void SendShareBin(byte[] payload)
        {
            // A host does not send to itself and hands the bytes straight to Share.OnHostBin as
            // the server sender; a client queues chunks for the server.
            if (payload == null || payload.Length == 0) return;
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening) return;
            if (net.IsServer)
            {
                Share.OnHostBin(NetworkManager.ServerClientId, payload);
                return;
            }
            EnqueueChunks(ChanShare, payload, NetworkManager.ServerClientId, null);
        }

        internal static void RelayShareBin(byte[] payload, ulong except)
        {
            if (payload == null || payload.Length == 0) return;
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) return;
            // Every connected client except the server and the original sender gets the chunks, so
            // a sender never receives its own clip back.
            var targets = OtherClients(net, except);
            if (targets.Count == 0) return;
            EnqueueChunks(ChanShare, payload, NetworkManager.ServerClientId, targets);
        }

        internal static void SendArchiveUploadBin(byte[] payload)
        {
            if (payload == null || payload.Length == 0) return;
            var net = NetworkManager.Singleton;
            // Archive uploads go from client to host only, so a host or a stopped session returns
            // without queuing anything.
            if (net == null || !net.IsListening || net.IsServer) return;
            EnqueueChunks(ChanArcUp, payload, NetworkManager.ServerClientId, null);
        }

        internal static void SendArchiveDataBinTo(ulong clientId, byte[] payload)
        {
            if (payload == null || payload.Length == 0) return;
            var net = NetworkManager.Singleton;
            // The host never queues archive data to its own id.
            if (net == null || !net.IsServer || clientId == NetworkManager.ServerClientId) return;
            EnqueueChunks(ChanArcData, payload, clientId, null);
        }

        internal static void Tick()
        {
            // Share's pending async sends are pumped first, which can queue chunks that go out
            // later in this same Tick.
            Share.PumpAsyncSends();

            float now = Time.unscaledTime;
            if (OutChunks.Count > 0 && now >= _nextChunkSend)
            {
                var start = StartOfRound.Instance;
                // inShipPhase false means the ship is on a moon, so the longer interval is used;
                // with no round object the orbit pace applies.
                float interval = (start != null && !start.inShipPhase)
                    ? ChunkIntervalMoon : ChunkIntervalOrbit;
                _nextChunkSend = now + interval;
                // The next send time is set before sending, so at most one chunk leaves per
                // interval, however many are queued.
                PumpChunks(max: 1);
            }
            if (InTransfers.Count > 0 && now >= _nextChunkPrune)
            {
                // Pruning runs at most every 5 s. Keys are copied to a list first because removing
                // entries while enumerating the dictionary would throw.
                _nextChunkPrune = now + 5f;
                var stale = new List<string>();
                foreach (var kv in InTransfers)
                {
                    if (now - kv.Value.CreatedAt > 90f) stale.Add(kv.Key);
                }
                foreach (var key in stale)
                {
                    var t = InTransfers[key];
                    Plugin.Log.LogWarning($"Net: dropped incomplete clip transfer {key} " +
                        $"({t.Received}/{t.Parts.Length} chunks)");
                    InTransfers.Remove(key);
                }
            }
        }

        private static void EnqueueChunks(byte chan, byte[] payload, ulong singleTarget, List<ulong> targets)
        {
            int total = payload.Length;
            // Payloads that are empty or over 2560 KiB are dropped silently, and the caller gets
            // no signal.
            if (total <= 0 || total > MaxReassembleBytes) return;
            // Rounds up: a 70,000 byte payload gives (70,000 + 32,767) / 32,768 = 3 chunks of
            // 32,768, 32,768 and 4,464 bytes.
            int count = (total + ChunkBytes - 1) / ChunkBytes;
            if (count > MaxChunks) return;
            // One id covers every chunk of this payload, so the receiver can group the chunks back
            // together.
            int transferId = _nextTransferId++;
            for (int index = 0; index < count; index++)
            {
                int offset = index * ChunkBytes;
                int partLen = Math.Min(ChunkBytes, total - offset);
                // The 13-byte header is laid out as channel (1), transfer id (4), index (2), count
                // (2) and total length (4), all little-endian, and the slice follows from offset
                // 13.
                var packet = new byte[13 + partLen];
                packet[0] = chan;
                WriteInt(packet, 1, transferId);
                packet[5] = (byte)(index & 255);
                packet[6] = (byte)((index >> 8) & 255);
                packet[7] = (byte)(count & 255);
                packet[8] = (byte)((count >> 8) & 255);
                WriteInt(packet, 9, total);
                Buffer.BlockCopy(payload, offset, packet, 13, partLen);
                OutChunks.Enqueue(new OutChunk
                {
                    SingleTarget = singleTarget,
                    Targets = targets,
                    Packet = packet,
                });
            }
        }

        private static void PumpChunks(int max)
        {
            var net = NetworkManager.Singleton;
            // Once the session stops listening, the whole queue is dropped, since the targets are
            // no longer reachable.
            if (net == null || !net.IsListening) { OutChunks.Clear(); return; }
            var cmm = net.CustomMessagingManager;
            if (cmm == null) return;
            for (int i = 0; i < max && OutChunks.Count > 0; i++)
            {
                var c = OutChunks.Dequeue();
                // The packet is framed with a 4-byte length so that OnChunk can check the size
                // before it copies anything.
                using (var writer = new FastBufferWriter(c.Packet.Length + 4, Allocator.Temp))
                {
                    int len = c.Packet.Length;
                    writer.WriteValueSafe(ref len);
                    writer.WriteBytesSafe(c.Packet);
                    if (c.Targets != null)
                        cmm.SendNamedMessage(ChunkMsg, c.Targets, writer, NetworkDelivery.ReliableFragmentedSequenced);
                    else
                        cmm.SendNamedMessage(ChunkMsg, c.SingleTarget, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
        }

        private static void OnChunk(ulong sender, FastBufferReader reader)
        {
            var net = NetworkManager.Singleton;
            if (net == null) return;
            // The server takes chunks from any client, but a client takes them only from the
            // server.
            if (!net.IsServer && sender != NetworkManager.ServerClientId) return;
            if (reader.Length - reader.Position < 4) return;
            reader.ReadValueSafe(out int len);
            // A packet needs at least the 13 header bytes plus one data byte, and never more than
            // one full chunk plus its header.
            if (len < 14 || len > ChunkBytes + 13) return;
            if (len > reader.Length - reader.Position) return;
            var pkt = new byte[len];
            reader.ReadBytesSafe(ref pkt, len);
            byte chan = pkt[0];
            int transferId = ReadInt(pkt, 1);
            int index = pkt[5] | (pkt[6] << 8);
            int count = pkt[7] | (pkt[8] << 8);
            int total = ReadInt(pkt, 9);
            int part = len - 13;
            // Header values outside the limits the sender uses are rejected before any buffer is
            // sized from them.
            if (count < 1 || count > MaxChunks || index < 0 || index >= count) return;
            if (total <= 0 || total > MaxReassembleBytes) return;

            byte[] full = null;
            if (count == 1)
            {
                // A single-chunk transfer must carry the whole payload, so it is delivered without
                // ever being put in InTransfers.
                if (part != total) return;
                full = new byte[part];
                Buffer.BlockCopy(pkt, 13, full, 0, part);
            }
            else
            {
                string key = $"{sender}:{chan}:{transferId}";
                if (!InTransfers.TryGetValue(key, out var acc))
                {
                    // New transfers are refused once more than 64 are open, while chunks for
                    // transfers already open are still accepted.
                    if (InTransfers.Count > 64) return;
                    acc = new InTransfer
                    {
                        Parts = new byte[count][],
                        TotalBytes = total,
                        CreatedAt = Time.unscaledTime,
                    };
                    InTransfers[key] = acc;
                }
                // A chunk whose count or total differs from the first chunk seen for this key is
                // ignored, and the buffered transfer stays as it was.
                if (acc.Parts.Length != count || acc.TotalBytes != total) return;
                // A repeated chunk index is not stored or counted again, so a duplicate cannot
                // finish a transfer early.
                if (acc.Parts[index] == null)
                {
                    var part0 = new byte[part];
                    Buffer.BlockCopy(pkt, 13, part0, 0, part);
                    acc.Parts[index] = part0;
                    acc.Received++;
                }
                if (acc.Received < count) return;
                // The entry is removed before joining the parts, so a transfer that fails the
                // length checks below is dropped rather than kept.
                InTransfers.Remove(key);
                full = new byte[total];
                int woff = 0;
                for (int i = 0; i < count; i++)
                {
                    var p = acc.Parts[i];
                    // The parts must add up to exactly the announced total; otherwise the rebuilt
                    // payload is thrown away.
                    if (p == null || woff + p.Length > total) return;
                    Buffer.BlockCopy(p, 0, full, woff, p.Length);
                    woff += p.Length;
                }
                if (woff != total) return;
            }

            // Share payloads go to the host handler with the sender id on the server and to the
            // client receiver elsewhere; archive uploads count only on the server and archive data
            // only on a client.
            if (chan == ChanShare)
            {
                if (net.IsServer) Share.OnHostBin(sender, full);
                else Share.ReceiveBin(full);
            }
            else if (chan == ChanArcUp && net.IsServer)
                ServerArchive.OnHostUploadBin(sender, full);
            else if (chan == ChanArcData && !net.IsServer)
                ServerArchive.OnClientDataBin(full);
        }

        /// <summary>
        /// Little-endian: 70,000 (0x00011170) is written as bytes 0x70, 0x11, 0x01, 0x00.
        /// </summary>
        private static void WriteInt(byte[] b, int off, int v)
        {
            b[off] = (byte)(v & 255);
            b[off + 1] = (byte)((v >> 8) & 255);
            b[off + 2] = (byte)((v >> 16) & 255);
            b[off + 3] = (byte)((v >> 24) & 255);
        }

        private static int ReadInt(byte[] b, int off)
        {
            // Reverses WriteInt; the shift into the top byte restores negative values as well.
            return b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24);
        }

        internal static void SendShare(string json)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening) return;
            // The host feeds its own clip straight into Share.OnHost as the server sender instead
            // of messaging itself.
            if (net.IsServer) { Share.OnHost(NetworkManager.ServerClientId, json); return; }
            using var w = Packed(json);
            net.CustomMessagingManager.SendNamedMessage(ShareMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        internal static void RelayShare(string json, ulong except)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) return;
            var targets = OtherClients(net, except);
            if (targets.Count == 0) return;
            using var w = Packed(json);
            net.CustomMessagingManager.SendNamedMessage(ShareMsg, targets, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        internal static void BroadcastDayList(string listText)
        {
            // The host applies the list locally before sending, so it is updated even when no
            // clients are connected.
            DayClips.OnList(listText);
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) return;
            var targets = OtherClients(net, 0);
            if (targets.Count == 0) return;
            using var w = WriteStr(listText ?? "");
            net.CustomMessagingManager.SendNamedMessage(DayListMsg, targets, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        internal static void BroadcastReel(ReelPacket pkt)
        {
            // As with day lists, the host applies the packet locally first, then sends its JSON to
            // the clients.
            ClipReel.OnPacket(pkt);
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) return;
            var targets = OtherClients(net, 0);
            if (targets.Count == 0) return;
            using var w = WriteStr(JsonUtility.ToJson(pkt));
            net.CustomMessagingManager.SendNamedMessage(ReelMsg, targets, w, NetworkDelivery.ReliableSequenced);
        }

        internal static void SendSkipVote(int clipIndex)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening) return;
            // The host's vote is counted directly under the server id, while a client sends the
            // clip index as a 4-byte int.
            if (net.IsServer) { ClipReel.HostSkipVote(NetworkManager.ServerClientId, clipIndex); return; }
            using var w = new FastBufferWriter(4, Allocator.Temp);
            w.WriteValueSafe(ref clipIndex);
            net.CustomMessagingManager.SendNamedMessage(VoteMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }

        internal static void BroadcastHostConfig(LobbyHostConfig cfg)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || cfg == null) return;
            var targets = OtherClients(net, 0);
            if (targets.Count == 0) return;
            using var w = WriteStr(cfg.ToJson());
            net.CustomMessagingManager.SendNamedMessage(HostCfgMsg, targets, w, NetworkDelivery.ReliableSequenced);
        }

        internal static void SendHostConfigTo(ulong clientId, LobbyHostConfig cfg)
        {
            var net = NetworkManager.Singleton;
            // Sends one client the settings, for example to a player who has just joined, instead
            // of broadcasting them to all.
            if (net == null || !net.IsServer || cfg == null || clientId == NetworkManager.ServerClientId) return;
            using var w = WriteStr(cfg.ToJson());
            net.CustomMessagingManager.SendNamedMessage(HostCfgMsg, clientId, w, NetworkDelivery.ReliableSequenced);
        }

        internal static void BroadcastArchiveIndex(string indexJson)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) return;
            var targets = OtherClients(net, 0);
            if (targets.Count == 0) return;
            // The index is sent with the UTF-8 packing, and clients read it back with a 256 KiB
            // cap.
            using var w = Packed(indexJson);
            net.CustomMessagingManager.SendNamedMessage(ArcIdxMsg, targets, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        internal static void SendArchiveIndexTo(ulong clientId, string indexJson)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || clientId == NetworkManager.ServerClientId) return;
            using var w = Packed(indexJson);
            net.CustomMessagingManager.SendNamedMessage(ArcIdxMsg, clientId, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        internal static void SendArchiveUpload(string json)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.IsServer) return;
            using var w = Packed(json);
            net.CustomMessagingManager.SendNamedMessage(ArcUpMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        internal static void SendArchiveRequest(string clipId, bool fullClip)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.IsServer || string.IsNullOrEmpty(clipId)) return;
            // The writer starts at 128 bytes and may grow to at most 512, which limits how long a
            // clip id can be.
            using var w = new FastBufferWriter(128, Allocator.Temp, 512);
            w.WriteValueSafe(clipId, false);
            w.WriteValueSafe(ref fullClip);
            net.CustomMessagingManager.SendNamedMessage(ArcReqMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }

        internal static void SendArchiveDataTo(ulong clientId, string json)
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || clientId == NetworkManager.ServerClientId) return;
            using var w = Packed(json);
            net.CustomMessagingManager.SendNamedMessage(ArcDataMsg, clientId, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// The server's own id is always skipped, along with the given except id.
        /// </summary>
        private static List<ulong> OtherClients(NetworkManager net, ulong except)
        {
            var list = new List<ulong>();
            foreach (var id in net.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId && id != except) list.Add(id);
            return list;
        }

        private static FastBufferWriter WriteStr(string text)
        {
            // The buffer starts at 256 bytes and can grow up to 256 KiB, and ReadStr reads back
            // the same string format.
            var w = new FastBufferWriter(256, Allocator.Temp, 256 * 1024);
            w.WriteValueSafe(text ?? "", false);
            return w;
        }

        private static string ReadStr(FastBufferReader r)
        {
            r.ReadValueSafe(out string s);
            return s;
        }

        private static FastBufferWriter Packed(string json)
        {
            // Framing is a 4-byte byte count followed by the UTF-8 bytes, sized exactly so the
            // writer never needs to grow.
            var bytes = Encoding.UTF8.GetBytes(json);
            var w = new FastBufferWriter(bytes.Length + 4, Allocator.Temp);
            int len = bytes.Length;
            w.WriteValueSafe(ref len);
            w.WriteBytesSafe(bytes);
            return w;
        }

        private static string Unpacked(FastBufferReader reader, int most)
        {
            if (reader.Length - reader.Position < 4) return null;
            reader.ReadValueSafe(out int len);
            // Returns null for a zero or negative length, for lengths over the caller's cap, and
            // for bodies shorter than their prefix, so handlers only need to check for null.
            if (len <= 0 || len > most || len > reader.Length - reader.Position) return null;
            var bytes = new byte[len];
            reader.ReadBytesSafe(ref bytes, len);
            return Encoding.UTF8.GetString(bytes);
        }

        private static T Parse<T>(string json) where T : class
        {
            // Malformed JSON returns null instead of throwing, and the caller then drops the
            // message.
            try { return JsonUtility.FromJson<T>(json); }
            catch (Exception) { return null; }
        }
    }
}
