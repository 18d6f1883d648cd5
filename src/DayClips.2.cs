using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LannoDor;

/// <summary>
/// The crew's day: each player's clips from today's moon, shared once the ship is back.
///
/// Everything is gated on the ship having landed on a moon during this round and then
/// returned to orbit (inShipPhase again).
///
/// Host, when a player ships today's day clip: kept (capped per player and in total, no
/// duplicates), and a "slot,id,name,why,moon,clock" list goes to everyone.
///
/// Everyone: that list is parsed into entries; OwnFile and Crew resolve an entry to the
/// local clip or to the clip a crewmate sent.
/// </summary>
static partial class DayClips
{
    internal static int HostedCount => Hosted.Count;

    // Sharing stops once the ship has been in orbit longer than ShareWait; sends are
    // spaced ShareStagger apart.
    const float ShareWait = 12f;
    const float ShareStagger = 0.35f;
    static int MaxPerPlayer => Mathf.Clamp(Settings.DayClipsPerPlayer.Value, 1, 4);

    const int MaxTotal = 12;               // hosted cap across all players
    static StartOfRound _hostRound;
    static int _hostDay = -1;
    static readonly List<Kept> Hosted = new();
    sealed class Kept
    {
        internal int Slot, ClipId;
        internal string Name, Why, Moon, Clock;
    }

    // ── everyone: the crew's day, as entries ─────────────────────

    internal sealed class Entry
    {
        internal int Slot, ClipId;
        internal string Name, Why, Moon, Clock;       // where and when
        internal bool Mine;     // the local player's own clip
    }
    internal static readonly List<Entry> Clips = new();

    static StartOfRound _round;
    static int _sharedCount;      // how many of today's clips have been sent so far
    static bool _shareDone;

    // Set once the ship has landed on a moon during this round; sharing waits for it.
    static bool _returnedFromMoon;

