/*
 * Keeps a ring of downscaled RGBA snapshots of whatever camera the player sees, sampled ten times
 * a second through asynchronous GPU readback, and turns them into a JPEG frame sheet and an
 * optional GIF when Keep is called. Tick must run every frame on the main thread. It runs results
 * that worker threads post to Done, feeds the ring, feeds the tails of pending clips, and saves
 * each clip once its frames are in. Save lays the frames into a grid and encodes on the thread
 * pool, then posts Saved back so record fields, Store and Gallery are only touched from Tick.
 * Sheet caches loaded sheets, Play hands one to a ClipPlayer that steps a RawImage across the
 * grid, and Delete and Tidy remove pictures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Linq;
using System.Threading;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace LannoDor
{
    // Instant replay. Ten times a second, the gameplay camera is shrunk on the GPU (so the ring
    // costs a few megabytes) and read back asynchronously into a ring of RAM snapshots; the
    // snapshots are only ever turned into pictures when a clip is kept. They're encoded on a
    // worker thread so the game never stutters over it.
    //
    // Death clips keep living through spectating: CaptureSource() watches whichever camera
    // StartOfRound.activeCamera points at once you're spectating, and the clip can be set to
    // keep recording for a moment after the killing blow so the aftermath goes with it.
    internal static class Clips
    {
        /// <summary>
        /// Each snapshot is Width*Height*4 = 138,240 bytes of RGBA, so a full ring of 30 is about 4
        /// MB.
        /// </summary>
        internal const int Width = 240;
        internal const int Height = 144;
        internal const int Fps = 10;
        /// <summary>
        /// Frames per sheet row. A 44-frame clip fills (44+7)/8 = 6 rows, giving a 1920 x 864
        /// sheet.
        /// </summary>
        internal const int Columns = 8;

        // 3 seconds of buffer.
        private const int Ring = Fps * 3;
        // Hard ceiling for a kept clip.
        private const int MaxFrames = 44;

        // How hard each saved JPEG is squeezed.
        private const int Quality = 68;

        // How many recent clip sheets stay loaded in memory.
        private const int Kept = 6;

        // The GIF's last frame holds for this many centiseconds, so a clip doesn't snap back to
        // its start the instant it ends.
        private const int HoldCentiseconds = 120;
        /// <summary>
        /// HoldCentiseconds expressed in seconds, used by ClipPlayer so in-game playback rests on
        /// the last frame as long as the GIF does.
        /// </summary>
        internal const float Hold = 1.2f;

        /// <summary>
        /// Slots are allocated on first use in the readback callback and then overwritten in place.
        /// Times[i] is the unscaled time slot i was requested, which Keep uses to drop stale
        /// frames.
        /// </summary>
        private static readonly byte[][] Frames = new byte[Ring][];
        private static readonly float[] Times = new float[Ring];
        private static int _head;            // index for the next snapshot
        /// <summary>
        /// Stops growing at Ring. The oldest valid slot is (_head - _filled + Ring) % Ring.
        /// </summary>
        private static int _filled;          // how many snapshots are valid

        // Clips still waiting on the frames after that moment, pooled so one sweep of the
        // readback serves all of them.
        private sealed class PendingClip
        {
            internal ClipRecord Info;
            /// <summary>
            /// Starts as the ring frames copied at Keep time and grows with tail frames. Every
            /// entry is its own array, so ring writes never change it.
            /// </summary>
            internal List<byte[]> Frames;
            internal int Remaining;   // frames still to collect
            internal float NextAt;    // earliest time for the next one
            internal bool DeathTail;   // records the death camera instead of the bodycam
        }
        /// <summary>
        /// Pending is only touched from Tick, Keep and readback callbacks on the main thread. Done
        /// is filled by thread-pool workers and emptied by Tick, which is how encoded results get
        /// back to the main thread.
        /// </summary>
        private static readonly List<PendingClip> Pending = new List<PendingClip>();
        private static readonly ConcurrentQueue<Action> Done = new ConcurrentQueue<Action>();

        internal static string Folder => Path.Combine(Store.Root, "clips");

        // Shrunk on the GPU to these before readback, so the ring stays small, and the whole
        // shrink stays on the GPU: a graphics Blit, no copy that has to finish before the next
        // frame renders.
        private static RenderTexture _half;
        private static RenderTexture _small;
        private static float _nextAt;
        /// <summary>
        /// True while Tick's readback is in flight, so at most one ring or tail readback runs at a
        /// time. Keep's own one-shot readback neither checks nor sets it.
        /// </summary>
        private static bool _reading;

        internal static bool HasPending => Pending.Count > 0;
        /// <summary>
        /// True if any open clip is recording the spectated camera rather than the player's own.
        /// </summary>
        internal static bool HasDeathTail => Pending.Exists(p => p.DeathTail);

        internal static void Tick()
        {
            // Drained before any other check, so finished saves still update their records and log
            // even after the feature is switched off.
            while (Done.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception e) { Plugin.Log.LogWarning($"Clips: {e.Message}"); }
            }

            var local = Store.LocalPlayer;
            var ship = StartOfRound.Instance;
            if (!Settings.Enabled.Value || local == null || ship == null)
            {
                // With nothing to capture from, open clips are saved with the frames they already
                // have rather than waiting for tails that can't arrive. Losing the player also
                // marks the ring empty, so a later Keep never reaches back to frames from before.
                if (Pending.Count > 0) FlushPending();
                if (local == null && _filled > 0) _filled = 0;
                return;
            }
            Store.TrackRound(ship);

            // Unscaled time keeps the 0.1 s spacing steady whatever the time scale is.
            float now = Time.unscaledTime;
            TickSurvivals(now);
            bool alive = !local.isPlayerDead && local.isPlayerControlled;
            // The ring is fed while the player is alive; open clips' tails are fed as they come due.
            bool captureRing = alive && now >= _nextAt;
            bool captureTail = false;
            bool needsTailSource = false;

            // Runs backwards so RemoveAt doesn't skip the next entry. A clip whose frame count
            // reached zero is saved here, before any new frame is requested.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var p = Pending[i];
                if (p.Remaining <= 0)
                {
                    Pending.RemoveAt(i);
                    Save(p.Info, p.Frames);
                    continue;
                }
                if (now < p.NextAt) continue;
                captureTail = true;
                // A death-tail clip, or any tail while the local player is dead, needs the
                // spectated camera rather than the dead player's own.
                if (p.DeathTail || local.isPlayerDead) needsTailSource = true;
            }

            // If a readback is still running, nothing is requested this frame. _nextAt and each
            // NextAt stay unchanged, so the same work is due again on the next Tick.
            if ((!captureRing && !captureTail) || _reading || !SystemInfo.supportsAsyncGPUReadback) return;
            // Called only when a tail needs the spectated view, and before CaptureSource reads
            // StartOfRound's cameras.
            if (needsTailSource) DeathCam.SyncNow();
            var source = CaptureSource(local, needsTailSource || !alive);
            if (source == null)
            {
                // A dead player with no readable camera can't feed any tail, so open clips are
                // saved as they stand. A living player just retries on the next Tick.
                if (captureTail && !alive) FlushPending();
                return;
            }

            // Only a ring capture moves the ring's schedule. Tail-only captures leave it alone.
            if (captureRing) _nextAt = now + 0.1f;
            Shrink(source);
            _reading = true;

            // captureRing, captureTail and now are captured by the callback. It therefore acts on
            // the choices made at request time and stamps frames with the request time, not the
            // arrival time.
            AsyncGPUReadback.Request(_small, 0, TextureFormat.RGBA32, request =>
            {
                _reading = false;
                if (request.hasError) return;
                byte[] kept = null;

                if (captureRing)
                {
                    var slot = Frames[_head] ?? (Frames[_head] = new byte[Width * Height * 4]);
                    request.GetData<byte>(0).CopyTo(slot);
                    Times[_head] = now;
                    // Advances and wraps. With _head at 29 the next snapshot goes to slot 0,
                    // overwriting the oldest.
                    _head = (_head + 1) % Ring;
                    if (_filled < Ring) _filled++;
                    kept = slot;
                }

                if (captureTail)
                {
                    for (int i = Pending.Count - 1; i >= 0; i--)
                    {
                        var p = Pending[i];
                        if (now < p.NextAt) continue;
                        // Each clip gets its own copy. When the frame also went into the ring, the
                        // ring slot is cloned, because that slot will be overwritten three seconds
                        // later.
                        byte[] frame = kept != null ? (byte[])kept.Clone() : request.GetData<byte>(0).ToArray();
                        p.Frames.Add(frame);
                        p.Remaining--;
                        // Spacing is kept per clip, so clips kept at different moments each
                        // collect frames 0.1 s apart.
                        p.NextAt = now + 0.1f;
                        if (p.Remaining <= 0)
                        {
                            Pending.RemoveAt(i);
                            Save(p.Info, p.Frames);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Saves every open clip at once with whatever frames it has. Save drops any clip with
        /// fewer than two frames.
        /// </summary>
        private static void FlushPending()
        {
            var all = Pending.ToList();
            Pending.Clear();
            foreach (var p in all) Save(p.Info, p.Frames);
        }

        // The camera whose picture a clip should show. Normally that's the local player's own;
        // when spectating is allowed, whichever camera the round is currently showing.
        private static RenderTexture CaptureSource(PlayerControllerB local, bool allowSpectate)
        {
            var ship = StartOfRound.Instance;
            if (allowSpectate && ship != null)
            {
                if (ship.activeCamera != null && ship.activeCamera.targetTexture != null) return ship.activeCamera.targetTexture;
                if (ship.spectateCamera != null && ship.spectateCamera.targetTexture != null) return ship.spectateCamera.targetTexture;
            }
            return local != null && local.gameplayCamera != null ? local.gameplayCamera.targetTexture : null;
        }

        private static void Shrink(RenderTexture source)
        {
            // Both targets are created on the first call and reused: 480 x 288, then 240 x 144.
            // The result is left in _small for the readback.
            if (_half == null)
            {
                // Two steps, not one: halve first, then down to the final size.
                _half = new RenderTexture(Width * 2, Height * 2, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "LannoDor half" };
                _half.Create();
                _small = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "LannoDor small" };
                _small.Create();
            }
            Graphics.Blit(source, _half);
            Graphics.Blit(_half, _small);
        }

        /// <summary>
        /// Copies the ring oldest-first, then either opens a tail for Tick to feed or appends one
        /// immediate readback of the current picture before saving.
        /// </summary>
        /// <summary>
        /// A clip that is kept only if the player lives until Deadline. Its sheet is written like any
        /// other, but its record joins the store only through Photo.CommitSurvival, so Tidy clears
        /// the files of a cancelled one.
        /// </summary>
        internal sealed class SurvivalGate
        {
            internal ClipRecord Info;
            internal string Category;
            internal float StartedAt, Deadline;
            internal bool Cancelled, PhotoReady;
            internal Texture2D Still;
        }

        private static readonly List<SurvivalGate> Gates = new List<SurvivalGate>();

        internal static void TrackSurvival(SurvivalGate gate) => Gates.Add(gate);

        internal static void CancelAllSurvivals(string reason)
        {
            foreach (var gate in Gates)
            {
                gate.Cancelled = true;
                if (gate.Still != null) UnityEngine.Object.Destroy(gate.Still);
                Plugin.Log.LogInfo($"Clips: dropped pending {gate.Category ?? "clip"} ({reason})");
            }
            Gates.Clear();
        }

        // Commits each gate whose deadline has passed with its still in hand.
        private static void TickSurvivals(float now)
        {
            for (int i = Gates.Count - 1; i >= 0; i--)
            {
                var gate = Gates[i];
                if (gate.Cancelled) { Gates.RemoveAt(i); continue; }
                if (now < gate.Deadline || !gate.PhotoReady) continue;
                Gates.RemoveAt(i);
                Photo.CommitSurvival(gate.Still, gate.Info);
            }
        }

        internal static void Keep(ClipRecord info, float tailSeconds = 0f, bool deathTail = false, SurvivalGate gate = null)
        {
            if (!Settings.Enabled.Value || info == null) return;
            float now = Time.unscaledTime;

            // The ring holds a rolling ~3s window; what's kept now is those frames, and, if the
            // incident is still running, up to tailSeconds more.
            var frames = new List<byte[]>();
            for (int i = 0; i < _filled; i++)
            {
                // With _head 5 and _filled 30, i = 0 gives (5 - 30 + 0 + 30) % 30 = 5, the oldest
                // slot. With _head 3 and _filled 3, it gives slots 0, 1 and 2.
                int index = (_head - _filled + i + Ring) % Ring;
                // Frames older than Ring/Fps + 0.3 = 3.3 s are skipped. This matters after the
                // ring stops being fed, for example while the player is dead.
                if (Frames[index] != null && now - Times[index] <= (Ring / (float)Fps) + 0.3f) frames.Add((byte[])Frames[index].Clone());
            }

            if (tailSeconds > 0.05f && SystemInfo.supportsAsyncGPUReadback)
            {
                // Tail frames are the tail at 10 fps plus one, kept between 2 and 14. For example,
                // 0.5 s gives 6 frames and 2 s gives 21, clamped to 14.
                int wanted = Mathf.Clamp(Mathf.RoundToInt(tailSeconds * Fps) + 1, 2, 14);
                Pending.Add(new PendingClip
                {
                    Info = info, Frames = frames, Remaining = wanted,
                    NextAt = now + (deathTail ? 0.09f : 0f), DeathTail = deathTail
                });
                // Nothing is captured here. Tick feeds this clip and saves it when Remaining
                // reaches zero.
                return;
            }

            var source = CaptureSource(Store.LocalPlayer, deathTail);
            // Without a camera or readback support, the clip is saved from the ring frames alone.
            if (source == null || !SystemInfo.supportsAsyncGPUReadback) { Save(info, frames); return; }
            Shrink(source);
            AsyncGPUReadback.Request(_small, 0, TextureFormat.RGBA32, request =>
            {
                if (!request.hasError) frames.Add(request.GetData<byte>(0).ToArray());
                Save(info, frames);
            });
        }

        /// <summary>
        /// Fewer than two frames writes nothing, and the record stays without a clip. More than 44
        /// keeps the newest 44. The settings are read here on the main thread, before the worker
        /// starts.
        /// </summary>
        private static void Save(ClipRecord info, List<byte[]> frames)
        {
            if (frames.Count < 2) return;
            if (frames.Count > MaxFrames) frames = frames.GetRange(frames.Count - MaxFrames, MaxFrames);
            string stamp = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}";
            string folder = Folder;
            bool saveGif = Settings.SaveGif.Value;
            bool bigGif = Settings.BigGif.Value;
            bool wav = Settings.ExportWav.Value;
            // The sound of the same stretch of time, taken now, while it is the newest in the ring.
            byte[] audio = ClipAudio.Capture(frames.Count / (float)Fps);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // cols holds the number of grid rows. For example, 36 frames gives 5 rows and
                    // a 1920 x 720 sheet.
                    int count = frames.Count, cols = (count + Columns - 1) / Columns;
                    int sheetW = Columns * Width, sheetH = cols * Height, rowBytes = Width * 4;
                    // Unused cells on the last row stay all zero bytes, so they show as black in
                    // the JPEG.
                    var data = new byte[sheetW * sheetH * 4];
                    // The readback frames are bottom-up, so the grid's rows are laid out from the
                    // end of the buffer.
                    for (int i = 0; i < count; i++)
                    {
                        int gridCol = i % Columns, gridRow = i / Columns;
                        // Grid row 0 goes to the last band of the buffer. With 5 rows, frame 0's
                        // rows start at buffer row 576, so the first frames appear at the top of
                        // the bottom-up image.
                        int dstRow = (cols - 1 - gridRow) * Height;
                        for (int y = 0; y < Height; y++)
                            Buffer.BlockCopy(frames[i], y * rowBytes, data, (dstRow + y) * sheetW * 4 + gridCol * Width * 4, rowBytes);
                    }
                    byte[] jpg = UnityEngine.ImageConversion.EncodeArrayToJPG(data, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)sheetW, (uint)sheetH, 0, Quality);
                    // Sheets past 210 KB are squeezed harder, first to 54, then to 44.
                    if (jpg.Length > 215_040) jpg = UnityEngine.ImageConversion.EncodeArrayToJPG(data, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)sheetW, (uint)sheetH, 0, 54);
                    if (jpg.Length > 215_040) jpg = UnityEngine.ImageConversion.EncodeArrayToJPG(data, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)sheetW, (uint)sheetH, 0, 44);
                    byte[] gif = saveGif ? GifWriter.Encode(frames, Width, Height, Fps, HoldCentiseconds, bigGif) : null;
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(Path.Combine(folder, stamp + ".jpg"), jpg);
                    if (gif != null && gif.Length > 0) File.WriteAllBytes(Path.Combine(folder, stamp + ".gif"), gif);
                    ClipAudio.SaveBeside(folder, stamp, audio, wav);
                    // The record is filled in through Done, so Saved runs on the main thread
                    // during Tick.
                    Done.Enqueue(() => Saved(info, stamp, count, jpg.Length, gif?.Length ?? 0));
                }
                catch (Exception e)
                {
                    Done.Enqueue(() => Plugin.Log.LogWarning($"Clips: couldn't save clip: {e.Message}"));
                }
            });
        }

        /// <summary>
        /// Fills in the fields that Has, GifPath and Play read. Gif is left empty when no GIF was
        /// written.
        /// </summary>
        private static void Saved(ClipRecord info, string stamp, int frames, int jpg, int gif)
        {
            info.Clip = stamp + ".jpg";
            info.Gif = gif > 0 ? stamp + ".gif" : "";
            info.Frames = frames;
            info.Columns = Columns;
            info.Fps = Fps;
            Plugin.Log.LogInfo($"Clips: saved {stamp}, {frames} frames, sheet {jpg / 1024} KB{(gif > 0 ? $", GIF {gif / 1024} KB" : "")} ({info.Why})");
            // Only writes the store when this record is already listed in it.
            if (Store.Data.Clips.Contains(info)) Store.Save();
            ServerArchive.QueueLocalClip(info);
            Gallery.Refresh();
        }

        // A crewmate's screen, already assembled into a sheet: saved like the player's own,
        // with a GIF unpacked from it when GIFs are wanted, and the crewmate's sound beside it.
        internal static void SaveCrewSheet(ClipRecord info, Texture2D sheet, int frames, int columns, int fps, byte[] audioBytes = null)
        {
            if (info == null || sheet == null || frames < 2 || columns < 1) return;
            try
            {
                byte[] jpg = UnityEngine.ImageConversion.EncodeToJPG(sheet, Quality);
                string stamp = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}";
                string folder = Folder;
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, stamp + ".jpg"), jpg);
                ClipAudio.SaveBeside(folder, stamp, audioBytes, Settings.ExportWav.Value);
                info.Clip = stamp + ".jpg";
                info.Frames = frames;
                info.Columns = columns;
                // Kept between 1 and 30 frames per second, the same range Play allows.
                info.Fps = Mathf.Clamp(fps, 1, 30);

                // For example, 20 frames in 8 columns gives 3 rows, so a 1920 x 432 sheet yields
                // 240 x 144 cells.
                int rows = Mathf.Max(1, (frames + columns - 1) / columns);
                int sheetW = sheet.width, sheetH = sheet.height;
                int w = sheetW / columns, h = sheetH / rows;
                if (w <= 0 || h <= 0) return;
                var all = sheet.GetPixels32();
                var unpacked = new List<byte[]>(frames);
                for (int i = 0; i < frames; i++)
                {
                    // GetPixels32 is bottom-up, so grid row 0 is at source row (rows-1)*h. Each
                    // unpacked frame stays bottom-up with alpha forced to 255, matching the ring
                    // frames Save passes to GifWriter.
                    int col = i % columns, gridRow = i / columns, srcRow = (rows - 1 - gridRow) * h;
                    var f = new byte[w * h * 4];
                    for (int y = 0; y < h; y++)
                    {
                        int src = (srcRow + y) * sheetW + col * w, dst = y * w * 4;
                        for (int x = 0; x < w; x++)
                        {
                            var p = all[src + x]; int o = dst + x * 4;
                            f[o] = p.r; f[o + 1] = p.g; f[o + 2] = p.b; f[o + 3] = 255;
                        }
                    }
                    unpacked.Add(f);
                }

                // 100/fps floored at 4. For example, fps 10 gives 10, and fps 30 gives 3, raised
                // to 4.
                int dsec = Mathf.Max(4, 100 / info.Fps);
                bool want = Settings.SaveGif.Value;
                bool big = Settings.BigGif.Value;
                if (!want) return;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // The record only names the GIF after the file is written, and that is done on
                    // the main thread through Done.
                    try { File.WriteAllBytes(Path.Combine(folder, stamp + ".gif"), GifWriter.Encode(unpacked, w, h, dsec, HoldCentiseconds, big)); Done.Enqueue(() => { info.Gif = stamp + ".gif"; if (Store.Data.Clips.Contains(info)) Store.Save(); Gallery.Refresh(); }); }
                    catch (Exception e) { Done.Enqueue(() => Plugin.Log.LogInfo($"Clips: couldn't write saved crew GIF: {e.Message}")); }
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Clips: couldn't save crew sheet: {e.Message}");
            }
        }

        /// <summary>
        /// Save never records fewer than two frames, so a one-frame record counts as having no
        /// clip.
        /// </summary>
        internal static bool Has(ClipRecord clip)
            => clip != null && !string.IsNullOrEmpty(clip.Clip) && clip.Frames > 1;

        internal static bool HasAudio(ClipRecord clip)
            => Has(clip) && File.Exists(Path.Combine(Folder, Path.ChangeExtension(clip.Clip, ".bca")));

        internal static string GifPath(ClipRecord clip)
        {
            if (!Has(clip) || string.IsNullOrEmpty(clip.Gif)) return null;
            return Path.Combine(Folder, clip.Gif);
        }

        // What a reader should look for on disk, from LocalLow on when the path holds it.
        internal static string GifShown(ClipRecord clip)
        {
            string path = GifPath(clip);
            if (path == null) return null;
            int at = path.IndexOf("LocalLow", StringComparison.OrdinalIgnoreCase);
            return at < 0 ? Path.Combine("LannoDor", "clips", clip.Gif) : path.Substring(at);
        }

        /// <summary>
        /// Returns null for a record without a clip, a missing file or a read error.
        /// </summary>
        internal static byte[] Bytes(ClipRecord clip)
        {
            if (!Has(clip)) return null;
            string path = Path.Combine(Folder, clip.Clip);
            try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
            catch (Exception) { return null; }
        }

        // Deleting a record takes its pictures with it.
        internal static void Delete(ClipRecord clip)
        {
            if (clip == null) return;
            DeleteFile(clip.Clip);
            DeleteFile(clip.Gif);
            if (string.IsNullOrEmpty(clip.Clip)) return;
            DeleteFile(Path.ChangeExtension(clip.Clip, ".bca"));
            DeleteFile(Path.ChangeExtension(clip.Clip, ".wav"));
        }

        /// <summary>
        /// Drops any cached texture first, so Sheet never returns a texture for a deleted file.
        /// </summary>
        private static void DeleteFile(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            Forget(name);
            try { File.Delete(Path.Combine(Folder, name)); }
            catch (Exception) { /* already gone or locked: nothing to do */ }
        }

        /// <summary>
        /// Names are compared without regard to case, and files written within the last minute are
        /// spared. Any I/O exception ends the whole pass without deleting the rest.
        /// </summary>
        internal static void Tidy(System.Collections.Generic.IEnumerable<ClipRecord> clips)
        {
            // Keep exactly what the records name, and anything just written (its record lands a
            // beat later than the picture).
            try
            {
                if (!Directory.Exists(Folder)) return;
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var clip in clips)
                {
                    if (!string.IsNullOrEmpty(clip.Clip)) { keep.Add(clip.Clip); keep.Add(Path.ChangeExtension(clip.Clip, ".bca")); keep.Add(Path.ChangeExtension(clip.Clip, ".wav")); }
                    if (!string.IsNullOrEmpty(clip.Gif)) keep.Add(clip.Gif);
                }
                foreach (var file in new DirectoryInfo(Folder).GetFiles())
                    if (!keep.Contains(file.Name) && (DateTime.Now - file.LastWriteTime).TotalMinutes > 1) DeleteFile(file.Name);
            }
            catch (Exception) { /* nothing to tidy is fine */ }
        }

        // Loads a clip's sheet, keeping the last few in memory.
        internal static Texture2D Sheet(ClipRecord clip)
        {
            if (!Has(clip)) return null;
            if (Loaded.TryGetValue(clip.Clip, out var cached) && cached != null) return cached;
            string path = Path.Combine(Folder, clip.Clip);
            if (!File.Exists(path)) return null;
            try
            {
                // The file is read first, so a read that throws leaves no texture behind.
                byte[] bytes = File.ReadAllBytes(path);
                cached = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = clip.Clip, hideFlags = HideFlags.HideAndDontSave };
                // LoadImage resizes the 2 x 2 placeholder to the file's own size.
                if (!UnityEngine.ImageConversion.LoadImage(cached, bytes)) { UnityEngine.Object.Destroy(cached); return null; }
                Forget(clip.Clip);
                while (Loaded.Count >= Kept) Forget(Loaded.Keys.First());
                Loaded[clip.Clip] = cached;
                return cached;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Keyed by sheet file name. The dictionary owns these textures, and Forget destroys them.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>();

        private static void Forget(string name)
        {
            if (name != null && Loaded.TryGetValue(name, out var tx))
            {
                Loaded.Remove(name);
                if (tx != null) UnityEngine.Object.Destroy(tx);
            }
        }

        // Plays a clip's sheet in a RawImage. Returns false if it can't (no file, or a
        // one-frame clip, which is a picture and should just be shown as one).
        internal static bool Play(RawImage picture, ClipRecord clip, bool loop = true, bool audio = false)
            => Has(clip) && Play(picture, Sheet(clip), clip.Frames, clip.Columns, clip.Fps, loop, audio ? ClipAudio.ReadFileBytes(clip) : null);

        /// <summary>
        /// Reuses one ClipPlayer per RawImage, so playing a new clip replaces the previous one.
        /// Rows are derived from frames and columns, and fps is kept between 1 and 30.
        /// </summary>
        internal static bool Play(RawImage picture, Texture2D sheet, int frames, int columns, int fps, bool loop = true, byte[] audioBytes = null)
        {
            if (picture == null || sheet == null || frames < 2 || columns < 1) return false;
            picture.texture = sheet;
            picture.enabled = true;
            var player = picture.GetComponent<ClipPlayer>() ?? picture.gameObject.AddComponent<ClipPlayer>();
            player.Set(picture, frames, columns, Mathf.Max(1, (frames + columns - 1) / columns), Mathf.Clamp(fps, 1, 30), loop, audioBytes);
            return true;
        }
    }
}
