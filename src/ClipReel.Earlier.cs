/*
 * Runs a shared clip reel while the ship is in orbit. The host side decides when to start and
 * steps through DayClips.HostedCount clips on a timer. It also counts skip votes and announces
 * every change as a ReelPacket through Net.BroadcastReel. The viewer side turns those packets into
 * local state in OnPacket. Tick, which relies on being called repeatedly, moves a reel that has no
 * host on its own clock and handles the terminal, the cursor, keys and the progress bar. All state
 * is static and shared between the two sides, and the UI is built lazily once and kept across
 * scene loads.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LannoDor
{
/// <summary>Crew Clip Reel. While the ship is in orbit the host plays the day's clips for everyone and
/// the other clients follow along. The host steps, pauses and ends the reel; other viewers vote to skip,
/// with half the connected crew needed. Anyone can hide the reel locally or save a crewmate's clip.</summary>
internal static partial class ClipReel
{
    const float GatherAfterOrbitSolo = 1.2f;
    const float GatherAfterOrbit = 2.2f;
    /// <summary>
    /// Seconds the newest clip must have been saved before the host starts; also the floor for the
    /// shortened gather used when the crew is not aboard.
    /// </summary>
    const float GatherAfterLast = 0.8f;
    /// <summary>
    /// Lower bound for the fallback timeout; HostTick raises it to ReelDelay + 2.5 when that is
    /// larger.
    /// </summary>
    const float GatherMax = 4.5f;
    const float ReelEndPause = 1.0f;
    const float DefaultClipSeconds = 5.1f;        // used before a clip's length is known

    // Viewer chrome.
    const float TheaterWidth = 1520f;
    const float TheaterHeight = 940f;
    /// <summary>
    /// The video frame sits at a 120 left pad inside the theater, so 120 + 1280 + 120 = 1520
    /// matches TheaterWidth.
    /// </summary>
    const float FrameWidth = 1280f;
    const float FrameHeight = 768f;

    // ---- host state ----
    static StartOfRound _hostRound;
    /// <summary>
    /// Together with _hostRound this identifies the day the host state belongs to; -1 until
    /// HostReset sees a round with stats.
    /// </summary>
    static int _hostDay = -1;
    /// <summary>
    /// Time the current orbit was first seen; -1 means not yet stamped, and HostTick clears it
    /// whenever the ship leaves ship phase so the gather timer restarts.
    /// </summary>
    static float _hostOrbitAt = -1f;
    /// <summary>
    /// -1 means no clip has arrived since the last reset, which HostTick treats as already settled.
    /// </summary>
    static float _hostLastClipAt = -1f;
    /// <summary>
    /// Stops the automatic start from firing again after a reel for the same day; only HostReset
    /// clears it.
    /// </summary>
    static bool _hostStartedToday;
    static bool _hostActive;
    static bool _hostPaused;
    static int _hostIndex;
    /// <summary>
    /// Unscaled time at which HostTick moves the host to the next clip.
    /// </summary>
    static float _hostStepAt;
    /// <summary>
    /// Time left on the clip when the host paused, used to re-arm _hostStepAt on resume.
    /// </summary>
    static float _hostPauseLeft;
    /// <summary>
    /// Client ids that voted to skip the current clip; every step, start and end clears it.
    /// </summary>
    static readonly HashSet<ulong> HostSkipVoters = new HashSet<ulong>();

    // ---- viewer UI ----
    static Canvas _canvas;
    /// <summary>
    /// These references are assigned once by EnsureBuilt and stay null until then.
    /// </summary>
    static RectTransform _frame;
    static RectTransform _progressFill;
    static RectTransform _pillsRow;
    static RectTransform _controlsRow;
    static RawImage _video;
    static RawImage _scanlines;
    static TextMeshProUGUI _header, _counter, _syncTag, _camName, _why, _meta, _loading;

    /// <summary>True while the reel is running and visible on this client.</summary>
    internal static bool IsOpen => _active && !_hidden && _canvas != null && _canvas.gameObject.activeSelf;

    /// <summary>Local reel state. _hidden keeps a live reel following the host without showing it.</summary>
    static bool _active, _hidden, _waitingTerminal, _paused, _synced;
    /// <summary>
    /// Cleared on each play and step packet, so this client casts at most one vote per clip.
    /// </summary>
    static bool _votedSkip;
    /// <summary>
    /// _loadedIndex of -1 forces Tick to call RefreshClip; _skipNeeded of 0 means no tally has
    /// arrived and the plain SKIP label is shown.
    /// </summary>
    static int _loadedIndex = -1, _index, _day, _skipVotes, _skipNeeded;
    /// <summary>
    /// _clipStartedAt is moved forward on a local resume so paused time does not count toward
    /// _clipDuration.
    /// </summary>
    static float _clipStartedAt, _clipDuration = DefaultClipSeconds, _pausedAt;
    /// <summary>
    /// True once RefreshClip put anything on screen for the current clip; while false, Tick and
    /// OnClipReceived keep retrying.
    /// </summary>
    static bool _loadedSheet;

    /// <summary>ClipSaved packet: push the timers back so the last clip is never cut short.</summary>
    internal static void HostClipAdded() => _hostLastClipAt = Time.unscaledTime;

    /// <summary>New round or new day → forget the previous state.</summary>
    internal static void HostReset(StartOfRound round)
    {
        // A missing round or missing stats yields day -1.
        int day = round != null && round.gameStats != null ? round.gameStats.daysSpent : -1;
        // HostTick calls this every frame in orbit, so the state is only wiped when the round
        // instance or the day number actually changes.
        if (round == _hostRound && day == _hostDay) return;

        _hostRound = round;
        _hostDay = day;
        _hostOrbitAt = -1f;
        _hostLastClipAt = -1f;
        _hostStartedToday = false;
        HostSkipVoters.Clear();
        // A reel still running from the previous day is ended and the end is broadcast.
        if (_hostActive) HostEnd();
    }

    /// <summary>
    /// StartOfRound instance seen by the last Tick; a different instance means the scene changed.
    /// </summary>
    static StartOfRound _localRound = null;

    /// <summary>
    /// False when there is no local player.
    /// </summary>
    static bool InTerminal()
    {
        var local = Store.LocalPlayer;
        return local != null && local.inTerminalMenu;
    }

    /// <summary>Shut the terminal and any open quick menu. Fails silently if the game disagrees.</summary>
    static void LeaveTerminalAndMenus()
    {
        var local = Store.LocalPlayer;
        if (local == null) return;

        if (local.inTerminalMenu)
        {
            // Looks the terminal up in the scene rather than keeping a reference.
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null)
            {
                // Errors are logged and swallowed so ShowUI still goes on to put the viewer up.
                try { terminal.QuitTerminal(true); }
                catch (Exception e) { Plugin.Log.LogInfo("ClipReel: QuitTerminal: " + e.Message); }
            }
        }

        // The quick menu is only closed when its container is actually shown.
        if (local.quickMenuManager != null && local.quickMenuManager.menuContainer != null
            && local.quickMenuManager.menuContainer.activeSelf)
        {
            try { local.quickMenuManager.CloseQuickMenu(); }
            catch (Exception) { }
        }
    }

    /// <summary>Gather timing adapts to whether the crew is on the ship —
    /// never sit a lone host on the cutscene for several seconds when nobody is coming back right now.</summary>
    internal static void HostTick(StartOfRound round)
    {
        // Only the host runs the reel clock; clients follow packets.
        if (!Store.IsHost || round == null) return;

        // Leaving ship phase ends any reel for everyone and clears the orbit stamp so the next
        // orbit gathers from scratch.
        if (!round.inShipPhase)
        {
            // Day ended — whoever was still watching drops out with the host
            if (_hostActive) HostEnd();
            _hostOrbitAt = -1f;
            return;
        }
        // Runs each frame but only resets on a new round or day.
        HostReset(round);
        // On day 0 there is nothing to show yet.
        if ((round.gameStats?.daysSpent ?? 0) <= 0) return;   // nothing to reel yet

        float now = Time.unscaledTime;

        // The first orbit frame starts the gather timer.
        if (_hostOrbitAt < 0f) _hostOrbitAt = now;

        if (_hostActive)
        {
            // Count changed underfoot (file cleanup) — no reel the host can't still see
            if (DayClips.HostedCount == 0) { HostEnd(); return; }

            // A paused reel never steps; HostTogglePause re-arms _hostStepAt on resume.
            if (!_hostPaused && now >= _hostStepAt)
            {
                // After the last clip the reel ends instead of wrapping.
                if (_hostIndex + 1 < DayClips.HostedCount) HostShow(_hostIndex + 1); else HostEnd();
            }
            return;
        }

        // ---- decide whether tonight's reel should begin ----
        if (!Settings.ClipReel.Value || _hostStartedToday || DayClips.HostedCount == 0) return;
        // Waits while the firing cutscene plays or a new quota is being displayed.
        if (round.firingPlayersCutsceneRunning || (HUDManager.Instance != null && HUDManager.Instance.displayingNewQuota)) return;
        TimeOfDay tod = TimeOfDay.Instance;
        // Outside challenge files, a quota that is already met means no reel.
        if (tod != null && !round.isChallengeFile && tod.profitQuota > 0 && tod.quotaFulfilled >= tod.profitQuota)
            return;   // already completed today
        if (tod != null && tod.timeUntilDeadline <= 0f && tod.quotaFulfilled < tod.profitQuota)
            return;   // quota already missed — no retroactive "last chance" cue

        // Example: with ReelDelay 3 and the crew here the gather is 3s; alone it is max(0.8, 1.65)
        // = 1.65s, and the timeout is max(4.5, 5.5) = 5.5s. With ReelDelay 1 alone it is max(0.8,
        // 0.55) = 0.8s and the timeout 4.5s.
        float gatherBase = Mathf.Clamp(Settings.ReelDelay.Value, 1, 8);
        float gatherAfterOrbit = Share.CrewHere ? gatherBase : Mathf.Max(GatherAfterLast, gatherBase * 0.55f);
        float gatherMax = Mathf.Max(GatherMax, gatherBase + 2.5f);
        bool enoughTimeElapsed = now - _hostOrbitAt >= gatherAfterOrbit;
        // The latest clip must be at least GatherAfterLast old, unless none has arrived since the
        // reset.
        bool lastClipSettled = _hostLastClipAt < 0f || now - _hostLastClipAt >= GatherAfterLast;
        // Past this point the reel starts even while clips are still arriving.
        bool gatherTimedOut = now - _hostOrbitAt >= gatherMax;

        // Normal path: enough delay after orbit and the latest clip has landed.
        // Fallback: a very late clip must not sit off-feed forever, so kick off from what we have.
        if (!(enoughTimeElapsed && lastClipSettled) && !gatherTimedOut) return;

        // HostStart sets _hostStartedToday, so this automatic start happens at most once per day.
        HostStart();
    }

    /// <summary>Host: start the reel for the whole crew from a given clip.</summary>
    internal static void HostStart(int startIndex = 0)
    {
        // Non-hosts and an empty hosted list do nothing.
        if (!Store.IsHost || DayClips.HostedCount == 0) return;

        var round = StartOfRound.Instance;
        // Day falls back to 0, which viewers replace with their own daysSpent.
        int day = round != null && round.gameStats != null ? round.gameStats.daysSpent : 0;

        _hostStartedToday = true;
        _hostActive = true;
        _hostPaused = false;
        // An out-of-range start index is pulled into 0..HostedCount-1.
        _hostIndex = Mathf.Clamp(startIndex, 0, DayClips.HostedCount - 1);
        HostSkipVoters.Clear();
        float dur = EstimateDuration(_hostIndex);
        // The host clock and the duration sent to viewers come from the same estimate.
        _hostStepAt = Time.unscaledTime + dur;

        // Viewers use the packet's Duration for their progress bar and show the Day in the header.
        Net.BroadcastReel(new ReelPacket { Action = "play", Index = _hostIndex, Day = day, Duration = dur });
        Plugin.Log.LogInfo($"ClipReel: host started Day {day} reel ({DayClips.HostedCount} clip(s))");
    }

    /// <summary>Host: cut to a different clip of the running reel.</summary>
    internal static void HostShow(int index)
    {
        if (!Store.IsHost || !_hostActive || DayClips.HostedCount == 0) return;
        _hostIndex = Mathf.Clamp(index, 0, DayClips.HostedCount - 1);
        _hostPaused = false;          // stepping resets the move-on clock — pull the viewers back out
        HostSkipVoters.Clear();
        float dur = EstimateDuration(_hostIndex);
        _hostStepAt = Time.unscaledTime + dur;
        // A step packet carries no Day, so viewers keep the day from the play packet.
        Net.BroadcastReel(new ReelPacket { Action = "step", Index = _hostIndex, Duration = dur });
    }

    internal static void HostTogglePause()
    {
        if (!Store.IsHost || !_hostActive) return;
        _hostPaused = !_hostPaused;
        // Pausing keeps at least 1.5s in reserve. Example: paused with 0.4s left, the reel resumes
        // with 1.5s before the next step.
        if (_hostPaused) _hostPauseLeft = Mathf.Max(1.5f, _hostStepAt - Time.unscaledTime);
        else _hostStepAt = Time.unscaledTime + Mathf.Max(1.5f, _hostPauseLeft);
        // Viewers only mirror the flag; the host clock alone decides when to step.
        Net.BroadcastReel(new ReelPacket { Action = _hostPaused ? "pause" : "resume", Index = _hostIndex });
    }

    /// <summary>A viewer on the clip voted skip (sender 0 = the host's own vote, which skips at once).</summary>
    internal static void HostSkipVote(ulong sender, int clipIndex)
    {
        // Votes for a clip other than the one showing are dropped, which discards late votes after
        // a step.
        if (!Store.IsHost || !_hostActive || clipIndex != _hostIndex) return;
        // Sender 0 is the host's own vote and advances at once with no count.
        if (sender == 0)
        {
            if (_hostIndex + 1 < DayClips.HostedCount) HostShow(_hostIndex + 1); else HostEnd();
            return;
        }

        if (!HostSkipVoters.Add(sender)) return;             // one vote per viewer per clip
        var nm = Unity.Netcode.NetworkManager.Singleton;
        // Connected count has a floor of 1; with no NetworkManager it is taken as 1.
        int connected = nm != null ? Mathf.Max(1, nm.ConnectedClientsIds.Count) : 1;
        // Example: 4 connected → (4+1)/2 = 2 votes; 5 connected → 3; 1 connected → 1.
        int needed = Mathf.Max(1, (connected + 1) / 2);      // half the crew, rounded up; host included
        // Reaching the threshold advances like a normal step, or ends the reel after the last
        // clip.
        if (HostSkipVoters.Count >= needed)
        {
            if (_hostIndex + 1 < DayClips.HostedCount) HostShow(_hostIndex + 1); else HostEnd();
            return;
        }
        // Below the threshold everyone gets the current tally so viewers can show SKIP
        // (votes/needed).
        Net.BroadcastReel(new ReelPacket { Action = "votes", Index = _hostIndex,
            Votes = HostSkipVoters.Count, Needed = needed });
    }

    internal static void HostEnd()
    {
        // Viewers close their reel on the "end" packet.
        if (!Store.IsHost) return;
        _hostActive = false;
        _hostPaused = false;
        HostSkipVoters.Clear();
        Net.BroadcastReel(new ReelPacket { Action = "end" });
        Plugin.Log.LogInfo("ClipReel: host ended reel");
    }

    static float EstimateDuration(int index)
    {
        // The configured pause, clamped to 0..4 seconds, is added as a hold after each clip.
        float pauseS = Mathf.Clamp(Settings.ReelPause.Value, 0, 4);
        if (index >= 0 && index < DayClips.Clips.Count)
        {
            var e = DayClips.Clips[index];
            // A local file is looked up only for the player's own entries; other entries use the
            // crew cache.
            var own = e.Mine ? DayClips.OwnFile(e) : null;
            // Frames > 1 and Fps > 0 skip stills and avoid dividing by zero. Example: 60 frames at
            // 12 fps with a 1s pause gives 6s.
            if (own != null && own.Frames > 1 && own.Fps > 0)
                return own.Frames / (float)own.Fps + pauseS;
            var crew = DayClips.Crew(e);
            if (crew != null && crew.Frames > 1 && crew.Fps > 0)
                return crew.Frames / (float)crew.Fps + pauseS;
        }
        // Fallback when no frame data is known for this index.
        return 4.1f + pauseS;
    }

    // ============================ viewer ============================

    /// <summary>Packet from the host. "play" starts the reel; the rest keep everyone on the same clip.</summary>
    internal static void OnPacket(ReelPacket pkt)
    {
        // Unknown actions fall through the switch and are ignored.
        if (pkt == null) return;

        switch (pkt.Action)
        {
            case "play":
            {
                // A Day of 0 or less is replaced by this client's own daysSpent.
                _day = pkt.Day > 0 ? pkt.Day : (StartOfRound.Instance?.gameStats?.daysSpent ?? 0);
                // A synced reel no longer runs its own clock in Tick; only host packets move it.
                _synced = true;
                _hidden = false;
                _waitingTerminal = false;
                _paused = false;
                _active = true;
                _index = pkt.Index;
                _skipVotes = _skipNeeded = 0;
                _votedSkip = false;
                // Durations of 1s or less are treated as unknown and replaced by
                // DefaultClipSeconds.
                _clipDuration = pkt.Duration > 1.0f ? pkt.Duration : DefaultClipSeconds;
                _clipStartedAt = Time.unscaledTime;
                // -1 makes Tick and RefreshClip load the new clip.
                _loadedIndex = -1;
                _loadedSheet = false;
                // With the setting off the reel is active but hidden, so later packets still track
                // the host's index.
                if (!Settings.ClipReel.Value)
                {
                    // Reel toggle off — still following the host's step, just not showing itself
                    _hidden = true;
                    break;
                }
                // With terminal kicking off, the reel waits hidden; Tick shows it once the player
                // leaves the terminal.
                if (!Settings.ReelKickTerminal.Value && InTerminal())
                {
                    _hidden = true;
                    _waitingTerminal = true;
                    break;
                }
                ShowUI();
                break;
            }
            case "step":
                // A step without a preceding play is ignored.
                if (!_active) break;
                _index = pkt.Index;
                _paused = false;
                _skipVotes = _skipNeeded = 0;
                _votedSkip = false;
                _clipDuration = pkt.Duration > 1.0f ? pkt.Duration : DefaultClipSeconds;
                _clipStartedAt = Time.unscaledTime;
                _loadedIndex = -1;
                _loadedSheet = false;
                // A hidden reel only updates state; the clip loads when ShowUI runs RefreshClip.
                if (IsOpen) RefreshClip();
                break;
            case "votes":
                // A tally for another clip is stale and ignored.
                if (!_active || pkt.Index != _index) break;
                _skipVotes = pkt.Votes;
                _skipNeeded = pkt.Needed;
                if (IsOpen) RebuildControls();
                break;
            case "pause":
                // Pause and resume apply even to an inactive reel; ApplyPause does nothing without
                // a ClipPlayer.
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
                // Ends the reel locally, so later step packets are ignored until the next play.
                CloseUI(true);
                break;
        }
    }

    /// <summary>Local playback of the day's clips from a given clip.</summary>
    internal static void OpenLocal(int startIndex = 0)
    {
        // Uses this client's DayClips.Clips list, not the host's hosted count.
        if (DayClips.Clips.Count == 0) return;

        // On the ship with crew — the showreel is a single event for everyone standing there.
        if (Store.IsHost && Share.CrewHere)
        {
            // With the crew present the host turns a local replay into a shared reel for everyone.
            HostStart(startIndex);
            return;
        }

        var round = StartOfRound.Instance;
        _day = round != null && round.gameStats != null ? round.gameStats.daysSpent : 0;
        // Unsynced: Tick advances on a local clock and this player holds the controls.
        _synced = false;
        _hidden = false;
        _paused = false;
        _active = true;
        _skipVotes = _skipNeeded = 0;
        _votedSkip = false;
        _index = Mathf.Clamp(startIndex, 0, DayClips.Clips.Count - 1);
        _clipDuration = EstimateDuration(_index);
        _clipStartedAt = Time.unscaledTime;
        _loadedIndex = -1;
        _loadedSheet = false;
        ShowUI();
    }

    internal static void OnClipReceived()
    {
        // A fetch that finishes while the current clip still shows LOADING retries it.
        if (IsOpen && !_loadedSheet) RefreshClip();
    }

    internal static void Tick()
    {
        // Scene changed (left the ship / quota screen / reload) — everything from the old scene is gone.
        var round = StartOfRound.Instance;
        // A new round instance, no round, or leaving ship phase closes the reel; the new instance
        // is stored first so the next frame passes this check.
        if (round != _localRound || round == null || !round.inShipPhase)
        {
            _localRound = round;
            _hidden = false;
            _waitingTerminal = false;
            if (_active) CloseUI(true);
            return;
        }

        // While waiting on the terminal nothing else runs; the reel reappears once the player
        // leaves it.
        if (_active && _waitingTerminal)
        {
            if (!InTerminal())
            {
                _waitingTerminal = false;
                _hidden = false;
                ShowUI();
            }
            return;
        }

        // Hidden or closed reels skip input, timing and UI updates.
        if (!IsOpen) return;

        // At the terminal: kick the player out of it, or, with the toggle off, hide the reel until
        // they leave it.
        var lp = Store.LocalPlayer;
        if (lp != null && lp.inTerminalMenu)
        {
            // With kicking on, the player is pulled out of the terminal every frame they are in
            // it.
            if (Settings.ReelKickTerminal.Value) LeaveTerminalAndMenus();
            else
            {
                _hidden = true;
                _waitingTerminal = true;
                if (_canvas != null) _canvas.gameObject.SetActive(false);
                return;
            }
        }

        // The cursor is freed every frame in case the game locks it again.
        if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        var kb = Keyboard.current;
        // Escape only hides this client's view; the reel stays active and keeps following packets.
        if (kb != null && kb.escapeKey.wasPressedThisFrame)
        {
            HideLocal();
            return;
        }

        // Controls: arrows step and space pauses for whoever is in control; a client watching along
        // votes skip with space or the right arrow.
        if (kb != null)
        {
            // Host or unsynced viewer steps and pauses; a synced client can only vote.
            if (Store.IsHost || !_synced)
            {
                if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) Next();
                else if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) Prev();
                else if (kb.spaceKey.wasPressedThisFrame) TogglePause();
            }
            else if (kb.spaceKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame) VoteSkip();
        }

        // Unsynced reel advances on its own clock (synced ones advance on the host's "play"/"step").
        if (!_synced && !_paused && Time.unscaledTime - _clipStartedAt >= _clipDuration)
        {
            // Local auto-advance; after the last clip the reel closes.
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

        if (_progressFill != null)
        {
            // Uses the player's own progress once a clip is loaded; otherwise elapsed time over
            // duration. Example: 2s into a 5.1s clip gives about 0.39. The 0.1 floor prevents
            // dividing by zero.
            var player = _video != null ? _video.GetComponent<ClipPlayer>() : null;
            float p = player != null && _loadedSheet
                ? player.Progress
                : Mathf.Clamp01((Time.unscaledTime - _clipStartedAt) / Mathf.Max(0.1f, _clipDuration));
            _progressFill.anchorMax = new Vector2(p, 1f);
        }
        if (_header != null)
        {
            // The viewer is a rec-light feed: ● pulses, then the crew context.
            string pulse = Mathf.Repeat(Time.unscaledTime * 1.4f, 1f) < 0.65f
                ? "<color=#FF4444>\u25cf</color> " : "<color=#551111>\u25cf</color> ";
            string dayLbl = _day > 0 ? $"DAY {_day}" : "TODAY";
            _header.text = pulse + "CREW CLIP REEL  ·  " + dayLbl;
        }

        if (_loadedIndex != _index || !_loadedSheet) RefreshClip();   // entry appeared later (fetch finished)
    }

    // ============================ interaction ============================

    static void Next()
    {
        if (DayClips.Clips.Count == 0) return;
        // The synced host steps the whole crew, and ends the reel after the last clip.
        if (_synced && Store.IsHost)
        {
            if (_index + 1 < DayClips.Clips.Count) HostShow(_index + 1); else HostEnd();
            return;
        }
        // A synced non-host does nothing here; their keys route to VoteSkip.
        if (!_synced)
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

    static void Prev()
    {
        if (DayClips.Clips.Count == 0) return;
        // Clamped at 0, so Prev on the first clip restarts it.
        int back = Mathf.Max(0, _index - 1);
        if (_synced && Store.IsHost) { HostShow(back); return; }
        if (!_synced)
        {
            _index = back;
            _clipDuration = EstimateDuration(_index);
            _clipStartedAt = Time.unscaledTime;
            _loadedIndex = -1;
            _loadedSheet = false;
            RefreshClip();
        }
    }

    static void VoteSkip()
    {
        // The local flag blocks repeats until the next play or step packet.
        if (_votedSkip) return;
        _votedSkip = true;
        Net.SendSkipVote(_index);
        // Rebuilds so the skip button shows as disabled.
        RebuildControls();
    }

    /// <summary>The host drives playback, so its pause goes to everyone. An unsynced viewer runs on
    /// their own clock — pause there locally.</summary>
    static void TogglePause()
    {
        if (_synced && Store.IsHost) HostTogglePause();
        else if (!_synced)
        {
            _paused = !_paused;
            // Resume shifts the start forward by the paused span. Example: started at 10, paused
            // at 12, resumed at 20 gives a start of 18, so 2s still count. The Max covers a clip
            // changed while paused, where only time since the new start is counted.
            if (_paused) _pausedAt = Time.unscaledTime; else _clipStartedAt += Time.unscaledTime - Mathf.Max(_pausedAt, _clipStartedAt);
            ApplyPause();
            RebuildControls();
        }
    }

    /// <summary>Pin the open crew clip to the local library — skips it when it is already saved.</summary>
    static void SaveCurrentClip()
    {
        List<DayClips.Entry> clips = DayClips.Clips;
        if (_index < 0 || _index >= clips.Count) return;
        DayClips.Entry entry = clips[_index];
        // The player's own clips are already on disk and are not saved again.
        if (entry.Mine) return;
        CrewClip crew = DayClips.Crew(entry);
        if (crew == null || crew.Saved) return;
        // The controls are rebuilt only when the save succeeded, so the button turns into SAVED.
        if (Photo.SaveFromCrew(crew)) RebuildControls();
    }

    static void ApplyPause()
    {
        var player = _video != null ? _video.GetComponent<ClipPlayer>() : null;
        // Without a loaded ClipPlayer there is nothing to pause.
        if (player != null) player.SetPaused(_paused);
    }

    internal static void HideLocal()
    {
        // _active stays true, so the hidden reel keeps tracking host packets.
        _hidden = true;
        if (_canvas != null) _canvas.gameObject.SetActive(false);
        RestoreCursor();
    }

    static void CloseUI(bool endAll)
    {
        // endAll false hides the view but keeps the reel active.
        bool wasOpen = _canvas != null && _canvas.gameObject.activeSelf;
        if (endAll) _active = false;
        _hidden = true;
        if (_canvas != null) _canvas.gameObject.SetActive(false);
        // The cursor is handed back only if the viewer was actually showing.
        if (wasOpen) RestoreCursor();     // reel blocked the cursor — give it back
    }

    /// <summary>Scene unloaded out from under the reel (host left the ship, quota screen loaded) — its
    /// undead canvas would otherwise swallow the next ship's cursor.</summary>
    internal static void SceneGone()
    {
        // Clears both host and viewer flags without broadcasting or touching the cursor.
        _active = false;
        _hostActive = false;
        _hidden = true;
        if (_canvas != null) _canvas.gameObject.SetActive(false);
    }

    static void RestoreCursor()
    {
        // The gallery owns the cursor while it is open.
        if (Gallery.IsOpen) return;
        // A player left in the terminal keeps a free cursor.
        if (!Settings.ReelKickTerminal.Value && InTerminal()) return;
        var local = Store.LocalPlayer;
        // Undoes the isMenuOpen flag that ShowUI set.
        if (local != null && local.quickMenuManager != null) local.quickMenuManager.isMenuOpen = false;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    static void ShowUI()
    {
        // The gallery and the reel are never open together.
        if (Gallery.IsOpen) Gallery.CloseImmediate();

        // The terminal and any open menu are out of the way before the viewer goes up.
        LeaveTerminalAndMenus();

        // The canvas is built on first use and reused afterwards.
        EnsureBuilt();
        _canvas.gameObject.SetActive(true);
        var local = Store.LocalPlayer;
        // Marks the quick menu as open while the reel is up; RestoreCursor clears it.
        if (local != null && local.quickMenuManager != null) local.quickMenuManager.isMenuOpen = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Loads whatever the current index points at.
        RefreshClip();
    }

    // ============================ build ============================

    static void EnsureBuilt()
    {
        // Runs once; later calls reuse the existing canvas.
        if (_canvas != null) return;
        Ui.Prepare();

        _canvas = Ui.Canvas("LannoDor Reel", 95);
        // The canvas survives scene loads, so SceneGone and Tick must hide it.
        UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);

        var shade = Ui.Panel(_canvas.transform, "Shade", new Color(0f, 0f, 0f, 0.93f));
        // The full-screen shade catches clicks so they do not reach UI behind the reel.
        shade.raycastTarget = true;
        Ui.Stretch(shade.rectTransform);

        var root = Ui.Root(_canvas.transform, "Root");
        _frame = Ui.Empty(root, "Theater");
        _frame.anchorMin = _frame.anchorMax = _frame.pivot = new Vector2(0.5f, 0.5f);
        _frame.sizeDelta = new Vector2(TheaterWidth, TheaterHeight);
        _frame.anchoredPosition = Vector2.zero;

        Ui.Stretch(Ui.Panel(_frame, "Bg", Ui.Window).rectTransform);
        Ui.Frame(_frame, Ui.Main, 2f);

        const float pad = 120f;

        _header = Ui.Place(Ui.Label(_frame, "CREW CLIP REEL", 24f, Ui.Main, TextAlignmentOptions.TopLeft), pad, 16f, 760f, 32f);
        _header.characterSpacing = 3f;
        // The counter's right edge lands at 1520 - 120 = 1400, the right edge of the video frame.
        _counter = Ui.Place(Ui.Label(_frame, "CLIP 1 / 1", 20f, Ui.Ink, TextAlignmentOptions.TopRight), TheaterWidth - pad - 420f, 16f, 420f, 26f);
        _counter.characterSpacing = 2f;
        _syncTag = Ui.Place(Ui.Label(_frame, "", 13f, Ui.InkSoft, TextAlignmentOptions.TopRight), TheaterWidth - pad - 520f, 42f, 520f, 18f);
        _syncTag.characterSpacing = 2f;

        const float frameTop = 66f;
        // The video frame spans y 66 to 834 inside the theater.
        var imgFrame = Ui.Place(Ui.Panel(_frame, "VideoFrame", new Color(0.02f, 0.02f, 0.02f, 1f)), pad, frameTop, FrameWidth, FrameHeight);
        Ui.Frame(imgFrame.transform, Ui.Line, 2f);

        var imgGo = Ui.Empty(imgFrame.transform, "Video");
        _video = imgGo.gameObject.AddComponent<RawImage>();
        _video.raycastTarget = false;
        Ui.Stretch(_video.rectTransform);

        var scanGo = Ui.Empty(imgFrame.transform, "Scanlines");
        _scanlines = scanGo.gameObject.AddComponent<RawImage>();
        _scanlines.texture = Ui.Scanline();
        _scanlines.color = new Color(0f, 0f, 0f, 0.18f);
        _scanlines.uvRect = new Rect(0f, 0f, 1f, 192f);      // strip repeated down the full screen
        _scanlines.raycastTarget = false;
        Ui.Stretch(_scanlines.rectTransform);

        _loading = Ui.Label(imgFrame.transform, "LOADING CLIP...", 24f, Ui.InkSoft, TextAlignmentOptions.Center);
        Ui.Stretch(_loading.rectTransform);

        // Progress bar
        const float barH = 7f;
        // The progress track sits 6 units below the frame, at y 840.
        var barBg = Ui.Place(Ui.Panel(_frame, "ProgressTrack", Ui.Track), pad, frameTop + FrameHeight + 6f, FrameWidth, barH);
        _progressFill = Ui.Panel(barBg.transform, "ProgressFill", Ui.Main).rectTransform;
        _progressFill.anchorMin = Vector2.zero;
        // Width is driven by anchorMax.x, which Tick sets to the progress fraction from 0 to 1.
        _progressFill.anchorMax = new Vector2(0f, 1f);
        _progressFill.offsetMin = _progressFill.offsetMax = Vector2.zero;

        // Caption column
        const float capTop = frameTop + FrameHeight + 20f;
        // Captions start at 66 + 768 + 20 = 854.
        _camName = Ui.Place(Ui.Label(_frame, "", 22f, Ui.Ink, TextAlignmentOptions.TopLeft), pad, capTop, 520f, 28f);
        _camName.overflowMode = TextOverflowModes.Ellipsis;
        _why = Ui.Place(Ui.Label(_frame, "", 19f, Ui.Warn, TextAlignmentOptions.TopLeft), pad, capTop + 28f, 520f, 24f);
        _why.overflowMode = TextOverflowModes.Ellipsis;
        _meta = Ui.Place(Ui.Label(_frame, "", 15f, Ui.InkSoft, TextAlignmentOptions.TopRight), pad + 540f, capTop + 2f, 740f, 22f);
        _meta.overflowMode = TextOverflowModes.Ellipsis;

        // Pill row (+ click-to-jump when in control)
        _pillsRow = Ui.Place(Ui.Empty(_frame, "Pills"), pad, 904f, 420f, 20f);

        // Buttons are laid out from this row's right edge by RebuildControls.
        _controlsRow = Ui.Place(Ui.Empty(_frame, "Controls"), pad + 440f, 886f, 840f, 40f);
    }

    static void RefreshClip()
    {
        // Nothing can be shown before EnsureBuilt.
        if (_canvas == null) return;
        var clips = DayClips.Clips;
        // An empty clip list ends the reel.
        if (clips.Count == 0)
        {
            CloseUI(true);
            return;
        }
        // The index is clamped in case the list shrank since it was set.
        _index = Mathf.Clamp(_index, 0, clips.Count - 1);
        var e = clips[_index];
        // Recorded even if nothing loads; _loadedSheet drives the retries instead.
        _loadedIndex = _index;

        _counter.text = $"CLIP {_index + 1} / {clips.Count}";
        // Matches the control rule used by Tick and RebuildControls.
        bool control = Store.IsHost || !_synced;
        _syncTag.text = _synced
            ? (Store.IsHost ? "SYNCED WITH CREW  ·  HOST CONTROLS" : "WATCHING TOGETHER  ·  SYNCED WITH HOST")
            : "REPLAY MODE";
        string owner = e.Name.ToUpperInvariant();
        _camName.text = e.Mine ? owner + "'S CAM  (YOU)" : owner + "'S CAM";
        _why.text = e.Why;

        string dot = Ui.Dot;
        var own = e.Mine ? DayClips.OwnFile(e) : null;                       // still on disk
        var crew = e.Mine ? null : DayClips.Crew(e);                         // bundle still in the cache
        // Meta text prefers the local file's details, then the crew caption, then the entry's own
        // clock and moon.
        if (own != null)
            _meta.text = $"D{own.Day}{(own.Clock != "" ? " " + dot + " " + own.Clock : "")}"
                       + $"{(own.Moon != "" ? " " + dot + " " + own.Moon : "")}";
        else if (crew != null)
            _meta.text = crew.Caption;
        else
            _meta.text = !string.IsNullOrEmpty(e.Moon) ? e.Clock + " " + dot + " " + e.Moon : "";

        // Playback prefers the local file, then the crew sprite sheet, then a single still
        // picture.
        bool got = false;
        if (own != null)
            got = Clips.Play(_video, own, false);
        else if (crew != null && crew.Sheet != null)
            got = Clips.Play(_video, crew.Sheet, crew.Frames, crew.Columns, crew.Fps, false);
        else if (crew != null && crew.Picture != null)
        {
            _video.texture = crew.Picture;
            _video.uvRect = new Rect(0f, 0f, 1f, 1f);
            _video.enabled = true;
            got = true;
        }
        // A still picture also counts as loaded, which stops the retries.
        _loadedSheet = got;
        _video.enabled = got;
        // The loading label shows only while nothing could be played.
        _loading.gameObject.SetActive(!got);
        // A new clip starts in the current pause state.
        if (got) ApplyPause();

        RebuildPips(control);
        RebuildControls();
    }

    static void RebuildPips(bool canControl)
    {
        // Destroy takes effect at the end of the frame, so the old pips linger until then.
        for (int i = _pillsRow.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(_pillsRow.GetChild(i).gameObject);

        var clips = DayClips.Clips;
        const float rail = 400f;
        const float gap = 6f;
        // Example: 5 clips → (400 - 24) / 5 = 75.2, capped at 42; 20 clips → (400 - 114) / 20 =
        // 14.3.
        float w = Mathf.Min(42f, (rail - (clips.Count - 1) * gap) / Mathf.Max(1, clips.Count));
        for (int i = 0; i < clips.Count; i++)
        {
            // Copied so each click handler keeps its own index.
            int target = i;
            var pip = Ui.Place(Ui.Panel(_pillsRow, "Pip",
                i == _index ? Ui.Main : (i < _index ? Ui.Accent(0.45f) : Ui.Track)), i * (w + gap), 4f, w, 10f);
            // Pips are clickable only for whoever holds the controls.
            if (canControl)
            {
                pip.raycastTarget = true;
                var pb = pip.gameObject.AddComponent<Button>();
                pb.transition = Selectable.Transition.None;
                pb.onClick.AddListener(() =>
                {
                    // The host jumps the whole crew; an unsynced viewer jumps locally.
                    if (_synced && Store.IsHost) HostShow(target);
                    else if (!_synced) { _index = target; _clipDuration = EstimateDuration(_index);
                        _clipStartedAt = Time.unscaledTime; _loadedIndex = -1; _loadedSheet = false; RefreshClip(); }
                });
            }
        }
    }

    static void RebuildControls()
    {
        if (_controlsRow == null) return;
        for (int i = _controlsRow.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(_controlsRow.GetChild(i).gameObject);

        var clips = DayClips.Clips;
        var entry = _index >= 0 && _index < clips.Count ? clips[_index] : null;
        var crewEntry = entry != null && !entry.Mine ? DayClips.Crew(entry) : null;
        bool canControl = Store.IsHost || !_synced;
        // rx starts at the row's right edge and moves left as each button is placed.
        float rx = _controlsRow.sizeDelta.x;
        const float gap = 8f;

        // HIDE is always the rightmost button.
        RightButton("HIDE", 96f, HideLocal);
        if (canControl)
        {
            // A synced host ends the reel for everyone; an unsynced viewer only closes it locally.
            RightButton("END REEL", 116f, () => { if (_synced && Store.IsHost) HostEnd(); else CloseUI(true); });
            RightButton("SKIP >", 104f, Next);
            RightButton(_paused ? "PLAY" : "PAUSE", 96f, TogglePause);
            RightButton("< PREV", 104f, Prev);
        }
        else
        {
            // The tally appears only after the host has sent a votes packet.
            string skipLabel = _skipNeeded > 0 ? $"SKIP ({_skipVotes}/{_skipNeeded})" : "SKIP";
            // Disabled once this client has voted.
            RightButton(skipLabel, 134f, VoteSkip, false, !_votedSkip);
        }
        // Keep a crew clip locally.
        if (entry != null)
        {
            // Own clips and already-saved crew clips get disabled labels; other crew clips get a
            // SAVE CLIP button.
            if (entry.Mine)
            {
                RightButton("SAVED (YOURS)", 162f, () => { }, false, false);
            }
            else if (crewEntry != null && crewEntry.Saved)
            {
                RightButton("SAVED", 120f, () => { }, false, false);
            }
            else if (crewEntry != null)
            {
                RightButton("SAVE CLIP", 136f, SaveCurrentClip, true);
            }
        }

        // Example: in an 840-wide row HIDE spans 744..840, then rx is 736 and END REEL spans
        // 620..736.
        void RightButton(string label, float w, Action onClick, bool filled = false, bool enabled = true)
        {
            rx -= w;
            var btn = Ui.MenuButton(_controlsRow, label, 14f, onClick, filled, enabled);
            Ui.Place(btn.Fill, rx, 0f, w, 38f);
            rx -= gap;
        }
    }
}
}
