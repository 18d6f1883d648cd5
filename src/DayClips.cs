/*
 * Gathers each day's shared highlight clips on the host and spreads the resulting list to every
 * player. On the host, HostAdd checks each incoming clip against the configured limits and keeps
 * it per day. Clips are broadcast at once in orbit, or held until the ship is back in orbit when
 * they arrive while still on the moon. Every client rebuilds Clips from that broadcast text in
 * OnList. Tick tracks the local round, moon and orbit phase and picks this player's best unsent
 * clips with PickNextUnsent. It sends them quietly while on the moon and then staggered during the
 * first minute in orbit. OwnFile and Crew map a list entry back to a local file or a received crew
 * clip.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;

namespace LannoDor
{
    // Host keeps clips per moon day and broadcasts the list; clients share their best moments of that day.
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
    internal static class DayClips
    {
        private const float ShareWait = 60f, ShareStagger = 0.5f;

        /// <summary>
        /// A positive setting is clamped to 1–100 (1–50 per player), while 0 or less means no
        /// limit.
        /// </summary>
        private static int MaxTotal =>
            Settings.ActiveHost.MaxTotalReel > 0 ? Mathf.Clamp(Settings.ActiveHost.MaxTotalReel, 1, 100) : int.MaxValue;
        private static int MaxPerPlayer =>
            Settings.ActiveHost.MaxPerPlayer > 0 ? Mathf.Clamp(Settings.ActiveHost.MaxPerPlayer, 1, 50) : int.MaxValue;

        /// <summary>
        /// One hosted clip entry; Slot is the sender's client id, and the text fields are already
        /// cleaned for the list format.
        /// </summary>
        private sealed class Kept { internal int Slot, ClipId; internal string Name, Why, Moon, Clock; }
        private static readonly List<Kept> Hosted = new List<Kept>();
        private static int _hostDay = -1;
        private static StartOfRound _hostRound;
        /// <summary>
        /// Set when clips arrive during the moon phase, so that Tick broadcasts them once the ship
        /// is back in orbit.
        /// </summary>
        private static bool _hostPendingBroadcast;
        internal static int HostedCount { get { return Hosted.Count; } }

        internal static bool HostAdd(PlayerControllerB by, SharedClip shared)
        {
            var start = StartOfRound.Instance;
            if (start == null || by == null) return false;
            int round = start.gameStats != null ? start.gameStats.daysSpent : 0;
            // Without an explicit day, a clip made on the moon belongs to the day not yet counted.
            // For example, with daysSpent 2, a clip on the moon is day 3, while a clip in orbit is
            // day 2.
            int clipDay = shared.Day > 0 ? shared.Day : (start.inShipPhase ? round : round + 1);
            if (clipDay <= 0) return false;
            // A late clip from a day before the one already kept is dropped rather than clearing it.
            if (start == _hostRound && clipDay < _hostDay) return false;

            HostFresh(start, clipDay);
            int slot = (int)by.playerClientId;
            // Clips are rejected once the total or per-player cap is reached, or when this
            // sender's ClipId is already held.
            if (Hosted.Count >= MaxTotal) return false;
            if (Hosted.Count(k => k.Slot == slot) >= MaxPerPlayer) return false;
            if (Hosted.Exists(k => k.Slot == slot && k.ClipId == shared.ClipId)) return false;
            string who = string.IsNullOrWhiteSpace(by.playerUsername) ? "EMPLOYEE" : by.playerUsername;
            Hosted.Add(new Kept
            {
                Slot = slot, ClipId = shared.ClipId,
                Name = Clean(who), Why = Clean(shared.Why),
                Moon = Clean(shared.Moon), Clock = Clean(shared.Clock),
            });
            Plugin.Log.LogInfo(string.Format("DayClips: {0}'s clip #{1} ({2}) {3} ({4} for Day {5})",
                who, shared.ClipId, shared.Why, start.inShipPhase ? "added" : "pre-cached on moon",
                Hosted.Count, clipDay));
            // Clips added in orbit are broadcast at once; clips added on the moon are only flagged
            // and broadcast later from Tick.
            if (start.inShipPhase)
            {
                _hostPendingBroadcast = false;
                ClipReel.HostClipAdded();
                HostSend();
            }
            else _hostPendingBroadcast = true;
            return true;
        }

        // A new moon day — drop what was kept for yesterday.
        private static void HostFresh(StartOfRound round, int day = -1)
        {
            // When no day is given, daysSpent is used; the list is kept only if both the round
            // object and the day are unchanged.
            if (day < 0) day = round.gameStats != null ? round.gameStats.daysSpent : -1;
            if (round == _hostRound && day == _hostDay) return;
            _hostRound = round;
            _hostDay = day;
            _hostPendingBroadcast = false;
            Hosted.Clear();
            ClipReel.HostReset(round);
        }

        private static void HostSend()
        {
            // Each clip is written as slot,clipId,name,why,moon,clock, and clips are joined by
            // ';'. An empty Hosted list sends an empty string, which clears Clips on every client.
            Net.BroadcastDayList(string.Join(";", Hosted.Select(k =>
                string.Format("{0},{1},{2},{3},{4},{5}", k.Slot, k.ClipId, k.Name, k.Why, k.Moon, k.Clock)).ToArray()));
        }

        private static string Clean(string text)
        {
            // Commas and semicolons would split fields or entries in the list format, so Clean
            // replaces them with spaces; angle brackets are dropped.
            return (text ?? "").Replace(",", " ").Replace(";", " ").Replace("<", "").Replace(">", "");
        }

        internal static readonly List<Entry> Clips = new List<Entry>();
        internal sealed class Entry
        {
            internal int Slot, ClipId;
            internal string Name, Why, Moon, Clock;
            internal bool Mine;
        }

        private static readonly Dictionary<int, ClipRecord> LocalByClipId =
            new Dictionary<int, ClipRecord>();
        /// <summary>
        /// Holds the file names already sent today, compared without regard to case, so
        /// PickNextUnsent never picks the same file twice.
        /// </summary>
        private static readonly HashSet<string> SentThisDay = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static StartOfRound _round;
        private static int _sharedCount;
        private static bool _shareDone, _returnedFromMoon;
        private static bool _onMoon;
        private static bool _revealedOrbit;
        private static float _orbitSince = -1f, _nextShareAt = -1f;
        private static float _nextPreSendCheck = -1f;
        /// <summary>
        /// Only files last written at or after this moment count as today's clips.
        /// </summary>
        private static System.DateTime _dayStartUtc = System.DateTime.UtcNow;

        internal static void ResetSession()
        {
            _round = null;
            _hostRound = null;
            _hostDay = -1;
            _hostPendingBroadcast = false;
            _returnedFromMoon = false;
            _onMoon = false;
            _revealedOrbit = false;
            _dayStartUtc = System.DateTime.UtcNow;
            _sharedCount = 0; _shareDone = false;
            _orbitSince = -1f; _nextShareAt = -1f; _nextPreSendCheck = -1f;
            Hosted.Clear(); LocalByClipId.Clear(); SentThisDay.Clear(); Clips.Clear();
        }

        internal static void OnList(string text)
        {
            var mine = Store.LocalPlayer;
            int my = mine != null ? (int)mine.playerClientId : -1;
            Clips.Clear();
            // Entries with fewer than four fields, or with a slot or clip id that is not a number,
            // are skipped. The moon and clock fields are optional.
            foreach (var raw in (text ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = raw.Split(',');
                if (parts.Length < 4) continue;
                int slot, clip;
                if (!int.TryParse(parts[0], out slot) || !int.TryParse(parts[1], out clip)) continue;
                Clips.Add(new Entry
                {
                    Slot = slot, ClipId = clip, Name = parts[2], Why = parts[3],
                    Moon = parts.Length > 4 ? parts[4] : "", Clock = parts.Length > 5 ? parts[5] : "",
                    Mine = slot == my,
                });
            }
            ClipReel.OnListUpdated();
            Gallery.Refresh();
        }

        internal static void Tick()
        {
            var start = StartOfRound.Instance;
            var me = Store.LocalPlayer;
            if (start == null || me == null) return;

            if (Store.IsHost)
            {
                int round = start.gameStats != null ? start.gameStats.daysSpent : 0;
                if (!start.inShipPhase)
                {
                    int targetDay = round + 1;
                    // Clips kept for any other day than the one now being played are cleared on
                    // the moon, and an empty list is broadcast.
                    if (Hosted.Count > 0 && _hostDay != targetDay)
                    {
                        Hosted.Clear();
                        _hostPendingBroadcast = false;
                        HostSend();
                    }
                }
                else if (_hostPendingBroadcast && Hosted.Count > 0 && _hostDay == round)
                {
                    // Clips cached on the moon are revealed only when the orbit day equals the day
                    // they were stored under.
                    _hostPendingBroadcast = false;
                    ClipReel.HostClipAdded();
                    HostSend();
                    Plugin.Log.LogInfo(string.Format("DayClips: revealed {0} pre-cached clip(s) for Day {1}",
                        Hosted.Count, round));
                }
                ClipReel.HostTick(start);
            }

            // A new StartOfRound object means a new session, so all per-day client state is reset.
            if (start != _round)
            {
                _round = start;
                _returnedFromMoon = false;
                _onMoon = false;
                _revealedOrbit = false;
                _dayStartUtc = System.DateTime.UtcNow;
                _sharedCount = 0; _shareDone = false;
                _orbitSince = -1f; _nextShareAt = -1f; _nextPreSendCheck = -1f;
                LocalByClipId.Clear(); SentThisDay.Clear();
                Clips.Clear();
            }

            float now = Time.unscaledTime;
            if (!start.inShipPhase)
            {
                if (!_onMoon)
                {
                    _onMoon = true;
                    _revealedOrbit = false;
                    // The first tick on the moon starts a new day; files written up to 2 seconds
                    // before it still count.
                    _dayStartUtc = System.DateTime.UtcNow.AddSeconds(-2.0);
                    _sharedCount = 0; _shareDone = false;
                    _orbitSince = -1f; _nextShareAt = -1f;
                    _nextPreSendCheck = now + 3f;
                    LocalByClipId.Clear(); SentThisDay.Clear();
                    Clips.Clear();
                }

                // Landing sets the flag that both sharing and TodayAll require.
                if (start.shipHasLanded) _returnedFromMoon = true;

                // Pre-send clips quietly while still on the moon.
                if (_returnedFromMoon && Settings.ShareDayClips.Value && Settings.Enabled.Value
                    && now >= _nextPreSendCheck
                    && !Net.HasOutgoingChunks && !Share.PackingAsync && !LannoDor.Clips.HasPending)
                {
                    // Pre-sending is checked every 1.5 s, and only when no chunk upload, packing
                    // or pending clip is in progress.
                    _nextPreSendCheck = now + 1.5f;
                    // A living player keeps one slot of the per-player cap free for orbit. With a
                    // cap of 3, a living player pre-sends 2 and a dead one pre-sends 3; with no
                    // cap there is no limit.
                    int preQuota = MaxPerPlayer == int.MaxValue
                        ? int.MaxValue
                        : (me.isPlayerDead ? MaxPerPlayer : (MaxPerPlayer >= 2 ? MaxPerPlayer - 1 : 1));
                    if (_sharedCount < preQuota)
                    {
                        // Clips on the moon belong to daysSpent+1. Files younger than 2 s are
                        // passed over so that one still being written is not picked.
                        var preClip = PickNextUnsent(start.gameStats != null ? start.gameStats.daysSpent + 1 : 0, 2.0);
                        if (preClip != null)
                        {
                            int id = _sharedCount++;
                            LocalByClipId[id] = preClip;
                            SentThisDay.Add(preClip.Clip);
                            string preError = Share.SendDailyAsync(preClip, id);
                            Plugin.Log.LogInfo(preError == null
                                ? string.Format("DayClips: pre-sending clip #{0} ({1}) quietly on moon", id, preClip.Why)
                                : string.Format("DayClips: pre-send #{0} skipped ({1})", id, preError));
                        }
                    }
                }
                // Nothing below runs on the moon; orbit sharing resumes on the next tick in ship
                // phase.
                return;
            }

            _onMoon = false;
            if (!_revealedOrbit)
            {
                _revealedOrbit = true;
                // Calls Share.RevealOrbitClips the first time a tick runs in orbit after the moon
                // phase.
                Share.RevealOrbitClips();
            }

            int day = start.gameStats != null ? start.gameStats.daysSpent : 0;
            if (day <= 0 || !_returnedFromMoon) return;
            // The 60 s share window and the 3.5 s grace period are both measured from the first
            // tick in orbit.
            if (_orbitSince < 0f) _orbitSince = now;
            if (_shareDone || !Settings.ShareDayClips.Value || !Settings.Enabled.Value) return;
            // After ShareWait seconds in orbit, sharing stops for the day, even if clips are left
            // unsent.
            if (now - _orbitSince > ShareWait) { _shareDone = true; return; }
            if (LannoDor.Clips.HasPending || Share.PackingAsync || now < _nextShareAt) return;

            if (_sharedCount >= MaxPerPlayer) { _shareDone = true; return; }

            var clip = PickNextUnsent(day, 0.0);
            if (clip == null)
            {
                // Having no clip ends sharing only once something was sent and 3.5 s have passed;
                // before that, a clip still being written may yet appear.
                if (_sharedCount > 0 && now - _orbitSince >= 3.5f) _shareDone = true;
                return;
            }
            // Clip ids carry on from the moon pre-sends. For example, after ids 0 and 1 on the
            // moon, the first orbit clip is id 2.
            int clipId = _sharedCount++;
            LocalByClipId[clipId] = clip;
            SentThisDay.Add(clip.Clip);
            _nextShareAt = now + ShareStagger;
            if (_sharedCount >= MaxPerPlayer) _shareDone = true;

            string error = Share.SendDailyAsync(clip, clipId);
            Plugin.Log.LogInfo(error == null
                ? string.Format("DayClips: shared clip #{0} ({1})", clipId, clip.Why)
                : string.Format("DayClips: clip #{0} skipped ({1})", clipId, error));
        }

        // Highest-priority unsent clip for the requested in-game day.
        private static ClipRecord PickNextUnsent(int targetDay, double minAgeSeconds)
        {
            if (targetDay <= 0) return null;
            var now = System.DateTime.UtcNow;
            ClipRecord best = null;
            int bestScore = -1;
            var clips = Store.Data.Clips;
            // Clips are scanned from newest to oldest, and the strict > keeps the first one found,
            // so among equal priorities the newest wins.
            for (int i = clips.Count - 1; i >= 0; i--)
            {
                var c = clips[i];
                // A clip counts only if it is from the current run and requested day, is still
                // known to Clips, and has not been sent today.
                if (c.Run != Store.Data.RunsPlayed || c.Day != targetDay) continue;
                if (!LannoDor.Clips.Has(c) || SentThisDay.Contains(c.Clip)) continue;
                string path = Path.Combine(LannoDor.Clips.Folder, c.Clip);
                if (!File.Exists(path)) continue;
                var written = File.GetLastWriteTimeUtc(path);
                if (written < _dayStartUtc) continue; // skip stale disk files
                // When a minimum age is given, any file written more recently than that is
                // skipped.
                if (minAgeSeconds > 0.0 && (now - written).TotalSeconds < minAgeSeconds) continue;
                int score = ClipMoments.Priority(c.Why);
                if (score > bestScore) { bestScore = score; best = c; }
            }
            return best;
        }

        // Today's clips, highest priority first, capped per player.
        internal static List<ClipRecord> TodayAll(StartOfRound round)
        {
            var result = new List<ClipRecord>();
            if (round == null || round.gameStats == null || !_returnedFromMoon) return result;
            int day = round.gameStats.daysSpent;
            if (day <= 0) return result;
            var clips = Store.Data.Clips;
            for (int i = clips.Count - 1; i >= 0; i--)
            {
                var c = clips[i];
                if (c.Run != Store.Data.RunsPlayed || c.Day != day) continue;
                if (!LannoDor.Clips.Has(c)) continue;
                string path = Path.Combine(LannoDor.Clips.Folder, c.Clip);
                if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < _dayStartUtc) continue;
                result.Add(c);
            }
            // OrderByDescending keeps input order for equal priorities, so ties stay newest first
            // before the per-player cap is applied.
            return result.OrderByDescending(c => ClipMoments.Priority(c.Why)).Take(MaxPerPlayer).ToList();
        }

        internal static ClipRecord OwnFile(Entry entry)
        {
            if (entry == null || !entry.Mine) return null;
            // Clips sent in this session are found by ClipId. Otherwise the id is used as an index
            // into today's sorted list, and an id out of range falls back to the first clip, or
            // null.
            if (LocalByClipId.TryGetValue(entry.ClipId, out var exact) && exact != null) return exact;
            // not sent this session — match by today's sorted moment list
            var today = TodayAll(StartOfRound.Instance);
            if (entry.ClipId < 0 || entry.ClipId >= today.Count) return today.FirstOrDefault();
            return today[entry.ClipId];
        }

        internal static CrewClip Crew(Entry entry)
        {
            if (entry == null || entry.Mine) return null;
            int day = StartOfRound.Instance?.gameStats?.daysSpent ?? 0;
            // A received daily crew clip with a full sheet is preferred, and one with only a
            // picture is the fallback. The day filter is skipped when the current day is unknown.
            return Share.Crew.FirstOrDefault(c => c.Daily && c.Slot == entry.Slot && c.ClipId == entry.ClipId &&
                c.HasSheet && (day <= 0 || c.Day == day))
                ?? Share.Crew.FirstOrDefault(c => c.Daily && c.Slot == entry.Slot && c.ClipId == entry.ClipId &&
                    c.HasPicture && (day <= 0 || c.Day == day));
        }
    }
}
