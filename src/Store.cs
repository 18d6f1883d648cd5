/*
 * The saved state and the few facts about the session that every module asks for. Data lives in
 * Root/store.json: Load reads it once at start and Save writes it after each change. IsHost and
 * LocalPlayer come from the network manager and the round; SaveSlug, MoonName and Clock give the
 * names and times that folders and captions are built from. TrackRound counts the runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LannoDor
{
    /// <summary>Everything LannoDor keeps between sessions.</summary>
    [Serializable]
    public sealed class StoreData
    {
        public List<ClipRecord> Clips = new List<ClipRecord>();
        /// <summary>How many runs have started; each clip records the run it came from.</summary>
        public int RunsPlayed;
    }

    internal static class Store
    {
        internal static StoreData Data = new StoreData();

        private static StartOfRound _trackedShip;
        private static int _trackedDay = -1;

        /// <summary>The LannoDor data folder beside the game's own save data.</summary>
        internal static string Root => Path.Combine(Application.persistentDataPath, "LannoDor");

        private static string DataFile => Path.Combine(Root, "store.json");

        internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        internal static PlayerControllerB LocalPlayer => StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;

        /// <summary>A missing or unreadable file starts an empty store rather than stopping the plug-in.</summary>
        internal static void Load()
        {
            try
            {
                Data = File.Exists(DataFile) ? JsonUtility.FromJson<StoreData>(File.ReadAllText(DataFile)) ?? new StoreData() : new StoreData();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Store: couldn't read {DataFile}: {e.Message}");
                Data = new StoreData();
            }
            Data.Clips ??= new List<ClipRecord>();
        }

        internal static void Save()
        {
            try
            {
                Directory.CreateDirectory(Root);
                File.WriteAllText(DataFile, JsonUtility.ToJson(Data, true));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Store: couldn't write {DataFile}: {e.Message}");
            }
        }

        /// <summary>The current save file's name in lower-case letters and digits, for the archive folder.</summary>
        internal static string SaveSlug()
        {
            string name = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            var slug = new StringBuilder();
            foreach (char c in name ?? "")
                if (char.IsLetterOrDigit(c)) slug.Append(char.ToLowerInvariant(c));
            return slug.Length > 0 ? slug.ToString() : "default";
        }

        /// <summary>The moon's name without its catalogue number: "41 Experimentation" gives "Experimentation".</summary>
        internal static string MoonName(SelectableLevel level)
        {
            if (level == null || string.IsNullOrWhiteSpace(level.PlanetName)) return "";
            string name = level.PlanetName.Trim();
            int space = name.IndexOf(' ');
            return space > 0 && char.IsDigit(name[0]) ? name.Substring(space + 1) : name;
        }

        /// <summary>The in-game time of day, such as "2:45 PM"; the day runs from 6 AM over numberOfHours.</summary>
        internal static string Clock()
        {
            TimeOfDay time = TimeOfDay.Instance;
            if (time == null) return "";
            int minutes = (int)(Mathf.Clamp01(time.normalizedTimeOfDay) * time.numberOfHours * 60f) + 6 * 60;
            int hour = minutes / 60 % 24;
            return $"{(hour % 12 == 0 ? 12 : hour % 12)}:{minutes % 60:00} {(hour < 12 ? "AM" : "PM")}";
        }

        /// <summary>A new round object, or a day count that went back down after a firing, starts a new run.</summary>
        internal static void TrackRound(StartOfRound ship)
        {
            if (ship == null) return;
            int day = ship.gameStats != null ? ship.gameStats.daysSpent : 0;
            if (ship != _trackedShip || day < _trackedDay)
            {
                Data.RunsPlayed++;
                Save();
            }
            _trackedShip = ship;
            _trackedDay = day;
        }
    }
}
