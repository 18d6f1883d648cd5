/*
 * Plays the day's clips as a fullscreen reel in two layers that share static state. The host layer
 * decides when a reel starts. It also times each clip, handles pause and skip votes, ends the
 * reel, and announces each of these as a ReelPacket through Net.BroadcastReel. The local layer
 * turns those packets in OnPacket into overlay state. It can also run an unsynced replay or a
 * single gallery clip with its own timing. Outside code drives both layers with HostTick and Tick
 * every frame. EnsureBuilt creates the canvas once, ShowUI plays the cassette intro, and
 * RefreshClip then loads each clip with its pips, controls, progress bar and volume card. The
 * intro length is added to the first clip's duration on both sides, so the host's step timer
 * covers the viewers' intro as well as the clip.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LannoDor
{
    /// <summary>
    /// Every member is static, so there is one copy of this state per game session. The host fields
    /// and the local overlay fields live side by side and can both be set on the host's machine.
    /// </summary>
    internal static partial class ClipReel
    {
        /// <summary>
        /// Together with _hostDay, this identifies which round and day the host state belongs to.
        /// HostReset compares the pair to spot a new day.
        /// </summary>
        private static StartOfRound _hostRound;
        /// <summary>
        /// -1 is the same value HostReset derives for a missing round or missing stats. So a null
        /// round is treated as unchanged while nothing has been recorded yet.
        /// </summary>
        private static int _hostDay = -1;
        /// <summary>
        /// Set by HostStart and cleared only by HostReset. The auto reel therefore fires at most
        /// once per day, and a manual start also counts.
        /// </summary>
        private static bool _hostStartedToday;
        private static bool _hostActive;
        private static bool _hostPaused;
        private static int _hostIndex;
        /// <summary>
        /// Unscaled time at which the host moves to the next clip. HostTick compares it with now,
        /// and HostTogglePause shifts it on resume.
        /// </summary>
        private static float _hostStepAt;
        /// <summary>
        /// Seconds left on the current clip when the host paused. Resuming restores at least 1.5 s
        /// of it.
        /// </summary>
        private static float _hostPauseLeft;
        /// <summary>
        /// Quiet gap and soft time limit used for the auto start when Share.CrewHere is false.
        /// </summary>
        private const float GatherAfterLast = 0.8f;
        private const float GatherMax = 4.5f;
        /// <summary>
        /// Time the host first saw orbit on the current day. -1 means it is not set yet. It is
        /// cleared when the ship leaves orbit and when the day changes.
        /// </summary>
        private static float _hostOrbitAt = -1f;
        /// <summary>
        /// Time the last clip arrived, set by HostClipAdded. -1 means no clip has arrived yet,
        /// which makes the quiet-gap check pass at once.
        /// </summary>
        private static float _hostLastClipAt = -1f;
        /// <summary>
        /// Client ids that voted to skip the current clip. Because it is a set, a second vote from
        /// the same sender changes nothing. Every start, step and end clears it.
        /// </summary>
        private static readonly HashSet<ulong> HostSkipVoters = new HashSet<ulong>();

        /// <summary>
        /// The auto start waits until no new clip has arrived for a short while. This timestamp is
        /// what that wait measures against.
        /// </summary>
        internal static void HostClipAdded() { _hostLastClipAt = Time.unscaledTime; }

        /// <summary>
        /// HostTick calls this every frame in orbit, but it only acts when the round object or
        /// daysSpent changes. For example, going from day 3 to day 4 clears the orbit and clip
        /// timers, the once-per-day flag and the votes, and ends any reel still running.
        /// </summary>
        internal static void HostReset(StartOfRound round)
        {
            int day = round != null && round.gameStats != null ? round.gameStats.daysSpent : -1;
            if (round == _hostRound && day == _hostDay) return;
            _hostRound = round;
            _hostDay = day;
            _hostOrbitAt = -1f;
            _hostLastClipAt = -1f;
            _hostStartedToday = false;
            HostSkipVoters.Clear();
            // Ending through HostEnd also broadcasts "end", so viewers still watching the old
            // day's reel close it.
            if (_hostActive) HostEnd();
        }

        /// <summary>
        /// Host-only per-frame driver. Outside orbit it ends any running reel and clears the orbit
        /// time. In orbit it either advances the active reel or decides whether to auto-start one.
        /// </summary>
        internal static void HostTick(StartOfRound round)
        {
            if (!Store.IsHost || round == null) return;
            if (!round.inShipPhase)
            {
                if (_hostActive) HostEnd();
                _hostOrbitAt = -1f;
                return;
            }
            HostReset(round);
            // A missing gameStats counts as day 0. Nothing below runs on day 0 or earlier.
            if ((round.gameStats != null ? round.gameStats.daysSpent : 0) <= 0) return;

            float now = Time.unscaledTime;
            // The first frame in orbit for this day starts the clock that probe, ceil and hardCeil
            // are measured from.
            if (_hostOrbitAt < 0f) _hostOrbitAt = now;

            if (_hostActive)
            {
                // The reel ends on its own if the hosted list becomes empty mid-reel.
                if (DayClips.HostedCount == 0) HostEnd();
                else if (!_hostPaused && now >= _hostStepAt)
                {
                    // Past the last clip, the reel ends instead of wrapping around.
                    if (_hostIndex + 1 < DayClips.HostedCount) HostShow(_hostIndex + 1);
                    else HostEnd();
                }
                return;
            }
            // Auto start needs three things: the AutoReel setting, no earlier start today, and at
            // least one hosted clip.
            if (!Settings.ActiveHost.AutoReel || _hostStartedToday || DayClips.HostedCount == 0) return;
            // The reel is held back while the firing cutscene runs or the new-quota display is up.
            if (round.firingPlayersCutsceneRunning) return;
            if (HUDManager.Instance != null && HUDManager.Instance.displayingNewQuota) return;
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            // Outside a challenge file, a met quota blocks the auto start. So does a deadline that
            // has passed while the quota is still short.
            if (timeOfDay != null && !round.isChallengeFile && timeOfDay.profitQuota > 0
                && timeOfDay.quotaFulfilled >= timeOfDay.profitQuota) return;
            if (timeOfDay != null && timeOfDay.timeUntilDeadline <= 0f
                && timeOfDay.quotaFulfilled < timeOfDay.profitQuota) return;

            // Example with delay 3 and crew present: probe = 3, quiet = 2.2, ceil = 8, hardCeil =
            // 20. With no crew: probe = max(0.8, 1.65) = 1.65, quiet = 0.8, ceil = max(4.5, 5.5) =
            // 5.5, and hardCeil equals ceil.
            float delay = Mathf.Clamp(Settings.ActiveHost.ReelDelay, 1, 8);
            float probe = Share.CrewHere ? Mathf.Max(delay, 2.5f) : Mathf.Max(GatherAfterLast, delay * 0.55f);
            float quiet = Share.CrewHere ? 2.2f : GatherAfterLast;
            float ceil = Share.CrewHere ? Mathf.Max(8f, delay + 4f) : Mathf.Max(GatherMax, delay + 2.5f);
            float hardCeil = Share.CrewHere ? 20f : ceil;
            // Pending transfers only count when crew is present. They block both the normal ready
            // check and the soft ceiling.
            bool xfer = Share.CrewHere && Net.HasPendingTransfers;
            bool ready = !xfer && now - _hostOrbitAt >= probe && (_hostLastClipAt < 0f || now - _hostLastClipAt >= quiet);
            // && binds tighter than ||. So this reads as (no transfers and past ceil) or past
            // hardCeil. With crew present, the reel starts after 20 s in orbit even while
            // transfers are still pending.
            bool timedOut = !xfer && now - _hostOrbitAt >= ceil || (now - _hostOrbitAt >= hardCeil);
            if (!ready && !timedOut) return;
            HostStart();
        }

        /// <summary>
        /// Starts the shared reel from startIndex, clamped to the hosted list. It marks today as
        /// started, resets pause and votes, and sends "play" with the day and the first duration.
        /// Calling it while a reel is already running restarts that reel.
        /// </summary>
        internal static void HostStart(int startIndex = 0)
        {
            if (!Store.IsHost || DayClips.HostedCount == 0) return;
            StartOfRound round = StartOfRound.Instance;
            int day = round != null && round.gameStats != null ? round.gameStats.daysSpent : 0;
            _hostStartedToday = true;
            _hostActive = true;
            _hostPaused = false;
            _hostIndex = Mathf.Clamp(startIndex, 0, DayClips.HostedCount - 1);
            HostSkipVoters.Clear();
            // The first step time includes the viewers' tape intro. Example: 60 frames at 12 fps
            // with a 1 s ReelPause gives 5 + 1 + 1.45 = 7.45 s before the host steps.
            float dur = EstimateDuration(_hostIndex) + TapeIntroSeconds;
            _hostStepAt = Time.unscaledTime + dur;
            Net.BroadcastReel(new ReelPacket { Action = "play", Index = _hostIndex, Day = day, Duration = dur });
            Plugin.Log.LogInfo("ClipReel: host started Day " + day + " reel (" + DayClips.HostedCount + " clip(s))");
        }

        /// <summary>
        /// Jumps the running reel to a clamped index and broadcasts "step". Unlike "play", the
        /// packet carries no day and its duration has no intro time. It does nothing if no reel is
        /// active.
        /// </summary>
        internal static void HostShow(int index)
        {
            if (!Store.IsHost || !_hostActive || DayClips.HostedCount == 0) return;
            _hostIndex = Mathf.Clamp(index, 0, DayClips.HostedCount - 1);
            _hostPaused = false;
            HostSkipVoters.Clear();
            float dur = EstimateDuration(_hostIndex);
            _hostStepAt = Time.unscaledTime + dur;
            Net.BroadcastReel(new ReelPacket { Action = "step", Index = _hostIndex, Duration = dur });
        }

        internal static void HostTogglePause()
        {
            if (!Store.IsHost || !_hostActive) return;
            _hostPaused = !_hostPaused;
            // At least 1.5 s is kept, so a pause taken with 0.4 s left resumes with 1.5 s instead
            // of stepping at once.
            if (_hostPaused) _hostPauseLeft = Mathf.Max(1.5f, _hostStepAt - Time.unscaledTime);
            else _hostStepAt = Time.unscaledTime + Mathf.Max(1.5f, _hostPauseLeft);
            // Pause packets carry no time. Viewers only freeze their player, and the host's
            // _hostStepAt alone decides when the next step comes.
            Net.BroadcastReel(new ReelPacket { Action = _hostPaused ? "pause" : "resume", Index = _hostIndex });
        }

        /// <summary>
        /// Votes for a different index than the host's current clip are dropped, so a vote that
        /// arrives after a step cannot skip the new clip.
        /// </summary>
        internal static void HostSkipVote(ulong sender, int clipIndex)
        {
            if (!Store.IsHost || !_hostActive || clipIndex != _hostIndex) return;
            // Sender 0 is Netcode's server client id. Its vote skips at once instead of being
            // counted.
            if (sender == 0)
            {
                if (_hostIndex + 1 < DayClips.HostedCount) HostShow(_hostIndex + 1);
                else HostEnd();
                return;
            }
            if (!HostSkipVoters.Add(sender)) return;
            NetworkManager nm = NetworkManager.Singleton;
            int crew = nm != null ? Mathf.Max(1, nm.ConnectedClientsIds.Count) : 1;
            // A majority of the connected count rounded up: 4 clients need 2 votes, 3 need 2, 1
            // needs 1.
            int needed = Mathf.Max(1, (crew + 1) / 2);
            if (HostSkipVoters.Count >= needed)
            {
                if (_hostIndex + 1 < DayClips.HostedCount) HostShow(_hostIndex + 1);
                else HostEnd();
                return;
            }
            // Below the threshold, the tally is sent out so viewers can show "SKIP
            // (votes/needed)".
            Net.BroadcastReel(new ReelPacket { Action = "votes", Index = _hostIndex, Votes = HostSkipVoters.Count, Needed = needed });
        }

        /// <summary>
        /// It broadcasts "end" even if no reel is running. It leaves _hostStartedToday set, so the
        /// auto reel does not start again the same day.
        /// </summary>
        internal static void HostEnd()
        {
            if (!Store.IsHost) return;
            _hostActive = false;
            _hostPaused = false;
            HostSkipVoters.Clear();
            Net.BroadcastReel(new ReelPacket { Action = "end" });
            Plugin.Log.LogInfo("ClipReel: host ended reel");
        }

        /// <summary>
        /// Clip length plus the ReelPause setting, clamped to 0–4 s. The own record's frame data is
        /// used first, then the crew clip's. Example: 48 frames at 16 fps with a pause of 2 gives
        /// 5.0 s. A missing entry, a single frame or zero fps falls back to 4.1 s plus the pause.
        /// </summary>
        private static float EstimateDuration(int index)
        {
            float pause = Mathf.Clamp(Settings.ActiveHost.ReelPause, 0, 4);
            if (index >= 0 && index < DayClips.Clips.Count)
            {
                DayClips.Entry entry = DayClips.Clips[index];
                ClipRecord own = entry.Mine ? DayClips.OwnFile(entry) : null;
                if (own != null && own.Frames > 1 && own.Fps > 0)
                    return (float)own.Frames / own.Fps + pause;
                CrewClip crew = DayClips.Crew(entry);
                if (crew != null && crew.Frames > 1 && crew.Fps > 0)
                    return (float)crew.Frames / crew.Fps + pause;
            }
            return 4.1f + pause;
        }

        // ---------------------------------------------------------------- local UI

        private static StartOfRound _localRound;
        /// <summary>
        /// True while a reel session exists, even if the overlay is hidden. OnPacket ignores "step"
        /// and "votes" without it.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Set by Esc, by the ClipReel setting being off, or while waiting on the terminal. IsOpen
        /// is false while it is set.
        /// </summary>
        private static bool _hidden;
        /// <summary>
        /// Set when a reel arrives while the player is in the terminal and KickTerminal is off.
        /// Tick shows the overlay once the player leaves the terminal.
        /// </summary>
        private static bool _waitingTerminal;
        private static bool _paused;
        /// <summary>
        /// True when following host packets. False for a local replay or single-clip view, which
        /// time and advance themselves.
        /// </summary>
        private static bool _synced;
        private static int _index;
        private static int _day;
        private static int _skipVotes;
        private static int _skipNeeded;
        /// <summary>
        /// Limits this viewer to one skip vote per clip. "play" and "step" clear it.
        /// </summary>
        private static bool _votedSkip;
        /// <summary>
        /// _clipStartedAt and _clipDuration drive the fallback progress bar and the unsynced
        /// auto-advance in Tick.
        /// </summary>
        private static float _clipStartedAt;
        private static float _clipDuration = DefaultClipSeconds;
        /// <summary>When an unsynced replay was paused; resuming moves _clipStartedAt on by the pause, or
        /// by the time since a clip was started during it.</summary>
        private static float _pausedAt;
        /// <summary>
        /// _loadedIndex and _loadedSheet record what is on screen. Tick keeps calling RefreshClip
        /// while either one disagrees with the wanted clip.
        /// </summary>
        private static int _loadedIndex = -1;
        private static bool _loadedSheet;

        /// <summary>
        /// Null until EnsureBuilt runs. After that it is reused and only toggled on and off.
        /// </summary>
        private static Canvas _canvas;
        private static RectTransform _frame;
        private static RectTransform _progressFill;
        private static RectTransform _pillsRow;
        private static RectTransform _controlsRow;
        private static RawImage _video;
        private static TextMeshProUGUI _header;
        private static TextMeshProUGUI _counter;
        private static TextMeshProUGUI _syncTag;
        private static TextMeshProUGUI _camName;
        private static TextMeshProUGUI _why;
        private static TextMeshProUGUI _meta;
        private static TextMeshProUGUI _loading;
        private static TextMeshProUGUI _hints;

        private static RectTransform _volCard;
        private static RectTransform _volBarFill;
        private static TextMeshProUGUI _volLabel;
        /// <summary>
        /// Single mode plays one gallery item. That item is a ClipRecord, a CrewClip or an
        /// ArchiveEntry, and RefreshSingleClip tells them apart by type.
        /// </summary>
        private static bool _singleMode;
        private static object _singleItem;

        /// <summary>
        /// Used when a packet's duration is 1 s or less.
        /// </summary>
        private const float DefaultClipSeconds = 5.1f;

        /// <summary>
        /// Shared by the host's first-step timing and the local intro length, so the two stay
        /// aligned.
        /// </summary>
        private const float TapeIntroSeconds = 1.45f;
        private static RectTransform _tapeOverlay;
        private static RectTransform _tapeShell;
        private static RectTransform _reelL;
        private static RectTransform _reelR;
        private static RectTransform _tapeBarFill;
        private static RectTransform _tapeTrackHead;
        private static TextMeshProUGUI _tapeStatus;
        private static TextMeshProUGUI _tapeSub;
        private static TextMeshProUGUI _tapeDeckTitle;
        /// <summary>
        /// Built once by MakeReelTexture and shared by both reel images.
        /// </summary>
        private static Texture2D _reelTex;
        private static bool _introActive;
        private static float _introStart;
        /// <summary>
        /// -1 matches no stage, so the first TickTapeIntro always writes the stage labels.
        /// </summary>
        private static int _introStage;

        /// <summary>
        /// Fixed design size of the theater. Every placement in EnsureBuilt uses coordinates in
        /// this space.
        /// </summary>
        private const float TheaterWidth = 1920f;
        private const float TheaterHeight = 1080f;

        internal static bool IsOpen
        {
            // The canvas must also exist and be active. A built but switched-off canvas does not
            // count as open.
            get { return _active && !_hidden && _canvas != null && _canvas.gameObject.activeSelf; }
        }

        private static bool InTerminal()
        {
            PlayerControllerB player = Store.LocalPlayer;
            return player != null && player.inTerminalMenu;
        }

        /// <summary>
        /// Closes the terminal through the first Terminal found, then the quick menu if it is
        /// showing. Errors are logged or ignored so the reel still opens.
        /// </summary>
        private static void LeaveTerminalAndMenus()
        {
            PlayerControllerB player = Store.LocalPlayer;
            if (player == null) return;
            if (player.inTerminalMenu)
            {
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal != null)
                {
                    try { terminal.QuitTerminal(true); }
                    catch (Exception e) { Plugin.Log.LogInfo("ClipReel: QuitTerminal: " + e.Message); }
                }
            }
            if (player.quickMenuManager != null && player.quickMenuManager.menuContainer != null
                && player.quickMenuManager.menuContainer.activeSelf)
            {
                try { player.quickMenuManager.CloseQuickMenu(); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Applies host reel packets to the local overlay. Unknown actions and null packets are
        /// ignored.
        /// </summary>
        internal static void OnPacket(ReelPacket pkt)
        {
            if (pkt == null) return;
            switch (pkt.Action)
            {
                case "play":
                    _singleMode = false;
                    _singleItem = null;
                    // A day of 0 in the packet falls back to the local daysSpent, and then to 0.
                    _day = pkt.Day > 0 ? pkt.Day : (StartOfRound.Instance?.gameStats?.daysSpent ?? 0);
                    _synced = true;
                    _hidden = false;
                    _waitingTerminal = false;
                    _paused = false;
                    _active = true;
                    _index = pkt.Index;
                    _skipVotes = 0;
                    _skipNeeded = 0;
                    _votedSkip = false;
                    // Durations of 1 s or less fall back to DefaultClipSeconds.
                    _clipDuration = pkt.Duration > 1f ? pkt.Duration : DefaultClipSeconds;
                    _clipStartedAt = Time.unscaledTime;
                    _loadedIndex = -1;
                    _loadedSheet = false;
                    // With the reel setting off, the session is still tracked but hidden. Later
                    // "step" and "end" packets therefore still keep the state in line.
                    if (!Settings.ClipReel.Value) { _hidden = true; break; }
                    // When not kicked from the terminal, the player is left there. Tick shows the
                    // reel after they leave.
                    if (!Settings.ActiveHost.KickTerminal && InTerminal()) { _hidden = true; _waitingTerminal = true; break; }
                    ShowUI();
                    break;
                case "step":
                    if (!_active) break;
                    _index = pkt.Index;
                    _paused = false;
                    _skipVotes = 0;
                    _skipNeeded = 0;
                    _votedSkip = false;
                    _clipDuration = pkt.Duration > 1f ? pkt.Duration : DefaultClipSeconds;
                    _clipStartedAt = Time.unscaledTime;
                    _loadedIndex = -1;
                    _loadedSheet = false;
                    // If the overlay shows the reel, a step cuts any running intro short and loads the
                    // new clip at once. If it is hidden or shows a single clip, only the index and
                    // timer change.
                    if (IsOpen && !_singleMode) { _introActive = false; if (_tapeOverlay != null) _tapeOverlay.gameObject.SetActive(false); RefreshClip(); }
                    break;
                case "votes":
                    // Tallies for an older clip index are ignored.
                    if (!_active || pkt.Index != _index) break;
                    _skipVotes = pkt.Votes;
                    _skipNeeded = pkt.Needed;
                    if (IsOpen) RebuildControls();
                    break;
                // Pause and resume are applied even without an active session. ApplyPause returns
                // quietly when there is no player.
                case "pause":
                    _paused = true;
                    ApplyPause();
                    if (IsOpen) RebuildControls();
                    break;
                case "resume":
                    _paused = false;
                    ApplyPause();
                    if (IsOpen) RebuildControls();
                    break;
                case "end":
                    CloseUI(true);
                    break;
            }
        }

        /// <summary>
        /// Opens one gallery item fullscreen with no intro and no host sync. The gallery is closed
        /// first, and ExitSingle reopens it on the same item.
        /// </summary>
        internal static void OpenSingle(object item)
        {
            if (item == null) return;
            _singleMode = true;
            _singleItem = item;
            _synced = false;
            _hidden = false;
            _paused = false;
            _active = true;
            _introActive = false;
            _loadedIndex = -1;
            _loadedSheet = false;
            if (Gallery.IsOpen) Gallery.CloseImmediate();
            EnsureBuilt();
            _canvas.gameObject.SetActive(true);
            if (_tapeOverlay != null) _tapeOverlay.gameObject.SetActive(false);
            PlayerControllerB player = Store.LocalPlayer;
            if (player != null && player.quickMenuManager != null)
                player.quickMenuManager.isMenuOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            RefreshSingleClip();
            RefreshVolumeUI();
        }

        /// <summary>
        /// Fills the labels and starts playback for the single item. Failing that, it shows a still
        /// image: own clips use a PNG from Photo.Load, crew clips their Picture, archive entries
        /// their Thumb. ok decides whether the video or the loading label is visible.
        /// </summary>
        private static void RefreshSingleClip()
        {
            if (_canvas == null) return;
            string dot = Ui.Dot;
            _counter.text = "FULLSCREEN PLAYER";
            _syncTag.text = "";
            bool ok = false;
            ClipRecord own = _singleItem as ClipRecord;
            if (own != null)
            {
                _camName.text = "YOUR CLIP";
                _why.text = own.Why ?? "";
                // Example: day 3 with a non-empty clock and moon gives "D3", then the clock, then
                // the moon, each joined by Ui.Dot. An empty clock or moon is left out.
                _meta.text = "D" + own.Day
                    + (own.Clock != "" ? " " + dot + " " + own.Clock : "")
                    + (own.Moon != "" ? " " + dot + " " + own.Moon : "");
                // Playback is only tried when Clips.Has finds the clip. If it is missing or Play
                // fails, the saved still is used.
                ok = Clips.Has(own) && Clips.Play(_video, own, true, true);
                if (!ok)
                {
                    Texture2D png = Photo.Load(own);
                    _video.texture = png;
                    _video.uvRect = new Rect(0f, 0f, 1f, 1f);
                    ok = png != null;
                }
            }
            else
            {
                CrewClip crew = _singleItem as CrewClip;
                if (crew != null)
                {
                    _camName.text = crew.Name.ToUpperInvariant() + "'S CAM";
                    _why.text = crew.Why ?? "";
                    _meta.text = crew.Caption ?? "";
                    ok = crew.Sheet != null && Clips.Play(_video, crew.Sheet, crew.Frames, crew.Columns, crew.Fps, true, crew.AudioBytes);
                    if (!ok && crew.Picture != null)
                    {
                        _video.texture = crew.Picture;
                        _video.uvRect = new Rect(0f, 0f, 1f, 1f);
                        ok = true;
                    }
                }
                else
                {
                    ArchiveEntry arch = _singleItem as ArchiveEntry;
                    if (arch != null)
                    {
                        _camName.text = arch.Author.ToUpperInvariant() + "'S CAM  (ARCHIVE)";
                        _why.text = arch.Why ?? "";
                        _meta.text = "D" + arch.Day
                            + (arch.Clock != "" ? " " + dot + " " + arch.Clock : "")
                            + (arch.Moon != "" ? " " + dot + " " + arch.Moon : "");
                        // The archive sheet is used only after EnsureFullLoaded succeeds and a
                        // sheet exists. Otherwise the thumbnail is shown, if there is one.
                        if (ServerArchive.EnsureFullLoaded(arch) && arch.Sheet != null)
                            ok = Clips.Play(_video, arch.Sheet, arch.Frames, arch.Columns, arch.Fps, true, arch.AudioBytes);
                        else if (arch.Thumb != null)
                        {
                            _video.texture = arch.Thumb;
                            _video.uvRect = new Rect(0f, 0f, 1f, 1f);
                            ok = true;
                        }
                    }
                }
            }
            // Storing ok in _loadedSheet lets OnClipReceived retry while only the loading label or
            // nothing is showing.
            _loadedSheet = ok;
            _video.enabled = ok;
            _loading.gameObject.SetActive(!ok);
            if (_pillsRow != null)
            {
                // Leftover reel pips are cleared, since single mode has no clip list.
                for (int i = _pillsRow.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(_pillsRow.GetChild(i).gameObject);
            }
            RebuildControls();
        }

        /// <summary>
        /// Starts a replay from startIndex. When this machine is host and crew is present,
        /// HostStart begins a synced reel for everyone instead. Otherwise it plays locally with its
        /// own timer, and the intro time is added to the first clip just as the host does.
        /// </summary>
        internal static void OpenLocal(int startIndex = 0)
        {
            _singleMode = false;
            _singleItem = null;
            if (DayClips.Clips.Count == 0) return;
            // The host start also sets _hostStartedToday, so the auto reel will not fire again
            // afterwards.
            if (Store.IsHost && Share.CrewHere) { HostStart(startIndex); return; }
            StartOfRound round = StartOfRound.Instance;
            _day = round != null && round.gameStats != null ? round.gameStats.daysSpent : 0;
            _synced = false;
            _hidden = false;
            _paused = false;
            _active = true;
            _skipVotes = 0;
            _skipNeeded = 0;
            _votedSkip = false;
            _index = Mathf.Clamp(startIndex, 0, DayClips.Clips.Count - 1);
            _clipDuration = EstimateDuration(_index) + TapeIntroSeconds;
            _clipStartedAt = Time.unscaledTime;
            _loadedIndex = -1;
            _loadedSheet = false;
            ShowUI();
        }

        internal static void OnClipReceived()
        {
            // Only an open view that still shows no loaded clip is refreshed. A clip already
            // playing is not restarted.
            if (!IsOpen || _loadedSheet) return;
            if (_singleMode) { RefreshSingleClip(); return; }
            RefreshClip();
        }

        /// <summary>
        /// Keeps the counter and pips in step when clips are added while the overlay is open.
        /// </summary>
        internal static void OnListUpdated()
        {
            if (!IsOpen || _singleMode) return;
            List<DayClips.Entry> clips = DayClips.Clips;
            if (clips.Count == 0) return;
            if (_introActive)
            {
                if (_counter != null) _counter.text = "LOADING " + clips.Count + " CLIP(S)";
            }
            else if (_counter != null)
                _counter.text = "CLIP " + (_index + 1) + " / " + clips.Count;
            // Pips can be clicked only on the host or in an unsynced replay.
            RebuildPips(Store.IsHost || !_synced);
        }

        // ---------------------------------------------------------------- update

        internal static void Tick()
        {
            // Local per-frame driver. It handles closing on round changes, terminal waits, key
            // input, the intro, unsynced auto-advance, progress, the header blink and load
            // retries, in that order.
            StartOfRound round = StartOfRound.Instance;
            if (!_singleMode)
            {
                // Outside single mode, a new round, a missing round or leaving orbit closes any
                // reel and clears the hidden and waiting flags. _localRound is updated so the next
                // round is compared against this one.
                if (round != _localRound || round == null || !round.inShipPhase)
                {
                    _localRound = round;
                    _hidden = false;
                    _waitingTerminal = false;
                    if (_active) CloseUI(true);
                    return;
                }
            }
            // Single mode only closes when the round object is gone.
            if (_singleMode && round == null)
            {
                CloseUI(true);
                return;
            }
            // While waiting on the terminal, nothing else runs until the player leaves it. Then
            // the overlay is shown with a fresh intro.
            if (_active && _waitingTerminal)
            {
                if (!InTerminal()) { _waitingTerminal = false; _hidden = false; ShowUI(); }
                return;
            }
            if (!IsOpen) return;

            PlayerControllerB me = Store.LocalPlayer;
            bool inTerminal = me != null && me.inTerminalMenu;
            if (inTerminal)
            {
                // With KickTerminal on, the player is pulled out of the terminal. Otherwise the
                // reel hides, its audio stops, and it waits as above.
                if (Settings.ActiveHost.KickTerminal) LeaveTerminalAndMenus();
                else { _hidden = true; _waitingTerminal = true; ClipAudio.Stop(0); if (_canvas != null) _canvas.gameObject.SetActive(false); return; }
            }
            // Frees the cursor again whenever it is found locked or hidden while the overlay is
            // up.
            if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            Keyboard kb = Keyboard.current;
            // In single mode Esc goes back to the gallery. In a reel it only hides the overlay,
            // and the session continues.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { if (_singleMode) ExitSingle(); else HideLocal(); return; }
            if (kb != null && kb.mKey.wasPressedThisFrame)
            {
                ClipAudio.ToggleMute();
                RefreshVolumeUI();
                RebuildControls();
            }
            // Up, = or numpad + raise the volume by 10. Down, - or numpad - lower it by 10.
            if (kb != null && (kb.upArrowKey.wasPressedThisFrame || kb.equalsKey.wasPressedThisFrame || kb.numpadPlusKey.wasPressedThisFrame))
                AdjustVolume(10);
            else if (kb != null && (kb.downArrowKey.wasPressedThisFrame || kb.minusKey.wasPressedThisFrame || kb.numpadMinusKey.wasPressedThisFrame))
                AdjustVolume(-10);
            if (_singleMode)
            {
                if (kb != null && kb.spaceKey.wasPressedThisFrame) TogglePause();
                else if (kb != null && kb.rKey.wasPressedThisFrame)
                {
                    ClipPlayer rp = _video != null ? _video.GetComponent<ClipPlayer>() : null;
                    if (rp != null) rp.Restart();
                }
            }
            else
            {
            // Space or Right during the intro ends it early. This only affects this machine, and
            // the key press is used up so it does not also skip or vote.
            if (_introActive && kb != null && (kb.spaceKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame))
            {
                FinishTapeIntro();
                return;
            }
            // The host and unsynced replays navigate and pause directly. Synced viewers can only
            // vote to skip.
            if (Store.IsHost || !_synced)
            {
                if (kb != null && (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame)) Next();
                else if (kb != null && (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame)) Prev();
                else if (kb != null && kb.spaceKey.wasPressedThisFrame) TogglePause();
            }
            else
            {
                if (kb != null && (kb.spaceKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame)) VoteSkip();
            }
            }

            if (_introActive)
            {
                // During the intro the clip timer and header are not updated.
                TickTapeIntro();
                RefreshVolumeUI();
                return;
            }

            // Only unsynced replays advance themselves. A synced reel waits for the host's "step"
            // or "end" packets.
            if (!_singleMode && !_synced && !_paused)
            {
                if (Time.unscaledTime - _clipStartedAt >= _clipDuration)
                {
                    if (_index + 1 < DayClips.Clips.Count)
                    {
                        _index++;
                        _clipDuration = EstimateDuration(_index);
                        _clipStartedAt = Time.unscaledTime;
                        _loadedIndex = -1;
                        _loadedSheet = false;
                        RefreshClip();
                    }
                    else CloseUI(true);
                }
            }
            // When a sheet is loaded, the player's own progress is shown. Single mode without one
            // shows a full bar. Otherwise it shows elapsed over duration: for example, 2 s into a
            // 5.1 s clip fills 0.39.
            if (_progressFill != null)
            {
                ClipPlayer progPlayer = _video != null ? _video.GetComponent<ClipPlayer>() : null;
                float pct = progPlayer != null && _loadedSheet ? progPlayer.Progress
                    : _singleMode ? 1f
                    : Mathf.Clamp01((Time.unscaledTime - _clipStartedAt) / Mathf.Max(0.1f, _clipDuration));
                _progressFill.anchorMax = new Vector2(pct, 1f);
            }
            if (_header != null)
            {
                // The dot blinks with a period of 1/1.4 ≈ 0.71 s and is bright for the first 65%
                // of each cycle.
                string blink = Mathf.Repeat(Time.unscaledTime * 1.4f, 1f) < 0.65f ? "<color=#FF4444>●</color> " : "<color=#551111>●</color> ";
                string pausedTag = _paused ? "  ·  <color=#FFCC44>PAUSED</color>" : "";
                if (_singleMode)
                    _header.text = blink + "CLIP PLAYBACK" + pausedTag;
                else
                {
                    string dayTag = _day > 0 ? "DAY " + _day : "TODAY";
                    _header.text = blink + "REC  ·  " + dayTag + pausedTag;
                }
            }
            RefreshVolumeUI();
            // Retries loading every frame until the current index shows a loaded clip. For
            // example, a crew sheet that is still arriving appears as soon as it lands.
            if (!_singleMode && (_loadedIndex != _index || !_loadedSheet)) RefreshClip();
        }

        private static void ExitSingle()
        {
            // Back returns to the gallery on the item this playback was opened from.
            object origin = _singleItem;
            // Single mode is cleared before CloseUI. origin is saved first because CloseUI also
            // clears _singleItem.
            _singleMode = false;
            _singleItem = null;
            CloseUI(true);
            if (origin != null) Gallery.OpenOnItem(origin);
        }

        /// <summary>
        /// Sets an absolute volume, clamped to 0–100. Any level above 0 also lifts the mute.
        /// </summary>
        private static void SetVolume(int pct)
        {
            int v = Mathf.Clamp(pct, 0, 100);
            if (v > 0 && ClipAudio.Muted) ClipAudio.ToggleMute();
            Settings.AudioVolume.Value = v;
            ClipAudio.ApplyVolume();
            RefreshVolumeUI();
        }

        /// <summary>
        /// Steps the volume. Only a raise to a level above 0 lifts the mute, so lowering while
        /// muted stays muted.
        /// </summary>
        private static void AdjustVolume(int delta)
        {
            int v = Mathf.Clamp(Settings.AudioVolume.Value + delta, 0, 100);
            Settings.AudioVolume.Value = v;
            if (delta > 0 && ClipAudio.Muted && v > 0) ClipAudio.ToggleMute();
            ClipAudio.ApplyVolume();
            RefreshVolumeUI();
        }

        /// <summary>
        /// The bar empties and greys out when muted or at 0%. The label reads "MUTED" only for a
        /// real mute, so 0% shows "VOL 0%" in the warning colour.
        /// </summary>
        private static void RefreshVolumeUI()
        {
            int pct = Mathf.Clamp(Settings.AudioVolume.Value, 0, 100);
            bool muted = ClipAudio.Muted || pct <= 0;
            if (_volBarFill != null)
            {
                _volBarFill.anchorMax = new Vector2(muted ? 0f : pct / 100f, 1f);
                Image f = _volBarFill.GetComponent<Image>();
                if (f != null) f.color = muted ? new Color(0.45f, 0.45f, 0.48f, 0.45f) : Ui.Main;
            }
            if (_volLabel != null)
            {
                _volLabel.text = ClipAudio.Muted ? "MUTED" : "VOL " + pct + "%";
                _volLabel.color = muted ? Ui.Warn : Ui.Ink;
            }
        }

        // ---------------------------------------------------------------- controls

        private static void Next()
        {
            // The synced host steps or ends the shared reel. An unsynced replay moves on locally
            // and closes after the last clip. A synced viewer does nothing.
            List<DayClips.Entry> clips = DayClips.Clips;
            if (clips.Count == 0) return;
            if (_synced && Store.IsHost)
            {
                if (_index + 1 < DayClips.Clips.Count) HostShow(_index + 1);
                else HostEnd();
            }
            else if (!_synced)
            {
                if (_index + 1 < clips.Count)
                {
                    _index++;
                    _clipDuration = EstimateDuration(_index);
                    _clipStartedAt = Time.unscaledTime;
                    _loadedIndex = -1;
                    _loadedSheet = false;
                    RefreshClip();
                }
                else CloseUI(true);
            }
        }

        private static void Prev()
        {
            if (DayClips.Clips.Count == 0) return;
            // On the first clip, Prev stays at index 0 and reloads it, which restarts the clip.
            int prev = Mathf.Max(0, _index - 1);
            if (_synced && Store.IsHost) HostShow(prev);
            else if (!_synced)
            {
                _index = prev;
                _clipDuration = EstimateDuration(_index);
                _clipStartedAt = Time.unscaledTime;
                _loadedIndex = -1;
                _loadedSheet = false;
                RefreshClip();
            }
        }

        private static void VoteSkip()
        {
            // Only one vote per clip is sent. The host decides whether it counts.
            if (_votedSkip) return;
            _votedSkip = true;
            Net.SendSkipVote(_index);
            RebuildControls();
        }

        /// <summary>
        /// Single mode and unsynced replays pause locally. The synced host toggles for everyone
        /// through HostTogglePause. A synced viewer's toggle does nothing.
        /// </summary>
        private static void TogglePause()
        {
            if (_singleMode)
            {
                _paused = !_paused;
                ApplyPause();
                RebuildControls();
                return;
            }
            if (_synced && Store.IsHost) HostTogglePause();
            else if (!_synced)
            {
                _paused = !_paused;
                if (_paused) _pausedAt = Time.unscaledTime; else _clipStartedAt += Time.unscaledTime - Mathf.Max(_pausedAt, _clipStartedAt);
                ApplyPause();
                RebuildControls();
            }
        }

        private static void SaveCurrentClip()
        {
            List<DayClips.Entry> clips = DayClips.Clips;
            if (_index < 0 || _index >= clips.Count) return;
            DayClips.Entry e = clips[_index];
            // Only crew clips that are not already saved can be saved. The controls are rebuilt on
            // success so the button turns into "SAVED".
            if (e.Mine) return;
            CrewClip c = DayClips.Crew(e);
            if (c == null || c.Saved) return;
            if (Photo.SaveFromCrew(c)) RebuildControls();
        }

        private static void ApplyPause()
        {
            // The pause is applied to the ClipPlayer on the video image. When there is none, it
            // simply has no effect.
            ClipPlayer player = _video != null ? _video.GetComponent<ClipPlayer>() : null;
            if (player != null) player.SetPaused(_paused);
        }

        // Esc: close the overlay and put the mouse back. The reel itself stays active.
        internal static void HideLocal()
        {
            // _active is left as it is, so OnPacket still tracks steps and the end of the reel
            // while the overlay is hidden.
            _hidden = true;
            _introActive = false;
            ClipAudio.Stop(0);
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            RestoreCursor();
        }

        private static void CloseUI(bool endAll)
        {
            // Whether the canvas was visible is checked first. The cursor is only locked again if
            // this close actually hid the overlay.
            bool open = _canvas != null && _canvas.gameObject.activeSelf;
            // With endAll false the session stays active. Every call shown here passes true.
            if (endAll) _active = false;
            _hidden = true;
            _introActive = false;
            _singleMode = false;
            _singleItem = null;
            ClipAudio.Stop(0);
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            if (open) RestoreCursor();
        }

        internal static void SceneGone()
        {
            // Clears both host and local flags without broadcasting anything and without restoring
            // the cursor.
            _active = false;
            _hostActive = false;
            _hidden = true;
            _introActive = false;
            _singleMode = false;
            _singleItem = null;
            ClipAudio.Stop(0);
            if (_canvas != null) _canvas.gameObject.SetActive(false);
        }

        private static void RestoreCursor()
        {
            // The cursor is left free while the gallery is up or while the player stays in the
            // terminal.
            if (Gallery.IsOpen) return; // the gallery's still up - its grid owns the cursor
            if (!Settings.ActiveHost.KickTerminal && InTerminal()) return;
            PlayerControllerB player = Store.LocalPlayer;
            if (player != null && player.quickMenuManager != null) player.quickMenuManager.isMenuOpen = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // ---------------------------------------------------------------- build

        private static void ShowUI()
        {
            // The gallery is closed and the terminal and menus left before the canvas is shown.
            // Each show, including after being hidden, replays the intro.
            if (Gallery.IsOpen) Gallery.CloseImmediate();
            LeaveTerminalAndMenus();
            EnsureBuilt();
            _canvas.gameObject.SetActive(true);
            PlayerControllerB player = Store.LocalPlayer;
            if (player != null && player.quickMenuManager != null)
                player.quickMenuManager.isMenuOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            StartTapeIntro();
            RefreshVolumeUI();
        }

        /// <summary>
        /// Hides the video and loading label and shows the cassette overlay with day and clip-count
        /// text. The first frame is drawn at once so nothing stale flashes.
        /// </summary>
        private static void StartTapeIntro()
        {
            _introActive = true;
            _introStart = Time.unscaledTime;
            _introStage = -1;
            ClipAudio.Stop(0);
            if (_video != null) _video.enabled = false;
            if (_loading != null) _loading.gameObject.SetActive(false);
            if (_tapeOverlay != null) _tapeOverlay.gameObject.SetActive(true);
            string dayTag = _day > 0 ? "DAY " + _day : "TODAY";
            if (_tapeDeckTitle != null) _tapeDeckTitle.text = dayTag + "  ·  SUIT-CAM CASSETTE";
            if (_counter != null) _counter.text = "LOADING " + DayClips.Clips.Count + " CLIP(S)";
            if (_syncTag != null) _syncTag.text = _synced ? "SYNCING TAPE DECK WITH CREW..." : "LOCAL REPLAY DECK";
            if (_camName != null) _camName.text = "COMPANY SUIT-CAM ARCHIVE";
            if (_why != null) _why.text = "LOADING MAGNETIC TAPE...";
            if (_meta != null) _meta.text = DayClips.Clips.Count + " RECORDED MOMENT(S)";
            RebuildPips(Store.IsHost || !_synced);
            RebuildControls();
            TickTapeIntro();
        }

        /// <summary>
        /// Animates the intro from elapsed time. The cassette slides from y 90 to 22 over 0.32 s
        /// with a cubic ease-out; at 0.16 s, rise is 0.5, eased is 0.875 and y is 30.5. The reels
        /// spin at 120°/s, then −540°/s after 0.42 s, then 260°/s after 1 s. The head sweeps ±72
        /// with a full back-and-forth every 0.83 s.
        /// </summary>
        private static void TickTapeIntro()
        {
            float elapsed = Time.unscaledTime - _introStart;
            float pct = Mathf.Clamp01(elapsed / TapeIntroSeconds);
            if (_tapeShell != null)
            {
                float rise = Mathf.Clamp01(elapsed / 0.32f);
                float eased = 1f - Mathf.Pow(1f - rise, 3f);
                _tapeShell.anchoredPosition = new Vector2(0f, Mathf.Lerp(90f, 22f, eased));
            }
            float reelSpeed = elapsed < 0.42f ? 120f : (elapsed < 1f ? -540f : 260f);
            if (_reelL != null) _reelL.Rotate(0f, 0f, reelSpeed * Time.unscaledDeltaTime);
            if (_reelR != null) _reelR.Rotate(0f, 0f, reelSpeed * Time.unscaledDeltaTime);
            if (_tapeTrackHead != null)
            {
                float scan = Mathf.PingPong(elapsed * 2.4f, 1f);
                _tapeTrackHead.anchoredPosition = new Vector2(Mathf.Lerp(-72f, 72f, scan), 0f);
            }
            if (_tapeBarFill != null) _tapeBarFill.anchorMax = new Vector2(pct, 1f);
            if (_progressFill != null) _progressFill.anchorMax = new Vector2(pct, 1f);
            int stage = elapsed < 0.42f ? 0 : (elapsed < 1f ? 1 : 2);
            // The status labels are rewritten only when the stage changes, not every frame.
            if (stage != _introStage)
            {
                _introStage = stage;
                string dayTag = _day > 0 ? "DAY " + _day : "TODAY";
                if (_tapeStatus != null)
                    _tapeStatus.text = stage == 0 ? ("INSERTING " + dayTag + " CASSETTE...") : stage == 1 ? ("REWINDING " + DayClips.Clips.Count + " RECORDED CLIP(S)...") : "PLAY  ·  SYNCING VIDEO & AUDIO...";
                if (_tapeSub != null)
                    _tapeSub.text = stage == 0 ? "SEATING MAGNETIC REELS  [VCR-9000]" : stage == 1 ? "TRACKING TIME-CODE & SUIT-CAM SIGNALS" : "SIGNAL LOCKED  ·  STARTING REEL";
            }
            // Ends on its own once TapeIntroSeconds have passed.
            if (elapsed >= TapeIntroSeconds) FinishTapeIntro();
        }

        private static void FinishTapeIntro()
        {
            // The guard keeps a key press and the timer from both loading the clip.
            if (!_introActive) return;
            _introActive = false;
            if (_tapeOverlay != null) _tapeOverlay.gameObject.SetActive(false);
            RefreshClip();
        }

        /// <summary>
        /// Builds a 96×96 white alpha mask, tinted later by RawImage.color. It has an outer ring
        /// peaking at radius 41 and a hub ring peaking at 15.5. Between them are three spokes 120°
        /// apart. Each spoke is fully opaque within 2.6 px of its line and fades out by 4.2 px. The
        /// hub test runs first, so radii 16–18 belong to the hub ring.
        /// </summary>
        private static Texture2D MakeReelTexture()
        {
            if (_reelTex != null) return _reelTex;
            const int size = 96;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] colors = new Color32[size * size];
            float center = (size - 1) / 2f;
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    float dx = px - center;
                    float dy = py - center;
                    float dist = Mathf.Sqrt((dx * dx) + (dy * dy));
                    float a = 0f;
                    if (dist >= 38f && dist <= 44f)
                        a = 1f - (Mathf.Abs(dist - 41f) / 3.2f);
                    else if (dist >= 13f && dist <= 18f)
                        a = 1f - (Mathf.Abs(dist - 15.5f) / 2.8f);
                    else if (dist > 16f && dist < 40f)
                    {
                        float ang = Mathf.Atan2(dy, dx);
                        for (int sp = 0; sp < 3; sp++)
                        {
                            float spk = sp * (Mathf.PI * 2f / 3f);
                            float da = Mathf.Abs(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, spk * Mathf.Rad2Deg));
                            float chord = dist * Mathf.Sin(da * Mathf.Deg2Rad);
                            if (da < 30f && chord < 4.2f)
                                a = Mathf.Max(a, 1f - Mathf.Clamp01((chord - 2.6f) / 1.6f));
                        }
                    }
                    byte aa = (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255f), 0, 255);
                    colors[(py * size) + px] = new Color32(255, 255, 255, aa);
                }
            }
            tex.SetPixels32(colors);
            // The second argument makes the texture non-readable after upload, so the mask cannot
            // be changed on the CPU afterwards.
            tex.Apply(false, true);
            _reelTex = tex;
            return tex;
        }

        private static void EnsureBuilt()
        {
            // Builds the whole overlay only once. Later calls reuse it.
            if (_canvas != null) return;
            Ui.Prepare();
            _canvas = Ui.Canvas("LannoDor Reel", 95);
            // The canvas survives scene loads, so SceneGone and CloseUI only deactivate it.
            UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);
            Image shade = Ui.Panel(_canvas.transform, "Shade", new Color(0f, 0f, 0f, 0.94f));
            // The near-opaque shade catches clicks, so nothing behind the overlay can be clicked.
            shade.raycastTarget = true;
            Ui.Stretch(shade.rectTransform);

            RectTransform root = Ui.Root(_canvas.transform, "Root");
            _frame = Ui.Empty(root, "Theater");
            _frame.anchorMin = _frame.anchorMax = _frame.pivot = new Vector2(0.5f, 0.5f);
            _frame.sizeDelta = new Vector2(TheaterWidth, TheaterHeight);
            _frame.anchoredPosition = Vector2.zero;

            Image videoFrame = Ui.Place(Ui.Panel(_frame, "VideoFrame", new Color(0.01f, 0.01f, 0.014f, 1f)), 0f, 0f, TheaterWidth, TheaterHeight);
            _video = Ui.Empty(videoFrame.transform, "Video").gameObject.AddComponent<RawImage>();
            _video.raycastTarget = false;
            Ui.Stretch(_video.rectTransform);
            _loading = Ui.Label(videoFrame.transform, "LOADING CLIP...", 26f, Ui.InkSoft, TextAlignmentOptions.Center, false, true);
            Ui.Stretch(_loading.rectTransform);

            // The tape overlay sits inside the video frame and stays hidden until StartTapeIntro.
            _tapeOverlay = Ui.Panel(videoFrame.transform, "TapeOverlay", new Color(0.02f, 0.024f, 0.03f, 0.98f)).rectTransform;
            Ui.Stretch(_tapeOverlay);
            _tapeShell = Ui.Panel(_tapeOverlay, "Cassette", Ui.Surface).rectTransform;
            _tapeShell.anchorMin = _tapeShell.anchorMax = _tapeShell.pivot = new Vector2(0.5f, 0.5f);
            _tapeShell.sizeDelta = new Vector2(460f, 224f);
            _tapeShell.anchoredPosition = new Vector2(0f, 22f);
            Ui.Frame(_tapeShell, Ui.Main, 2f);
            Image tapeTop = Ui.Place(Ui.Panel(_tapeShell, "LabelStrip", Ui.Accent(0.18f)), 14f, 12f, 432f, 32f);
            Ui.Frame(tapeTop.transform, Ui.Main, 1f);
            _tapeDeckTitle = Ui.Label(tapeTop.transform, "SUIT-CAM CASSETTE", 14f, Ui.Main, TextAlignmentOptions.Center, false, true);
            _tapeDeckTitle.characterSpacing = 2.4f;
            Ui.Stretch(_tapeDeckTitle.rectTransform);
            Image tapeWindow = Ui.Place(Ui.Panel(_tapeShell, "TapeWindow", new Color(0.015f, 0.018f, 0.022f, 1f)), 32f, 58f, 396f, 118f);
            Ui.Frame(tapeWindow.transform, Ui.Line, 1.5f);
            Texture2D reelTex = MakeReelTexture();
            RawImage reelL = Ui.Empty(tapeWindow.transform, "ReelL").gameObject.AddComponent<RawImage>();
            reelL.texture = reelTex;
            reelL.color = Ui.Main;
            reelL.raycastTarget = false;
            _reelL = reelL.rectTransform;
            _reelL.anchorMin = _reelL.anchorMax = _reelL.pivot = new Vector2(0.5f, 0.5f);
            _reelL.sizeDelta = new Vector2(88f, 88f);
            _reelL.anchoredPosition = new Vector2(-118f, 0f);
            RawImage reelR = Ui.Empty(tapeWindow.transform, "ReelR").gameObject.AddComponent<RawImage>();
            reelR.texture = reelTex;
            reelR.color = Ui.Main;
            reelR.raycastTarget = false;
            _reelR = reelR.rectTransform;
            _reelR.anchorMin = _reelR.anchorMax = _reelR.pivot = new Vector2(0.5f, 0.5f);
            _reelR.sizeDelta = new Vector2(88f, 88f);
            _reelR.anchoredPosition = new Vector2(118f, 0f);
            Image ribbon = Ui.Panel(tapeWindow.transform, "Ribbon", Ui.Accent(0.22f));
            ribbon.rectTransform.anchorMin = ribbon.rectTransform.anchorMax = ribbon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            ribbon.rectTransform.sizeDelta = new Vector2(150f, 18f);
            ribbon.rectTransform.anchoredPosition = Vector2.zero;
            _tapeTrackHead = Ui.Panel(tapeWindow.transform, "Head", Ui.Main).rectTransform;
            _tapeTrackHead.anchorMin = _tapeTrackHead.anchorMax = _tapeTrackHead.pivot = new Vector2(0.5f, 0.5f);
            _tapeTrackHead.sizeDelta = new Vector2(16f, 22f);
            _tapeTrackHead.anchoredPosition = Vector2.zero;
            Image counterBay = Ui.Place(Ui.Panel(_tapeShell, "BottomBay", Ui.Window), 56f, 186f, 348f, 26f);
            Ui.Frame(counterBay.transform, Ui.Line, 1f);
            Ui.Stretch(Ui.Label(counterBay.transform, "VHS-C  ·  AUTO-SYNC  ·  ADPCM AUDIO", 11f, Ui.InkFaint, TextAlignmentOptions.Center, false, true).rectTransform);
            _tapeStatus = Ui.Label(_tapeOverlay, "INSERTING CASSETTE...", 22f, Ui.Main, TextAlignmentOptions.Center, false, true);
            _tapeStatus.characterSpacing = 2.4f;
            _tapeStatus.rectTransform.anchorMin = _tapeStatus.rectTransform.anchorMax = _tapeStatus.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _tapeStatus.rectTransform.sizeDelta = new Vector2(820f, 32f);
            _tapeStatus.rectTransform.anchoredPosition = new Vector2(0f, -132f);
            _tapeSub = Ui.Label(_tapeOverlay, "SEATING MAGNETIC REELS  [VCR-9000]", 14f, Ui.InkSoft, TextAlignmentOptions.Center, false, false);
            _tapeSub.characterSpacing = 1.6f;
            _tapeSub.rectTransform.anchorMin = _tapeSub.rectTransform.anchorMax = _tapeSub.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _tapeSub.rectTransform.sizeDelta = new Vector2(820f, 22f);
            _tapeSub.rectTransform.anchoredPosition = new Vector2(0f, -162f);
            Image tapeBarTrack = Ui.Panel(_tapeOverlay, "TapeBarTrack", Ui.Track);
            tapeBarTrack.rectTransform.anchorMin = tapeBarTrack.rectTransform.anchorMax = tapeBarTrack.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            tapeBarTrack.rectTransform.sizeDelta = new Vector2(460f, 8f);
            tapeBarTrack.rectTransform.anchoredPosition = new Vector2(0f, -192f);
            _tapeBarFill = Ui.Panel(tapeBarTrack.transform, "TapeBarFill", Ui.Main).rectTransform;
            _tapeBarFill.anchorMin = Vector2.zero;
            _tapeBarFill.anchorMax = new Vector2(0f, 1f);
            _tapeBarFill.offsetMin = _tapeBarFill.offsetMax = Vector2.zero;
            _tapeOverlay.gameObject.SetActive(false);

            Ui.Place(Ui.Panel(_frame, "TopShade", new Color(0f, 0f, 0f, 0.52f)), 0f, 0f, TheaterWidth, 84f);
            Ui.Place(Ui.Panel(_frame, "BotShade", new Color(0f, 0f, 0f, 0.62f)), 0f, 984f, TheaterWidth, 96f);

            _header = Ui.Place(Ui.Label(_frame, "REC", 22f, Ui.Main, TextAlignmentOptions.TopLeft, false, true), 34f, 16f, 520f, 28f);
            _header.characterSpacing = 2.2f;
            _counter = Ui.Place(Ui.Label(_frame, "CLIP 1 / 1", 15f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), 34f, 46f, 340f, 22f);
            _counter.characterSpacing = 1.6f;
            _syncTag = Ui.Place(Ui.Label(_frame, "", 13f, Ui.InkFaint, TextAlignmentOptions.TopLeft, false, false), 220f, 48f, 480f, 18f);

            _volCard = Ui.Place(Ui.Panel(_frame, "VolumeCard", new Color(0.04f, 0.045f, 0.055f, 0.86f)), 1626f, 18f, 264f, 42f).rectTransform;
            Ui.Frame(_volCard, Ui.Accent(0.6f), 1.5f);
            const float volTrackY = 9f;
            float volX = 8f;
            Ui.Place(Ui.MenuButton(_volCard, "M", 12f, delegate
            {
                ClipAudio.ToggleMute();
                RefreshVolumeUI();
                RebuildControls();
            }, false, true).Fill, volX, volTrackY, 28f, 24f);
            Ui.Place(Ui.MenuButton(_volCard, "-", 14f, delegate { AdjustVolume(-10); }, false, true).Fill, 42f, volTrackY, 28f, 24f);
            Image volTrack = Ui.Place(Ui.Panel(_volCard, "VolTrack", Ui.Track), 76f, volTrackY + 2f, 146f, 20f);
            Ui.Frame(volTrack.transform, Ui.Line, 1f);
            volTrack.raycastTarget = true;
            Image volFill = Ui.Panel(volTrack.transform, "VolFill", Ui.Main);
            volFill.raycastTarget = false;
            _volBarFill = volFill.rectTransform;
            _volBarFill.anchorMin = Vector2.zero;
            // The starting fill of 0.85 is replaced by RefreshVolumeUI at the end of the volume
            // card.
            _volBarFill.anchorMax = new Vector2(0.85f, 1f);
            _volBarFill.offsetMin = _volBarFill.offsetMax = Vector2.zero;
            Image volThumb = Ui.Panel(volFill.transform, "VolThumb", Ui.Ink);
            volThumb.raycastTarget = false;
            volThumb.rectTransform.anchorMin = new Vector2(1f, 0f);
            volThumb.rectTransform.anchorMax = new Vector2(1f, 1f);
            volThumb.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            volThumb.rectTransform.sizeDelta = new Vector2(4f, 4f);
            volThumb.rectTransform.anchoredPosition = Vector2.zero;
            _volLabel = Ui.Label(volTrack.transform, "VOL 85%", 11f, Ui.Ink, TextAlignmentOptions.Center, false, true);
            _volLabel.raycastTarget = false;
            Ui.Stretch(_volLabel.rectTransform);
            ScrubBar volScrub = volTrack.gameObject.AddComponent<ScrubBar>();
            // Dragging on the track sets an absolute volume from its fraction. Each wheel notch
            // moves it by 5.
            volScrub.OnScrub = delegate (float pct) { SetVolume(Mathf.RoundToInt(pct * 100f)); };
            volScrub.OnWheel = delegate (int dir) { AdjustVolume(dir * 5); };
            Ui.Place(Ui.MenuButton(_volCard, "+", 14f, delegate { AdjustVolume(10); }, false, true).Fill, 228f, volTrackY, 28f, 24f);
            RefreshVolumeUI();

            _camName = Ui.Place(Ui.Label(_frame, "", 22f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), 34f, 994f, 680f, 28f);
            _camName.overflowMode = TextOverflowModes.Ellipsis;
            _why = Ui.Place(Ui.Label(_frame, "", 17f, Ui.Warn, TextAlignmentOptions.TopLeft, false, true), 34f, 1024f, 580f, 22f);
            _why.overflowMode = TextOverflowModes.Ellipsis;
            _meta = Ui.Place(Ui.Label(_frame, "", 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 34f, 1049f, 380f, 18f);
            _meta.overflowMode = TextOverflowModes.Ellipsis;

            _pillsRow = Ui.Place(Ui.Empty(_frame, "Pills"), 430f, 1052f, 360f, 14f);
            _hints = Ui.Place(Ui.Label(_frame, "", 12f, Ui.InkFaint, TextAlignmentOptions.BottomRight, false, false), 980f, 1048f, 906f, 18f);

            float controlsRight = 1400f;
            // Control buttons are laid out from this row's right edge leftwards by
            // RebuildControls.
            _controlsRow = Ui.Place(Ui.Empty(_frame, "Controls"), controlsRight, 1000f, 486f, 38f);

            // A 5 px progress strip along the bottom edge. Its fill width is set through
            // anchorMax.x.
            Image progressBase = Ui.Place(Ui.Panel(_frame, "ProgressTrack", new Color(1f, 1f, 1f, 0.14f)), 0f, 1075f, TheaterWidth, 5f);
            _progressFill = Ui.Panel(progressBase.transform, "ProgressFill", Ui.Main).rectTransform;
            _progressFill.anchorMin = Vector2.zero;
            _progressFill.anchorMax = new Vector2(0f, 1f);
            _progressFill.offsetMin = _progressFill.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Shows the clip at _index. An empty list closes the reel. The index is clamped in case
        /// the list has shrunk. _loadedIndex is set before loading, so Tick only retries while ok
        /// stays false.
        /// </summary>
        private static void RefreshClip()
        {
            if (_canvas == null) return;
            List<DayClips.Entry> clips = DayClips.Clips;
            if (clips.Count == 0) { CloseUI(true); return; }
            _index = Mathf.Clamp(_index, 0, clips.Count - 1);
            DayClips.Entry e = clips[_index];
            _loadedIndex = _index;
            _counter.text = "CLIP " + (_index + 1) + " / " + clips.Count;
            // The same rule as in Tick: the host or an unsynced replay may control.
            bool mayControl = Store.IsHost || !_synced;
            _syncTag.text = _synced
                ? (Store.IsHost ? "SYNCED WITH CREW  ·  HOST CONTROLS" : "WATCHING TOGETHER  ·  SYNCED WITH HOST")
                : "REPLAY MODE";
            string who = e.Name.ToUpperInvariant();
            _camName.text = e.Mine ? who + "'S CAM  (YOU)" : who + "'S CAM";
            _why.text = e.Why;
            string dot = Ui.Dot;
            ClipRecord own = e.Mine ? DayClips.OwnFile(e) : null;
            CrewClip crew = e.Mine ? null : DayClips.Crew(e);
            // The meta line comes from the own record's day, clock and moon. Failing that, it uses
            // the crew caption. Failing that, it uses the entry's clock and moon when a moon is
            // set.
            if (own != null)
                _meta.text = "D" + own.Day
                    + (own.Clock != "" ? " " + dot + " " + own.Clock : "")
                    + (own.Moon != "" ? " " + dot + " " + own.Moon : "");
            else if (crew != null)
                _meta.text = crew.Caption;
            else
                _meta.text = !string.IsNullOrEmpty(e.Moon) ? e.Clock + " " + dot + " " + e.Moon : "";

            bool ok = false;
            // Reel audio follows the ReelAudio setting. For crew sheets, the audio bytes are
            // simply left out when it is off.
            if (own != null) ok = Clips.Play(_video, own, false, Settings.ActiveHost.ReelAudio);
            else if (crew != null && crew.Sheet != null)
                ok = Clips.Play(_video, crew.Sheet, crew.Frames, crew.Columns, crew.Fps, false, Settings.ActiveHost.ReelAudio ? crew.AudioBytes : null);
            else if (crew != null && crew.Picture != null)
            {
                // A still crew picture has no sound, so any earlier clip's audio is stopped.
                ClipAudio.Stop(0);
                _video.texture = crew.Picture;
                _video.uvRect = new Rect(0f, 0f, 1f, 1f);
                _video.enabled = true;
                ok = true;
            }
            _loadedSheet = ok;
            _video.enabled = ok;
            _loading.gameObject.SetActive(!ok);
            // A newly loaded player takes on the current pause state.
            if (ok) ApplyPause();
            RebuildPips(mayControl);
            RebuildControls();
        }

        /// <summary>
        /// Redraws one pip per clip. The current clip uses Main, earlier clips Accent and later
        /// clips Track. Width is min(38, (340 − (n−1)·5)/n): 5 clips give 38, and 12 clips give
        /// 23.75. Pips are clickable only when canControl is true.
        /// </summary>
        private static void RebuildPips(bool canControl)
        {
            for (int i = _pillsRow.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_pillsRow.GetChild(i).gameObject);
            List<DayClips.Entry> clips = DayClips.Clips;
            float pw = Mathf.Min(38f, (340f - ((clips.Count - 1) * 5f)) / Mathf.Max(1, clips.Count));
            for (int i = 0; i < clips.Count; i++)
            {
                // Copies the loop index so each click handler jumps to its own clip.
                int target = i;
                Image pip = Ui.Place(Ui.Panel(_pillsRow, "Pip", i == _index ? Ui.Main : (i < _index ? Ui.Accent(0.45f) : Ui.Track)),
                    i * (pw + 5f), 2f, pw, 8f);
                if (canControl)
                {
                    pip.raycastTarget = true;
                    Button b = pip.gameObject.AddComponent<Button>();
                    b.transition = Selectable.Transition.None;
                    b.onClick.AddListener(() =>
                    {
                        if (_synced && Store.IsHost) HostShow(target);
                        else if (!_synced)
                        {
                            _index = target;
                            _clipDuration = EstimateDuration(_index);
                            _clipStartedAt = Time.unscaledTime;
                            _loadedIndex = -1;
                            _loadedSheet = false;
                            RefreshClip();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds the button row from scratch. Buttons are placed right to left, starting at the
        /// row width, with 8 px gaps. In single mode, BACK sits at x 368, REPLAY at 252 and PAUSE
        /// at 120.
        /// </summary>
        private static void RebuildControls()
        {
            if (_controlsRow == null) return;
            for (int i = _controlsRow.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_controlsRow.GetChild(i).gameObject);
            float rx = _controlsRow.sizeDelta.x;
            if (_singleMode)
            {
                RightButton("BACK [ESC]", 118f, ExitSingle);
                RightButton("REPLAY [R]", 108f, delegate { ClipPlayer pl = _video != null ? _video.GetComponent<ClipPlayer>() : null; if (pl != null) pl.Restart(); });
                RightButton((_paused ? "PLAY [SPC]" : "PAUSE [SPC]"), 124f, TogglePause);
                if (_hints != null) _hints.text = "[SPACE] PAUSE  ·  [R] REPLAY  ·  [+ / -] VOL  ·  [M] MUTE  ·  [ESC] BACK";
                return;
            }
            List<DayClips.Entry> clips = DayClips.Clips;
            DayClips.Entry cur = _index >= 0 && _index < clips.Count ? clips[_index] : null;
            CrewClip curCrew = cur != null && !cur.Mine ? DayClips.Crew(cur) : null;
            bool mayControl = Store.IsHost || !_synced;

            if (mayControl)
            {
                // The synced host's END stops the reel for everyone. Otherwise the reel is closed
                // locally.
                RightButton("END", 76f, delegate { if (_synced && Store.IsHost) HostEnd(); else CloseUI(true); });
                RightButton("SKIP >", 86f, Next);
            }
            else
            {
                // Shows the vote tally once the host has sent one. The button is disabled after
                // this viewer has voted.
                RightButton(_skipNeeded > 0 ? "SKIP (" + _skipVotes + "/" + _skipNeeded + ")" : "SKIP", 120f, VoteSkip, false, !_votedSkip);
            }
            // The save button appears only on crew clips. Once a clip is saved, the button is
            // disabled and reads SAVED.
            if (cur != null && !cur.Mine && curCrew != null)
            {
                if (curCrew.Saved)
                    RightButton("SAVED", 84f, delegate { }, false, false);
                else
                    RightButton("SAVE CLIP", 112f, SaveCurrentClip, true);
            }
            if (_hints != null)
                _hints.text = mayControl
                    ? "[SPACE] PAUSE  ·  [A / D] PREV/NEXT  ·  [+ / -] VOL  ·  [M] MUTE  ·  [ESC] HIDE"
                    : "[SPACE] VOTE SKIP  ·  [+ / -] VOL  ·  [M] MUTE  ·  [ESC] HIDE";

            // Captures rx, so each call moves the next button further left by its width plus the
            // gap.
            void RightButton(string label, float w, Action onClick, bool filled = false, bool enabled = true)
            {
                rx -= w;
                Ui.Place(Ui.MenuButton(_controlsRow, label, 13.5f, onClick, filled, enabled).Fill, rx, 0f, w, 34f);
                rx -= 8f;
            }
        }
    }
}
