/*
 * Moves clips between crewmates: a sender packs a clip's JPEG thumbnail, its optional JPEG contact
 * sheet and optional audio into the BCB binary layout. The host validates the clip, applies the
 * manual cooldown or the daily quota, stamps the sender's real name and slot and relays the
 * re-serialized bytes. Each receiver validates again, caches the bytes in a session folder and
 * adds a CrewClip to the newest-first Crew list. Daily clips can be packed on a worker, whose
 * payloads wait in a locked queue for PumpAsyncSends on the main thread. A Base64 JSON path ends
 * in the same ReceiveParsed step, and Clear wipes all session state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;

namespace LannoDor
{
    /// <summary>
    /// Crew sharing. It reuses the clip + photo capture that already exists: a shared clip
    /// carries its thumbnail, its action-window contact sheet and, when allowed, its reel audio
    /// as a compressed BCA chunk.
    ///
    /// Bytes travel as BCB chunks on the share channel, host-relayed. The older Base64 JSON on
    /// the LannoDor.Share message is still decoded if an old client contacts the host.
    /// </summary>
    internal static class Share
    {
        /// <summary>
        /// Client-side wait between manual shares, in unscaled seconds; the host checks against Gap
        /// minus 2 s, so a resend that honours the full 30 s wait always passes the host.
        /// </summary>
        internal const float Gap = 30f;

        private const int MaxBytes = 65536; // receiver cap on the thumbnail
        private const int MaxClipBytes = 2097152; // the action-window contact sheet
        /// <summary>
        /// Upper bound on the Crew list; ReceiveParsed trims the oldest entries past it and deletes
        /// their cached files.
        /// </summary>
        private const int Keep = 120;

        private const int MaxDecodedSheets = 8; // decoded sheets are large — don't hold a gallery of them

        /// <summary>
        /// Only Read uses this, to reject a legacy JSON string by length before any parsing or
        /// Base64 decoding is attempted.
        /// </summary>
        internal const int MaxPacked = 4718592; // thumb + sheet + reel-audio chunk + metadata, as Base64
        // Host-relayed binary clip payload.
        private const byte BinVersion = 1;

        /// <summary>
        /// Count of worker packs in flight, changed only through Interlocked so PackingAsync reads
        /// a consistent value from any thread.
        /// </summary>
        private static int _packingCount;
        /// <summary>
        /// Incremented per received clip so cache file names stay distinct even when slot, day and
        /// clip id repeat.
        /// </summary>
        private static int _sessionSeq;

        /// <summary>
        /// Every received thumbnail, sheet and audio file is written under this folder, so deleting
        /// it removes the whole receiver cache at once.
        /// </summary>
        internal static string SessionFolder => Path.Combine(Clips.Folder, "_session");

        /// <summary>True while a background pack/write is still running (shutdown must wait).</summary>
        internal static bool PackingAsync => Volatile.Read(ref _packingCount) > 0;

        // --- receiver side ------------------------------------------------------------

        internal static readonly List<CrewClip> Crew = new List<CrewClip>();

        /// <summary>Crewmates' clips newest-first, leaving out those still held back until
        /// their owner reaches orbit (see <see cref="CrewClip.HiddenUntilOrbit"/>).</summary>
        internal static List<CrewClip> VisibleCrew()
        {
            // Where keeps Crew's newest-first order, and ToList returns a separate list, so a
            // caller can keep iterating it while Crew is changed by later arrivals.
            return Crew.Where(c => !c.HiddenUntilOrbit).ToList();
        }

        /// <summary>Delete the per-session scratch folder holding received crew clips.</summary>
        internal static void CleanSessionTemp()
        {
            // Failures such as a locked file are swallowed, so a cleanup that cannot finish leaves
            // files behind rather than throwing into the caller.
            try
            {
                if (Directory.Exists(SessionFolder)) Directory.Delete(SessionFolder, true);
            }
            catch (Exception) { }
        }

        /// <summary>Mark <paramref name="item"/> most-recently-used and release the decoded sheet
        /// of anything pushed past the cache cap.</summary>
        internal static void TouchSheetLru(CrewClip item)
        {
            // The end of SheetLru is the most recent entry and index 0 the least recent; for
            // example, with 8 entries cached, touching a ninth clip unloads the decoded sheet of
            // the entry at index 0.
            if (item == null) return;
            SheetLru.Remove(item);
            SheetLru.Add(item);
            while (SheetLru.Count > MaxDecodedSheets)
            {
                var old = SheetLru[0];
                SheetLru.RemoveAt(0);
                // The touched item sits at the end after Add, so this check only matters if the
                // cap were ever below one.
                if (old != item) old.UnloadSheet();
            }
        }

        /// <summary>Flips <see cref="CrewClip.HiddenUntilOrbit"/> off for every crew clip still
        /// waiting, so clips sent before orbit become visible together.</summary>
        internal static void RevealOrbitClips()
        {
            // Counts only clips that were actually hidden, so the log, reel and gallery refresh
            // run only when something became visible.
            int n = 0;
            foreach (var c in Crew)
            {
                if (c.HiddenUntilOrbit)
                {
                    c.HiddenUntilOrbit = false;
                    c.At = Time.unscaledTime; // show time counts from when it became visible, not when it first arrived
                    n++;
                }
            }
            if (n > 0)
            {
                Plugin.Log.LogInfo($"Share: revealed {n} pre-loaded crew clip(s) on return to orbit");
                ClipReel.OnClipReceived(); // re-check arrival playback now its eligible set changed
                Gallery.Refresh();
            }
        }

        /// <summary>Send any async clip packs that finished off the main thread (main thread only).</summary>
        internal static void PumpAsyncSends()
        {
            // Drains the queue completely on each call; one payload is taken per pass so the lock
            // is never held while sending.
            while (true)
            {
                byte[] payload = null;
                lock (AsyncGate)
                {
                    if (ReadyDaily.Count > 0) payload = ReadyDaily.Dequeue();
                }

                if (payload == null) break;
                // Sent outside the lock, so a worker finishing a pack never waits on the network
                // call.
                Net.SendShareBin(payload);
            }
        }

        /// <summary>Seconds until another manual share may go out.</summary>
        internal static float WaitLeft => Mathf.Max(0f, _readyAt - Time.unscaledTime);

        /// <summary>
        /// Keyed by the thumbnail file name, so two records sharing a File value count as the same
        /// share.
        /// </summary>
        private static readonly HashSet<string> Sent = new HashSet<string>();

        /// <summary>True once this clip has already been offered to crew.</summary>
        internal static bool WasShared(ClipRecord clip)
        {
            // A null clip counts as not shared rather than throwing.
            return clip != null && Sent.Contains(clip.File);
        }

        /// <summary>
        /// Host-only record of each sender's last manual share time, by client id; daily clips
        /// never touch it.
        /// </summary>
        private static readonly Dictionary<ulong, float> HostLast = new Dictionary<ulong, float>();
        /// <summary>
        /// True only while networking is listening and the connected-id list holds at least two
        /// entries.
        /// </summary>
        internal static bool CrewHere
        {
            get
            {
                var net = NetworkManager.Singleton;
                return net != null && net.IsListening && net.ConnectedClientsIds.Count > 1;
            }
        }

        /// <summary>Send the clip the player chose. Returns an error for the HUD, or null on success.</summary>
        internal static string SendManual(ClipRecord clip)
        {
            // Checks run in a fixed order, so the HUD shows the first reason that applies: missing
            // clip, already shared, then the remaining cooldown rounded up, e.g. 12.3 s left shows
            // "WAIT 13 s".
            if (clip == null) return "NO CLIP";
            if (WasShared(clip)) return "ALREADY SHARED";
            if (WaitLeft > 0f) return "WAIT " + Mathf.CeilToInt(WaitLeft) + " s";
            // The packing reason, such as "NOT IN A GAME" or "TOO BIG", is passed straight to the
            // HUD.
            var payload = PackBin(clip, false, 0, out string why0);
            if (payload == null) return why0;
            // The cooldown and the Sent mark are set only after a payload exists, so a failed pack
            // leaves the player free to retry at once.
            _readyAt = Time.unscaledTime + Gap;
            Sent.Add(clip.File);
            Net.SendShareBin(payload);
            return null;
        }

        /// <summary>
        /// Kick off packing for a daily frame WITHOUT blocking the main thread.
        /// The finished payload is queued and sent by <see cref="PumpAsyncSends"/>.
        /// </summary>
        internal static string SendDailyAsync(ClipRecord clip, int clipId = 0)
        {
            // Every check that needs main-thread or Unity state happens here; the worker below
            // only touches the file system and the captured values.
            var net = NetworkManager.Singleton;
            if (clip == null) return "NO CLIP";
            if (net == null || !net.IsListening) return "NOT IN A GAME";

            // Resolve paths and settings on the main thread; the worker only reads files.
            string thumbPath = !string.IsNullOrEmpty(clip.File) ? Path.Combine(Photo.Folder, clip.File) : null;
            string sheetPath = !string.IsNullOrEmpty(clip.Clip) ? Path.Combine(Clips.Folder, clip.Clip) : null;
            string audioPath = Settings.ActiveHost.ReelAudio && !string.IsNullOrEmpty(clip.Clip) ? Path.Combine(Clips.Folder, Path.ChangeExtension(clip.Clip, ".bca")) : null;
            // Checked early so the caller gets an error; the worker checks existence again because
            // the file can vanish before it runs.
            if (string.IsNullOrEmpty(thumbPath) || !File.Exists(thumbPath)) return "CLIP IS GONE";

            // Marked as shared before the worker starts, so the clip counts as shared even if the
            // worker later drops it for size or a read error.
            Sent.Add(clip.File);

            // The metadata is captured in the closure; only the worker changes it afterwards, by
            // zeroing the frame fields when no usable sheet was read.
            var meta = new SharedClip
            {
                Moon = clip.Moon ?? "",
                Clock = clip.Clock ?? "",
                Why = clip.Why ?? "",
                Name = "",
                Day = clip.Day,
                Daily = true,
                ClipId = clipId,
                Slot = -1,
                Frames = clip.Frames,
                Columns = clip.Columns,
                Fps = clip.Fps,
            };

            // Incremented before Task.Run, so PackingAsync is already true when this method
            // returns.
            Interlocked.Increment(ref _packingCount);
            Task.Run(() =>
            {
                try
                {
                    var jpg = File.Exists(thumbPath) ? File.ReadAllBytes(thumbPath) : null;
                    // An unreadable, tiny or over-cap thumbnail ends the job quietly; the caller
                    // has already been told null.
                    if (jpg == null || jpg.Length < 4 || jpg.Length > MaxBytes) return;

                    var clipBytes = !string.IsNullOrEmpty(sheetPath) && File.Exists(sheetPath)
                        ? File.ReadAllBytes(sheetPath)
                        : null;
                    // An over-cap sheet is dropped but the picture still goes out, with the frame,
                    // column and fps values zeroed on the next line to match.
                    if (clipBytes != null && clipBytes.Length > MaxClipBytes) clipBytes = null;
                    if (clipBytes == null) { meta.Frames = meta.Columns = meta.Fps = 0; }

                    var audioBytes = !string.IsNullOrEmpty(audioPath) && File.Exists(audioPath)
                        ? File.ReadAllBytes(audioPath)
                        : null;
                    // Same audio ceiling that DeserializeBin enforces, so a receiver never throws
                    // away audio this side packed.
                    if (audioBytes != null && audioBytes.Length > 196608) audioBytes = null;

                    var bin = SerializeBin(meta, jpg, clipBytes, audioBytes);
                    if (bin != null && bin.Length > 0)
                    {
                        // Queued rather than sent, because the network send must happen on the
                        // main thread in PumpAsyncSends.
                        lock (AsyncGate) ReadyDaily.Enqueue(bin);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogInfo($"Share: async pack failed: {ex.Message}");
                }
                finally
                {
                    // Runs after success, early return and exception alike, so PackingAsync cannot
                    // stay stuck at true.
                    Interlocked.Decrement(ref _packingCount);
                }
            });

            // Null here means packing started, not that anything reached the crew.
            return null;
        }

        /// <summary>Pack and send one daily frame on the calling thread.</summary>
        internal static string SendDaily(ClipRecord clip, int clipId = 0)
        {
            // Does the file reads and serialization on the calling thread; SendDailyAsync is the
            // variant that keeps this work off the main thread.
            var payload = PackBin(clip, true, clipId, out string why);
            if (payload == null) return why;
            Sent.Add(clip.File);
            Net.SendShareBin(payload);
            return null;
        }

        // Binary shared clip encoding.
        private static byte[] PackBin(ClipRecord clip, bool daily, int clipId, out string why)
        {
            // Each check runs only if the earlier ones passed, so why holds the first failure and
            // the method returns before any sheet or audio is read.
            why = null;
            var net = NetworkManager.Singleton;
            if (clip == null) why = "NO CLIP";
            else if (net == null || !net.IsListening) why = "NOT IN A GAME";
            var jpg = why == null ? Photo.Bytes(clip) : null;
            if (why == null && jpg == null) why = "CLIP IS GONE";
            else if (why == null && jpg.Length > MaxBytes) why = "TOO BIG";
            if (why != null) return null;

            // A still-only record or an over-cap sheet sends just the picture, and the frame
            // fields below become 0 so receivers show no reel.
            var clipBytes = Clips.Bytes(clip);
            if (clipBytes != null && clipBytes.Length > MaxClipBytes) clipBytes = null;
            // Audio is attached only when the active host setting allows reel audio.
            var audioBytes = Settings.ActiveHost.ReelAudio ? ClipAudio.ReadFileBytes(clip) : null;
            if (audioBytes != null && audioBytes.Length > 196608) audioBytes = null;

            var meta = new SharedClip
            {
                Moon = clip.Moon ?? "",
                Clock = clip.Clock ?? "",
                Why = clip.Why ?? "",
                Name = "",
                Day = clip.Day,
                Daily = daily,
                ClipId = clipId,
                Slot = -1,
                Frames = clipBytes != null ? clip.Frames : 0,
                Columns = clipBytes != null ? clip.Columns : 0,
                Fps = clipBytes != null ? clip.Fps : 0,
            };
            return SerializeBin(meta, jpg, clipBytes, audioBytes);
        }

        /// <summary>
        /// DEFLATE (System.IO.Compression), fastest level. Returns null on empty input or failure.
        /// </summary>
        internal static byte[] DeflateBytes(byte[] src)
        {
            // Empty input returns null, which SerializeBin treats like a failed compression.
            if (src == null || src.Length == 0) return null;
            try
            {
                using var ms = new MemoryStream(src.Length);
                // leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed, and
                // that disposal flushes the final compressed block before ToArray reads it.
                using (var df = new DeflateStream(ms, CompressionLevel.Fastest, true))
                {
                    df.Write(src, 0, src.Length);
                }
                return ms.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// Decompresses in 4 KB reads and gives up with null once the running total passes maxLen,
        /// e.g. a 196608 cap rejects any stream that inflates past that size rather than truncating
        /// it.
        /// </summary>
        internal static byte[] InflateBytes(byte[] src, int maxLen)
        {
            if (src == null || src.Length == 0) return null;
            try
            {
                using var comp = new MemoryStream(src);
                using var df = new DeflateStream(comp, CompressionMode.Decompress);
                using var outMs = new MemoryStream();
                var tmp = new byte[4096];
                int r;
                int total = 0;
                while ((r = df.Read(tmp, 0, tmp.Length)) > 0)
                {
                    total += r;
                    if (total > maxLen) return null; // zip-bomb / abuse guard
                    outMs.Write(tmp, 0, r);
                }
                return outMs.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes a ushort byte count followed by UTF-8 bytes, both capped at 255; ReadStr expects
        /// exactly this shape.
        /// </summary>
        internal static void WriteStr(BinaryWriter bw, string s)
        {
            var b = string.IsNullOrEmpty(s) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(s);
            bw.Write((ushort)Math.Min(b.Length, 255));
            if (b.Length > 0) bw.Write(b, 0, Math.Min(b.Length, 255));
        }

        /// <summary>
        /// Reads the ushort count and then the bytes; an oversize string is still read before being
        /// rejected so the reader stays positioned at the next field.
        /// </summary>
        internal static string ReadStr(BinaryReader br, int maxBytes)
        {
            var n = br.ReadUInt16();
            if (n == 0) return "";
            if (br.BaseStream.Position + n > br.BaseStream.Length) return "";
            var bytes = br.ReadBytes(n);
            // Returns empty for an over-cap string, so a long name becomes blank rather than
            // failing the whole packet.
            if (n > maxBytes) return "";
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// An absent or empty blob is written as a zero length with no bytes, which ReadBlob maps
        /// back to null.
        /// </summary>
        internal static void WriteBlob(BinaryWriter bw, byte[] b)
        {
            if (b == null || b.Length == 0) { bw.Write(0); return; }
            bw.Write(b.Length);
            bw.Write(b);
        }

        /// <summary>
        /// Reads an int32 length and the bytes; zero, negative, over-cap or past-the-end lengths
        /// give null instead of throwing.
        /// </summary>
        internal static byte[] ReadBlob(BinaryReader br, int maxBytes)
        {
            var n = br.ReadInt32();
            if (n <= 0) return null;
            if (n > maxBytes || br.BaseStream.Position + n > br.BaseStream.Length) return null;
            return br.ReadBytes(n);
        }

        /// <summary>
        /// Writes the BCB layout: magic and version, a flag byte, six int32 fields, four
        /// length-prefixed strings, then thumbnail, sheet and audio blobs; DeserializeBin reads the
        /// same fields in the same order.
        /// </summary>
        private static byte[] SerializeBin(SharedClip m, byte[] jpg, byte[] clip, byte[] audio)
        {
            byte[] audioWire = null;
            bool audioDeflated = false;
            // Audio shorter than 17 bytes is left out entirely, matching the receiver's minimum.
            if (audio != null && audio.Length >= 17)
            {
                var d = DeflateBytes(audio);
                // Compression is kept only when it shrinks the data, and flag bit 2 records which
                // form went on the wire.
                if (d != null && d.Length < audio.Length)
                {
                    audioWire = d;
                    audioDeflated = true;
                }
                else audioWire = audio;
            }

            // The initial capacity is the blob sizes plus a small allowance for the header and
            // strings, so the stream rarely grows while writing.
            using var ms = new MemoryStream(64 + (jpg?.Length ?? 0) + (clip?.Length ?? 0) + (audioWire?.Length ?? 0));
            using var bw = new BinaryWriter(ms, Encoding.UTF8);
            bw.Write((byte)'B'); bw.Write((byte)'C'); bw.Write((byte)'B'); bw.Write(BinVersion);
            // Bit 1 marks a daily clip and bit 2 marks deflated audio; no other bits are set.
            byte flags = (byte)((m.Daily ? 1 : 0) | (audioDeflated ? 2 : 0));
            bw.Write(flags);
            // Field order here must match the initializer order in DeserializeBin exactly, because
            // the format has no field tags.
            bw.Write(m.Day); bw.Write(m.Frames); bw.Write(m.Columns); bw.Write(m.Fps);
            bw.Write(m.Slot); bw.Write(m.ClipId);
            // Name is written even when empty; the host overwrites it before relaying.
            WriteStr(bw, m.Name); WriteStr(bw, m.Moon); WriteStr(bw, m.Clock); WriteStr(bw, m.Why);
            WriteBlob(bw, jpg);
            WriteBlob(bw, clip);
            WriteBlob(bw, audioWire);
            return ms.ToArray();
        }

        private static SharedClip DeserializeBin(byte[] data, out byte[] jpg, out byte[] clip, out byte[] audio)
        {
            jpg = clip = null;
            audio = null;
            // Anything under 32 bytes cannot hold the fixed header and is rejected before reading.
            if (data == null || data.Length < 32) return null;
            try
            {
                using var ms = new MemoryStream(data);
                using var br = new BinaryReader(ms, Encoding.UTF8);
                // A wrong magic or a different version byte rejects the packet outright.
                if (br.ReadByte() != 'B' || br.ReadByte() != 'C' || br.ReadByte() != 'B' || br.ReadByte() != BinVersion)
                    return null;
                // Unknown flag bits are ignored; only bits 1 and 2 are read.
                var flags = br.ReadByte();
                var m = new SharedClip
                {
                    Daily = (flags & 1) != 0,
                    Day = br.ReadInt32(),
                    Frames = br.ReadInt32(),
                    Columns = br.ReadInt32(),
                    Fps = br.ReadInt32(),
                    Slot = br.ReadInt32(),
                    ClipId = br.ReadInt32(),
                    Name = Clean(ReadStr(br, 48), 32),
                    Moon = Clean(ReadStr(br, 48), 24),
                    Clock = Clean(ReadStr(br, 24), 12),
                    Why = Clean(ReadStr(br, 64), 32),
                };
                // The thumbnail is mandatory and must start with the JPEG start-of-image marker;
                // without it the whole packet is dropped.
                jpg = ReadBlob(br, MaxBytes);
                if (jpg == null || jpg.Length < 4 || jpg[0] != 0xFF || jpg[1] != 0xD8) return null;
                // A bad sheet or out-of-range metadata (frames 2–96, columns 1–16, fps 1–30) drops
                // only the reel and zeroes its fields; the picture still survives.
                clip = ReadBlob(br, MaxClipBytes);
                if (clip != null && (clip.Length < 4 || clip[0] != 0xFF || clip[1] != 0xD8
                    || m.Frames < 2 || m.Frames > 96 || m.Columns < 1 || m.Columns > 16 || m.Fps < 1 || m.Fps > 30))
                {
                    clip = null;
                    m.Frames = m.Columns = m.Fps = 0;
                }
                // The audio blob is capped before inflation, and the inflated result must still
                // fit the same cap and start with the expected four-byte header.
                var aw = ReadBlob(br, 196608);
                if (aw != null)
                {
                    audio = (flags & 2) != 0 ? InflateBytes(aw, 196608) : aw; // uncompressed audio still accepted on read
                    if (audio == null || audio.Length < 17 || audio.Length > 196608
                        || audio[0] != 'B' || audio[1] != 'C' || audio[2] != 'A' || audio[3] != 'D')
                        audio = null;
                }
                return m;
            }
            catch { return null; }
        }

        /// <summary>HOST: BCB binary daily/manual ingest.</summary>
        internal static void OnHostBin(ulong sender, byte[] data)
        {
            // Any malformed packet or unknown sender ends processing here without a relay or a log
            // line.
            var shared = DeserializeBin(data, out var jpg, out var clip, out var audio);
            if (shared == null) return;
            var from = Net.SenderPlayer(sender);
            if (from == null) return;
            // Daily clips are counted by DayClips.HostAdd; manual clips are limited per sender by
            // HostLast, so the two never block each other.
            if (shared.Daily)
            {
                if (!DayClips.HostAdd(from, shared)) return;
            }
            else
            {
                var now = Time.unscaledTime;
                // Example: a manual share at t=100 sets the mark; another at t=127 is 27 s later,
                // under the 28 s limit, and is dropped; one at t=129 is accepted and moves the
                // mark.
                if (HostLast.TryGetValue(sender, out var last) && now - last < Gap - 2f) return;
                HostLast[sender] = now;
            }
            // The host's own reel-audio setting decides for every relayed clip, whatever the
            // sender attached.
            if (!Settings.ActiveHost.ReelAudio) audio = null;
            // Name and slot come from the connection, replacing whatever the packet carried.
            shared.Name = string.IsNullOrWhiteSpace(from.playerUsername) ? "EMPLOYEE" : from.playerUsername;
            shared.Slot = (int)from.playerClientId;
            // Re-serialized so receivers get the cleaned strings, the stamped identity and only
            // the parts that survived validation.
            var relayed = SerializeBin(shared, jpg, clip, audio);
            Plugin.Log.LogInfo($"Share: {shared.Name} shared binary clip ({relayed.Length / 1024} KB total{(clip != null ? $", {shared.Frames}f@{shared.Fps}fps" : "")}{(audio != null ? $", audio {audio.Length / 1024} KB" : "")})");
            Net.RelayShareBin(relayed, sender);
            // The host keeps crewmates' clips in its own list but never its own, and only with its
            // crew-clips setting on, like ReceiveBin.
            if (sender != NetworkManager.ServerClientId && Settings.CrewClips.Value) ReceiveParsed(shared, jpg, clip, audio);
        }

        /// <summary>
        /// Drops packets when the local crew-clips setting is off, before any decoding work is
        /// done.
        /// </summary>
        internal static void ReceiveBin(byte[] data)
        {
            if (!Settings.CrewClips.Value) return;
            var shared = DeserializeBin(data, out var jpg, out var clip, out var audio);
            if (shared == null) return;
            ReceiveParsed(shared, jpg, clip, audio);
        }

        /// <summary>
        /// Builds the JSON form with each byte array as a Base64 string and empty strings for
        /// absent parts; it applies the same checks and size caps as PackBin.
        /// </summary>
        private static SharedClip Pack(ClipRecord clip, out string why)
        {
            why = null;
            var net = NetworkManager.Singleton;
            if (clip == null) why = "NO CLIP";
            else if (net == null || !net.IsListening) why = "NOT IN A GAME";
            byte[] jpg = why == null ? Photo.Bytes(clip) : null;
            if (why == null && jpg == null) why = "CLIP IS GONE";
            else if (why == null && jpg.Length > MaxBytes) why = "TOO BIG";
            if (why != null) return null;
            var clipBytes = Clips.Bytes(clip);                                // null for still-only records — still shared, just without the reel
            if (clipBytes != null && clipBytes.Length > MaxClipBytes) clipBytes = null;
            var audioBytes = Settings.ActiveHost.ReelAudio ? ClipAudio.ReadFileBytes(clip) : null;
            if (audioBytes != null && audioBytes.Length > 196608) audioBytes = null;
            return new SharedClip
            {
                Data = Convert.ToBase64String(jpg),
                Moon = clip.Moon ?? "",
                Clock = clip.Clock ?? "",
                Why = clip.Why ?? "",
                Day = clip.Day,
                Clip = clipBytes != null ? Convert.ToBase64String(clipBytes) : "",
                Audio = audioBytes != null ? Convert.ToBase64String(audioBytes) : "",
                Frames = clipBytes != null ? clip.Frames : 0,
                Columns = clipBytes != null ? clip.Columns : 0,
                Fps = clipBytes != null ? clip.Fps : 0,
            };
        }

        /// <summary>HOST main thread. Anything can be in the string — treat it as hostile.</summary>
        internal static void OnHost(ulong sender, string json)
        {
            // Same flow as OnHostBin, but the validated message is re-encoded as JSON for the
            // relay.
            var shared = Read(json, out var jpg, out var clip, out var audio);
            if (shared == null) return;
            var from = Net.SenderPlayer(sender);
            if (from == null) return;

            if (shared.Daily)
            {
                // The daily packet gets its own quota and is NOT gated on the manual-share cooldown.
                if (!DayClips.HostAdd(from, shared)) return;
            }
            else
            {
                var now = Time.unscaledTime;
                if (HostLast.TryGetValue(sender, out var last) && now - last < Gap - 2f) return;
                HostLast[sender] = now;
            }

            if (!Settings.ActiveHost.ReelAudio) { shared.Audio = ""; audio = null; } // the host's reel-audio setting is honoured for every sender
            shared.Name = string.IsNullOrWhiteSpace(from.playerUsername) ? "EMPLOYEE" : from.playerUsername;
            shared.Slot = (int)from.playerClientId;
            // Re-encoded after the name, slot and audio changes so the relayed text reflects them.
            json = JsonUtility.ToJson(shared);

            Plugin.Log.LogInfo($"Share: {shared.Name} shared clip ({jpg.Length / 1024} KB{(clip != null ? $", {shared.Frames}f {clip.Length / 1024} KB" : "")}{(audio != null ? $", audio {audio.Length / 1024} KB" : "")})");
            Net.RelayShare(json, sender);
            if (sender != NetworkManager.ServerClientId) Receive(json);   // the host's own clip is not added to its crew list
        }

        /// <summary>Every client. Pops the notification, and keeps the clip for the gallery.</summary>
        internal static void Receive(string json)
        {
            // Respects the local setting before parsing, like ReceiveBin.
            if (!Settings.CrewClips.Value) return;

            var shared = Read(json, out var jpg, out var clip, out var audio);
            if (shared == null) return;
            ReceiveParsed(shared, jpg, clip, audio);
        }

        private static void ReceiveParsed(SharedClip shared, byte[] jpg, byte[] clip, byte[] audio)
        {
            // Checked again because ReceiveParsed is reached from both the binary and the JSON
            // paths.
            if (jpg == null || jpg.Length < 4 || jpg[0] != 0xFF || jpg[1] != 0xD8) return;

            var ship = StartOfRound.Instance;
            // A daily clip arriving while the ship is not in its ship phase, or with no ship
            // instance, is cached but hidden until RevealOrbitClips.
            bool quietGhost = shared.Daily && !(ship != null && ship.inShipPhase);

            // Interlocked keeps the counter unique even if this is ever reached off the main
            // thread.
            int seq = Interlocked.Increment(ref _sessionSeq);
            // Example: slot 2, day 3, clip id 5 and sequence 17 give "s2_d3_c5_17", so files
            // become s2_d3_c5_17.jpg, .sheet.jpg and .bca.
            var baseName = $"s{shared.Slot}_d{shared.Day}_c{shared.ClipId}_{seq}";
            var folder = SessionFolder;
            var thumbPath = Path.Combine(folder, baseName + ".jpg");
            var sheetPath = clip != null ? Path.Combine(folder, baseName + ".sheet.jpg") : null;
            var audioPath = audio != null ? Path.Combine(folder, baseName + ".bca") : null;

            string dot = Ui.Dot;
            var who = string.IsNullOrEmpty(shared.Name) ? "CREWMATE" : shared.Name.ToUpperInvariant();
            // Empty clock or moon parts are skipped; day 3 with clock "10:42" and no moon gives
            // "D3", the Ui.Dot separator, then "10:42".
            var caption = $"D{shared.Day}" +
                          $"{(shared.Clock != "" ? " " + dot + " " + shared.Clock : "")}" +
                          $"{(shared.Moon != "" ? " " + dot + " " + shared.Moon : "")}";

            // Holds both the target paths and the pending bytes, so loads can use memory until the
            // files exist.
            var item = new CrewClip
            {
                Name = who,
                Caption = caption,
                Why = shared.Why ?? "",
                Moon = shared.Moon ?? "",
                Clock = shared.Clock ?? "",
                Day = shared.Day,
                At = Time.unscaledTime,
                Frames = clip != null ? shared.Frames : 0,
                Columns = clip != null ? shared.Columns : 0,
                Fps = clip != null ? shared.Fps : 0,
                Daily = shared.Daily,
                Slot = shared.Slot,
                ClipId = shared.ClipId,
                HiddenUntilOrbit = quietGhost,
                HasPicture = true,
                HasSheet = clip != null,
                ThumbPath = thumbPath,
                SheetPath = sheetPath,
                AudioPath = audioPath,
                PendingThumb = jpg,
                PendingSheet = clip,
                AudioBytes = audio,
            };

            // Disk writes off the main thread. Load paths fall back to pending bytes while
            // the files are still landing.
            // The write runs off the main thread; the item is already in Crew before it finishes,
            // so readers must tolerate missing files.
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    WriteAtomic(thumbPath, jpg);
                    if (sheetPath != null && clip != null) WriteAtomic(sheetPath, clip);
                    if (audioPath != null && audio != null) WriteAtomic(audioPath, audio);
                    // Files are written now — release queued bytes so a full reel does not hold every sheet in RAM.
                    item.PendingThumb = null;
                    // Audio bytes are kept on the item; only the thumbnail and sheet buffers are
                    // released here.
                    item.PendingSheet = null;
                }
                catch (Exception) { /* Loads keep using the pending bytes. */ }
            });

            // Inserting at index 0 keeps Crew newest-first.
            Crew.Insert(0, item);

            // Keep only the newest Keep clips.
            while (Crew.Count > Keep)
            {
                // The oldest entries sit at the end; each removed one leaves the sheet cache,
                // frees its decoded data and has its files deleted.
                var old = Crew[Crew.Count - 1];
                Crew.RemoveAt(Crew.Count - 1);
                SheetLru.Remove(old);
                old.UnloadAll();
                TryDelete(old.ThumbPath);
                TryDelete(old.SheetPath);
                TryDelete(old.AudioPath);
            }

            // Hidden clips skip the tip, the reel check and the gallery refresh; RevealOrbitClips
            // triggers those later.
            if (quietGhost)
            {
                // Daily clip sent before orbit, held quiet — no notification now, nothing
                // shown until it is revealed (HiddenUntilOrbit above).
                Plugin.Log.LogInfo($"Share: cached pre-sent clip from {who} (D{shared.Day} #{shared.ClipId}, hidden until orbit)");
                return;
            }

            // Daily clips arrive silently; manual shares get a visible notification.
            if (!shared.Daily && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("CREW CLIP", $"{who} shared a clip ({shared.Why}) — press {Settings.GalleryKey.Value} to watch", false, false, "LC_Tip1");
            // Runs for both daily and manual arrivals, so the reel and gallery see each visible
            // clip.
            ClipReel.OnClipReceived();
            Gallery.Refresh();
        }

        /// <summary>
        /// Writes to a .tmp sibling first, so a reader never finds a half-written file under the
        /// final name.
        /// </summary>
        private static void WriteAtomic(string path, byte[] bytes)
        {
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // File.Replace needs an existing destination and File.Move fails when one exists,
            // hence the branch.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Null, empty or already-missing paths are ignored, and delete errors are swallowed.
        /// </summary>
        private static void TryDelete(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Decodes the JSON form: the thumbnail is required, while a bad sheet or bad audio is
        /// cleared so the rest still arrives.
        /// </summary>
        private static SharedClip Read(string json, out byte[] jpg, out byte[] clip, out byte[] audio)
        {
            jpg = clip = audio = null;
            // The length check comes before JsonUtility, so an oversize string is never parsed.
            if (string.IsNullOrEmpty(json) || json.Length > MaxPacked) return null;
            SharedClip m;
            try
            {
                m = JsonUtility.FromJson<SharedClip>(json);
                // A message with no thumbnail data is rejected even if it carries a sheet or
                // audio.
                if (m == null || string.IsNullOrEmpty(m.Data)) return null;
                jpg = Convert.FromBase64String(m.Data);
            }
            catch (Exception) { return null; }
            // Thumbnail rules match DeserializeBin: at least 4 bytes, within MaxBytes and starting
            // with the JPEG marker.
            if (jpg.Length < 4 || jpg.Length > MaxBytes || jpg[0] != 0xFF || jpg[1] != 0xD8) return null;
            // The sheet goes through the same range checks as the binary path; on failure its
            // string and frame fields are cleared too.
            if (!string.IsNullOrEmpty(m.Clip))
            {
                try { clip = Convert.FromBase64String(m.Clip); }
                catch (Exception) { clip = null; }
                // This guard exists to stop a malformed/hostile packet, nothing more.
                if (clip == null || clip.Length < 4 || clip.Length > MaxClipBytes || clip[0] != 0xFF || clip[1] != 0xD8
                    || m.Frames < 2 || m.Frames > 96 || m.Columns < 1 || m.Columns > 16 || m.Fps < 1 || m.Fps > 30)
                {
                    clip = null;
                    m.Clip = "";
                    m.Frames = m.Columns = m.Fps = 0;
                }
            }
            // Audio must decode and carry the expected four-byte header within the same size
            // bounds as the binary path.
            if (!string.IsNullOrEmpty(m.Audio))
            {
                try { audio = Convert.FromBase64String(m.Audio); }
                catch (Exception) { audio = null; }
                if (audio == null || audio.Length < 17 || audio.Length > 196608
                    || audio[0] != 'B' || audio[1] != 'C' || audio[2] != 'A' || audio[3] != 'D')
                {
                    audio = null;
                    m.Audio = "";
                }
            }
            // Unity UIs interpret rich text: these fields are PLAIN labels only, so tags are stripped.
            m.Moon = Clean(m.Moon, 24);
            m.Clock = Clean(m.Clock, 12);
            m.Why = Clean(m.Why, 32);
            m.Name = Clean(m.Name, 32);
            return m;
        }

        /// <summary>
        /// Strips angle brackets, then truncates to max characters; for example,
        /// Clean("&lt;b&gt;Hi&lt;/b&gt;", 32) gives "bHi/b".
        /// </summary>
        private static string Clean(string text, int max)
        {
            if (text == null) return "";
            text = text.Replace("<", "").Replace(">", "");
            return text.Length <= max ? text : text.Substring(0, max);
        }

        /// <summary>Lobby hop. Nothing from this session may leak into the next lobby.</summary>
        internal static void Clear()
        {
            // Resets DayClips, frees the decoded data of every crew clip, then empties each
            // collection and deletes the cache folder.
            DayClips.ResetSession();
            foreach (var c in Crew) c.UnloadAll();
            Crew.Clear();
            SheetLru.Clear();
            HostLast.Clear();
            Sent.Clear();
            // Taken under the lock because a worker may still be enqueueing a payload at this
            // moment.
            lock (AsyncGate) { ReadyDaily.Clear(); }
            CleanSessionTemp();
        }

        /// <summary>
        /// Unscaled time when the next manual share is allowed; WaitLeft reads it and SendManual
        /// sets it.
        /// </summary>
        private static float _readyAt;

        // Decoded contact sheets are large; only the newest few stay resident.
        private static readonly List<CrewClip> SheetLru = new List<CrewClip>();

        // Async daily packs (main thread spawns Task.Run; pump drains the queue).
        private static readonly object AsyncGate = new object();
        /// <summary>
        /// Filled by SendDailyAsync workers and drained only by PumpAsyncSends, always under
        /// AsyncGate.
        /// </summary>
        private static readonly Queue<byte[]> ReadyDaily = new Queue<byte[]>();
    }
}