    // Host: a player shipped today's clip. Capped per player and in total, deduplicated,
    // filed and announced to everyone. False if it was refused.
    internal static bool HostAdd(PlayerControllerB by, SharedClip shared)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || !round.inShipPhase || by == null) return false;
        HostFresh(round);
        int slot = (int)by.playerClientId;
        if (Hosted.Count >= MaxTotal) return false;
        if (Hosted.Count(k => k.Slot == slot) >= MaxPerPlayer) return false;
        // The same player sending the same clip id twice is refused, while equal ids from
        // different players are kept.
        if (Hosted.Exists(k => k.Slot == slot && k.ClipId == shared.ClipId)) return false;
        string name = string.IsNullOrWhiteSpace(by.playerUsername) ? "EMPLOYEE" : by.playerUsername;
        Hosted.Add(new Kept
        {
            Slot = slot, ClipId = shared.ClipId,
            Name = Clean(name), Why = Clean(shared.Why), Moon = Clean(shared.Moon), Clock = Clean(shared.Clock)
        });
        Plugin.Log.LogInfo($"DayClips: {name}'s clip #{shared.ClipId} ({shared.Why}) added ({Hosted.Count} today)");
        ClipReel.HostClipAdded();
        HostSend();
        return true;
    }

    // The host's list belongs to one round and day: a new round or day clears it and
    // resets the reel's host state.
    static void HostFresh(StartOfRound round)
    {
        // With no game stats the day is -1, so such a round still gets its own list.
        int day = round.gameStats != null ? round.gameStats.daysSpent : -1;
        if (round == _hostRound && day == _hostDay) return;
        _hostRound = round; _hostDay = day;
        Hosted.Clear();
        ClipReel.HostReset(round);
    }

    static void HostSend()
    {
        // Example: two kept clips give "0,0,EMPLOYEE,why,moon,clock;1,0,EMPLOYEE,why,moon,clock".
        // With none kept the text is empty, and OnList then clears everyone's entries.
        string text = string.Join(";", Hosted.Select(k => $"{k.Slot},{k.ClipId},{k.Name},{k.Why},{k.Moon},{k.Clock}"));
        Net.BroadcastDayList(text);
    }

    /// <summary>
    /// Commas and semicolons are the list's field and record separators, so they become spaces
    /// here. Otherwise a name like "A,B" would shift every later field on parsing.
    /// </summary>
    static string Clean(string text) => (text ?? "").Replace(",", " ").Replace(";", " ").Replace(">", "").Replace("<", "");

    // Everyone: the crew's day list, as entries.
    internal static void OnList(string text)
    {
        PlayerControllerB self = Store.LocalPlayer;
        int mySlot = self != null ? (int)self.playerClientId : -1;
        Clips.Clear();
        foreach (string item in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = item.Split(',');
            // Slot, id, name and reason are required. Moon and clock may be missing and default to
            // empty.
            if (f.Length < 4) continue;
            if (!int.TryParse(f[0], out int slot) || !int.TryParse(f[1], out int id)) continue;
            // mySlot is -1 when there is no local player, so then no entry counts as Mine.
            Clips.Add(new Entry { Slot = slot, ClipId = id, Name = f[2], Why = f[3], Moon = f.Length > 4 ? f[4] : "",
                Clock = f.Length > 5 ? f[5] : "", Mine = slot == mySlot });
        }
        Gallery.Refresh();
    }

    // ── maintenance: called every frame ──────────────────────────

    internal static void Tick()
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB self = Store.LocalPlayer;
        if (round == null || self == null) return;

        // Host: the ship left orbit — clear the day's list and tell everyone.
        if (Store.IsHost)
        {
            // Broadcasting the now-empty list is what makes every player drop the day's entries
            // once the ship leaves orbit.
            if (Hosted.Count > 0 && !round.inShipPhase) { Hosted.Clear(); HostSend(); }
            ClipReel.HostTick(round);
        }

        // A new StartOfRound instance means a new round, so all of this round's share state starts
        // over.
        if (round != _round)
        {
            _round = round;
            _returnedFromMoon = false;
            _sharedCount = 0;
            _shareDone = false;
            _orbitSince = -1f;
            _nextShareAt = -1f;
            LocalByClipId.Clear();
            Clips.Clear();
        }
        if (!round.inShipPhase)
        {
            // Only this branch sets the flag, and only a new round clears it. Once the ship has
            // landed, later returns to orbit in the same round count as coming home.
            if (round.shipHasLanded) _returnedFromMoon = true;   // it actually landed on a moon
            _sharedCount = 0;
            _shareDone = false;
            _orbitSince = -1f;
            _nextShareAt = -1f;
            LocalByClipId.Clear();
            Clips.Clear();
            return;
        }
        int day = round.gameStats != null ? round.gameStats.daysSpent : 0;

        // Today's clips go up only once the ship is home from a moon.
        if (day <= 0 || !_returnedFromMoon) return;
        // Unscaled time keeps the share window and stagger running when the time scale changes.
        float now = Time.unscaledTime;
        if (_orbitSince < 0f) _orbitSince = now;
        if (_shareDone || !Settings.ShareDayClips.Value || !Settings.Enabled.Value) return;

        // The share window has passed: no more sends this round.
        if (now - _orbitSince > ShareWait) { _shareDone = true; return; }

        // Wait out pending clips first.
        if (LannoDor.Clips.HasPending) return;

        // Staggered sends.
        if (now < _nextShareAt) return;
        List<ClipRecord> today = TodayAll(round);
        if (_sharedCount >= today.Count)
        {
            // Done early only if something was sent and 3.5 s have passed in orbit. With nothing
            // sent yet it keeps polling until ShareWait, in case today's clips turn up late.
            if (_sharedCount > 0 && now - _orbitSince >= 3.5f)
                _shareDone = true;
            return;
        }
        ClipRecord rec = today[_sharedCount];
        // The send index doubles as the clip id, so LocalByClipId records exactly which file went
        // out under each id. TodayAll is rebuilt for every send, so a later index may no longer
        // point at the same clip.
        int slot = _sharedCount;
        LocalByClipId[slot] = rec;
        _sharedCount++;
        _nextShareAt = now + ShareStagger;
        if (_sharedCount >= MaxPerPlayer) _shareDone = true;
        string skip = Share.SendDaily(rec, slot);
        Plugin.Log.LogInfo(skip == null ? $"DayClips: shared clip #{slot} ({rec.Why})" : $"DayClips: clip #{slot} skipped ({skip})");
    }

    /// <summary>Today's (this day, this run) clips of THIS player, highest priority first, capped.</summary>
    internal static List<ClipRecord> TodayAll(StartOfRound round)
    {
        var list = new List<ClipRecord>();
        if (round == null || round.gameStats == null) return list;
        int day = round.gameStats.daysSpent;
        if (day <= 0) return list;
        for (int i = Store.Data.Clips.Count - 1; i >= 0; i--)      // newest first
        {
            ClipRecord c = Store.Data.Clips[i];
            if (c.Run == Store.Data.RunsPlayed && c.Day == day && LannoDor.Clips.Has(c))
            {
                // Not a stale file from an earlier run: requires a fresh write time.
                string p = Path.Combine(LannoDor.Clips.Folder, c.Clip);
                // Thirty minutes since the last write is the cut-off for counting a file as
                // today's.
                if (File.Exists(p) && (DateTime.Now - File.GetLastWriteTime(p)).TotalMinutes < 30) list.Add(c);
            }
        }
        // The stable sort keeps newest-first order among clips of equal priority before the cap is
        // applied.
        return list.OrderByDescending(c => ClipMoments.Priority(c.Why)).Take(MaxPerPlayer).ToList();
    }

    /// <summary>Which of MY day clips a crew entry refers to: the clip sent under its id, else
    /// the id-th of today's clips, else the first of them.</summary>
    internal static ClipRecord OwnFile(Entry entry)
    {
        if (entry == null || !entry.Mine) return null;
        if (LocalByClipId.TryGetValue(entry.ClipId, out ClipRecord stored)
            && stored != null)
            return stored;
        List<ClipRecord> today = TodayAll(StartOfRound.Instance);
        // Without a stored send, the entry's id is read as an index into today's list.
        if (entry.ClipId >= 0 && entry.ClipId < today.Count) return today[entry.ClipId];
        return today.FirstOrDefault();
    }

    /// <summary>A crewmate's entry: the clip they sent since the ship returned, if it has arrived.</summary>
    internal static CrewClip Crew(Entry entry)
    {
        if (entry == null || entry.Mine) return null;
        // Slot AND clip id — two players' first clips of the day both have clip id 0.
        return Share.Crew.FirstOrDefault(c => c.Daily && c.Slot == entry.Slot && c.ClipId == entry.ClipId && c.Sheet != null && c.At >= _orbitSince - 2f)
            // Fallback: slot alone.
            ?? Share.Crew.FirstOrDefault(c => c.Daily && c.Slot == entry.Slot && c.Sheet != null && c.At >= _orbitSince - 2f);
    }
    static float _orbitSince = -1f;
    static float _nextShareAt = -1f;
    static readonly Dictionary<int, ClipRecord> LocalByClipId = new();
}
