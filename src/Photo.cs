/*
 * Takes still pictures from the local player's gameplay camera when that player dies, or is the
 * only one alive as the ship leaves, using Harmony patches on KillPlayer and ShipLeave. Take
 * builds a ClipRecord and hands it to Clips.Keep. It then scales the camera's render texture down
 * to 320x192 and reads it back, asynchronously when the GPU supports that. A picture with a
 * survival gate is parked on the gate until Clips rules on it; any other picture goes to Save,
 * which writes a JPEG, adds the record to the manifest, prunes the history and saves the store.
 * Decoded textures live in a small name-keyed cache shared by Save, SaveFromCrew and Load, and
 * every file deletion clears that cache first.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoDor;

/// <summary>Still pictures of the player's own camera: taken on death and on the sole-survivor
/// moment, saved as 320x192 JPEGs in the photos folder, listed in the manifest, and cached in
/// memory for the gallery.</summary>
[HarmonyPatch]
internal static class Photo
{
    private const int Width = 320;
    private const int Height = 192;
    private const int Quality = 70;
    // At most this many pictures stay loaded; the first entry drops once the cache is full.
    private const int Cached = 48;

    /// <summary>
    /// Keyed by file name. A texture here is destroyed when it is forgotten, so a caller must not
    /// keep using one after Remove or Prune drops its file.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Loaded = new();

    internal static string Folder => Path.Combine(Store.Root, "photos");

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    private static void BeforeDeath(PlayerControllerB __instance, out bool __state)
    {
        // Records, before the kill runs, whether this was the local owner and still alive. The
        // postfix then acts only on a real death, not on a repeated call for a player who is
        // already dead.
        __state =
            __instance != null &&
            __instance.IsOwner &&
            !__instance.isPlayerDead &&
            __instance == Store.LocalPlayer;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    private static void AfterDeath(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool __state)
    {
        // Requires the kill to have actually left the player dead.
        if (!__state || __instance == null || !__instance.isPlayerDead)
        {
            return;
        }

        // Pending survival checks are cancelled before the ClipDeaths setting is looked at, so
        // they are cancelled even when death clips are turned off.
        Clips.CancelAllSurvivals("player died");
        if (!Settings.ClipDeaths.Value)
        {
            return;
        }

        try
        {
            // The cause's enum name in capitals becomes the caption, so Drowning becomes DROWNING.
            Take(__instance, causeOfDeath.ToString().ToUpperInvariant(), 1.0f, deathTail: true);
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"Photo: couldn't take death clip: {error.Message}");
        }
    }

    /// <summary>The sole-survivor moment: the local player is alive in the ship as it leaves,
    /// and is the only living player while at least one other is dead.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
    private static void AfterShipLeave(StartOfRound __instance)
    {
        if (!Settings.Enabled.Value || !Settings.ClipSpecial.Value || __instance == null)
        {
            return;
        }
        PlayerControllerB local = Store.LocalPlayer;
        if (local == null || local.isPlayerDead || !local.isInHangarShipRoom)
        {
            return;
        }
        // For example, four connected players with three dead and the local one alive gives alive
        // 1 and dead 3, so a picture is taken; a solo run gives dead 0, so none is taken.
        int alive = 0;
        int dead = 0;
        if (__instance.allPlayerScripts != null)
        {
            foreach (PlayerControllerB player in __instance.allPlayerScripts)
            {
                if (player == null || (!player.isPlayerControlled && !player.isPlayerDead))
                {
                    continue;  // unconnected slots
                }
                if (player.isPlayerDead)
                {
                    dead++;
                }
                else
                {
                    alive++;
                }
            }
        }
        if (alive == 1 && dead >= 1)
        {
            Take(local, "SOLE SURVIVOR", tailSeconds: 0.6f);
        }
    }

    /// <summary>
    /// Settings.Enabled is checked here, so it gates every caller, including the death patch. A
    /// verifySurviveSeconds above 0.05 creates a gate registered with Clips, and the picture then
    /// waits on that gate instead of being saved. Clips.Keep receives the record before any pixels
    /// exist, and File is filled in only later by Save.
    /// </summary>
    internal static void Take(PlayerControllerB player, string why, float tailSeconds = 0f, bool deathTail = false, float verifySurviveSeconds = 0f, string category = null)
    {
        if (!Settings.Enabled.Value || player == null)
        {
            return;
        }
        Camera camera = player.gameplayCamera;
        // Only a camera that renders into a texture can be copied; a camera drawing straight to
        // the screen yields no picture.
        RenderTexture source = camera != null ? camera.targetTexture : null;
        if (source == null)
        {
            return;  // nothing to copy
        }

        StartOfRound round = StartOfRound.Instance;
        // Day is the game's days spent plus one, so the first day records 1; with no round or no
        // stats it is 0.
        ClipRecord info = new ClipRecord
        {
            Why = why ?? "",
            Run = Store.Data.RunsPlayed,
            Clock = Store.Clock(),
            Day = round != null && round.gameStats != null ? round.gameStats.daysSpent + 1 : 0,
            Moon = Store.MoonName(round != null ? round.currentLevel : null),
        };
        Clips.SurvivalGate gate = null;
        if (verifySurviveSeconds > 0.05f)
        {
            gate = new Clips.SurvivalGate
            {
                Info = info,
                Category = category,
                StartedAt = Time.unscaledTime,
                Deadline = Time.unscaledTime + verifySurviveSeconds,
            };
            Clips.TrackSurvival(gate);
        }
        Clips.Keep(info, tailSeconds, deathTail, gate);

        // Copy the camera's picture into a small texture of our own.
        RenderTexture target = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        target.name = "LannoDor photo";
        target.Create();
        // Blit scales the whole camera picture down to 320x192, whatever the source size.
        Graphics.Blit(source, target);

        if (SystemInfo.supportsAsyncGPUReadback)
        {
            // The callback takes ownership of target and releases it in Read, so this branch must
            // not release it itself.
            AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, (request) => Read(request, target, info, gate));
        }
        else
        {
            // Synchronous fallback. ReadPixels reads from whatever render texture is active, so
            // target is swapped in here and the previous one is restored in finally.
            RenderTexture previous = RenderTexture.active;
            try
            {
                RenderTexture.active = target;
                Texture2D picture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                picture.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                picture.Apply(false);
                if (gate != null)
                {
                    StorePendingStill(gate, picture);
                }
                else
                {
                    Save(picture, info);
                }
            }
            finally
            {
                RenderTexture.active = previous;
                Release(target);
            }
        }
    }

    /// <summary>
    /// If the gate was cancelled before the pixels arrived, the texture is destroyed rather than
    /// kept, so a cancelled gate never holds a still.
    /// </summary>
    private static void StorePendingStill(Clips.SurvivalGate gate, Texture2D picture)
    {
        if (gate.Cancelled)
        {
            if (picture != null)
            {
                UnityEngine.Object.Destroy(picture);
            }
            return;
        }
        gate.Still = picture;
        gate.PhotoReady = true;
    }

    /// <summary>Move a previously buffered still to disk only after the survival verdict allows it.</summary>
    internal static void CommitSurvival(Texture2D picture, ClipRecord info)
    {
        if (picture == null || info == null)
        {
            return;
        }
        Save(picture, info);
    }

    private static void Read(AsyncGPUReadbackRequest request, RenderTexture target, ClipRecord info, Clips.SurvivalGate gate)
    {
        try
        {
            // When the readback fails, a gated clip is marked cancelled; an ungated one simply
            // produces no picture.
            if (request.hasError)
            {
                if (gate != null)
                {
                    gate.Cancelled = true;
                }
                return;
            }
            Texture2D picture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
            // The data is read inside the callback. RGBA32 at 320x192 is 245,760 bytes, which
            // matches the texture's size.
            picture.LoadRawTextureData(request.GetData<byte>());
            picture.Apply(false);
            if (gate != null)
            {
                StorePendingStill(gate, picture);
            }
            else
            {
                Save(picture, info);
            }
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"Photo: couldn't save thumb: {error.Message}");
        }
        finally
        {
            // Target is released whether the read succeeded, failed or threw.
            Release(target);
        }
    }

    private static void Release(RenderTexture target)
    {
        if (target == null)
        {
            return;
        }
        target.Release();
        UnityEngine.Object.Destroy(target);
    }

    private static void Save(Texture2D picture, ClipRecord info)
    {
        // File is set on the record before the record is added, so the manifest entry and the file
        // on disk always share one name. The texture stays cached, so the gallery does not decode
        // it again.
        byte[] bytes = picture.EncodeToJPG(Quality);
        Directory.CreateDirectory(Folder);
        // Timestamp names sort oldest first as plain strings.
        info.File = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.jpg";
        File.WriteAllBytes(Path.Combine(Folder, info.File), bytes);

        picture.name = info.File;
        picture.hideFlags = HideFlags.HideAndDontSave;   // never collected while a card shows it
        Remember(info.File, picture);

        // Because the new clip is added before Prune runs, it counts toward the cap. Prune trims
        // from the front, where the oldest entries sit, since new ones are appended.
        Store.Data.Clips.Add(info);
        Prune();
        Store.Save();
        Gallery.Refresh();
    }

    /// <summary>
    /// Returns false for a null clip, one without a picture or one already saved, and also on any
    /// exception. Saved is set only after the store is written, so a failed attempt can be tried
    /// again.
    /// </summary>
    internal static bool SaveFromCrew(CrewClip crew)
    {
        if (crew == null || crew.Picture == null || crew.Saved)
        {
            return false;
        }
        try
        {
            byte[] bytes = crew.Picture.EncodeToJPG(Quality);
            Directory.CreateDirectory(Folder);
            string file = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.jpg";
            File.WriteAllBytes(Path.Combine(Folder, file), bytes);

            // The cached texture is decoded back from the JPEG bytes, so it is a separate object
            // from the crew clip's Picture.
            Texture2D picture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            picture.name = file;
            picture.hideFlags = HideFlags.HideAndDontSave;
            ImageConversion.LoadImage(picture, bytes);
            Remember(file, picture);

            // The caption is the name and the reason joined by a dot. A 60-character caption is
            // cut to its first 48 characters.
            string why = !string.IsNullOrEmpty(crew.Name) ? $"{crew.Name} · {crew.Why}" : crew.Why ?? "";
            if (why.Length > 48)
            {
                why = why.Substring(0, 48);
            }

            ClipRecord entry = new ClipRecord
            {
                File = file,
                Why = why,
                Clock = crew.Clock ?? "",
                Moon = crew.Moon ?? "",
                Day = crew.Day,
                Run = Store.Data.RunsPlayed,
            };
            // A multi-frame sheet is saved only when it has more than one frame and a positive
            // column count.
            if (crew.Sheet != null && crew.Frames > 1 && crew.Columns > 0)
            {
                Clips.SaveCrewSheet(entry, crew.Sheet, crew.Frames, crew.Columns, crew.Fps, crew.AudioBytes);
            }

            Store.Data.Clips.Add(entry);
            Prune();
            Store.Save();
            crew.Saved = true;
            Plugin.Log.LogInfo($"Photo: saved crewmate clip {file} ({why})");
            Gallery.Refresh();
            return true;
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"Photo: couldn't save crewmate clip: {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// Deletes the file and its cached texture, then whatever Clips keeps for the record, then the
    /// manifest entry, and finally saves the store and refreshes the gallery.
    /// </summary>
    internal static void Remove(ClipRecord record)
    {
        if (record == null)
        {
            return;
        }
        DeleteFile(record.File);
        Clips.Delete(record);
        Store.Data.Clips.Remove(record);
        Store.Save();
        Gallery.Refresh();
    }

    /// <summary>
    /// A ClipsKept of 0 or less turns off the count cap. Otherwise the value is clamped to
    /// 10..5000, so 3 acts as 10 and 9000 as 5000. Each clip dropped from the front takes its file,
    /// its cached texture and its Clips data with it.
    /// </summary>
    private static void Prune()
    {
        List<ClipRecord> clips = Store.Data.Clips;
        int keep = Settings.ClipsKept.Value;
        if (keep > 0)
        {
            keep = Mathf.Clamp(keep, 10, 5000);
            while (clips.Count > keep)
            {
                DeleteFile(clips[0].File);
                Clips.Delete(clips[0]);
                clips.RemoveAt(0);
            }
        }
        // Strays from a crash between file and manifest save: nothing references them.
        Clips.Tidy(clips);
        try
        {
            // Names are matched case-insensitively, and any jpg in the folder that the manifest
            // does not name is deleted. Exceptions here are swallowed, so Save still goes on to
            // write the store.
            HashSet<string> referenced = new HashSet<string>(clips.Select(c => c.File), StringComparer.OrdinalIgnoreCase);
            foreach (FileInfo file in new DirectoryInfo(Folder).GetFiles("*.jpg"))
            {
                if (!referenced.Contains(file.Name))
                {
                    DeleteFile(file.Name);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The cached texture is dropped even when the file delete fails or the file is already gone.
    /// </summary>
    private static void DeleteFile(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        Forget(name);
        try
        {
            File.Delete(Path.Combine(Folder, name));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>The raw bytes of a clip's picture, or null when missing or unreadable.</summary>
    internal static byte[] Bytes(ClipRecord clip)
    {
        if (clip == null || string.IsNullOrEmpty(clip.File))
        {
            return null;
        }
        string path = Path.Combine(Folder, clip.File);
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Cached so scrolling the gallery does not hit the disk again.
    /// Null when the file is missing or unreadable.</summary>
    internal static Texture2D Load(ClipRecord clip)
    {
        if (clip == null || string.IsNullOrEmpty(clip.File))
        {
            return null;
        }
        // A destroyed texture compares equal to null in Unity, so a stale cache entry falls
        // through to a reload from disk.
        if (Loaded.TryGetValue(clip.File, out Texture2D cached) && cached != null)
        {
            return cached;
        }
        string path = Path.Combine(Folder, clip.File);
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            // LoadImage replaces the 2x2 placeholder size with the image's real size. If decoding
            // fails, the texture is destroyed and null is returned. The file is read first, so a
            // read that throws leaves no texture behind.
            byte[] bytes = File.ReadAllBytes(path);
            Texture2D picture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            picture.name = clip.File;
            picture.hideFlags = HideFlags.HideAndDontSave;
            if (!ImageConversion.LoadImage(picture, bytes))
            {
                UnityEngine.Object.Destroy(picture);
                return null;
            }
            Remember(clip.File, picture);
            return picture;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Forgetting the name first destroys any older texture stored under it, so reusing a name
    /// leaves no orphan. Then, if 48 textures are already held, the first key in the dictionary's
    /// enumeration is destroyed to make room.
    /// </summary>
    private static void Remember(string name, Texture2D picture)
    {
        Forget(name);
        if (Loaded.Count >= Cached)
        {
            Forget(Loaded.Keys.First());
        }
        Loaded[name] = picture;
    }

    /// <summary>
    /// Destroys the texture as well as removing the entry, so any card still showing it loses its
    /// image.
    /// </summary>
    private static void Forget(string name)
    {
        if (name != null && Loaded.TryGetValue(name, out Texture2D picture))
        {
            Loaded.Remove(name);
            if (picture != null)
            {
                UnityEngine.Object.Destroy(picture);
            }
        }
    }
}
