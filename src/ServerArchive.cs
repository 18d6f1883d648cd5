/*
 * Keeps a per-save archive of recorded clip reels on the host and mirrors its listing on clients.
 * A client's saved reel is queued, paced by Tick, packed into a binary upload and stored by the
 * host through HostStore, which writes the files, trims the list and broadcasts the new index.
 * Clients rebuild their Entries list from that index. They then fetch thumbnails and full reels on
 * demand, and the host answers from disk with a binary data packet. Entries, the queues and the
 * sheet cache are shared static state, and ClearSession resets all of it when a session ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LannoDor
{
    /// <summary>
    /// Persistent host-side clip gallery. The host keeps thumbnails, reel sheets and audio per save; every other client
    /// uploads when a reel is saved, then fetches thumb + reel on open. Authority = host (broadcast + admin delete).
    /// </summary>
    internal static class ServerArchive
    {
        /// <summary>
        /// Upper bound for a reel sheet in bytes (2 MiB). It is used when sending, when reading
        /// uploads and when reading served data, so all three sides agree on the cap.
        /// </summary>
        internal const int MaxUploadBytes = 2097152;
        /// <summary>
        /// Maximum number of full reel sheet textures kept in memory at once. TrackSheetCache
        /// evicts the least recently loaded sheet beyond this count.
        /// </summary>
        private const int MaxCachedSheets = 8;

        /// <summary>
        /// On the host this is the authoritative list, newest first, and it is persisted to
        /// archive.json. On a client it is a mirror rebuilt from each broadcast index, with
        /// textures attached as they arrive.
        /// </summary>
        internal static readonly List<ArchiveEntry> Entries = new List<ArchiveEntry>();

        /// <summary>
        /// Clips waiting to be uploaded. QueuedKeys holds their Clip keys so the same clip is never
        /// queued twice in one session. CachedSheetIds lists loaded sheet ids in load order for
        /// eviction.
        /// </summary>
        private static readonly Queue<ClipRecord> UploadQueue = new Queue<ClipRecord>();
        private static readonly HashSet<string> QueuedKeys = new HashSet<string>();
        private static readonly List<string> CachedSheetIds = new List<string>();

        /// <summary>
        /// Folder and save slug the host archive is currently loaded for. An empty folder means
        /// nothing is loaded, which makes HostEnsureLoaded reload.
        /// </summary>
        private static string _hostFolder = "";
        private static string _hostSaveSlug = "";
        /// <summary>
        /// Unscaled-time gates that pace uploads and client thumbnail requests.
        /// </summary>
        private static float _nextUploadAt;
        private static float _nextThumbAt;
        private static readonly Queue<string> ThumbQueue = new Queue<string>();

        private static string IndexPath => Path.Combine(_hostFolder, "archive.json");

        /// <summary>
        /// Loads the index for the current save only when the save slug changed or no folder is
        /// set, so the many calls from Tick and the handlers are cheap after the first.
        /// </summary>
        internal static void HostEnsureLoaded()
        {
            if (!Store.IsHost) return;
            string slug = Store.SaveSlug();
            if (slug == _hostSaveSlug && !string.IsNullOrEmpty(_hostFolder)) return;
            // Textures belong to the old entries, so they are destroyed before the list is
            // cleared. Otherwise they would be orphaned, since they are marked HideAndDontSave.
            ClearTextures();
            Entries.Clear();
            _hostSaveSlug = slug;
            _hostFolder = Path.Combine(Store.Root, "server", slug);
            try
            {
                Directory.CreateDirectory(_hostFolder);
                if (File.Exists(IndexPath))
                {
                    var root = SimpleJson.ParseObj(File.ReadAllText(IndexPath, System.Text.Encoding.UTF8));
                    var arr = SimpleJson.Arr(root, "Entries");
                    if (arr != null)
                    {
                        foreach (var o in arr)
                        {
                            var dict = o as Dictionary<string, object>;
                            if (dict == null) continue;
                            string id = SimpleJson.Str(dict, "Id", "");
                            if (string.IsNullOrEmpty(id)) continue;
                            // An index row without its sheet file is dropped. HasAudio below
                            // likewise requires the .bca file to exist, so the list never points
                            // at missing data.
                            if (!File.Exists(Path.Combine(_hostFolder, id + ".sheet.jpg"))) continue;
                            Entries.Add(new ArchiveEntry
                            {
                                Id = id,
                                Author = SimpleJson.Str(dict, "Author", "EMPLOYEE"),
                                Why = SimpleJson.Str(dict, "Why", ""),
                                Moon = SimpleJson.Str(dict, "Moon", ""),
                                Clock = SimpleJson.Str(dict, "Clock", ""),
                                Day = SimpleJson.Int(dict, "Day", 0),
                                Frames = SimpleJson.Int(dict, "Frames", 0),
                                Columns = SimpleJson.Int(dict, "Columns", Clips.Columns),
                                Fps = SimpleJson.Int(dict, "Fps", Clips.Fps),
                                HasAudio = SimpleJson.Bool(dict, "HasAudio", false) && File.Exists(Path.Combine(_hostFolder, id + ".bca")),
                                SavedAt = SimpleJson.Str(dict, "SavedAt", "")
                            });
                        }
                    }
                }
                Plugin.Log.LogInfo($"ServerArchive: loaded {Entries.Count} persistent clip(s) for save '{slug}'");
            }
            // An empty folder makes the next call load again and keeps HostSaveIndex from writing
            // an index that lacks the entries not read.
            catch (Exception e) { _hostFolder = ""; Plugin.Log.LogWarning("ServerArchive: load failed: " + e.Message); }
        }

        /// <summary>
        /// Writes the host list as archive.json with the same field names HostEnsureLoaded reads.
        /// Any field added here must also be read there.
        /// </summary>
        private static void HostSaveIndex()
        {
            if (!Store.IsHost || string.IsNullOrEmpty(_hostFolder)) return;
            try
            {
                Directory.CreateDirectory(_hostFolder);
                var sb = new System.Text.StringBuilder(2048);
                sb.AppendLine("{\"Entries\":[");
                for (int i = 0; i < Entries.Count; i++)
                {
                    var e = Entries[i];
                    sb.Append("  {\"Id\":"); SimpleJson.AppendStr(sb, e.Id);
                    sb.Append(",\"Author\":"); SimpleJson.AppendStr(sb, e.Author);
                    sb.Append(",\"Why\":"); SimpleJson.AppendStr(sb, e.Why);
                    sb.Append(",\"Moon\":"); SimpleJson.AppendStr(sb, e.Moon);
                    sb.Append(",\"Clock\":"); SimpleJson.AppendStr(sb, e.Clock);
                    sb.Append(",\"Day\":").Append(e.Day);
                    sb.Append(",\"Frames\":").Append(e.Frames);
                    sb.Append(",\"Columns\":").Append(e.Columns);
                    sb.Append(",\"Fps\":").Append(e.Fps);
                    sb.Append(",\"HasAudio\":").Append(e.HasAudio ? "true" : "false");
                    sb.Append(",\"SavedAt\":"); SimpleJson.AppendStr(sb, e.SavedAt);
                    sb.AppendLine(i + 1 < Entries.Count ? "}," : "}");
                }
                sb.Append("]}");
                // The index is written to a temp file and then swapped in with File.Replace, or
                // moved if no index exists yet. A crash mid-write therefore leaves the previous
                // index intact.
                string tmp = IndexPath + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), System.Text.Encoding.UTF8);
                if (File.Exists(IndexPath)) File.Replace(tmp, IndexPath, null);
                else File.Move(tmp, IndexPath);
            }
            catch (Exception e) { Plugin.Log.LogWarning("ServerArchive: index save failed: " + e.Message); }
        }

        /// <summary>
        /// Builds the same fields as the disk index in compact form for the network. OnClientIndex
        /// parses it, so the field names must match.
        /// </summary>
        internal static string SerializeIndexJson()
        {
            var sb = new System.Text.StringBuilder(2048);
            sb.Append("{\"Entries\":[");
            for (int i = 0; i < Entries.Count; i++)
            {
                var e = Entries[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"Id\":"); SimpleJson.AppendStr(sb, e.Id);
                sb.Append(",\"Author\":"); SimpleJson.AppendStr(sb, e.Author);
                sb.Append(",\"Why\":"); SimpleJson.AppendStr(sb, e.Why);
                sb.Append(",\"Moon\":"); SimpleJson.AppendStr(sb, e.Moon);
                sb.Append(",\"Clock\":"); SimpleJson.AppendStr(sb, e.Clock);
                sb.Append(",\"Day\":").Append(e.Day);
                sb.Append(",\"Frames\":").Append(e.Frames);
                sb.Append(",\"Columns\":").Append(e.Columns);
                sb.Append(",\"Fps\":").Append(e.Fps);
                sb.Append(",\"HasAudio\":").Append(e.HasAudio ? "true" : "false");
                sb.Append(",\"SavedAt\":"); SimpleJson.AppendStr(sb, e.SavedAt);
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Brings one client up to date: it sends the host config first, then the index, but only
        /// when the archive and browsing are both enabled.
        /// </summary>
        internal static void HostSyncToClient(ulong clientId)
        {
            if (!Store.IsHost) return;
            HostEnsureLoaded();
            Net.SendHostConfigTo(clientId, Settings.ActiveHost);
            if (Settings.ActiveHost.ServerArchive && Settings.ActiveHost.AllowArchiveBrowse)
                Net.SendArchiveIndexTo(clientId, SerializeIndexJson());
        }

        /// <summary>
        /// Sends the current index to every client after any change to the host list.
        /// </summary>
        internal static void HostBroadcastIndex()
        {
            if (!Store.IsHost) return;
            Net.BroadcastArchiveIndex(SerializeIndexJson());
        }

        /// <summary>
        /// Queues a saved clip for upload unless it is already uploaded, no longer held by Clips,
        /// the archive is off, the mode is ManualOnly, or no network session is running.
        /// </summary>
        internal static void QueueLocalClip(ClipRecord clip)
        {
            if (clip == null || clip.Uploaded || !Clips.Has(clip)) return;
            if (!Settings.ActiveHost.ServerArchive) return;
            if (Settings.ActiveHost.ArchiveMode == ArchiveUploadMode.ManualOnly) return;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;
            if (string.IsNullOrEmpty(clip.Clip)) return;
            // HashSet.Add returns false for a key already queued, so a repeat call with the same
            // Clip key is ignored. Keys are only cleared by ClearSession.
            if (!QueuedKeys.Add(clip.Clip)) return;
            UploadQueue.Enqueue(clip);
        }

        /// <summary>
        /// Runs every frame. It sends at most one upload per 0.55 s and, on clients, at most one
        /// thumbnail request per 0.08 s. This spreads traffic instead of bursting the whole queue.
        /// </summary>
        internal static void Tick()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;
            if (Store.IsHost) HostEnsureLoaded();

            float now = Time.unscaledTime;
            if (UploadQueue.Count > 0 && now >= _nextUploadAt)
            {
                var round = StartOfRound.Instance;
                bool ship = round != null && round.inShipPhase;
                // In any mode other than Live, uploads wait until the ship phase. A clip is only
                // dequeued when sending is allowed, so waiting clips stay queued.
                if ((Settings.ActiveHost.ArchiveMode == ArchiveUploadMode.Live || ship) &&
                    Settings.ActiveHost.ServerArchive)
                {
                    var c = UploadQueue.Dequeue();
                    _nextUploadAt = now + 0.55f;
                    UploadOne(c);
                }
            }

            // Only clients drain the thumbnail queue. The host reads thumbnails from disk in
            // EnsureThumb instead.
            if (!Store.IsHost && ThumbQueue.Count > 0 && now >= _nextThumbAt)
            {
                string id = ThumbQueue.Dequeue();
                _nextThumbAt = now + 0.08f;
                Net.SendArchiveRequest(id, false);
            }
        }

        /// <summary>
        /// Sends one clip, or stores it directly when the local player is the host. The author name
        /// is not part of the packet, because the host takes it from the sender's player.
        /// </summary>
        private static void UploadOne(ClipRecord clip)
        {
            if (clip == null || clip.Uploaded || !Clips.Has(clip)) return;
            var thumb = Photo.Bytes(clip);
            var sheet = Clips.Bytes(clip);
            // A clip with a missing image or a sheet over 2 MiB is dropped here without being
            // marked uploaded. Tick has already dequeued it.
            if (thumb == null || sheet == null || sheet.Length > MaxUploadBytes) return;
            byte[] aud = Settings.ActiveHost.ReelAudio ? ClipAudio.ReadFileBytes(clip) : null;
            // Audio over 196608 bytes is left out so the reel still uploads without sound.
            if (aud != null && aud.Length > 196608) aud = null;
            // The clip is marked uploaded before sending, and the flag is persisted if the clip is
            // in the saved data, so it is not queued again.
            clip.Uploaded = true;
            if (Store.Data.Clips.Contains(clip)) Store.Save();

            var p = Store.LocalPlayer;
            string author = p != null && !string.IsNullOrWhiteSpace(p.playerUsername) ? p.playerUsername : "EMPLOYEE";
            if (Store.IsHost)
            {
                HostStore(author, clip.Why, clip.Moon, clip.Clock, clip.Day, clip.Frames, clip.Columns, clip.Fps, thumb, sheet, aud);
                return;
            }

            byte[] audBlob = null;
            bool audZ = false;
            // Audio is deflated only when that makes it smaller. The flags byte records the choice
            // so the host knows whether to inflate.
            if (aud != null && aud.Length >= 17)
            {
                var z = Share.DeflateBytes(aud);
                if (z != null && z.Length < aud.Length) { audBlob = z; audZ = true; }
                else audBlob = aud;
            }
            // The capacity estimate is 64 bytes of header and strings plus the three blobs. For
            // example, a 5,000-byte thumb, 300,000-byte sheet and 40,000-byte audio give 345,064.
            int cap = 64 + thumb.Length + sheet.Length + (audBlob != null ? audBlob.Length : 0);
            using (var ms = new MemoryStream(cap))
            using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8))
            {
                // Layout: the four header bytes B, C, U and 1, a flags byte, four Int32 values,
                // three strings, then the thumb, sheet and audio blobs. OnHostUploadBin reads them
                // back in exactly this order.
                w.Write((byte)'B'); w.Write((byte)'C'); w.Write((byte)'U'); w.Write((byte)1);
                w.Write((byte)(audZ ? 1 : 0));
                w.Write(clip.Day); w.Write(clip.Frames); w.Write(clip.Columns); w.Write(clip.Fps);
                Share.WriteStr(w, clip.Why); Share.WriteStr(w, clip.Moon); Share.WriteStr(w, clip.Clock);
                Share.WriteBlob(w, thumb); Share.WriteBlob(w, sheet); Share.WriteBlob(w, audBlob);
                Net.SendArchiveUploadBin(ms.ToArray());
            }
        }

        /// <summary>
        /// Host side of the binary upload. It parses, bounds and checks the packet, then hands it
        /// to HostStore. A short or malformed packet makes a read throw, and the catch below
        /// discards the whole upload.
        /// </summary>
        internal static void OnHostUploadBin(ulong sender, byte[] data)
        {
            // The 24-byte floor covers the 4 header bytes, the flags byte and the four Int32
            // values (4 + 1 + 16 = 21) plus a few bytes for the strings and blobs.
            if (!Store.IsHost || !Settings.ActiveHost.ServerArchive || data == null || data.Length < 24) return;
            HostEnsureLoaded();
            try
            {
                using (var ms = new MemoryStream(data))
                using (var r = new BinaryReader(ms, System.Text.Encoding.UTF8))
                {
                    if (r.ReadByte() != (byte)'B' || r.ReadByte() != (byte)'C' || r.ReadByte() != (byte)'U' || r.ReadByte() != 1) return;
                    byte bflags = r.ReadByte();
                    int day = r.ReadInt32();
                    // Sender values are clamped rather than rejected. For example, 200 frames
                    // become 96 and 0 columns become 1.
                    int frames = Mathf.Clamp(r.ReadInt32(), 2, 96);
                    int cols = Mathf.Clamp(r.ReadInt32(), 1, 16);
                    int fps = Mathf.Clamp(r.ReadInt32(), 1, 30);
                    string why = Clean(Share.ReadStr(r, 64), 32);
                    string moon = Clean(Share.ReadStr(r, 48), 24);
                    string clock = Clean(Share.ReadStr(r, 24), 12);
                    byte[] thumb = Share.ReadBlob(r, 65536);
                    byte[] sheet = Share.ReadBlob(r, MaxUploadBytes);
                    byte[] audRaw = Share.ReadBlob(r, 196608);
                    // Both images must start with the two-byte JPEG start-of-image marker.
                    // Otherwise the upload is dropped.
                    if (thumb == null || thumb.Length < 4 || thumb[0] != 0xFF || thumb[1] != 0xD8) return;
                    if (sheet == null || sheet.Length < 4 || sheet[0] != 0xFF || sheet[1] != 0xD8) return;
                    byte[] aud = null;
                    if (audRaw != null && Settings.ActiveHost.ReelAudio)
                    {
                        // Bit 0 of the flags marks deflated audio. Inflation is capped at 196608
                        // bytes, and results outside 17 to 196608 bytes drop only the audio.
                        aud = (bflags & 1) != 0 ? Share.InflateBytes(audRaw, 196608) : audRaw;
                        if (aud == null || aud.Length < 17 || aud.Length > 196608) aud = null;
                    }
                    // The author comes from the sending client's player. A missing or blank
                    // username falls back to CREWMATE.
                    var p = Net.SenderPlayer(sender);
                    string author = p != null && !string.IsNullOrWhiteSpace(p.playerUsername) ? p.playerUsername : "CREWMATE";
                    HostStore(author, why, moon, clock, day, frames, cols, fps, thumb, sheet, aud);
                }
            }
            catch { }
        }

        /// <summary>
        /// JSON counterpart of the binary upload, with base64 images. Any decode failure aborts the
        /// whole upload.
        /// </summary>
        internal static void OnHostUpload(ulong sender, string json)
        {
            if (!Store.IsHost || !Settings.ActiveHost.ServerArchive) return;
            HostEnsureLoaded();
            var root = SimpleJson.ParseObj(json);
            if (root == null) return;
            var p = Net.SenderPlayer(sender);
            string author = p != null && !string.IsNullOrWhiteSpace(p.playerUsername) ? p.playerUsername : "CREWMATE";
            byte[] thumb, sheet;
            byte[] aud = null;
            try
            {
                thumb = Convert.FromBase64String(SimpleJson.Str(root, "Thumb", ""));
                sheet = Convert.FromBase64String(SimpleJson.Str(root, "Sheet", ""));
                string audB64 = SimpleJson.Str(root, "Audio", "");
                if (!string.IsNullOrEmpty(audB64) && Settings.ActiveHost.ReelAudio) aud = Convert.FromBase64String(audB64);
            }
            catch { return; }
            if (thumb.Length < 4 || thumb.Length > 65536 || thumb[0] != 0xFF || thumb[1] != 0xD8) return;
            // In this path the sheet is limited to 250880 bytes, not MaxUploadBytes.
            if (sheet.Length < 4 || sheet.Length > 250880 || sheet[0] != 0xFF || sheet[1] != 0xD8) return;
            if (aud != null && (aud.Length < 17 || aud.Length > 196608)) aud = null;
            int frames = Mathf.Clamp(SimpleJson.Int(root, "Frames", 10), 2, 96);
            int cols = Mathf.Clamp(SimpleJson.Int(root, "Columns", Clips.Columns), 1, 16);
            int fps = Mathf.Clamp(SimpleJson.Int(root, "Fps", Clips.Fps), 1, 30);
            HostStore(author,
                Clean(SimpleJson.Str(root, "Why", ""), 32),
                Clean(SimpleJson.Str(root, "Moon", ""), 24),
                Clean(SimpleJson.Str(root, "Clock", ""), 12),
                SimpleJson.Int(root, "Day", 0), frames, cols, fps, thumb, sheet, aud);
        }

        /// <summary>
        /// Every upload path ends here. It writes the files under a new id, inserts the entry at
        /// the front, trims the list to the limit, persists the index, broadcasts it and refreshes
        /// the gallery, in that order.
        /// </summary>
        private static void HostStore(string author, string why, string moon, string clock, int day,
            int frames, int cols, int fps, byte[] thumb, byte[] sheet, byte[] audio)
        {
            HostEnsureLoaded();
            // The id combines local time to the millisecond with the list count mod 100 as a
            // suffix. For example, 123 entries give suffix 23. This keeps two stores in the same
            // millisecond apart unless the count matches.
            string id = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Entries.Count % 100:00}";
            try
            {
                Directory.CreateDirectory(_hostFolder);
                File.WriteAllBytes(Path.Combine(_hostFolder, id + ".thumb.jpg"), thumb);
                File.WriteAllBytes(Path.Combine(_hostFolder, id + ".sheet.jpg"), sheet);
                bool hasAud = audio != null && audio.Length >= 17;
                if (hasAud) File.WriteAllBytes(Path.Combine(_hostFolder, id + ".bca"), audio);

                // Files are written before the entry is added, so if a write throws, no list entry
                // points at missing files.
                Entries.Insert(0, new ArchiveEntry
                {
                    Id = id,
                    Author = Clean(author, 28).ToUpperInvariant(),
                    Why = Clean(why, 32), Moon = Clean(moon, 24), Clock = Clean(clock, 12),
                    Day = day, Frames = frames, Columns = cols, Fps = fps,
                    HasAudio = hasAud,
                    SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                });
                // The configured limit is clamped to 20..500. For example, 10 becomes 20 and 1000
                // becomes 500. Entries are removed from the end, which holds the oldest because
                // new ones are inserted at index 0.
                int limit = Mathf.Clamp(Settings.HostArchiveLimit.Value, 20, 500);
                while (Entries.Count > limit)
                {
                    var old = Entries[Entries.Count - 1];
                    Entries.RemoveAt(Entries.Count - 1);
                    DeleteHostFiles(old);
                }
                HostSaveIndex();
                HostBroadcastIndex();
                Gallery.Refresh();
                Plugin.Log.LogInfo($"ServerArchive: stored {id} by {author} ({why}{(hasAud ? ", +audio" : "")})");
            }
            catch (Exception e) { Plugin.Log.LogWarning("ServerArchive: host store failed: " + e.Message); }
        }

        /// <summary>
        /// Removes one entry by id, deletes its files, then persists and broadcasts the index so
        /// clients drop it too. Unknown ids do nothing.
        /// </summary>
        internal static void HostDelete(string id)
        {
            if (!Store.IsHost || string.IsNullOrEmpty(id)) return;
            var e = Entries.FirstOrDefault(x => x.Id == id);
            if (e == null) return;
            Entries.Remove(e);
            DeleteHostFiles(e);
            HostSaveIndex();
            HostBroadcastIndex();
            Gallery.Refresh();
        }

        /// <summary>
        /// Destroys any loaded textures, then deletes each of the three files separately. A failure
        /// on one file does not stop the others.
        /// </summary>
        private static void DeleteHostFiles(ArchiveEntry e)
        {
            if (e == null) return;
            if (e.Thumb != null) Object.Destroy(e.Thumb);
            if (e.Sheet != null) Object.Destroy(e.Sheet);
            if (string.IsNullOrEmpty(_hostFolder)) return;
            foreach (string ext in new[] { ".thumb.jpg", ".sheet.jpg", ".bca" })
            {
                try
                {
                    string p = Path.Combine(_hostFolder, e.Id + ext);
                    if (File.Exists(p)) File.Delete(p);
                }
                catch { }
            }
        }

        /// <summary>
        /// Answers a client's request for one entry with a binary packet sent only to that client.
        /// The thumb is always included when it exists on disk, while the sheet and audio are
        /// included only for a full-clip request.
        /// </summary>
        internal static void OnHostRequest(ulong sender, string id, bool fullClip)
        {
            if (!Store.IsHost || !Settings.ActiveHost.ServerArchive || !Settings.ActiveHost.AllowArchiveBrowse) return;
            HostEnsureLoaded();
            var e = Entries.FirstOrDefault(x => x.Id == id);
            if (e == null) return;
            try
            {
                string tp = Path.Combine(_hostFolder, e.Id + ".thumb.jpg");
                string sp = Path.Combine(_hostFolder, e.Id + ".sheet.jpg");
                string ap = Path.Combine(_hostFolder, e.Id + ".bca");
                byte[] th = File.Exists(tp) ? File.ReadAllBytes(tp) : null;
                byte[] sh = fullClip && File.Exists(sp) ? File.ReadAllBytes(sp) : null;
                byte[] aud = fullClip && File.Exists(ap) && Settings.ActiveHost.ReelAudio ? File.ReadAllBytes(ap) : null;
                byte[] audSend = null;
                bool audZ = false;
                if (aud != null && aud.Length >= 17)
                {
                    var z = Share.DeflateBytes(aud);
                    if (z != null && z.Length < aud.Length) { audSend = z; audZ = true; }
                    else audSend = aud;
                }
                int cap = 64 + (th?.Length ?? 0) + (sh?.Length ?? 0) + (audSend?.Length ?? 0);
                using (var ms = new MemoryStream(cap))
                using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8))
                {
                    w.Write((byte)'B'); w.Write((byte)'C'); w.Write((byte)'D'); w.Write((byte)1);
                    // Bit 0 marks a full-clip reply and bit 1 marks deflated audio.
                    // OnClientDataBin tests the same bits.
                    byte dflags = (byte)((fullClip ? 1 : 0) | (audZ ? 2 : 0));
                    w.Write(dflags);
                    Share.WriteStr(w, e.Id);
                    Share.WriteBlob(w, th);
                    Share.WriteBlob(w, sh);
                    Share.WriteBlob(w, audSend);
                    Net.SendArchiveDataBinTo(sender, ms.ToArray());
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("ServerArchive: serve error: " + ex.Message); }
        }

        /// <summary>
        /// Rebuilds the client list in the host's order. Entry objects that already exist are
        /// reused, so loaded textures, audio and request flags survive a refresh.
        /// </summary>
        internal static void OnClientIndex(string json)
        {
            if (Store.IsHost) return;
            var root = SimpleJson.ParseObj(json);
            var arr = SimpleJson.Arr(root, "Entries");
            if (arr == null) return;
            // Ids still left in this map after the loop are the stale ones. Reused entries are
            // removed from it as they are matched.
            var existing = Entries.ToDictionary(e => e.Id, e => e);
            var next = new List<ArchiveEntry>(arr.Count);
            foreach (var o in arr)
            {
                var dict = o as Dictionary<string, object>;
                if (dict == null) continue;
                string id = SimpleJson.Str(dict, "Id", "");
                if (string.IsNullOrEmpty(id)) continue;
                if (existing.TryGetValue(id, out var old))
                {
                    next.Add(old);
                    existing.Remove(id);
                    continue;
                }
                next.Add(new ArchiveEntry
                {
                    Id = id,
                    Author = SimpleJson.Str(dict, "Author", "CREWMATE"),
                    Why = SimpleJson.Str(dict, "Why", ""),
                    Moon = SimpleJson.Str(dict, "Moon", ""),
                    Clock = SimpleJson.Str(dict, "Clock", ""),
                    Day = SimpleJson.Int(dict, "Day", 0),
                    Frames = SimpleJson.Int(dict, "Frames", 0),
                    Columns = SimpleJson.Int(dict, "Columns", Clips.Columns),
                    Fps = SimpleJson.Int(dict, "Fps", Clips.Fps),
                    HasAudio = SimpleJson.Bool(dict, "HasAudio", false),
                    SavedAt = SimpleJson.Str(dict, "SavedAt", "")
                });
            }
            // Drop textures for entries that disappeared from the index (host deleted / trimmed the list).
            foreach (var stale in existing.Values)
            {
                if (stale.Thumb != null) Object.Destroy(stale.Thumb);
                if (stale.Sheet != null) Object.Destroy(stale.Sheet);
            }
            // The list is swapped only after the new one is fully built, so a null or missing
            // Entries array above leaves the old list untouched.
            Entries.Clear();
            Entries.AddRange(next);
            Gallery.Refresh();
        }

        /// <summary>
        /// Client handler for a served entry. Replies for ids not in the current list are ignored,
        /// and a malformed packet is discarded by the catch.
        /// </summary>
        internal static void OnClientDataBin(byte[] data)
        {
            if (data == null || data.Length < 12) return;
            try
            {
                using (var ms = new MemoryStream(data))
                using (var r = new BinaryReader(ms, System.Text.Encoding.UTF8))
                {
                    if (r.ReadByte() != (byte)'B' || r.ReadByte() != (byte)'C' || r.ReadByte() != (byte)'D' || r.ReadByte() != 1) return;
                    byte f = r.ReadByte();
                    bool full = (f & 1) != 0;
                    string id = Share.ReadStr(r, 64);
                    var e = Entries.FirstOrDefault(x => x.Id == id);
                    if (e == null) return;
                    byte[] th = Share.ReadBlob(r, 65536);
                    byte[] sh = Share.ReadBlob(r, MaxUploadBytes);
                    byte[] ad = Share.ReadBlob(r, 196608);
                    // A thumbnail is applied only if none is loaded yet. A texture that fails to
                    // decode is destroyed at once.
                    if (th != null && th.Length >= 4 && e.Thumb == null)
                    {
                        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ArcThumb_" + id, hideFlags = HideFlags.HideAndDontSave };
                        if (ImageConversion.LoadImage(t, th)) e.Thumb = t; else Object.Destroy(t);
                    }
                    if (full)
                    {
                        if (sh != null && sh.Length >= 4)
                        {
                            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ArcSheet_" + id, hideFlags = HideFlags.HideAndDontSave };
                            // Sheets larger than 4096 pixels on either side are refused. A new
                            // sheet replaces any older texture and is recorded in the sheet cache,
                            // which may evict another entry's sheet.
                            if (ImageConversion.LoadImage(t, sh) && t.width <= 4096 && t.height <= 4096)
                            {
                                if (e.Sheet != null) Object.Destroy(e.Sheet);
                                e.Sheet = t;
                                TrackSheetCache(e.Id);
                            }
                            else Object.Destroy(t);
                        }
                        if (ad != null)
                        {
                            // Audio is inflated when bit 1 is set. A result shorter than 17 bytes
                            // or failed inflation leaves AudioBytes null.
                            byte[] clip = (f & 2) != 0 ? Share.InflateBytes(ad, 196608) : ad;
                            e.AudioBytes = clip != null && clip.Length >= 17 ? clip : null;
                        }
                    }
                    Gallery.Refresh();
                }
            }
            catch { }
        }

        /// <summary>
        /// JSON counterpart of OnClientDataBin. Here the audio is stored as decoded, without
        /// inflation or a length check.
        /// </summary>
        internal static void OnClientData(string json)
        {
            var root = SimpleJson.ParseObj(json);
            if (root == null) return;
            string id = SimpleJson.Str(root, "Id", "");
            var e = Entries.FirstOrDefault(x => x.Id == id);
            if (e == null) return;
            string ts = SimpleJson.Str(root, "Thumb", "");
            if (!string.IsNullOrEmpty(ts) && e.Thumb == null)
            {
                try
                {
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ArcThumb_" + id, hideFlags = HideFlags.HideAndDontSave };
                    if (ImageConversion.LoadImage(t, Convert.FromBase64String(ts))) e.Thumb = t; else Object.Destroy(t);
                }
                catch { }
            }
            if (SimpleJson.Bool(root, "Full", false))
            {
                string ss = SimpleJson.Str(root, "Sheet", "");
                if (!string.IsNullOrEmpty(ss))
                {
                    try
                    {
                        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ArcSheet_" + id, hideFlags = HideFlags.HideAndDontSave };
                        if (ImageConversion.LoadImage(t, Convert.FromBase64String(ss)))
                        {
                            if (e.Sheet != null) Object.Destroy(e.Sheet);
                            e.Sheet = t;
                            TrackSheetCache(e.Id);
                        }
                        else Object.Destroy(t);
                    }
                    catch { }
                }
                string sa = SimpleJson.Str(root, "Audio", "");
                if (!string.IsNullOrEmpty(sa))
                {
                    // Invalid base64 clears the audio instead of keeping old bytes.
                    try { e.AudioBytes = Convert.FromBase64String(sa); }
                    catch { e.AudioBytes = null; }
                }
            }
            Gallery.Refresh();
        }

        /// <summary>
        /// Returns the thumbnail if it is available now. On the host it loads synchronously from
        /// disk. On a client it returns null and queues a single request, so callers must keep
        /// calling until the reply fills e.Thumb.
        /// </summary>
        internal static Texture2D EnsureThumb(ArchiveEntry e)
        {
            if (e == null) return null;
            if (e.Thumb != null) return e.Thumb;
            if (Store.IsHost && !string.IsNullOrEmpty(_hostFolder))
            {
                string f = Path.Combine(_hostFolder, e.Id + ".thumb.jpg");
                if (File.Exists(f))
                {
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(f);
                        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ArcThumb_" + e.Id, hideFlags = HideFlags.HideAndDontSave };
                        if (ImageConversion.LoadImage(t, bytes)) e.Thumb = t; else Object.Destroy(t);
                    }
                    catch { }
                }
                return e.Thumb;
            }
            // ThumbRequested makes each entry ask only once, however often the gallery calls this.
            if (!e.ThumbRequested)
            {
                e.ThumbRequested = true;
                ThumbQueue.Enqueue(e.Id);
            }
            return null;
        }

        /// <summary>
        /// Returns true once the full sheet is in memory. The host loads the sheet and audio from
        /// disk. A client sends a full-clip request straight away, not through the paced queue, and
        /// returns false until the reply arrives.
        /// </summary>
        internal static bool EnsureFullLoaded(ArchiveEntry e)
        {
            if (e == null) return false;
            if (e.Sheet != null) return true;
            if (Store.IsHost && !string.IsNullOrEmpty(_hostFolder))
            {
                string s = Path.Combine(_hostFolder, e.Id + ".sheet.jpg");
                string a = Path.Combine(_hostFolder, e.Id + ".bca");
                if (File.Exists(s))
                {
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(s);
                        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ArcSheet_" + e.Id, hideFlags = HideFlags.HideAndDontSave };
                        if (ImageConversion.LoadImage(t, bytes)) { e.Sheet = t; TrackSheetCache(e.Id); }
                        else Object.Destroy(t);
                    }
                    catch { }
                }
                if (e.AudioBytes == null && File.Exists(a))
                {
                    try { e.AudioBytes = File.ReadAllBytes(a); } catch { }
                }
                return e.Sheet != null;
            }
            // SheetRequested is reset when TrackSheetCache evicts the sheet, which allows a fresh
            // request after eviction.
            if (!e.SheetRequested)
            {
                e.SheetRequested = true;
                Net.SendArchiveRequest(e.Id, true);
            }
            return false;
        }

        /// <summary>
        /// Copies a loaded archive reel into the player's local collection. It needs the sheet in
        /// memory, uses the sheet as the picture when no thumbnail is loaded, and refuses a second
        /// copy once SavedLocally is set.
        /// </summary>
        internal static bool SaveToLocal(ArchiveEntry e)
        {
            if (e == null || e.Sheet == null || e.SavedLocally) return false;
            var c = new CrewClip { Name = e.Author, Why = e.Why, Moon = e.Moon, Clock = e.Clock, Day = e.Day,
                Picture = e.Thumb ?? e.Sheet, Sheet = e.Sheet, Frames = e.Frames, Columns = e.Columns, Fps = e.Fps, AudioBytes = e.AudioBytes };
            bool ok = Photo.SaveFromCrew(c);
            if (ok) e.SavedLocally = true;
            return ok;
        }

        /// <summary>
        /// Keeps sheet ids in load order: the id is moved to the end, then the oldest beyond 8 are
        /// evicted. For example, loading a ninth sheet destroys the first one and clears that
        /// entry's request flag.
        /// </summary>
        private static void TrackSheetCache(string id)
        {
            CachedSheetIds.Remove(id);
            CachedSheetIds.Add(id);
            while (CachedSheetIds.Count > MaxCachedSheets)
            {
                string evictId = CachedSheetIds[0];
                CachedSheetIds.RemoveAt(0);
                var e = Entries.FirstOrDefault(x => x.Id == evictId);
                if (e != null && e.Sheet != null)
                {
                    Object.Destroy(e.Sheet);
                    e.Sheet = null;
                    e.SheetRequested = false;
                }
            }
        }

        /// <summary>
        /// Resets all session state, including the slug and folder, so the next HostEnsureLoaded
        /// reloads from disk.
        /// </summary>
        internal static void ClearSession()
        {
            ClearTextures();
            Entries.Clear();
            UploadQueue.Clear();
            QueuedKeys.Clear();
            ThumbQueue.Clear();
            CachedSheetIds.Clear();
            _hostSaveSlug = "";
            _hostFolder = "";
        }

        private static void ClearTextures()
        {
            foreach (var e in Entries)
            {
                if (e.Thumb != null) Object.Destroy(e.Thumb);
                if (e.Sheet != null) Object.Destroy(e.Sheet);
            }
        }

        /// <summary>
        /// Strips angle brackets and carriage returns, turns newlines into spaces, trims, then cuts
        /// to max characters. For example, " &lt;b&gt;A\nB " becomes "bA B".
        /// </summary>
        private static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("<", "").Replace(">", "").Replace("\r", "").Replace("\n", " ").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }
    }
}
