/*
 * Captures a frame from the local player's camera when certain game events happen, stores it as a
 * JPG with a ClipRecord in Store.Data.Clips, and keeps that gallery bounded. Plugin.Awake binds
 * configuration, loads the store, applies every Harmony patch in the assembly, and creates a
 * hidden, persistent Runner. Runner.Update is the per-frame driver: it keeps network message
 * registration in step with the NetworkManager, then ticks the clip, reel, gallery and
 * pause-button systems in a fixed order. Photo hooks KillPlayer and ShipLeave, downsizes the
 * camera's render texture and reads it back either asynchronously or with a synchronous fallback,
 * then writes the file, records it, prunes old clips and saves the store. Decoded images go into a
 * small texture cache that destroys any texture it drops, while CrewClip carries a crewmate clip
 * in memory until SaveFromCrew writes it out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LannoDor
{
    /// <summary>
    /// The soft dependency makes the chainloader load the plugin with GUID "baconrpg" first when it
    /// is present, so the ContainsKey check in Awake can see it; Guid also names the Harmony
    /// instance.
    /// </summary>
    [BepInPlugin(Guid, "LannoDor", Version)]
    [BepInDependency("baconrpg", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "lannodor";
        internal const string Version = "1.0.0";
        /// <summary>
        /// Assigned first thing in Awake and shared by all the static classes here; it is null
        /// before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        // BaconRPG already includes the clips, reel and death cam. When it's installed,
        // standing down lets its version of these systems run alone.
        internal static bool Yielded;

        /// <summary>
        /// Stays null when standing down, because no patches are applied in that case.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // This check comes before Settings.Bind, so when standing down no config entries are
            // bound and no patches exist; Runner is never created either, and Runner.Update also
            // returns early on Yielded.
            if (Chainloader.PluginInfos.ContainsKey("baconrpg"))
            {
                Yielded = true;
                Log.LogInfo("LannoDor: BaconRPG is already installed (includes clips, reel & death cam); " +
                            "standing down so nothing doubles up.");
                return;
            }
            Settings.Bind(Config);
            // The store is loaded before PatchAll, so patched hooks that read Store.Data find it
            // already populated.
            Store.Load();

            _harmony = new Harmony(Guid);
            _harmony.PatchAll();

            var go = new GameObject("LannoDor Runner");
            // HideAndDontSave together with DontDestroyOnLoad keeps the single runner out of the
            // hierarchy and alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();

            // Fires for every unloaded scene; the discarded argument means the handler ignores
            // which scene left and checks the round state instead.
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += _ => OnSceneGone();

            Log.LogInfo($"LannoDor {Version} ready (gallery key: {Settings.GalleryKey.Value}, death cam: {Settings.DeathCamera.Value})");
        }

        // When we return to the menus, drop the gallery/reel/death-cam overlays and their
        // textures — they're scene objects, so leaving them behind would leak.
        private static void OnSceneGone()
        {
            // A null StartOfRound.Instance means no round object exists, so scene unloads during
            // play leave the overlays and network state untouched.
            if (StartOfRound.Instance == null)
            {
                DeathCam.End();
                ClipReel.SceneGone();
                Gallery.CloseImmediate();
                PauseButton.SceneGone();
                Share.Clear();
                Net.Reset();
            }
        }
    }

    internal static class Settings
    {
        /// <summary>
        /// Every entry is null until Bind runs, which happens only when the plugin does not stand
        /// down.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ClipReel;
        internal static ConfigEntry<int> ReelDelay;
        internal static ConfigEntry<int> ReelPause;
        internal static ConfigEntry<bool> ReelKickTerminal;
        internal static ConfigEntry<bool> ShareDayClips;
        internal static ConfigEntry<int> DayClipsPerPlayer;
        internal static ConfigEntry<bool> CrewClips;
        internal static ConfigEntry<Key> GalleryKey;
        internal static ConfigEntry<int> ClipsKept;
        internal static ConfigEntry<bool> SaveGif;
        internal static ConfigEntry<bool> BigGif;
        internal static ConfigEntry<bool> ClipDeaths;
        internal static ConfigEntry<bool> ClipWitness;
        internal static ConfigEntry<bool> ClipKills;
        internal static ConfigEntry<bool> ClipCloseCalls;
        internal static ConfigEntry<bool> ClipMines;
        internal static ConfigEntry<bool> ClipSpecial;
        internal static ConfigEntry<DeathCamMode> DeathCamera;

        /// <summary>
        /// The section and key strings identify values in the config file, so renaming one makes a
        /// user's saved value be ignored in favour of the default; ranged entries are limited
        /// through AcceptableValueRange.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Clips - Playback", "Enabled", true,
                "Master switch for automatic suit-cam clip recording.");
            ClipReel = config.Bind("Clips - Playback", "End-of-day clip reel", true,
                "Back in orbit after a moon, the host opens a synchronized widescreen clip theater so the crew " +
                "watches the day's best clips together. Turning this off as host disables the automatic reel for " +
                "the lobby; turning it off as a client hides it for you.");
            ReelDelay = config.Bind("Clips - Playback", "Reel start delay", 2,
                new ConfigDescription("Seconds to wait in orbit before opening the synchronized Crew Clip Reel " +
                    "(1 to 8 s; solo uses about half).", new AcceptableValueRange<int>(1, 8)));
            ReelPause = config.Bind("Clips - Playback", "End-of-clip pause", 1,
                new ConfigDescription("Seconds to hold the last frame of each clip in the reel before moving to " +
                    "the next clip or closing (0 to 4 s).", new AcceptableValueRange<int>(0, 4)));
            ReelKickTerminal = config.Bind("Clips - Playback", "Kick from terminal for reel", true,
                "When the Crew Clip Reel starts in orbit, cleanly exits the Terminal so everyone watches together. " +
                "Off: stays hidden until you leave the Terminal.");
            ShareDayClips = config.Bind("Clips - Playback", "Share day clips", true,
                "Automatically send your best clips from the day back in orbit so they join the end-of-day crew reel.");
            DayClipsPerPlayer = config.Bind("Clips - Playback", "Max clips per player", 2,
                new ConfigDescription("How many of your best clips from a day can join each day's Crew Clip Reel (1 to 4).",
                    new AcceptableValueRange<int>(1, 4)));
            CrewClips = config.Bind("Clips - Playback", "Crew clips", true,
                "Allow receiving clips shared by crewmates in multiplayer.");
            GalleryKey = config.Bind("Clips - Playback", "Gallery key", Key.F8,
                "Key to open or close the Clips Gallery overlay (you can also click CLIPS in the ESC pause menu).");

            // The 10 to 1000 range matches the clamp that Prune applies again before trimming.
            ClipsKept = config.Bind("Clips - Saving", "Clips kept", 200,
                new ConfigDescription("How many saved clips (and GIFs) to keep on your PC before the oldest are removed.",
                    new AcceptableValueRange<int>(10, 1000)));
            SaveGif = config.Bind("Clips - Saving", "Save GIF files", true,
                "Write an animated .gif copy in LannoDor/clips for every saved clip (off keeps only the lightweight in-game .jpg sheet).");
            BigGif = config.Bind("Clips - Saving", "Discord GIF size", true,
                "Export animated GIFs at 480x288 (full Discord embed size, crisp 2x pixel-doubled from the same capture) instead of 240x144. Does not affect multiplayer bandwidth.");
            ClipDeaths = config.Bind("Clips - Saving", "Clip on death", true,
                "Automatically record a clip (with +1 s post-death tail) when you die.");
            ClipWitness = config.Bind("Clips - Saving", "Clip witnessed deaths", true,
                "Automatically record a clip when you witness a crewmate die nearby (SAW [NAME] DIE).");
            ClipKills = config.Bind("Clips - Saving", "Clip monster kills", true,
                "Automatically record a clip when you kill a monster (KILLED [MONSTER]).");
            ClipCloseCalls = config.Bind("Clips - Saving", "Clip close calls and falls", true,
                "Automatically record a clip when you survive a critical hit (<= 20 HP) or a hard fall.");
            ClipMines = config.Bind("Clips - Saving", "Clip mine blasts", true,
                "Automatically record a clip when you survive a nearby landmine explosion.");
            ClipSpecial = config.Bind("Clips - Saving", "Clip apparatus and clutch", true,
                "Automatically record a clip when pulling the Apparatus or lifting off as the Sole Survivor.");

            DeathCamera = config.Bind("Death Camera", "Death camera", DeathCamMode.FirstPerson,
                "FirstPerson: stabilized camera inside your falling head/ragdoll for 1.8 s (with floor-collapse fallback if gibbed). " +
                "ThirdPerson: holds 1.8 s on your body even when last standing. Vanilla: untouched game death camera.");
        }
    }

    /// <summary>
    /// The class-level attribute lets PatchAll discover the method-level prefix and postfixes
    /// below.
    /// </summary>
    [HarmonyPatch]
    internal static class Photo
    {
        /// <summary>
        /// Recomputed from Store.Root on every access.
        /// </summary>
        internal static string Folder => Path.Combine(Store.Root, "photos");

        /// <summary>
        /// Keyed by clip file name; the cache owns these textures and destroys each one it forgets
        /// or evicts.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>();
        private const int Width = 320;
        private const int Height = 192;
        private const int Quality = 70;
        /// <summary>
        /// Serves both as the texture cache capacity and as the maximum length of a crewmate clip
        /// label.
        /// </summary>
        private const int Cached = 48;

        /// <summary>
        /// The state is computed before the original runs, so a player who is already dead gives
        /// false and repeated KillPlayer calls don't produce extra clips.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        private static void BeforeDeath(PlayerControllerB __instance, out bool __state)
        {
            // Only the local player's own death; the postfix re-checks isPlayerDead.
            __state = __instance != null && __instance.IsOwner && !__instance.isPlayerDead
                      && __instance == Store.LocalPlayer;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        private static void AfterDeath(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool __state)
        {
            // Requiring isPlayerDead after the original means nothing is captured when the game
            // declined to kill the player.
            if (!__state || !Settings.ClipDeaths.Value || __instance == null || !__instance.isPlayerDead)
                return;
            // The cause enum's name becomes the label in upper case, so Drowning becomes
            // "DROWNING". The catch keeps a capture failure from escaping into the game's
            // KillPlayer.
            try { Take(__instance, causeOfDeath.ToString().ToUpperInvariant(), 1f, deathTail: true); }
            catch (Exception ex) { Plugin.Log.LogWarning("Photo: couldn't take death clip: " + ex.Message); }
        }

        // Sole Survivor lift-off: you're the last one alive, boarding the ship to escape.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        private static void AfterShipLeave(StartOfRound __instance)
        {
            if (!Settings.Enabled.Value || !Settings.ClipSpecial.Value || __instance == null) return;
            var me = Store.LocalPlayer;
            if (me == null || me.isPlayerDead || !me.isInHangarShipRoom) return;

            int alive = 0, dead = 0;
            if (__instance.allPlayerScripts != null)
                foreach (var p in __instance.allPlayerScripts)
                {
                    if (p == null) continue;
                    // Slots that are neither controlled nor dead are empty and skipped; dead
                    // players still count even though they are no longer controlled.
                    if (!p.isPlayerControlled && !p.isPlayerDead) continue;
                    if (p.isPlayerDead) dead++; else alive++;
                }

            // With the local player alive, two crewmates dead and one empty slot, alive is 1 and
            // dead is 2, so a clip is taken; alone in a lobby with no deaths gives dead 0 and no
            // clip.
            if (alive == 1 && dead >= 1) Take(me, "SOLE SURVIVOR", 0.6f);
        }

        /// <summary>
        /// Returns early unless the player's camera renders into a target texture. Otherwise it
        /// builds the record, hands it to Clips.Keep, scales the frame to 320x192 and reads it back
        /// to be saved.
        /// </summary>
        internal static void Take(PlayerControllerB player, string why, float tailSeconds = 0f, bool deathTail = false)
        {
            if (!Settings.Enabled.Value || player == null) return;
            var cam = player.gameplayCamera;
            var source = cam != null ? cam.targetTexture : null;
            if (source == null) return;

            var round = StartOfRound.Instance;
            // Day is daysSpent plus one, so the first day reads 1; it is 0 when no round or stats
            // object exists.
            var info = new ClipRecord
            {
                Why = why ?? "",
                Run = Store.Data.RunsPlayed,
                Clock = Store.Clock(),
                Day = round != null && round.gameStats != null ? round.gameStats.daysSpent + 1 : 0,
                Moon = Store.MoonName(round != null ? round.currentLevel : null),
            };

            // Clips.Keep receives the record before File is assigned; Save fills File in later,
            // which on the GPU path happens in a callback.
            Clips.Keep(info, tailSeconds, deathTail);

            var target = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB) { name = "LannoDor photo" };
            target.Create();
            // Blit scales the camera image to the fixed 320x192 target whatever the source size
            // is.
            Graphics.Blit(source, target);

            // On the async path the target must stay alive until the callback, so Read releases
            // it; the synchronous path releases it in its own finally.
            if (SystemInfo.supportsAsyncGPUReadback)
                UnityEngine.Rendering.AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32,
                    request => Read(request, target, info));
            else
            {
                // The previous active render texture is restored so rendering elsewhere isn't left
                // pointing at this temporary target.
                var previous = RenderTexture.active;
                try
                {
                    RenderTexture.active = target;
                    var picture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                    picture.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                    picture.Apply(false);
                    Save(picture, info);
                }
                finally
                {
                    RenderTexture.active = previous;
                    Release(target);
                }
            }
        }

        /// <summary>
        /// The finally releases the target even when the request failed or saving threw. The
        /// readback is RGBA32 at the target's 320x192 size, which matches the texture exactly, as
        /// LoadRawTextureData requires.
        /// </summary>
        private static void Read(UnityEngine.Rendering.AsyncGPUReadbackRequest request, RenderTexture target, ClipRecord info)
        {
            try
            {
                if (request.hasError) return;
                var picture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                picture.LoadRawTextureData(request.GetData<byte>());
                picture.Apply(false);
                Save(picture, info);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Photo: couldn't save thumb: " + ex.Message); }
            finally { Release(target); }
        }

        private static void Release(RenderTexture target)
        {
            if (target == null) return;
            target.Release();
            Object.Destroy(target);
        }

        /// <summary>
        /// Writes the JPG under a millisecond timestamp name and hands the texture to the cache. It
        /// then appends the record, prunes (which may delete the oldest clips), persists the store
        /// and refreshes the gallery, in that order.
        /// </summary>
        private static void Save(Texture2D picture, ClipRecord info)
        {
            byte[] bytes = picture.EncodeToJPG(Quality);
            Directory.CreateDirectory(Folder);
            info.File = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.jpg";
            File.WriteAllBytes(Path.Combine(Folder, info.File), bytes);
            picture.name = info.File;
            picture.hideFlags = HideFlags.HideAndDontSave;
            Remember(info.File, picture);

            Store.Data.Clips.Add(info);
            Prune();
            Store.Save();
            Gallery.Refresh();
        }

        /// <summary>Save a received crewmate clip to this player's gallery on disk, its animated
        /// GIF built from the delivered frame sheet (if any), and record it in the shared store.</summary>
        internal static bool SaveFromCrew(CrewClip crew)
        {
            // Saved makes this one-shot per CrewClip: later calls return false without writing
            // anything.
            if (crew == null || crew.Picture == null || crew.Saved) return false;
            try
            {
                byte[] jpg = crew.Picture.EncodeToJPG(Quality);
                Directory.CreateDirectory(Folder);
                var name = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.jpg";
                File.WriteAllBytes(Path.Combine(Folder, name), jpg);

                // The 2x2 size is replaced by LoadImage, and decoding the same JPG bytes keeps the
                // cached thumbnail identical to the file on disk.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.name = name;
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.LoadImage(jpg);
                Remember(name, tex);

                // A crewmate named "B" with why "KILLED X" gives "B · KILLED X"; anything longer
                // than 48 characters is cut to 48.
                string label = !string.IsNullOrEmpty(crew.Name) ? crew.Name + " · " + crew.Why : crew.Why ?? "";
                if (label.Length > Cached) label = label.Substring(0, Cached);

                var record = new ClipRecord
                {
                    File = name, Why = label, Clock = crew.Clock ?? "", Moon = crew.Moon ?? "",
                    Day = crew.Day, Run = Store.Data.RunsPlayed,
                };

                // A frame sheet is saved only when it exists, holds more than one frame and has a
                // positive column count.
                if (crew.Sheet != null && crew.Frames > 1 && crew.Columns > 0)
                    Clips.SaveCrewSheet(record, crew.Sheet, crew.Frames, crew.Columns, crew.Fps);

                Store.Data.Clips.Add(record);
                Prune();
                Store.Save();
                crew.Saved = true;
                Plugin.Log.LogInfo("Photo: saved crewmate clip " + name + " (" + label + ")");
                Gallery.Refresh();
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Photo: couldn't save crewmate clip: " + ex.Message); return false; }
        }

        /// <summary>
        /// The file and its cached texture go first, then the clip data held by Clips, then the
        /// record, and only after that is the store saved.
        /// </summary>
        internal static void Remove(ClipRecord record)
        {
            if (record == null) return;
            DeleteFile(record.File);
            Clips.Delete(record);
            Store.Data.Clips.Remove(record);
            Store.Save();
            Gallery.Refresh();
        }

        /// <summary>
        /// Records are appended as they are saved, so index 0 is the oldest: with keep at 200 and
        /// 203 records, the three oldest are deleted. The sweep then removes any JPG in the folder
        /// that no remaining record names, matching without regard to case; a failed sweep is
        /// ignored.
        /// </summary>
        private static void Prune()
        {
            List<ClipRecord> all = Store.Data.Clips;
            int keep = Mathf.Clamp(Settings.ClipsKept.Value, 10, 1000);
            while (all.Count > keep)
            {
                DeleteFile(all[0].File);
                Clips.Delete(all[0]);
                all.RemoveAt(0);
            }
            Clips.Tidy(all);

            try
            {
                var live = new HashSet<string>(all.Select(c => c.File), StringComparer.OrdinalIgnoreCase);
                foreach (var file in new DirectoryInfo(Folder).GetFiles("*.jpg"))
                    if (!live.Contains(file.Name)) DeleteFile(file.Name);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The cached texture is forgotten and destroyed first, so a deleted file never leaves a
        /// live texture behind.
        /// </summary>
        private static void DeleteFile(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            Forget(name);
            try { File.Delete(Path.Combine(Folder, name)); } catch (Exception) { }
        }

        /// <summary>
        /// Returns null for a missing record, an empty name, a missing file or a read error.
        /// </summary>
        internal static byte[] Bytes(ClipRecord clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.File)) return null;
            string path = Path.Combine(Folder, clip.File);
            try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A cached entry counts only while the Unity object is still alive. A decode failure
        /// destroys the new texture and returns null, and any other error also gives null.
        /// </summary>
        internal static Texture2D Load(ClipRecord clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.File)) return null;
            if (Loaded.TryGetValue(clip.File, out var cached) && cached != null) return cached;
            string path = Path.Combine(Folder, clip.File);
            if (!File.Exists(path)) return null;
            try
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.name = clip.File;
                tex.hideFlags = HideFlags.HideAndDontSave;
                if (!tex.LoadImage(File.ReadAllBytes(path))) { Object.Destroy(tex); return null; }
                Remember(clip.File, tex);
                return tex;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Forgetting the name first destroys any older texture under it and frees its slot. When
        /// the cache is full, whichever key the dictionary enumerates first is evicted and
        /// destroyed.
        /// </summary>
        private static void Remember(string name, Texture2D picture)
        {
            Forget(name);
            if (Loaded.Count >= Cached) Forget(Loaded.Keys.First());
            Loaded[name] = picture;
        }

        private static void Forget(string name)
        {
            if (name == null || !Loaded.TryGetValue(name, out var tex)) return;
            Loaded.Remove(name);
            if (tex != null) Object.Destroy(tex);
        }
    }

    internal sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Holds the NetworkManager seen on the previous frame, so a change of singleton can be
        /// detected.
        /// </summary>
        private Unity.Netcode.NetworkManager _lastNet;

        // Register/unregister the custom message tag off the NetworkManager's own lifecycle.
        private void Update()
        {
            if (Plugin.Yielded) return; // BaconRPG is running these systems
            var net = Unity.Netcode.NetworkManager.Singleton;
            // Registration happens when the singleton changes to a listening instance, or when the
            // current one listens but isn't registered yet. Reset happens only when the singleton
            // changes to null or to an instance that isn't listening.
            if (net != _lastNet || (net != null && net.IsListening && !Net.Registered))
            {
                _lastNet = net;
                if (net != null && net.IsListening) Net.Register();
                else if (net == null || !net.IsListening) Net.Reset();
            }
            // These systems tick every frame in this fixed order, after the network registration
            // state has been settled.
            Clips.Tick();
            ClipMoments.Tick();
            DayClips.Tick();
            ClipReel.Tick();
            Gallery.Tick();
            PauseButton.Tick();
        }
    }

    /// <summary>
    /// Public fields with [Serializable] make every member visible to Unity serialization. Slot
    /// starts at -1 rather than 0.
    /// </summary>
    [Serializable]
    internal sealed class SharedClip
    {
        public string Data;
        public string Moon, Clock, Why, Name, Clip;
        public int Day, Frames, Columns, Fps;
        public bool Daily;
        public int ClipId;
        public int Slot = -1;
    }

    /// <summary>
    /// Picture and Sheet are textures held in memory; Saved is set by Photo.SaveFromCrew once the
    /// clip is written to disk, and Slot starts at -1.
    /// </summary>
    internal sealed class CrewClip
    {
        internal string Name, Caption, Why, Moon, Clock;
        internal Texture2D Picture;
        internal Texture2D Sheet;
        internal int Day, Frames, Columns, Fps;
        internal bool Daily;
        internal int ClipId;
        internal float At;
        internal bool Saved;
        internal int Slot = -1;
    }
}
