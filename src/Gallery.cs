/*
 * Builds and drives the in-game clips window as one static class whose state lives in static
 * fields. Tick runs each frame and handles key rebinding, Escape, viewer hotkeys and the
 * open/close key, and it pushes player progress into the viewer widgets. Each change sets state
 * such as the tab, selected item, pending delete or note and then calls Rebuild. Rebuild destroys
 * the children of the header, tab row and body and redraws them for the current tab or the viewer.
 * Settings rows go through shared stepper, toggle and key helpers that write config entries
 * directly and then rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using GameNetcodeStuff;

namespace LannoDor
{
    // Clips library: saved clips, crew shares, the host's server archive and settings.
    // Click a clip for a fullscreen, audio-synced viewer with moon + day + clock.
    // The gallery key opens/closes it; [F] on any viewed clip launches the widescreen player.
    internal static partial class Gallery
    {
        /// <summary>
        /// The window is 1760 by 990 with a 26-unit margin. The body made in EnsureBuilt gets the
        /// inner width 1760 - 2*26 = 1708 and the height 990 - 146 = 844, and every tab lays itself
        /// out against those body sizes.
        /// </summary>
        private const float WinW = 1760f, WinH = 990f, Pad = 26f;
        /// <summary>
        /// SettingRow is the vertical pitch of one settings row. ValWidth is the width of the
        /// control block at a row's right edge. ArrowW is the width of a stepper arrow.
        /// </summary>
        private const float SettingRow = 80f, ValWidth = 216f, ArrowW = 34f;
        private const float ColGap = 28f;   // horizontal gap between the two settings columns
        /// <summary>
        /// Clips per grid page on both clip tabs. The page count is the ceiling of count / 30, so
        /// 61 clips give 3 pages.
        /// </summary>
        private const int PerPage = 30;

        private enum Tab { MyClips, ServerArchive, Settings, HostSettings }
        /// <summary>
        /// Static, so the last tab shown is reopened the next time the window opens, because Open
        /// does not reset it.
        /// </summary>
        private static Tab _tab = Tab.MyClips, _drawnTab = Tab.MyClips;

        private enum RebindTarget { None, GalleryKey, ManualClipKey }
        /// <summary>
        /// At most one key listens for a rebind at a time. While this is set, Tick routes every key
        /// press into the capture and ignores all other input.
        /// </summary>
        private static RebindTarget _rebind = RebindTarget.None;

        /// <summary>
        /// Needs both the flag and an active canvas, so it reads false before EnsureBuilt has run
        /// and whenever the canvas object is inactive.
        /// </summary>
        internal static bool IsOpen => _open && _canvas != null && _canvas.gameObject.activeSelf;

        /// <summary>
        /// Opens the window straight onto one clip. Open clears the selection, so the item is set
        /// afterwards. Archive entries select the archive tab, and any other type, crew shares
        /// included, selects the clips tab, where ClipRecord and CrewClip cards are listed
        /// together. A null item or a window that did not open leaves the plain grid.
        /// </summary>
        internal static void OpenOnItem(object item)
        {
            Open();
            if (item == null || !IsOpen) return;
            _tab = item is ArchiveEntry ? Tab.ServerArchive : Tab.MyClips;
            _selected = item;
            _confirmDelete = null; _note = null;
            // Second rebuild after the one inside Open, this time with the chosen tab and item, so
            // the viewer is drawn.
            Rebuild();
        }

        /// <summary>
        /// Built once by EnsureBuilt and kept across scene loads. The three row transforms are
        /// containers whose children Rebuild wipes and redraws each time.
        /// </summary>
        private static Canvas _canvas;
        private static RectTransform _body, _headerRow, _tabRow;
        /// <summary>
        /// Content strip of whichever settings tab is on screen. Rebuild reads its anchored y as
        /// the scroll offset before clearing, then nulls it.
        /// </summary>
        private static RectTransform _settingsContent;
        private static bool _open;
        /// <summary>
        /// The item open in the viewer is a ClipRecord, CrewClip or ArchiveEntry, or null for the
        /// grid. BuildViewer and FindNeighbors branch on its runtime type.
        /// </summary>
        private static object _selected;
        /// <summary>
        /// Loop and speed persist across clips and across openings, and they are handed to each new
        /// player when BuildViewer creates it.
        /// </summary>
        private static bool _viewerLoop = true;
        private static float _viewerSpeed = 1f;
        /// <summary>
        /// Item waiting for a second, confirming delete click. The viewer shows the confirm buttons
        /// only when it is the same object as _selected, and every navigation clears it.
        /// </summary>
        private static object _confirmDelete;
        /// <summary>
        /// One-line status text drawn under the viewer's action buttons, such as a share result or
        /// a copy notice.
        /// </summary>
        private static string _note;
        /// <summary>
        /// Page indexes of the clips grid and the archive grid, kept apart. Each build clamps them
        /// into range, so a page that lies past the end after deletions falls back to the last
        /// page.
        /// </summary>
        private static int _page;
        private static int _arcPage;
        /// <summary>
        /// Saved scroll offsets of the two settings tabs, so a setting change (which rebuilds)
        /// keeps the list where it was.
        /// </summary>
        private static float _settingsScrollY;
        private static float _hostScrollY;

        /// <summary>
        /// Keys of the accordion sections currently expanded. The keys match the section ids of the
        /// two settings tabs, so capture and triggers start open on the player tab and both host
        /// sections start open. The set is static and survives closing the window.
        /// </summary>
        private static readonly HashSet<string> OpenAccordions = new HashSet<string> { "s_cap", "s_trg", "h_reel", "h_arc" };
        /// <summary>
        /// Index order must match the cases in ApplyClipPreset and the checks in
        /// CurrentClipPresetIndex.
        /// </summary>
        private static readonly string[] ClipPresetNames = { "BEST MOMENTS", "CHAOS & SCARES", "EVERYTHING", "DEATHS ONLY" };

        // Viewer widgets kept live so the player can tick them every frame.
        private static RawImage _viewerVideo;
        /// <summary>
        /// Found on the video image only when playback started. It is null for stills and for
        /// archive clips still loading, and the transport buttons are disabled in that case.
        /// </summary>
        private static ClipPlayer _viewerPlayer;
        private static RectTransform _viewerProgress;
        private static RectTransform _viewerVolFill;
        /// <summary>
        /// Rebuild nulls all these references before the old widgets are destroyed, and Tick checks
        /// each one for null, so it never writes into a label from an earlier build.
        /// </summary>
        private static TextMeshProUGUI _viewerTime, _viewerPauseLbl, _viewerLoopLbl, _viewerSpeedLbl, _viewerVolLbl;

        /// <summary>
        /// Sets an absolute volume from the volume bar. Any value above zero lifts mute, so
        /// dragging away from the left edge unmutes. Dragging to 0 stores 0 but leaves the mute
        /// flag as it was. For example, a drag at 0.42 of the bar arrives here as 42.
        /// </summary>
        private static void SetViewerVolume(int pct)
        {
            int nv = Mathf.Clamp(pct, 0, 100);
            if (nv > 0 && ClipAudio.Muted) ClipAudio.ToggleMute();
            Settings.AudioVolume.Value = nv;
            ClipAudio.ApplyVolume();
            RefreshViewerVolume();
        }

        /// <summary>
        /// Steps the volume by a signed amount clamped to 0..100, so 95 + 10 stores 100 and 5 - 10
        /// stores 0. Only a raise unmutes. Lowering while muted changes the stored value and stays
        /// muted.
        /// </summary>
        private static void AdjustViewerVolume(int delta)
        {
            int nv = Mathf.Clamp(Settings.AudioVolume.Value + delta, 0, 100);
            Settings.AudioVolume.Value = nv;
            if (delta > 0 && ClipAudio.Muted && nv > 0) ClipAudio.ToggleMute();
            ClipAudio.ApplyVolume();
            RefreshViewerVolume();
        }

        /// <summary>
        /// Redraws the volume bar and label from the config value and the mute state. Tick calls it
        /// every frame while a clip is viewed, so changes made elsewhere show up without a rebuild.
        /// </summary>
        private static void RefreshViewerVolume()
        {
            int pct = Mathf.Clamp(Settings.AudioVolume.Value, 0, 100);
            // A volume of 0 is drawn like mute, with an empty grey bar and the warning colour. The
            // label reads MUTED only for the real mute flag, so a volume of 0 shows as VOL 0%.
            bool mute = ClipAudio.Muted || pct <= 0;

            if (_viewerVolFill != null)
            {
                // The fill's right anchor is the volume fraction, so 70 fills the track to 0.7 of
                // its width.
                _viewerVolFill.anchorMax = new Vector2(mute ? 0f : pct / 100f, 1f);
                Image img = _viewerVolFill.GetComponent<Image>();
                if (img != null) img.color = mute ? new Color(0.45f, 0.45f, 0.48f, 0.45f) : Ui.Main;
            }

            if (_viewerVolLbl != null)
            {
                _viewerVolLbl.text = ClipAudio.Muted ? "MUTED" : $"VOL {pct}%";
                _viewerVolLbl.color = mute ? Ui.Warn : Ui.Ink;
            }
        }

        // ---------- input ----------

        internal static void Tick()
        {
            // Runs once per frame. While the theater is open it owns all input, so the gallery
            // neither reacts to keys nor toggles with its own key.
            if (ClipReel.IsOpen) return; // clip theater owns input while open

            PlayerControllerB local = Store.LocalPlayer;
            // With no local player the window is shut through CloseImmediate, which, unlike Close,
            // leaves the cursor and the quick menu flag alone.
            if (local == null) { if (_open) CloseImmediate(); return; }

            Keyboard kb = Keyboard.current;
            // With no keyboard device, no input is handled this frame.
            if (kb == null) return;

            // Capture rebind
            if (IsOpen && _rebind != RebindTarget.None)
            {
                // Escape cancels the rebind and keeps the stored key. Returning here keeps the
                // same Escape press from also leaving the viewer or closing the window.
                if (kb.escapeKey.wasPressedThisFrame)
                {
                    _rebind = RebindTarget.None;
                    Rebuild();
                    return;
                }

                // Takes the first key that allKeys reports as pressed this frame and stores it
                // into the entry being rebound. Keys whose code is None are skipped.
                foreach (KeyControl key in kb.allKeys)
                {
                    if (key == null) continue;
                    if (!key.wasPressedThisFrame) continue;
                    if (key.keyCode == Key.None) continue;

                    if (_rebind == RebindTarget.GalleryKey) Settings.GalleryKey.Value = key.keyCode;
                    else if (_rebind == RebindTarget.ManualClipKey) Settings.ManualClipKey.Value = key.keyCode;

                    _rebind = RebindTarget.None;
                    Rebuild();
                    // Returning keeps the same press from reaching the gallery-key check below, so
                    // binding the gallery key does not at once close the window.
                    return;
                }
                // When no key was pressed the frame ends here, so viewer hotkeys and the gallery
                // key are ignored while listening.
                return;
            }

            // ESC closes an open clip first, then closes the whole gallery.
            // In the viewer: space pauses, R replays, arrows/A/D navigate, M mutes, +/- set volume, F goes fullscreen.
            if (IsOpen)
            {
                if (kb.escapeKey.wasPressedThisFrame)
                {
                    // The first Escape leaves the viewer, stops audio and returns to the grid. A
                    // second Escape, with nothing selected, closes the window.
                    if (_selected != null) { _selected = null; _confirmDelete = null; ClipAudio.Stop(); Rebuild(); }
                    else Close();
                    return;
                }

                if (_selected != null)
                {
                    // Uses the cached player, or falls back to a player component on the video
                    // image.
                    ClipPlayer vp = _viewerPlayer ?? (_viewerVideo != null ? _viewerVideo.GetComponent<ClipPlayer>() : null);

                    if (vp != null)
                    {
                        // Progress, time and the pause label are pushed here every frame.
                        // BuildViewer only sets their starting values.
                        if (_viewerProgress != null) _viewerProgress.anchorMax = new Vector2(vp.Progress, 1f);
                        if (_viewerTime != null) _viewerTime.text = string.Format("{0:0.0}s / {1:0.0}s", vp.CurrentSeconds, vp.PlaySeconds);
                        if (_viewerPauseLbl != null) _viewerPauseLbl.text = vp.Paused ? "PLAY" : "PAUSE";
                    }
                    RefreshViewerVolume();

                    // This is an else-if chain, so at most one viewer hotkey acts per frame, in
                    // this order of priority. Pause and replay need a player, and the other keys
                    // do not.
                    if (kb.spaceKey.wasPressedThisFrame && vp != null)
                    {
                        vp.SetPaused(!vp.Paused);
                    }
                    else if (kb.rKey.wasPressedThisFrame && vp != null)
                    {
                        vp.Restart();
                    }
                    else if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame)
                    {
                        // For own clips, FindNeighbors lists newest first, so prev moves toward
                        // newer clips. At a list's end the neighbour is null and nothing happens.
                        object prev = FindNeighbors(_selected).prev;
                        if (prev != null) { _selected = prev; _confirmDelete = null; _note = null; Rebuild(); }
                    }
                    else if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame)
                    {
                        object next = FindNeighbors(_selected).next;
                        if (next != null) { _selected = next; _confirmDelete = null; _note = null; Rebuild(); }
                    }
                    else if (kb.mKey.wasPressedThisFrame)
                    {
                        ClipAudio.ToggleMute();
                        RefreshViewerVolume();
                    }
                    else if (kb.upArrowKey.wasPressedThisFrame || kb.equalsKey.wasPressedThisFrame || kb.numpadPlusKey.wasPressedThisFrame)
                    {
                        // Up, equals and numpad plus step the volume by 10, so five presses take
                        // it from 50 to 100 and any further press stays clamped at 100.
                        AdjustViewerVolume(10);
                    }
                    else if (kb.downArrowKey.wasPressedThisFrame || kb.minusKey.wasPressedThisFrame || kb.numpadMinusKey.wasPressedThisFrame)
                    {
                        AdjustViewerVolume(-10);
                    }
                    else if (kb.fKey.wasPressedThisFrame)
                    {
                        // Hands the current item to the fullscreen theater. The gallery stays
                        // built, and Tick returns early while the theater is open.
                        ClipReel.OpenSingle(_selected);
                    }
                }
            }

            // A bound key of None disables the toggle. The key closes the window from any state,
            // but opens it only when the player is neither at the terminal nor typing in chat.
            Key gk = Settings.GalleryKey.Value;
            if (gk != Key.None && kb[gk].wasPressedThisFrame)
            {
                if (IsOpen) Close();
                else if (!local.inTerminalMenu && !local.isTypingChat) Open();
            }
            // The manual clip key saves a HIGHLIGHT clip of the last few seconds, on a moon or the ship.
            Key mk = Settings.ManualClipKey.Value;
            if (mk != Key.None && kb[mk].wasPressedThisFrame && !local.inTerminalMenu && !local.isTypingChat) Photo.Take(local, "HIGHLIGHT");
        }

        // ---------- open / close ----------

        internal static void Open()
        {
            // Hides the local theater first, then builds the canvas on first use.
            if (ClipReel.IsOpen) ClipReel.HideLocal();
            EnsureBuilt();

            PlayerControllerB local = Store.LocalPlayer;
            if (local != null && local.quickMenuManager != null)
            {
                // A quick menu that is showing is closed, and then its open flag is set without
                // showing it. Close clears that flag again.
                if (local.quickMenuManager.isMenuOpen && local.quickMenuManager.menuContainer != null && local.quickMenuManager.menuContainer.activeSelf) local.quickMenuManager.CloseQuickMenu();
                local.quickMenuManager.isMenuOpen = true;
            }

            _open = true;
            _rebind = RebindTarget.None;
            // Each open starts on the grid with no pending delete, note or rebind. The tab and
            // page indexes are kept from last time.
            _selected = null; _confirmDelete = null; _note = null;
            _canvas.gameObject.SetActive(true);
            // Frees and shows the cursor for clicking. Close locks and hides it again.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Rebuild();
        }

        /// <summary>
        /// Full close: clears viewer state, stops clip audio, hides the canvas, clears the quick
        /// menu flag set by Open and relocks the cursor. The canvas and its children stay built for
        /// the next open.
        /// </summary>
        internal static void Close()
        {
            _open = false;
            _rebind = RebindTarget.None;
            _selected = null; _confirmDelete = null; _note = null;
            ClipAudio.Stop();
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            PlayerControllerB local = Store.LocalPlayer;
            if (local != null && local.quickMenuManager != null) local.quickMenuManager.isMenuOpen = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// Lighter close that resets the same state and stops audio, but leaves the cursor, the
        /// quick menu flag and _note untouched.
        /// </summary>
        internal static void CloseImmediate()
        {
            _open = false;
            _rebind = RebindTarget.None;
            _selected = null; _confirmDelete = null;
            ClipAudio.Stop();
            if (_canvas != null) _canvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// Lets other code redraw after data changes. It does nothing while the window is hidden,
        /// because Open rebuilds anyway.
        /// </summary>
        internal static void Refresh() { if (IsOpen) Rebuild(); }

        // ---------- build ----------

        private static void EnsureBuilt()
        {
            // Runs once. Later calls return at once because the canvas exists.
            if (_canvas != null) return;
            Ui.Prepare();

            _canvas = Ui.Canvas("LannoDor Gallery", 92);
            // Kept alive across scene loads, so this one build lasts the whole session.
            UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);

            Image shade = Ui.Panel(_canvas.transform, "Shade", new Color(0f, 0f, 0f, 0.88f));
            // The dim full-screen shade takes raycasts, so clicks outside the window land on it
            // and not on UI behind it.
            shade.raycastTarget = true;
            Ui.Stretch(shade.rectTransform);

            RectTransform root = Ui.Root(_canvas.transform, "Root");
            RectTransform window = Ui.Empty(root, "Window");
            window.pivot = window.anchorMin = window.anchorMax = new Vector2(0.5f, 0.5f);
            window.sizeDelta = new Vector2(WinW, WinH);
            window.anchoredPosition = Vector2.zero;

            Ui.Stretch(Ui.Panel(window, "Bg", Ui.Window).rectTransform);
            Ui.Frame(window, Ui.Main, 2f);

            // Fixed vertical stack inside the window: header at 14, tabs at 64, a divider at 108,
            // and the body from 120 down to 26 above the bottom edge, all 1708 wide.
            _headerRow = Ui.Place(Ui.Empty(window, "Header"), Pad, 14f, WinW - 2f * Pad, 44f);
            _tabRow = Ui.Place(Ui.Empty(window, "Tabs"), Pad, 64f, WinW - 2f * Pad, 38f);
            Ui.Place(Ui.Panel(window, "Line", Ui.Accent(0.32f)), Pad, 108f, WinW - 2f * Pad, 1.5f);
            _body = Ui.Place(Ui.Empty(window, "Body"), Pad, 120f, WinW - 2f * Pad, WinH - 146f);
        }

        /// <summary>
        /// Destroys children back to front. Unity's Destroy takes effect at the end of the frame,
        /// so the old widgets remain alongside the new ones until then.
        /// </summary>
        private static void Clear(RectTransform t) { for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject); }

        /// <summary>
        /// Central redraw that every state change ends in. It saves the current settings scroll
        /// offset, drops each cached widget reference, clears the three containers and redraws the
        /// header, tabs and body. Settings tabs take precedence over a selected item, and a
        /// selected item takes precedence over the grids.
        /// </summary>
        private static void Rebuild()
        {
            if (_canvas == null) return;

            // Preserve scroll offsets for Settings and Host Settings tabs, under the tab that was
            // drawn, since a tab click changes _tab first.
            if (_drawnTab == Tab.Settings && _settingsContent != null) _settingsScrollY = _settingsContent.anchoredPosition.y;
            else if (_drawnTab == Tab.HostSettings && _settingsContent != null) _hostScrollY = _settingsContent.anchoredPosition.y;
            _drawnTab = _tab;

            // The references are dropped before the old widgets are destroyed so that Tick never
            // writes into objects pending destruction. The builders below set them again.
            _settingsContent = null; _viewerVideo = null; _viewerPlayer = null;
            _viewerProgress = null; _viewerVolFill = null; _viewerVolLbl = null;
            _viewerSpeedLbl = null; _viewerLoopLbl = null; _viewerPauseLbl = null; _viewerTime = null;

            // Audio keeps playing across rebuilds only while a clip is selected, so redraws inside
            // the viewer (notes, delete prompts) do not cut it.
            if (_selected == null) ClipAudio.Stop();

            Clear(_headerRow);
            Clear(_tabRow);
            Clear(_body);

            // rx is the running right edge for header buttons. RightBtn moves it left by each
            // button's width plus a 10-unit gap.
            float rx = _headerRow.sizeDelta.x;

            // The header carries live status: whether audio is captured and from where, and the quick clip key.
            string dot = Ui.Dot;
            // The audio status takes the first match: recording off, then the linked external mic,
            // then a hooked mic, else game audio only.
            string tabInfo = Settings.RecordAudio.Value
                ? (ClipAudio.BaconAudioLinked ? "AUDIO + BACONAUDIO MIC" : ClipAudio.MicHooked ? "AUDIO + MIC ON" : "GAME AUDIO ON")
                : "AUDIO OFF";
            Ui.Place(Ui.Label(_headerRow, "LANNODOR  " + dot + "  v" + Plugin.Version, 26f, Ui.Main, TextAlignmentOptions.TopLeft, false, true),
                0f, 4f, 520f, 36f).characterSpacing = 1.6f;

            // Status text is right-aligned in a 580-wide box that starts 980 from the right and
            // ends 400 short of the header's right edge. That leaves room for both buttons (138 +
            // 10 + 218 = 366).
            Ui.Place(Ui.Label(_headerRow, string.Format("{0}  {1}  QUICK CLIP [{2}]", tabInfo, dot, Settings.ManualClipKey.Value), 13.5f, Ui.InkSoft, TextAlignmentOptions.Right, false, true),
                rx - 980f, 11f, 580f, 22f).overflowMode = TextOverflowModes.Ellipsis;

            // Right-aligned header buttons: CLOSE, then the reel button when there are clips today.
            void RightBtn(string label, float btnW, Action onClick, bool filled = false)
            {
                rx -= btnW;
                Ui.Place(Ui.MenuButton(_headerRow, label, 14f, onClick, filled: filled).Fill, rx, 2f, btnW, 38f);
                rx -= 10f;
            }

            RightBtn("CLOSE [ESC]", 138f, Close);

            // The reel button appears only when today's clip list is not empty, and a host with
            // crew present gets the crew wording. It closes through CloseImmediate, so the cursor
            // and quick menu flag are not reset before the theater opens.
            if (DayClips.Clips.Count > 0)
            {
                string reelLabel = (Store.IsHost && Share.CrewHere) ? "PLAY CREW REEL" : "REPLAY TODAY'S REEL";
                RightBtn(reelLabel, 218f, () => { CloseImmediate(); ClipReel.OpenLocal(); }, filled: true);
            }

            // Each tab is (id, label with live counts, width). The buttons sit left to right with
            // 10-unit gaps, and a client gets a wider host tab for its longer label.
            var tabs = new System.Collections.Generic.List<Tuple<Tab, string, float>> {
                Tuple.Create(Tab.MyClips, string.Format("MY CLIPS ({0})", Store.Data.Clips.Count), 210f),
                Tuple.Create(Tab.ServerArchive, string.Format("SERVER ARCHIVE ({0})", ServerArchive.Entries.Count), 250f),
                Tuple.Create(Tab.Settings, "SETTINGS", 170f),
                Tuple.Create(Tab.HostSettings, Store.IsHost ? "HOST SETTINGS" : "HOST SETTINGS (LOBBY)", Store.IsHost ? 210f : 250f)
            };
            float tabX = 0f;
            foreach (Tuple<Tab, string, float> tab in tabs)
            {
                bool on = _tab == tab.Item1;
                string label = tab.Item2;
                float w = tab.Item3;
                // Every tab click resets the selection, rebind, pending delete and note. Audio
                // stops here when the tab changes, and Rebuild stops it in any case because
                // nothing stays selected.
                ClipButton btn = Ui.MenuButton(_tabRow, label, 14f, () => { if (_tab != tab.Item1) ClipAudio.Stop(); _tab = tab.Item1; _rebind = RebindTarget.None; _selected = null; _confirmDelete = null; _note = null; Rebuild(); }, filled: on);
                // For the host, the inactive host tab is outlined and labelled in gold to set it
                // apart.
                if (!on && tab.Item1 == Tab.HostSettings && Store.IsHost)
                {
                    btn.FrameNormal = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0.55f);
                    btn.Apply(false);
                    if (btn.Label != null) btn.Label.color = Ui.Gold;
                }
                Ui.Place(btn.Fill, tabX, 0f, w, 36f);
                tabX += w + 10f;
            }

            // The order matters here: settings tabs are checked before the selection, and the
            // viewer before either grid.
            if (_tab == Tab.Settings) { BuildSettingsTab(); return; }
            if (_tab == Tab.HostSettings) { BuildHostSettingsTab(); return; }

            if (_selected != null) { BuildViewer(); return; }
            if (_tab == Tab.ServerArchive) { BuildServerArchiveGrid(); return; }
            BuildMyClipsGrid();
        }

        /// <summary>
        /// Player settings tab. Each row is a lambda that takes its x and y later, so
        /// RenderAccordionSections can place rows in two columns. Sections are (accordion key,
        /// title, rows). The measured height sizes the scroll strip, and the saved offset is
        /// restored at the end.
        /// </summary>
        private static void BuildSettingsTab()
        {
            float W = _body.sizeDelta.x, H = _body.sizeDelta.y;
            // Column width is (1708 - 28) / 2 = 840 per column.
            float col = (W - ColGap) / 2f;
            var recordRows = new List<Action<float, float>> {
                (x, y) => ToggleRow(x, y, col, "Enabled", "Master switch for rolling suit-cam capture.", "CPU: LOW · GPU: LOW · RAM: ~8 MB", Ui.Good, Settings.Enabled),
                (x, y) => ChoiceIntRow(x, y, col, "Capture FPS", "Frames per second stored in buffer. Higher = smoother motion.", "RAM & DISK SCALE LINEARLY WITH FPS", Ui.Gold, Settings.CaptureFps, new int[] { 8, 10, 12, 15 }, " FPS"),
                (x, y) => NumberRow(x, y, col, "Clip buffer length", "Seconds kept BEFORE a trigger (+0.8-1.0 s tail added after).", "RAM: ~3 MB PER SECOND · DISK: MED", Ui.Gold, Settings.BufferSeconds, 1, 2, 6, " s"),
                (x, y) => ChoiceRow(x, y, col, "Capture resolution", "LOW: 240x144 retro · MED: 384x216 sharp 16:9 · HIGH: 480x270 HD.", "GPU: TINY · RAM: 5-24 MB · 0 FPS IMPACT", Ui.Cyan, Settings.CaptureResolution, v => v == CaptureResolutionMode.High480p ? "HIGH (480x270 HD)" : v == CaptureResolutionMode.Low240p ? "LOW (240x144)" : "MED (384x216)"),
                (x, y) => ChoiceRow(x, y, col, "Sheet JPEG quality", "Compression level of saved clip sprite sheets (Compact/Balanced/High).", "DISK & NET SIZE · ZERO FPS IMPACT", Ui.Good, Settings.JpegQuality, v => v == CaptureQualityMode.High ? "HIGH" : v == CaptureQualityMode.Compact ? "COMPACT" : "BALANCED"),
                (x, y) => KeyRow(x, y, col, "Manual highlight key", "Press anytime to save a manual clip of the last few seconds.", "ZERO OVERHEAD UNTIL PRESSED", Ui.Cyan, RebindTarget.ManualClipKey, Settings.ManualClipKey)
            };

            // The mic row's cost text and colour depend on whether the external audio link is
            // present when the tab is built.
            string micImpact = ClipAudio.BaconAudioLinked ? "BACONAUDIO LINKED (BOOSTED) · CPU: TINY" : "DISSONANCE MIC TAP · CPU: TINY · RAM: 0.7 MB";
            var audioRows = new List<Action<float, float>> {
                (x, y) => ToggleRow(x, y, col, "Record clip audio", "Captures all game sounds & crewmate proximity voice chat into clips.", "CPU: <0.2% · RAM: 0.8 MB · NET: ~24 KB", Ui.Good, Settings.RecordAudio),
                (x, y) => ToggleRow(x, y, col, "Record own microphone", "Mixes your own voice & screams into clips via Dissonance mic tap.", micImpact, ClipAudio.BaconAudioLinked ? Ui.Good : Ui.Cyan, Settings.RecordMic),
                (x, y) => ChoiceRow(x, y, col, "Audio quality (ADPCM)", "Compact 11kHz retro (~22 KB), Balanced 16kHz (~32 KB), Crisp 22kHz (~44 KB), Crystal 32kHz (~64 KB).", "AFFECTS CLIP AUDIO SIZE & CLARITY · 0 FPS", Ui.Cyan, Settings.AudioQuality, v => v == AudioQualityMode.Crystal ? "MAX 32K" : v == AudioQualityMode.Crisp ? "HIGH 22K" : v == AudioQualityMode.Compact ? "LOW 11K" : "MED 16K"),
                (x, y) => NumberRow(x, y, col, "Playback volume", "Loudness of clip audio in Gallery and Crew Clip Reel.", "LOCAL PLAYBACK ONLY · 0 IMPACT", Ui.Good, Settings.AudioVolume, 5, 0, 100, "%", ClipAudio.ApplyVolume),
                (x, y) => NumberRow(x, y, col, "Own mic mix level", "Balance your mic volume relative to game audio inside clips.", "LOCAL ENCODE ONLY · 0 IMPACT", Ui.Good, Settings.MicMixVolume, 10, 50, 150, "%"),
                (x, y) => ToggleRow(x, y, col, "Export WAV audio files", "Also writes an uncompressed .wav file next to clips for video editing.", "DISK: +100 KB/CLIP · ZERO FPS/NET IMPACT", Ui.Gold, Settings.ExportWav)
            };

            var triggerRows = new List<Action<float, float>> {
                (x, y) => ClipPresetRow(x, y, col),
                (x, y) => ToggleRow(x, y, col, "Clip on death", "Records your death + 1.0 s ragdoll/head-cam tail.", "AUTO TRIGGER · BACKGROUND THREAD", Ui.Good, Settings.ClipDeaths),
                (x, y) => ToggleRow(x, y, col, "Clip witnessed deaths", "Records when a crewmate dies nearby or in view (SAW [NAME] DIE).", "AUTO TRIGGER · LOW CPU", Ui.Good, Settings.ClipWitness),
                (x, y) => ToggleRow(x, y, col, "Clip fear & jumpscares", "Records Coil-head / Bracken jumpscares & finding dead bodies.", "AUTO TRIGGER · 0 FPS IMPACT", Ui.Good, Settings.ClipFear),
                (x, y) => ChoiceRow(x, y, col, "Jumpscare sensitivity", "LOW: extreme scares + bodies · NORMAL: Coil-head/Bracken/Ghost/Masked · HIGH: sensitive.", "TUNES FEAR TRIGGER · 0 FPS IMPACT", Ui.Cyan, Settings.ClipFearSensitivity, v => v == ClipFearSensitivity.High ? "HIGH" : v == ClipFearSensitivity.Low ? "LOW" : "NORMAL"),
                (x, y) => ToggleRow(x, y, col, "Clip monster kills", "Records killing a monster (KILLED [MONSTER]).", "AUTO TRIGGER · 0 FPS IMPACT", Ui.Good, Settings.ClipKills),
                (x, y) => ToggleRow(x, y, col, "Ignore small enemy kills", "Skips Tulip Snakes, Snare Fleas, Hoarding Bugs, Bees & pests (edit list in config).", "FILTER · CUSTOMIZABLE IN CONFIG", Ui.Cyan, Settings.ClipIgnoreSmallKills),
                (x, y) => ToggleRow(x, y, col, "Clip close calls & falls", "Records surviving <=20 HP hits and hard landings.", "AUTO TRIGGER · 0 FPS IMPACT", Ui.Good, Settings.ClipCloseCalls),
                (x, y) => ToggleRow(x, y, col, "Clip mine blasts", "Records surviving a nearby landmine blast.", "AUTO TRIGGER · 0 FPS IMPACT", Ui.Good, Settings.ClipMines),
                (x, y) => ToggleRow(x, y, col, "Clip apparatus & clutch", "Records pulling Apparatus & Sole Survivor lift-offs.", "AUTO TRIGGER · 0 FPS IMPACT", Ui.Good, Settings.ClipSpecial)
            };

            var viewerRows = new List<Action<float, float>> {
                (x, y) => ChoiceRow(x, y, col, "Death camera mode", "FirstPerson (head cam + flying gib), ThirdPerson hold, or Vanilla.", "LOCAL CAMERA · 0 FPS IMPACT", Ui.Cyan, Settings.DeathCamera, v => v == DeathCamMode.ThirdPerson ? "THIRD PERSON" : v == DeathCamMode.FirstPerson ? "FIRST PERSON" : "VANILLA"),
                (x, y) => ToggleRow(x, y, col, "Broader cinema player", "Uses larger widescreen theater layout for Crew Reel & Gallery playback.", "UI SIZE ONLY · 0 FPS IMPACT", Ui.Good, Settings.CinemaPlayer),
                (x, y) => ToggleRow(x, y, col, "Share my day clips", "Sends your best clips back in orbit so they join the Crew Clip Reel.", "NET: ~150-240 KB IN ORBIT (0 MOON LAG)", Ui.Cyan, Settings.ShareDayClips),
                (x, y) => ToggleRow(x, y, col, "Show Crew Clip Reel", "Client override: turn OFF if you personally want to hide the orbit reel.", "LOCAL UI ONLY · DOES NOT AFFECT CREW", Ui.Good, Settings.ClipReel),
                (x, y) => ToggleRow(x, y, col, "Receive crew shares", "Allow receiving clips manually shared by crewmates.", "NET: RECEIVES ON SHARE · RAM: LOW", Ui.Good, Settings.CrewClips),
                (x, y) => KeyRow(x, y, col, "Gallery key", "Hotkey to open or close this Clips Gallery (ESC cancels rebind).", "CONTROLS · 0 IMPACT", Ui.Cyan, RebindTarget.GalleryKey, Settings.GalleryKey)
            };

            // Clips kept steps by 50, with 0 meaning unlimited. Down from 50 or less goes to 0, up
            // from 0 goes to 50, otherwise 100 becomes 150, and the top stops at 5000.
            var storageRows = new List<Action<float, float>> {
                (x, y) => StepperRow(x, y, col, "Clips kept on PC", "0 = UNLIMITED (save all clips from every run!), or 10-5000 cap.", "DISK ONLY · ~0.5-1.5 MB PER CLIP", Ui.Gold, Settings.ClipsKept.Value <= 0 ? "UNLIMITED" : Settings.ClipsKept.Value.ToString(), true, () => { Settings.ClipsKept.Value = Settings.ClipsKept.Value <= 50 ? 0 : Settings.ClipsKept.Value - 50; }, () => { Settings.ClipsKept.Value = Settings.ClipsKept.Value <= 0 ? 50 : Mathf.Min(5000, Settings.ClipsKept.Value + 50); }),
                (x, y) => ToggleRow(x, y, col, "Export Discord GIFs", "Writes animated .gif copy in LannoDor/clips on a background thread.", "CPU: BACKGROUND ONLY · DISK: ~0.6-1.4 MB", Ui.Gold, Settings.SaveGif),
                (x, y) => ToggleRow(x, y, col, "Discord 480x288 GIF size", "Crisp 2x Discord embed size instead of 240x144. Never sent online.", "DISK ONLY · ZERO ONLINE/FPS IMPACT", Ui.Good, Settings.BigGif)
            };

            var sections = new List<Tuple<string, string, List<Action<float, float>>>> {
                Tuple.Create("s_cap", "CAPTURE & QUALITY  ·  WHAT USES RAM / GPU", recordRows),
                Tuple.Create("s_aud", "AUDIO CAPTURE & PLAYBACK  ·  GAME + VOICE + MIC", audioRows),
                Tuple.Create("s_trg", "AUTOMATIC TRIGGERS  ·  WHICH MOMENTS CLIP", triggerRows),
                Tuple.Create("s_view", "DEATH CAMERA, VIEWER & SHARING", viewerRows),
                Tuple.Create("s_disk", "STORAGE & EXPORT  ·  DISK USAGE ONLY", storageRows)
            };

            // The extra 34 below the sections leaves room for the 20-unit footer. With
            // the default accordions, open capture is 312, closed audio is 54, open triggers is
            // 472 and viewer and storage are 54 each, so 946 + 34 = 980.
            float totalH = MeasureAccordion(sections) + 34f;
            _settingsContent = Scroller(_body, 0f, 0f, W, H, totalH);

            // Rendering must add the same heights MeasureAccordion counted, or the footer and the
            // scroll range drift apart.
            float endY = RenderAccordionSections(sections, 0f, W, col);

            Ui.Place(Ui.Label(_settingsContent, "Click any category header to hide or show  ·  All changes save instantly to BepInEx/config/lannodor.cfg.", 13f, Ui.InkFaint, TextAlignmentOptions.TopLeft, false, false), 0f, endY, W, 20f);

            // Re-apply preserved scroll offsets
            float maxY = Mathf.Max(0f, totalH - H);
            // Restores the saved offset clamped to the scrollable range. A height of 980 in an 844
            // body allows 0..136, so a saved 300 comes back as 136 after sections are collapsed.
            _settingsContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(_settingsScrollY, 0f, maxY));
        }

        /// <summary>
        /// Host lobby settings tab, readable by everyone. Values come from Settings.ActiveHost,
        /// while the setters write the local host config entries and call Settings.HostChanged. For
        /// a client every control is built disabled, so the host's values are shown read-only.
        /// </summary>
        private static void BuildHostSettingsTab()
        {
            float W = _body.sizeDelta.x, H = _body.sizeDelta.y;
            float col = (W - ColGap) / 2f;
            bool isHost = Store.IsHost;
            LobbyHostConfig cfg = Settings.ActiveHost;

            // Banner
            Image banner = Ui.Place(Ui.Panel(_body, "HostBanner", isHost ? Ui.Accent(0.16f) : Ui.Surface), 0f, 0f, W, 48f);
            // The banner takes the top 48 units, so the scroll area starts 58 down and is 58
            // shorter.
            Ui.Frame(banner.transform, isHost ? Ui.Main : Ui.Line, 1.5f);
            string bannerStr = isHost ? "YOU ARE THE HOST  ·  EVERY CHANGE HERE APPLIES IMMEDIATELY TO THE WHOLE LOBBY & SERVER ARCHIVE." : "CLIENT VIEW (READ-ONLY)  ·  THESE ARE THE HOST'S LIVE LOBBY RULES. ONLY THE HOST CAN CHANGE THEM.";
            Ui.Place(Ui.Label(banner.transform, bannerStr, 14.5f, isHost ? Ui.Main : Ui.InkSoft, TextAlignmentOptions.MidlineLeft, false, true), 16f, 0f, W - 32f, 48f);

            // The per-player cap steps by 1 and the total cap by 2, and each uses 0 as unlimited.
            // Per-player goes down from 1 to 0, up from 0 to 1, and stops at 50. Total goes down
            // from 2 or less to 0, up from 0 to 2, and stops at 100. Both steps start from the
            // value in cfg.
            var reelRows = new List<Action<float, float>> {
                (x, y) => HostToggleRow(x, y, col, "End-of-day Crew Clip Reel", "Automatically opens the synchronized widescreen clip theater back in orbit.", "LOBBY-WIDE · NET: LOW (ORBIT ONLY)", Ui.Good, cfg.AutoReel, isHost, v => { Settings.ClipReel.Value = v; Settings.HostChanged(); }),
                (x, y) => HostNumberRow(x, y, col, "Reel start delay", "Seconds to wait in orbit before opening the reel (solo uses half).", "LOBBY SYNC · 0 PERFORMANCE IMPACT", Ui.Good, cfg.ReelDelay, 1, 1, 8, " s", isHost, v => { Settings.ReelDelay.Value = v; Settings.HostChanged(); }),
                (x, y) => HostNumberRow(x, y, col, "End-of-clip pause", "Seconds to hold each clip's last frame before advancing.", "LOBBY SYNC · 0 PERFORMANCE IMPACT", Ui.Good, cfg.ReelPause, 1, 0, 4, " s", isHost, v => { Settings.ReelPause.Value = v; Settings.HostChanged(); }),
                (x, y) => HostToggleRow(x, y, col, "Kick from Terminal for reel", "Cleanly exits players from Terminal when reel starts so everyone watches.", "LOBBY UX · 0 PERFORMANCE IMPACT", Ui.Cyan, cfg.KickTerminal, isHost, v => { Settings.ReelKickTerminal.Value = v; Settings.HostChanged(); }),
                (x, y) => StepperRow(x, y, col, "Max clips shown / player", "Best clips per player sent to the crew reel (0 = UNLIMITED, 1-50; all save locally!).", "NET: ~200 KB PER CLIP · PRE-SENT ON MOON", Ui.Gold, cfg.MaxPerPlayer <= 0 ? "UNLIMITED" : cfg.MaxPerPlayer.ToString(), isHost, () => { Settings.DayClipsPerPlayer.Value = cfg.MaxPerPlayer <= 1 ? 0 : cfg.MaxPerPlayer - 1; Settings.HostChanged(); }, () => { Settings.DayClipsPerPlayer.Value = cfg.MaxPerPlayer <= 0 ? 1 : Mathf.Min(50, cfg.MaxPerPlayer + 1); Settings.HostChanged(); }),
                (x, y) => StepperRow(x, y, col, "Max total clips in reel", "Total cap on clips shown in one Crew Clip Reel (0 = UNLIMITED, 1-100; all save locally!).", "CONTROLS REEL LENGTH & ORBIT BANDWIDTH", Ui.Gold, cfg.MaxTotalReel <= 0 ? "UNLIMITED" : cfg.MaxTotalReel.ToString(), isHost, () => { Settings.HostMaxReelClips.Value = cfg.MaxTotalReel <= 2 ? 0 : cfg.MaxTotalReel - 2; Settings.HostChanged(); }, () => { Settings.HostMaxReelClips.Value = cfg.MaxTotalReel <= 0 ? 2 : Mathf.Min(100, cfg.MaxTotalReel + 2); Settings.HostChanged(); }),
                (x, y) => HostToggleRow(x, y, col, "Include audio in Reel & Archive", "Attaches compressed IMA-ADPCM audio to shared clips so crew hears sounds.", "NET: ~22-64 KB/CLIP · HUGE FUN FACTOR", Ui.Good, cfg.ReelAudio, isHost, v => { Settings.HostReelAudio.Value = v; Settings.HostChanged(); }),
                (x, y) => HostChoiceRow(x, y, col, "Lobby clip audio quality", "Syncs clip audio clarity for everyone: 11k retro / 16k / 22k / 32k crystal.", "LOBBY SYNC · ~22 KB TO ~64 KB PER CLIP", Ui.Cyan, cfg.AudioQuality, isHost, v => v == AudioQualityMode.Crystal ? "MAX 32K" : v == AudioQualityMode.Crisp ? "HIGH 22K" : v == AudioQualityMode.Compact ? "LOW 11K" : "MED 16K", v => { Settings.AudioQuality.Value = v; Settings.HostChanged(); })
            };

            var archiveRows = new List<Action<float, float>> {
                (x, y) => HostToggleRow(x, y, col, "Server Clip Archive (host saves all)", "Host persistently saves crew clips per save file so they live on the server automatically.", "HOST DISK · NO MANUAL SHARING NEEDED", Ui.Good, cfg.ServerArchive, isHost, v => { Settings.HostServerArchive.Value = v; Settings.HostChanged(); }),
                (x, y) => HostChoiceRow(x, y, col, "Auto-upload timing", "InOrbit: uploads quietly in orbit (0 moon lag). Live: sends right after clip.", "IN ORBIT = ZERO GAMEPLAY/FPS IMPACT", Ui.Good, cfg.ArchiveMode, isHost, m => m == ArchiveUploadMode.InOrbit ? "IN ORBIT" : m == ArchiveUploadMode.Live ? "LIVE ON MOON" : "MANUAL ONLY", m => { Settings.HostArchiveMode.Value = m; Settings.HostChanged(); }),
                (x, y) => HostNumberRow(x, y, col, "Server archive capacity", "Max clips stored per save on the host before oldest prune (20-500).", "HOST DISK ONLY · ~0.25 MB PER ARCHIVED CLIP", Ui.Gold, cfg.ArchiveLimit, 20, 20, 500, "", isHost, v => { Settings.HostArchiveLimit.Value = v; Settings.HostChanged(); }),
                (x, y) => HostToggleRow(x, y, col, "Allow crew to browse Server Archive", "Lets clients open SERVER ARCHIVE tab & stream clips on demand (0 idle bandwidth).", "NET: ON-DEMAND ONLY WHEN CLICKED", Ui.Cyan, cfg.AllowArchiveBrowse, isHost, v => { Settings.HostAllowArchiveBrowse.Value = v; Settings.HostChanged(); })
            };

            var sections = new List<Tuple<string, string, List<Action<float, float>>>> {
                Tuple.Create("h_reel", "CREW CLIP REEL & AUDIO  ·  HOST LOBBY CONTROLS", reelRows),
                Tuple.Create("h_arc", "SERVER CLIP ARCHIVE  ·  SAVED ON HOST, AVAILABLE TO ALL", archiveRows)
            };

            // With both sections open, reel has 8 rows, 44 + (4*80 + 18) + 10 = 392, and archive
            // has 4 rows, 44 + (2*80 + 18) + 10 = 232, so 624 + 34 = 658.
            float totalH = MeasureAccordion(sections) + 34f;
            _settingsContent = Scroller(_body, 0f, 58f, W, H - 58f, totalH);

            float endY = RenderAccordionSections(sections, 0f, W, col);

            // The footer names the archive folder of this save, built from Store.SaveSlug.
            string footer = "Click any category header to hide or show  ·  Server archive: LannoDor/server/" + Store.SaveSlug() + "/";
            Ui.Place(Ui.Label(_settingsContent, footer, 13f, Ui.InkFaint, TextAlignmentOptions.TopLeft, false, false), 0f, endY, W, 20f);

            // Re-apply preserved scroll offsets
            float maxY = Mathf.Max(0f, totalH - (H - 58f));
            // Same clamp against the shorter visible height H - 58. With both sections open, 658
            // fits in 786, so the offset is forced to 0.
            _settingsContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(_hostScrollY, 0f, maxY));
        }

        /// <summary>
        /// Maps the eight trigger switches back to a preset index, or to -1 for a mix that matches
        /// none. Presets 1 and 3 ignore the small-kill filter, so flipping only that switch keeps
        /// them recognised. Presets 0 and 2 differ only in that filter.
        /// </summary>
        private static int CurrentClipPresetIndex()
        {
            bool d = Settings.ClipDeaths.Value, w = Settings.ClipWitness.Value, f = Settings.ClipFear.Value, mk = Settings.ClipKills.Value, sk = Settings.ClipIgnoreSmallKills.Value, cc = Settings.ClipCloseCalls.Value, mn = Settings.ClipMines.Value, sp = Settings.ClipSpecial.Value;
            if (d && w && f && mk && sk && cc && mn && sp) return 0;
            if (d && w && f && !mk && !cc && mn && !sp) return 1;
            if (d && w && f && mk && !sk && cc && mn && sp) return 2;
            if (d && w && !f && !mk && !cc && !mn && !sp) return 3;
            return -1;
        }

        private static void ApplyClipPreset(int idx)
        {
            // Wraps any index into 0..3 with a positive modulo, so -1 becomes 3 and 4 becomes 0,
            // and the preset arrows cycle.
            idx = ((idx % ClipPresetNames.Length) + ClipPresetNames.Length) % ClipPresetNames.Length;
            switch (idx)
            {
                case 0: Settings.ClipDeaths.Value = true; Settings.ClipWitness.Value = true; Settings.ClipFear.Value = true; Settings.ClipKills.Value = true; Settings.ClipIgnoreSmallKills.Value = true; Settings.ClipCloseCalls.Value = true; Settings.ClipMines.Value = true; Settings.ClipSpecial.Value = true; break;
                case 1: Settings.ClipDeaths.Value = true; Settings.ClipWitness.Value = true; Settings.ClipFear.Value = true; Settings.ClipKills.Value = false; Settings.ClipIgnoreSmallKills.Value = true; Settings.ClipCloseCalls.Value = false; Settings.ClipMines.Value = true; Settings.ClipSpecial.Value = false; break;
                case 2: Settings.ClipDeaths.Value = true; Settings.ClipWitness.Value = true; Settings.ClipFear.Value = true; Settings.ClipKills.Value = true; Settings.ClipIgnoreSmallKills.Value = false; Settings.ClipCloseCalls.Value = true; Settings.ClipMines.Value = true; Settings.ClipSpecial.Value = true; break;
                case 3: Settings.ClipDeaths.Value = true; Settings.ClipWitness.Value = true; Settings.ClipFear.Value = false; Settings.ClipKills.Value = false; Settings.ClipIgnoreSmallKills.Value = true; Settings.ClipCloseCalls.Value = false; Settings.ClipMines.Value = false; Settings.ClipSpecial.Value = false; break;
            }
        }

        /// <summary>
        /// With a custom mix both arrows jump to preset 0. Otherwise they step to the neighbouring
        /// preset with wraparound, so &lt; from BEST MOMENTS gives DEATHS ONLY.
        /// </summary>
        private static void ClipPresetRow(float x, float y, float col)
        {
            int cur = CurrentClipPresetIndex();
            string label = cur >= 0 ? ClipPresetNames[cur] : "CUSTOM";
            StepperRow(x, y, col, "Clip triggers preset", "One-click preset for what gets clipped (or customize any switch below).", "PRESET · BEST MOMENTS RECOMMENDED", Ui.Gold, label, true, () => ApplyClipPreset(cur < 0 ? 0 : cur - 1), () => ApplyClipPreset(cur < 0 ? 0 : cur + 1));
        }

        /// <summary>
        /// Height of all sections: 44 per header and a 10 margin each, plus ceil(rows/2) rows of 80
        /// and 18 of padding for each open section. Six open rows give 3*80 + 18 = 258, so that
        /// section totals 312.
        /// </summary>
        private static float MeasureAccordion(List<Tuple<string, string, List<Action<float, float>>>> sections)
        {
            float h = 0f;
            foreach (var section in sections)
            {
                h += 44f; // Header height
                if (OpenAccordions.Contains(section.Item1))
                {
                    int rows = section.Item3.Count;
                    int rowsPerCol = (rows + 1) / 2;
                    h += rowsPerCol * SettingRow + 18f;
                }
                h += 10f; // Margin below
            }
            return h;
        }

        /// <summary>
        /// Draws each section's header button and, when the section is open, its rows in two
        /// columns, then returns the y just below the last section. Its increments match
        /// MeasureAccordion step for step.
        /// </summary>
        private static float RenderAccordionSections(List<Tuple<string, string, List<Action<float, float>>>> sections, float y, float w, float colW)
        {
            foreach (var section in sections)
            {
                bool isOpen = OpenAccordions.Contains(section.Item1);
                string key = section.Item1, title = section.Item2;
                var rows = section.Item3;

                // Accordion header button
                ClipButton headerBtn = Ui.MenuButton(_settingsContent, "", 14f, () => {
                    // Acts as a toggle: Remove returns false when the key was absent, and in that
                    // case the key is added.
                    if (!OpenAccordions.Remove(key)) OpenAccordions.Add(key);
                    Rebuild();
                }, filled: false, enabled: true);
                headerBtn.Normal = isOpen ? Ui.Accent(0.15f) : Ui.Surface;
                headerBtn.Hover = isOpen ? Ui.Accent(0.24f) : Ui.SurfaceHover;
                headerBtn.FrameNormal = isOpen ? Ui.Main : Ui.Line;
                headerBtn.FrameHover = Ui.Main;
                headerBtn.Apply(false);

                Ui.Place(headerBtn.Fill, 0f, y, w, 42f);
                Ui.Place(Ui.Label(headerBtn.Fill.transform, isOpen ? "[-]" : "[+]", 15f, isOpen ? Ui.Main : Ui.InkSoft, TextAlignmentOptions.MidlineLeft, false, true), 14f, 0f, 36f, 42f);
                Ui.Place(Ui.Label(headerBtn.Fill.transform, title, 14.5f, isOpen ? Ui.Main : Ui.Ink, TextAlignmentOptions.MidlineLeft, false, true), 52f, 0f, w - 240f, 42f).characterSpacing = 1.4f;
                // The header's right side shows the row count and HIDE or SHOW.
                Ui.Place(Ui.Label(headerBtn.Fill.transform, string.Format("{0} OPTIONS  ·  {1}", rows.Count, isOpen ? "HIDE" : "SHOW"), 12f, isOpen ? Ui.Main : Ui.InkSoft, TextAlignmentOptions.MidlineRight, false, true), w - 190f, 0f, 174f, 42f);

                y += 44f;

                if (isOpen)
                {
                    // The first column gets the larger half. With 5 rows, rowsPerCol is 3, so rows
                    // 0-2 go on the left and rows 3-4 on the right at x = 840 + 28, each column
                    // starting 6 below the header.
                    int rowsPerCol = (rows.Count + 1) / 2;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        bool secondCol = i >= rowsPerCol;
                        float rx = secondCol ? colW + ColGap : 0f;
                        float ry = y + 6f + (secondCol ? (i - rowsPerCol) : i) * SettingRow;
                        rows[i](rx, ry);
                    }
                    y += (rowsPerCol * SettingRow) + 18f;
                }
                y += 10f;
            }
            return y;
        }

        /// <summary>
        /// Three stacked texts on the left of a row: the name at +2, the description at +25 and the
        /// cost line at +46. The last two are cut with an ellipsis when wider than textW, which
        /// every caller sets to the row width minus the 216 control block and a 16 gap.
        /// </summary>
        private static void DrawSettingHeader(float x, float y, float textW, string label, string desc, string impact, Color impactCol)
        {
            Ui.Place(Ui.Label(_settingsContent, label, 16f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), x, y + 2f, textW, 22f);
            Ui.Place(Ui.Label(_settingsContent, desc, 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), x, y + 25f, textW, 18f).overflowMode = TextOverflowModes.Ellipsis;
            Ui.Place(Ui.Label(_settingsContent, impact, 11.5f, impactCol, TextAlignmentOptions.TopLeft, false, true), x, y + 46f, textW, 16f).overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// Boolean config row. The value is read once at build time, the click stores its inverse
        /// and then rebuilds so the label and style follow. The entry is written at once.
        /// </summary>
        private static void ToggleRow(float x, float y, float w, string label, string desc, string impact, Color impactCol, ConfigEntry<bool> entry)
        {
            DrawSettingHeader(x, y, w - ValWidth - 16f, label, desc, impact, impactCol);

            bool on = entry.Value;
            ClipButton toggleBtn = Ui.MenuButton(_settingsContent, on ? "ON" : "OFF", 15f, () => {
                entry.Value = !on;
                Rebuild();
            }, filled: false, enabled: true);
            StyleToggle(toggleBtn, on, true);
            Ui.Place(toggleBtn.Fill, x + w - ValWidth, y + 14f, ValWidth, 38f);

            Ui.Place(Ui.Panel(_settingsContent, "Div", Ui.Accent(0.08f)), x, y + SettingRow - 4f, w, 1f);
        }

        /// <summary>
        /// Integer stepper clamped to min..max, after which onChanged runs. For example, playback
        /// volume at 95 with step 5 goes to 100 and stays there, and ApplyVolume runs after each
        /// press.
        /// </summary>
        private static void NumberRow(float x, float y, float w, string label, string desc, string impact, Color impactCol, ConfigEntry<int> entry, int step, int min, int max, string unit, Action onChanged = null)
        {
            StepperRow(x, y, w, label, desc, impact, impactCol, string.Format("{0}{1}", entry.Value, unit), true, () => { entry.Value = Mathf.Max(min, entry.Value - step); onChanged?.Invoke(); }, () => { entry.Value = Mathf.Min(max, entry.Value + step); onChanged?.Invoke(); });
        }

        /// <summary>
        /// Cycles through a fixed int list. A stored value not in the list counts as index 0, while
        /// the shown text is still the stored value. For an FPS of 12 (index 2), &lt; gives 10 and
        /// &gt; gives 15, and &gt; from 15 wraps to 8.
        /// </summary>
        private static void ChoiceIntRow(float x, float y, float w, string label, string desc, string impact, Color impactCol, ConfigEntry<int> entry, int[] vals, string unit)
        {
            int idx = Array.IndexOf(vals, entry.Value);
            if (idx < 0) idx = 0;
            StepperRow(x, y, w, label, desc, impact, impactCol, string.Format("{0}{1}", entry.Value, unit), true, () => entry.Value = vals[(idx + vals.Length - 1) % vals.Length], () => entry.Value = vals[(idx + 1) % vals.Length]);
        }

        /// <summary>
        /// Cycles an enum config entry through the order of Enum.GetValues, with wraparound both
        /// ways. The format delegate turns the current value into its label.
        /// </summary>
        private static void ChoiceRow<T>(float x, float y, float w, string label, string desc, string impact, Color impactCol, ConfigEntry<T> entry, Func<T, string> format) where T : struct, Enum
        {
            T[] vals = (T[])Enum.GetValues(typeof(T));
            int idx = Array.IndexOf(vals, entry.Value);
            StepperRow(x, y, w, label, desc, impact, impactCol, format(entry.Value), true, () => entry.Value = vals[(idx + vals.Length - 1) % vals.Length], () => entry.Value = vals[(idx + 1) % vals.Length]);
        }

        /// <summary>
        /// Host version of ToggleRow. It reads a plain value and writes through set, so the button
        /// can be disabled for clients, and StyleToggle highlights ON only when editable.
        /// </summary>
        private static void HostToggleRow(float x, float y, float w, string label, string desc, string impact, Color impactCol, bool value, bool editable, Action<bool> set)
        {
            DrawSettingHeader(x, y, w - ValWidth - 16f, label, desc, impact, impactCol);

            ClipButton btn = Ui.MenuButton(_settingsContent, value ? "ON" : "OFF", 15f, () => { set(!value); Rebuild(); }, filled: false, enabled: editable);
            StyleToggle(btn, value, editable);
            Ui.Place(btn.Fill, x + w - ValWidth, y + 14f, ValWidth, 38f);
            Ui.Place(Ui.Panel(_settingsContent, "Div", Ui.Accent(0.08f)), x, y + SettingRow - 4f, w, 1f);
        }

        /// <summary>
        /// Clamped stepper whose new value goes through set. Archive capacity 480 with step 20
        /// gives 500, and a further &gt; stays at 500.
        /// </summary>
        private static void HostNumberRow(float x, float y, float w, string label, string desc, string impact, Color impactCol, int value, int step, int min, int max, string unit, bool editable, Action<int> set)
        {
            StepperRow(x, y, w, label, desc, impact, impactCol, string.Format("{0}{1}", value, unit), editable, () => set(Mathf.Max(min, value - step)), () => set(Mathf.Min(max, value + step)));
        }

        /// <summary>
        /// Enum cycle like ChoiceRow, but starting from a plain value and writing through a setter,
        /// and disabled for clients.
        /// </summary>
        private static void HostChoiceRow<T>(float x, float y, float w, string label, string desc, string impact, Color impactCol, T value, bool editable, Func<T, string> format, Action<T> set) where T : struct, Enum
        {
            T[] vals = (T[])Enum.GetValues(typeof(T));
            int idx = Array.IndexOf(vals, value);
            StepperRow(x, y, w, label, desc, impact, impactCol, format(value), editable, () => set(vals[(idx + vals.Length - 1) % vals.Length]), () => set(vals[(idx + 1) % vals.Length]));
        }

        /// <summary>
        /// Shared row with &lt; and &gt; arrows around a value box. Each arrow runs its action and
        /// then rebuilds the window, so the box shows the new value. A row that is not editable
        /// gets disabled arrows and muted colours.
        /// </summary>
        private static void StepperRow(float x, float y, float w, string label, string desc, string impact, Color impactCol, string shown, bool editable, Action down, Action up)
        {
            DrawSettingHeader(x, y, w - ValWidth - 16f, label, desc, impact, impactCol);

            float rightX = x + w - ValWidth;
            ClipButton downBtn = Ui.MenuButton(_settingsContent, "<", 16f, () => { down(); Rebuild(); }, filled: false, enabled: editable);
            Ui.Place(downBtn.Fill, rightX, y + 14f, ArrowW, 38f);
            ClipButton upBtn = Ui.MenuButton(_settingsContent, ">", 16f, () => { up(); Rebuild(); }, filled: false, enabled: editable);
            Ui.Place(upBtn.Fill, rightX + ValWidth - ArrowW, y + 14f, ArrowW, 38f);

            // The value box fills the space between the arrows: 216 - 2*34 - 8 = 140 wide, 4 units
            // from each arrow.
            float valW = ValWidth - 2f * ArrowW - 8f;
            Image val = Ui.Place(Ui.Panel(_settingsContent, "Val", Ui.Window), rightX + ArrowW + 4f, y + 14f, valW, 38f);
            Ui.Frame(val.transform, editable ? Ui.Line : Ui.Track, 1.5f);
            Ui.Stretch(Ui.Label(val.transform, shown, 14.5f, editable ? Ui.Main : Ui.InkSoft, TextAlignmentOptions.Center, false, true).rectTransform);

            Ui.Place(Ui.Panel(_settingsContent, "Div", Ui.Accent(0.08f)), x, y + SettingRow - 4f, w, 1f);
        }

        /// <summary>
        /// Rebind row. A click starts listening for this target, or cancels if it was already
        /// listening, and Tick then stores the next key pressed and rebuilds. _rebind holds one
        /// target, so starting one rebind replaces another.
        /// </summary>
        private static void KeyRow(float x, float y, float w, string label, string desc, string impact, Color impactCol, RebindTarget target, ConfigEntry<Key> entry)
        {
            DrawSettingHeader(x, y, w - ValWidth - 16f, label, desc, impact, impactCol);

            bool listening = _rebind == target;
            string shown = listening ? "PRESS A KEY..." : entry.Value.ToString().ToUpperInvariant();

            float rightX = x + w - ValWidth;
            ClipButton btn = Ui.MenuButton(_settingsContent, shown, listening ? 13f : 15f, () => {
                _rebind = listening ? RebindTarget.None : target;
                Rebuild();
            }, filled: listening);
            Ui.Place(btn.Fill, rightX, y + 14f, ValWidth, 38f);

            Ui.Place(Ui.Panel(_settingsContent, "Div", Ui.Accent(0.08f)), x, y + SettingRow - 4f, w, 1f);
        }

        /// <summary>
        /// OFF and read-only toggles keep the default button look. Only editable ON toggles get the
        /// accent fill and frame.
        /// </summary>
        private static void StyleToggle(ClipButton btn, bool on, bool editable)
        {
            if (!editable || !on) return;
            btn.Normal = Ui.Accent(0.20f); btn.Hover = Ui.Accent(0.32f);
            btn.FrameNormal = btn.FrameHover = Ui.Main; btn.Apply(false);
            if (btn.Label != null) btn.Label.color = Ui.Main;
        }

        // ---------- grids & viewer ----------

        private static void BuildMyClipsGrid()
        {
            // Clips tab grid. Crew shares of the session sit at the top of page 0, followed by one
            // page of own clips, newest first.
            float W = _body.sizeDelta.x, H = _body.sizeDelta.y;
            // Reverses the stored order, so the last stored clip is shown first. FindNeighbors
            // builds the same list, so prev and next follow the grid.
            List<ClipRecord> local = Store.Data.Clips.AsEnumerable().Reverse().ToList();
            List<CrewClip> crew = Share.VisibleCrew();

            // Pages count own clips only. At least one page exists and the saved page is clamped,
            // so 0 clips still give page 1 of 1.
            int totalPages = Mathf.Max(1, (local.Count + PerPage - 1) / PerPage);
            _page = Mathf.Clamp(_page, 0, totalPages - 1);
            List<ClipRecord> shownLocal = local.Skip(_page * PerPage).Take(PerPage).ToList();

            string dotS = Ui.Dot;
            string hintBig = string.Format("CLICK ANY CLIP TO WATCH IN CINEMA MODE WITH AUDIO  {0}  QUICK CLIP: [{1}]  {2}  GALLERY: [{3}]", dotS, Settings.ManualClipKey.Value, dotS, Settings.GalleryKey.Value);
            Ui.Place(Ui.Label(_body, hintBig, 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), 0f, 4f, W - 320f, 22f);

            // The pager appears only for more than 30 own clips.
            if (totalPages > 1) DrawPager(W, _page, totalPages, p => { _page = p; Rebuild(); });

            // The empty message shows only when both lists are empty, and its text depends on
            // whether capture is enabled.
            if (local.Count == 0 && crew.Count == 0)
            {
                Ui.Stretch(Ui.Label(_body, Settings.Enabled.Value ? string.Format("No local clips yet.\nDeaths, kills, mine blasts, close calls — or press [{0}] anytime to clip a highlight with audio!", Settings.ManualClipKey.Value) : "LannoDor is currently disabled. Open SETTINGS to turn it back on.", 20f, Ui.InkSoft, TextAlignmentOptions.Center, true, true).rectTransform);
                return;
            }

            // Cells are 284 wide with a 14 gap inside each. A width of 1708 + 14 = 1722 gives
            // floor(1722/284) = 6 columns. Rows sit 216 apart, and each card is 208 tall.
            int cell = 284, cols = Mathf.Max(1, Mathf.FloorToInt((W + 14f) / cell));
            int Rows(int count) => (count + cols - 1) / cols;
            // Crew shares show only on the first page and are not paginated.
            bool fromHost = crew.Count > 0 && _page == 0;
            // The crew block is a 30 heading plus rows*216 plus 30 for the second heading. Eight
            // crew clips in 6 columns take 2 rows, so 30 + 432 + 30 = 492.
            float crewBlock = fromHost ? 30f + Rows(crew.Count) * 216f + 30f : 0f;
            float contentH = crewBlock + Rows(shownLocal.Count) * 216f + 16f;

            RectTransform content = Scroller(_body, 0f, 36f, W, H - 36f, contentH);
            float y = 0f;
            if (fromHost)
            {
                Ui.Place(Ui.Label(content, "SHARED BY YOUR CREW (SESSION)", 14f, Ui.Main, TextAlignmentOptions.TopLeft, false, true), 0f, y + 4f, W, 20f).characterSpacing = 1.6f;
                y += 30f;
                for (int i = 0; i < crew.Count; i++)
                {
                    CrewClip cc = crew[i];
                    float cx = (i % cols) * cell, cy = y + (i / cols) * 216f;
                    // The audio badge shows when the share has an audio path or at least 17 audio
                    // bytes, the same byte test the viewer uses.
                    RectTransform f = Thumb(content, cc.Picture, cx, cy, cell - 14, 162f, cc.Name + " " + dotS + " " + cc.Caption, cc.Why, cc.HasSheet, !string.IsNullOrEmpty(cc.AudioPath) || (cc.AudioBytes != null && cc.AudioBytes.Length >= 17));
                    Click(f, cc);
                }
                y += Rows(crew.Count) * 216f;
                Ui.Place(Ui.Label(content, "YOUR SAVED CLIPS", 14f, Ui.Main, TextAlignmentOptions.TopLeft, false, true), 0f, y + 4f, W, 20f).characterSpacing = 1.6f;
                y += 30f;
            }
            for (int i = 0; i < shownLocal.Count; i++)
            {
                ClipRecord cr = shownLocal[i];
                float cx = (i % cols) * cell, cy = y + (i / cols) * 216f;
                // The caption reads like D3 · clock · moon, and the clock or moon part is left out
                // when it is an empty string.
                string cap = string.Format("D{0}{1}{2}", cr.Day, cr.Clock != "" ? " " + dotS + " " + cr.Clock : "", cr.Moon != "" ? " " + dotS + " " + cr.Moon : "");
                RectTransform card = Thumb(content, Photo.Load(cr), cx, cy, cell - 14, 162f, cap, cr.Why, Clips.Has(cr), Clips.HasAudio(cr));
                Click(card, cr);
            }
        }

        private static void BuildServerArchiveGrid()
        {
            // Archive tab grid: one page of entries in the order ServerArchive.Entries holds them.
            float W = _body.sizeDelta.x, H = _body.sizeDelta.y;
            string dotS = Ui.Dot;
            // The grid is hidden when the lobby archive is off, or for a client when browsing is
            // not allowed. The host can browse whenever the archive is on.
            if (!Settings.ActiveHost.ServerArchive || (!Store.IsHost && !Settings.ActiveHost.AllowArchiveBrowse))
            {
                Ui.Stretch(Ui.Label(_body, "Server Clip Archive is disabled by the Host.\nThe Host can enable it in the HOST SETTINGS tab.", 20f, Ui.InkSoft, TextAlignmentOptions.Center, true, true).rectTransform);
                return;
            }

            List<ArchiveEntry> all = ServerArchive.Entries;
            int totalPages = Mathf.Max(1, (all.Count + PerPage - 1) / PerPage);
            _arcPage = Mathf.Clamp(_arcPage, 0, totalPages - 1);
            List<ArchiveEntry> shown = all.Skip(_arcPage * PerPage).Take(PerPage).ToList();

            // Upload mode wording in the banner: in orbit, live, and any other mode shown as host
            // only.
            string mode = Settings.ActiveHost.ArchiveMode == ArchiveUploadMode.InOrbit ? "AUTO-UPLOADS IN ORBIT" : Settings.ActiveHost.ArchiveMode == ArchiveUploadMode.Live ? "LIVE AUTO-UPLOAD" : "HOST ONLY";
            string banner = string.Format("HOST SERVER ARCHIVE  {0}  {1} CLIP(S) ON THIS SAVE  {0}  {2}  {0}  CLICK ANY CLIP TO STREAM & WATCH", dotS, all.Count, mode);
            Ui.Place(Ui.Label(_body, banner, 14f, Ui.Cyan, TextAlignmentOptions.TopLeft, false, true), 0f, 4f, W - 320f, 22f).overflowMode = TextOverflowModes.Ellipsis;
            if (totalPages > 1) DrawPager(W, _arcPage, totalPages, p => { _arcPage = p; Rebuild(); });

            if (all.Count == 0)
            {
                Ui.Stretch(Ui.Label(_body, "No clips stored on this server save yet.\nCrew clips upload automatically (no manual Share click needed) and persist across sessions on the Host!", 20f, Ui.InkSoft, TextAlignmentOptions.Center, true, true).rectTransform);
                return;
            }

            int cell = 284, cols = Mathf.Max(1, Mathf.FloorToInt((W + 14f) / cell));
            int rows = (shown.Count + cols - 1) / cols;
            RectTransform content = Scroller(_body, 0f, 36f, W, H - 36f, rows * 216f + 16f);

            for (int i = 0; i < shown.Count; i++)
            {
                ArchiveEntry ae = shown[i];
                float cx = (i % cols) * cell, cy = (i / cols) * 216f;
                // EnsureThumb is asked for each card on every build. A null texture shows LOADING
                // on the card.
                Texture2D tex = ServerArchive.EnsureThumb(ae);
                string caption = string.Format("{0}  {1}  D{2}{3}", ae.Author, dotS, ae.Day, ae.Moon != "" ? " " + dotS + " " + ae.Moon : "");
                // Every archive card is marked as a clip.
                RectTransform card = Thumb(content, tex, cx, cy, cell - 14, 162f, caption, ae.Why, true, ae.HasAudio);
                Click(card, ae);
            }
        }

        private static void BuildViewer()
        {
            // Viewer for the selected item: a video frame with a control deck below it, and a
            // details panel on the right with actions that depend on the item's type.
            float W = _body.sizeDelta.x, H = _body.sizeDelta.y;
            string dot = Ui.Dot;

            ClipRecord own = _selected as ClipRecord;
            CrewClip crew = _selected as CrewClip;
            ArchiveEntry arc = _selected as ArchiveEntry;

            // The confirm buttons show only when the pending delete is this very object.
            bool confirm = _confirmDelete != null && _confirmDelete == _selected;
            // Neighbours are looked up once per build, and the PREV and NEXT buttons capture them.
            var neighbors = FindNeighbors(_selected);
            object prevItem = neighbors.prev, nextItem = neighbors.next;

            // The view column is 1708 - 372 - 20 = 1316 wide, and the area height is max(240, 844
            // - 78 - 12) = 754.
            float sideW = 372f, deckH = 78f, gap = 20f;
            float viewW = W - sideW - gap;
            float areaH = Mathf.Max(240f, H - deckH - 12f);

            // Standard viewer is 5:3; cinema mode uses a slightly wider layout.
            float aspect = Settings.CinemaPlayer.Value ? 1.6842105f : 1.6666666f;
            // Fits the frame inside 1316 x 754 at the chosen aspect. The standard one gives
            // min(1316, 754*1.6667 = 1256.7), so 1256.7 by 754, centred with vx about 29.7 and vy
            // 0.
            float vw = Mathf.Min(viewW, areaH * aspect), vh = vw / aspect;
            float vx = (viewW - vw) * 0.5f, vy = Mathf.Max(0f, (areaH - vh) * 0.5f);

            Image viewWin = Ui.Place(Ui.Panel(_body, "Frame", new Color(0.015f, 0.015f, 0.018f, 1f)), vx, vy, vw, vh);
            Ui.Frame(viewWin.transform, arc != null ? Ui.Cyan : Ui.Main, 1.8f);

            RectTransform vTrans = Ui.Empty(viewWin.transform, "Video");
            RawImage video = vTrans.gameObject.AddComponent<RawImage>();
            video.raycastTarget = false;
            Ui.Stretch(video.rectTransform);
            _viewerVideo = video;

            // playing becomes true only when a player started. Stills and archive clips still
            // loading leave it false.
            bool playing = false, hasStoredAudio = false;

            if (own != null)
            {
                hasStoredAudio = Clips.HasAudio(own);
                // An own clip that cannot play falls back to its saved still, and a missing
                // texture disables the image.
                playing = Clips.Play(video, own, _viewerLoop, true);
                if (!playing)
                {
                    video.texture = Photo.Load(own);
                    video.enabled = video.texture != null;
                }
            }
            else if (crew != null)
            {
                hasStoredAudio = crew.AudioBytes != null && crew.AudioBytes.Length >= 17;
                // Crew shares play from their in-memory sheet with the same loop flag. Without a
                // sheet, only their picture is shown.
                if (crew.Sheet != null) playing = Clips.Play(video, crew.Sheet, crew.Frames, crew.Columns, crew.Fps, _viewerLoop, crew.AudioBytes);
                else { video.texture = crew.Picture; video.enabled = video.texture != null; }
            }
            else if (arc != null)
            {
                hasStoredAudio = arc.HasAudio;
                // If EnsureFullLoaded does not report the clip ready, the thumbnail and a
                // streaming notice stay up, and the viewer shows the full clip only on a later
                // Rebuild.
                if (ServerArchive.EnsureFullLoaded(arc) && arc.Sheet != null)
                    playing = Clips.Play(video, arc.Sheet, arc.Frames, arc.Columns, arc.Fps, _viewerLoop, arc.AudioBytes);
                else
                {
                    video.texture = arc.Thumb; video.enabled = video.texture != null;
                    Ui.Stretch(Ui.Label(viewWin.transform, "STREAMING CLIP FROM HOST SERVER...", 22f, Ui.Cyan, TextAlignmentOptions.Center, false, true).rectTransform);
                }
            }

            // The player component exists only after a successful Play, and the current speed is
            // applied to each new player.
            _viewerPlayer = playing ? video.GetComponent<ClipPlayer>() : null;
            if (_viewerPlayer != null) _viewerPlayer.SetSpeed(_viewerSpeed);

            // Click the viewer to pause/resume.
            viewWin.raycastTarget = true;
            // Clicking the video toggles pause. The transition is None, so the frame's colour
            // never changes.
            Button viewBtn = viewWin.gameObject.AddComponent<Button>();
            viewBtn.transition = Selectable.Transition.None;
            viewBtn.onClick.AddListener(() => {
                if (_viewerPlayer != null) _viewerPlayer.SetPaused(!_viewerPlayer.Paused);
            });

            // Deck below the video: scrub bar and time on top, transport buttons below,
            // volume controls at the right of the transport row.
            var deckRT = Ui.Place(Ui.Panel(_body, "ViewerDeck", Ui.Surface), vx, vy + vh + 10f, vw, deckH).rectTransform;
            Ui.Frame(deckRT, Ui.Line, 1.5f);

            // Scrub bar: clicking or dragging it seeks by percentage.
            Image track = Ui.Place(Ui.Panel(deckRT, "ScrubTrack", Ui.Track), 12f, 10f, vw - 24f - 114f - 8f, 14f);
            Ui.Frame(track.transform, Ui.Line, 1f);
            track.raycastTarget = true;
            Image fill = Ui.Panel(track.transform, "ScrubFill", arc != null ? Ui.Cyan : Ui.Main);
            fill.raycastTarget = false;
            _viewerProgress = fill.rectTransform;
            _viewerProgress.anchorMin = Vector2.zero;
            // Starts at the player's progress, or full for a still. Tick updates it from then on.
            _viewerProgress.anchorMax = new Vector2(_viewerPlayer != null ? _viewerPlayer.Progress : 1f, 1f);
            _viewerProgress.offsetMin = _viewerProgress.offsetMax = Vector2.zero;

            // Seeking takes a 0..1 fraction. On a still there is no player, and scrubbing does
            // nothing.
            track.gameObject.AddComponent<ScrubBar>().OnScrub = frac => _viewerPlayer?.SeekNormalized(frac);

            _viewerTime = Ui.Place(Ui.Label(deckRT, _viewerPlayer != null ? string.Format("0.0s / {0:0.0}s", _viewerPlayer.PlaySeconds) : "STILL", 12.5f, Ui.InkSoft, TextAlignmentOptions.TopRight, false, true), vw - 12f - 114f, 9f, 114f, 18f);

            // Transport buttons run left to right from x 12. Each is placed at lx, which then
            // advances by the button width + 6.
            float ty = 35f, lx = 12f;

            void AddButton(string label, float bw, Action click, out TextMeshProUGUI lblRef, bool enabled = true)
            {
                ClipButton b = Ui.MenuButton(deckRT, label, 12.5f, click, false, enabled);
                Ui.Place(b.Fill, lx, ty, bw, 32f);
                lblRef = b.Label;
                lx += bw + 6f;
            }

            // PREV and NEXT are disabled at the list ends, and the other transport buttons need a
            // live player.
            AddButton("< PREV", 74f, () => { if (prevItem != null) { _selected = prevItem; _confirmDelete = null; _note = null; Rebuild(); } }, out TextMeshProUGUI _, prevItem != null);
            AddButton(_viewerPlayer != null && _viewerPlayer.Paused ? "PLAY" : "PAUSE", 76f, () => { if (_viewerPlayer != null) _viewerPlayer.SetPaused(!_viewerPlayer.Paused); }, out _viewerPauseLbl, _viewerPlayer != null);
            AddButton("REPLAY", 76f, () => { if (_viewerPlayer != null) _viewerPlayer.Restart(); }, out _, _viewerPlayer != null);
            AddButton("NEXT >", 74f, () => { if (nextItem != null) { _selected = nextItem; _confirmDelete = null; _note = null; Rebuild(); } }, out _, nextItem != null);
            // Loop and speed change in place, updating the player and the label without
            // rebuilding, so playback is not restarted.
            AddButton(_viewerLoop ? "LOOP: ON" : "LOOP: OFF", 92f, () => {
                _viewerLoop = !_viewerLoop;
                if (_viewerPlayer != null) _viewerPlayer.Loop = _viewerLoop;
                if (_viewerLoopLbl != null) _viewerLoopLbl.text = _viewerLoop ? "LOOP: ON" : "LOOP: OFF";
            }, out _viewerLoopLbl, _viewerPlayer != null);
            AddButton(string.Format("SPEED {0:0.#}x", _viewerSpeed), 98f, () => {
                // Speed cycles 1 → 1.5 → 0.5 → 1: below 0.75 goes to 1, below 1.25 goes to 1.5,
                // and anything else goes back to 0.5.
                _viewerSpeed = _viewerSpeed < 0.75f ? 1f : _viewerSpeed < 1.25f ? 1.5f : 0.5f;
                _viewerPlayer?.SetSpeed(_viewerSpeed);
                if (_viewerSpeedLbl != null) _viewerSpeedLbl.text = string.Format("SPEED {0:0.#}x", _viewerSpeed);
            }, out _viewerSpeedLbl, _viewerPlayer != null);

            // Volume strip at the right end of the transport row, shown only when it fits:
            // [M][-][ slim bar ][+]
            float volLeft = vw - 12f - 228f;
            // The strip is 228 wide and ends 12 from the deck's right edge. It is drawn only if it
            // starts at least 8 past the last button. The buttons end at lx = 12 + 490 + 6*6 =
            // 538, so with vw 1256.7 the strip starts at 1016.7 and fits.
            if (volLeft >= lx + 8)
            {
                Ui.Place(Ui.MenuButton(deckRT, "M", 12f, () => { ClipAudio.ToggleMute(); RefreshViewerVolume(); }, false, true).Fill, volLeft, ty + 3f, 28f, 26f);
                Ui.Place(Ui.MenuButton(deckRT, "-", 14f, () => AdjustViewerVolume(-10), false, true).Fill, volLeft + 33f, ty + 3f, 26f, 26f);

                Image volTrack = Ui.Place(Ui.Panel(deckRT, "VolTrack", Ui.Track), volLeft + 64f, ty + 5f, 132f, 22f);
                Ui.Frame(volTrack.transform, Ui.Line, 1f);
                volTrack.raycastTarget = true;

                Image volFill = Ui.Panel(volTrack.transform, "VolFill", Ui.Main);
                volFill.raycastTarget = false;
                _viewerVolFill = volFill.rectTransform;
                _viewerVolFill.anchorMin = Vector2.zero;
                // Placeholder 85% fill and label. RefreshViewerVolume at the end of this block
                // replaces them with the real value.
                _viewerVolFill.anchorMax = new Vector2(0.85f, 1f);
                _viewerVolFill.offsetMin = _viewerVolFill.offsetMax = Vector2.zero;

                Image volThumb = Ui.Panel(volFill.transform, "VolThumb", Ui.Ink);
                volThumb.raycastTarget = false;
                volThumb.rectTransform.anchorMin = new Vector2(1f, 0f);
                volThumb.rectTransform.anchorMax = new Vector2(1f, 1f);
                volThumb.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                volThumb.rectTransform.sizeDelta = new Vector2(4f, 4f);
                volThumb.rectTransform.anchoredPosition = Vector2.zero;

                _viewerVolLbl = Ui.Label(volTrack.transform, "VOL 85%", 11f, Ui.Ink, TextAlignmentOptions.Center, false, true);
                _viewerVolLbl.raycastTarget = false;
                Ui.Stretch(_viewerVolLbl.rectTransform);

                ScrubBar volBar = volTrack.gameObject.AddComponent<ScrubBar>();
                // Dragging the bar sets the volume from the position, so 0.42 gives 42. The wheel
                // steps by 5 in the direction of each notch.
                volBar.OnScrub = pct => SetViewerVolume(Mathf.RoundToInt(pct * 100f));
                volBar.OnWheel = dir => AdjustViewerVolume(dir * 5);

                // The + button sits at the strip's right end, 228 - 26 = 202 from volLeft.
                Ui.Place(Ui.MenuButton(deckRT, "+", 14f, () => AdjustViewerVolume(10), false, true).Fill, volLeft + 228f - 26f, ty + 3f, 26f, 26f);

                RefreshViewerVolume();
            }

            // Right panel
            float lux = viewW + gap;
            // The right panel spans the body height beside the view column, and sy is the running
            // top of its next element.
            var sideRT = Ui.Place(Ui.Panel(_body, "ViewerSide", Ui.Surface), lux, 0f, sideW, H).rectTransform;
            Ui.Frame(sideRT, Ui.Line, 1.5f);

            float pad = 18f, sw = sideW - 2 * pad, sy = 16f;
            // Adds a key/value line with the key 108 wide and the value right-aligned, then moves
            // down 24. Empty values add nothing.
            void Meta(string k, string v)
            {
                if (string.IsNullOrEmpty(v)) return;
                Ui.Place(Ui.Label(sideRT, k, 12f, Ui.InkFaint, TextAlignmentOptions.TopLeft, false, true), pad, sy, 108f, 18f).characterSpacing = 1.2f;
                Ui.Place(Ui.Label(sideRT, v, 13.5f, Ui.Ink, TextAlignmentOptions.TopRight, false, false), pad + 108f, sy - 1f, sw - 108f, 20f).overflowMode = TextOverflowModes.Ellipsis;
                sy += 24f;
            }

            Ui.Place(Ui.MenuButton(sideRT, "< BACK TO CLIPS", 13.5f, () => { _selected = null; _confirmDelete = null; _note = null; ClipAudio.Stop(); Rebuild(); }, false, true).Fill, pad, sy, 174f, 34f);
            sy += 48f;

            // The heading follows the item's type: own, crew (by name) or archive (by author).
            string headSrc = own != null ? "YOUR SUIT-CAM CLIP" : crew != null ? "SHARED BY " + crew.Name.ToUpperInvariant() : "SERVER ARCHIVE  " + dot + "  " + arc.Author.ToUpperInvariant();
            Ui.Place(Ui.Label(sideRT, headSrc, 12.5f, arc != null ? Ui.Cyan : Ui.Main, TextAlignmentOptions.TopLeft, false, true), pad, sy, sw, 18f).characterSpacing = 1.6f;
            sy += 22f;

            string why = own != null ? own.Why : crew != null ? crew.Why : arc.Why;
            if (string.IsNullOrEmpty(why)) why = "RECORDED CLIP";
            // The reason is shown in gold for SOLE SURVIVOR and in the warning colour otherwise.
            // An empty reason reads RECORDED CLIP.
            Ui.Place(Ui.Label(sideRT, why.ToUpperInvariant(), 22f, why == "SOLE SURVIVOR" ? Ui.Gold : Ui.Warn, TextAlignmentOptions.TopLeft, true, true), pad, sy, sw, 54f);
            sy += 58f;

            Ui.Place(Ui.Panel(sideRT, "Sep1", Ui.Accent(0.25f)), pad, sy, sw, 1f); sy += 12f;
            if (own != null)
            {
                Meta("DAY", string.Format("DAY {0}", own.Day));
                if (!string.IsNullOrEmpty(own.Moon)) Meta("MOON", own.Moon.ToUpperInvariant());
                if (!string.IsNullOrEmpty(own.Clock)) Meta("TIME", own.Clock.ToUpperInvariant());
            }
            else if (crew != null && !string.IsNullOrEmpty(crew.Caption)) Meta("RECORDED", crew.Caption.ToUpperInvariant());
            else if (arc != null)
            {
                Meta("DAY", string.Format("DAY {0}", arc.Day));
                if (!string.IsNullOrEmpty(arc.Moon)) Meta("MOON", arc.Moon.ToUpperInvariant());
                if (!string.IsNullOrEmpty(arc.Clock)) Meta("TIME", arc.Clock.ToUpperInvariant());
            }
            if (_viewerPlayer != null)
            {
                Meta("LENGTH", string.Format("{0:0.0}s  {1}  {2} FRAMES @ {3} FPS", _viewerPlayer.PlaySeconds, dot, _viewerPlayer.FrameCount, _viewerPlayer.Fps));
                int sr = _viewerPlayer.AudioSampleRate;
                // Shows kHz from the player's sample rate, so 16000 reads 16 kHz. With no rate, it
                // falls back to whether the item stored audio.
                Meta("AUDIO", sr > 0 ? string.Format("SYNCED  {0}  {1:0.#} kHz", dot, sr / 1000f) : (hasStoredAudio ? "SYNCED" : "NO AUDIO"));
            }
            else Meta("FORMAT", "STILL IMAGE");
            string gifPath = own != null ? Clips.GifPath(own) : null;
            // The export line appears only for own clips. It reads GIF when Clips.GifPath returns
            // a path, and still otherwise.
            if (own != null) Meta("EXPORT", gifPath != null ? "GIF READY (DISCORD)" : "JPG STILL");
            sy += 10f;
            Ui.Place(Ui.Panel(sideRT, "Sep2", Ui.Accent(0.25f)), pad, sy, sw, 1f); sy += 14f;

            // Opens the widescreen player fullscreen.
            Ui.Place(Ui.MenuButton(sideRT, "WATCH FULLSCREEN  [F]", 14f, () => ClipReel.OpenSingle(_selected), true, true).Fill, pad, sy, sw, 38f);
            sy += 46f;

            if (own != null)
            {
                // The share label, in order of priority, reads: already shared, the wait rounded
                // up (12.3 s left reads 13), crew present, or solo. It is computed once per
                // rebuild, so the countdown does not tick by itself. The button is enabled only
                // when the clip is not shared, no wait remains and crew is here.
                bool sent = Share.WasShared(own); float wl = Share.WaitLeft;
                bool crewThere = Share.CrewHere;
                string shareLabel = sent ? "SHARED WITH CREW" : wl > 0 ? string.Format("SHARE IN {0} s", Mathf.CeilToInt(wl)) : crewThere ? "SHARE WITH CREW" : "SOLO LOBBY (NO CREW)";
                // A non-null result from SendManual becomes the note. Null is taken as success and
                // shows the sent text.
                Ui.Place(Ui.MenuButton(sideRT, shareLabel, 13.5f, () => { _confirmDelete = null; string msg = Share.SendManual(own); _note = msg != null ? msg : string.Format("SENT TO CREW {0} 1 SHARE / {1:0}s", dot, 30f); Rebuild(); }, false, !sent && wl <= 0f && crewThere).Fill, pad, sy, sw, 36f);
                sy += 44f;

                // Copies the GIF path if there is one, else the photo file joined to Photo.Folder.
                // With neither, the copy button is left out.
                string copyPath = gifPath ?? (string.IsNullOrEmpty(own.File) ? null : System.IO.Path.Combine(Photo.Folder, own.File));
                if (copyPath != null)
                {
                    Ui.Place(Ui.MenuButton(sideRT, gifPath != null ? "COPY GIF PATH" : "COPY PHOTO PATH", 13.5f, () => { _confirmDelete = null; GUIUtility.systemCopyBuffer = copyPath; _note = "COPIED! PASTE IN DISCORD OR EXPLORER"; Rebuild(); }, false, true).Fill, pad, sy, sw, 36f);
                    sy += 44f;
                }

                if (confirm)
                {
                    // Final delete. The selection, note and audio are cleared before Photo.Remove
                    // runs on the captured clip.
                    ClipButton del = Ui.MenuButton(sideRT, "CONFIRM DELETE", 13f, () => { var doomed = own; _selected = null; _confirmDelete = null; _note = null; ClipAudio.Stop(); Photo.Remove(doomed); }, true, true);
                    del.Normal = Color.Lerp(Ui.Window, Ui.Warn, 0.85f); del.Hover = Ui.Warn; del.FrameNormal = del.FrameHover = Ui.Warn; del.Apply(false);
                    Ui.Place(del.Fill, pad, sy, sw - 98f, 36f);
                    Ui.Place(Ui.MenuButton(sideRT, "CANCEL", 13f, () => { _confirmDelete = null; _note = null; Rebuild(); }, false, true).Fill, pad + sw - 90f, sy, 90f, 36f);
                    sy += 44f;
                }
                else
                {
                    // The first click only arms the delete and shows a hint. On the next build the
                    // confirm row replaces this button.
                    ClipButton del = Ui.MenuButton(sideRT, "DELETE CLIP", 13.5f, () => { _confirmDelete = own; _note = "CLICK CONFIRM TO PERMANENTLY DELETE"; Rebuild(); }, false, true);
                    del.Normal = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.14f); del.Hover = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.28f);
                    del.FrameNormal = del.FrameHover = Ui.Warn; del.Apply(false);
                    if (del.Label != null) del.Label.color = Ui.Warn;
                    Ui.Place(del.Fill, pad, sy, sw, 36f);
                    sy += 44f;
                }
            }
            else if (crew != null)
            {
                bool canSave = !crew.Saved;
                // SAVE is filled and enabled only while the share is not yet saved. The note is
                // set only when SaveFromCrew reports success, but the view rebuilds either way.
                Ui.Place(Ui.MenuButton(sideRT, crew.Saved ? "SAVED ON PC" : "SAVE TO MY PC", 14f, () => { if (Photo.SaveFromCrew(crew)) _note = "SAVED TO YOUR CLIPS (+ DISCORD GIF & AUDIO)"; Rebuild(); }, canSave, canSave).Fill, pad, sy, sw, 38f);
                sy += 46f;
            }
            else if (arc != null)
            {
                // Saving an archive clip needs the full sheet loaded and no local copy yet.
                bool canSave = arc.Sheet != null && !arc.SavedLocally;
                Ui.Place(Ui.MenuButton(sideRT, arc.SavedLocally ? "SAVED ON PC" : "SAVE TO MY PC", 14f, () => { if (ServerArchive.SaveToLocal(arc)) _note = "SAVED TO YOUR CLIPS (+ DISCORD GIF & AUDIO)"; Rebuild(); }, canSave, canSave).Fill, pad, sy, sw, 38f);
                sy += 46f;
                // Only the host gets a delete for archive entries, with the same two-step confirm.
                // The final click passes the id captured at build time.
                if (Store.IsHost)
                {
                    if (confirm)
                    {
                        string id = arc.Id;
                        ClipButton del = Ui.MenuButton(sideRT, "CONFIRM DELETE", 13f, () => { _selected = null; _confirmDelete = null; _note = null; ClipAudio.Stop(); ServerArchive.HostDelete(id); }, true, true);
                        del.Normal = Color.Lerp(Ui.Window, Ui.Warn, 0.85f); del.Hover = Ui.Warn; del.FrameNormal = del.FrameHover = Ui.Warn; del.Apply(false);
                        Ui.Place(del.Fill, pad, sy, sw - 98f, 36f);
                        Ui.Place(Ui.MenuButton(sideRT, "CANCEL", 13f, () => { _confirmDelete = null; _note = null; Rebuild(); }, false, true).Fill, pad + sw - 90f, sy, 90f, 36f);
                        sy += 44f;
                    }
                    else
                    {
                        ClipButton del = Ui.MenuButton(sideRT, "DELETE FROM SERVER", 13.5f, () => { _confirmDelete = arc; _note = "CLICK CONFIRM TO REMOVE FROM SERVER ARCHIVE"; Rebuild(); }, false, true);
                        del.Normal = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.14f); del.Hover = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.28f);
                        del.FrameNormal = del.FrameHover = Ui.Warn; del.Apply(false);
                        if (del.Label != null) del.Label.color = Ui.Warn;
                        Ui.Place(del.Fill, pad, sy, sw, 36f);
                        sy += 44f;
                    }
                }
            }

            // The note sits under the last button, at the current sy.
            if (!string.IsNullOrEmpty(_note))
                Ui.Place(Ui.Label(sideRT, _note, 13f, Ui.Main, TextAlignmentOptions.TopLeft, true, true), pad, sy, sw, 38f);

            // Hotkey guide, pinned to the bottom of the panel.
            Ui.Place(Ui.Label(sideRT, "[SPACE] PLAY/PAUSE  ·  [R] REPLAY\n[A / D] PREV/NEXT  ·  [+ / -] VOL  ·  [M] MUTE", 11.5f, Ui.InkFaint, TextAlignmentOptions.TopLeft, true, false), pad, H - 46f, sw, 36f);
        }

        // Prev/next walks whatever list the clip was opened from.
        private static (object prev, object next) FindNeighbors(object current)
        {
            // Own clips use the same newest-first list as the grid, across all pages, while
            // archive and crew lists keep their stored order. An item not found gives an IndexOf
            // of -1, which makes both neighbours null.
            if (current is ClipRecord of)
            {
                List<ClipRecord> list = Store.Data.Clips.AsEnumerable().Reverse().ToList();
                int i = list.IndexOf(of);
                // At index 0, prev is null and next is list[1]. At the last index, next is null.
                return (i > 0 ? list[i - 1] : null, i >= 0 && i + 1 < list.Count ? list[i + 1] : null);
            }
            if (current is ArchiveEntry oa)
            {
                List<ArchiveEntry> all = ServerArchive.Entries;
                int i = all.IndexOf(oa);
                return (i > 0 ? all[i - 1] : null, i >= 0 && i + 1 < all.Count ? all[i + 1] : null);
            }
            if (current is CrewClip oc)
            {
                List<CrewClip> list = Share.VisibleCrew();
                int i = list.IndexOf(oc);
                return (i > 0 ? list[i - 1] : null, i >= 0 && i + 1 < list.Count ? list[i + 1] : null);
            }
            return (null, null);
        }

        // Page controls at the top right of the body.
        private static void DrawPager(float w, int page, int totalPages, Action<int> setPage)
        {
            // Pager in the top-right 300 units of the body: PREV at w-300, PAGE n / total, then
            // NEXT at w-88. The button at each end is disabled, and the target page is clamped as
            // well.
            ClipButton pb = Ui.MenuButton(_body, "< PREV", 13.5f, () => setPage(Mathf.Max(0, page - 1)), false, page > 0);
            Ui.Place(pb.Fill, w - 300f, 0f, 88f, 30f);
            Ui.Place(Ui.Label(_body, string.Format("PAGE {0} / {1}", page + 1, totalPages), 13.5f, Ui.Main, TextAlignmentOptions.Center, false, true), w - 208f, 5f, 116f, 22f);
            ClipButton nb = Ui.MenuButton(_body, "NEXT >", 13.5f, () => setPage(Mathf.Min(totalPages - 1, page + 1)), false, page < totalPages - 1);
            Ui.Place(nb.Fill, w - 88f, 0f, 88f, 30f);
        }

        private static RectTransform Thumb(Transform parent, Texture2D tex, float x, float y, float w, float h, string caption, string why, bool isClip, bool hasAudio)
        {
            // The card is h + 46 tall, with the picture inset by 3, the caption at h + 3 and the
            // reason at h + 22. With h of 162 it is 208 tall.
            Image frame = Ui.Place(Ui.Panel(parent, "Thumb", Ui.Surface), x, y, w, h + 46f);
            Ui.Frame(frame.transform, Ui.Line, 1.5f);

            RawImage pic = Ui.Place(Ui.Empty(frame.transform, "Pic").gameObject.AddComponent<RawImage>(), 3f, 3f, w - 6f, h - 6f);
            pic.texture = tex;
            pic.enabled = tex != null;
            pic.raycastTarget = false;
            // A missing texture shows LOADING in place of the picture.
            if (tex == null) Ui.Stretch(Ui.Label(frame.transform, "LOADING...", 12f, Ui.InkFaint, TextAlignmentOptions.Center, false, true).rectTransform);

            // The CLIP badge goes at the top right and the AUDIO badge at the top left.
            if (isClip)
            {
                Image tag = Ui.Place(Ui.Panel(frame.transform, "Tag", new Color(0f, 0f, 0f, 0.78f)), w - 58f, 8f, 50f, 20f);
                Ui.Frame(tag.transform, Ui.Main, 1f);
                Ui.Stretch(Ui.Label(tag.transform, "CLIP", 11f, Ui.Main, TextAlignmentOptions.Center, false, true).rectTransform);
            }
            if (hasAudio)
            {
                Image atag = Ui.Place(Ui.Panel(frame.transform, "AudioTag", new Color(0f, 0f, 0f, 0.78f)), 8f, 8f, 56f, 20f);
                Ui.Frame(atag.transform, Ui.Good, 1f);
                Ui.Stretch(Ui.Label(atag.transform, "AUDIO", 10.5f, Ui.Good, TextAlignmentOptions.Center, false, true).rectTransform);
            }

            Ui.Place(Ui.Label(frame.transform, caption ?? "", 12.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 8f, h + 3f, w - 16f, 18f).overflowMode = TextOverflowModes.Ellipsis;
            Ui.Place(Ui.Label(frame.transform, why ?? "", 13f, why == "SOLE SURVIVOR" ? Ui.Gold : Ui.Warn, TextAlignmentOptions.TopLeft, false, true), 8f, h + 22f, w - 16f, 19f).overflowMode = TextOverflowModes.Ellipsis;
            return frame.rectTransform;
        }

        // Clicking a card opens it in the viewer.
        private static void Click(RectTransform frame, object item)
        {
            // The card background must take raycasts for the Button to get clicks. A click opens
            // the item in the viewer and clears the pending delete and the note.
            Image img = frame.GetComponent<Image>();
            if (img != null) img.raycastTarget = true;
            Button btn = frame.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() => { _selected = item; _confirmDelete = null; _note = null; Rebuild(); });
        }

        // ---------- scrollable lists ----------

        // A clipped viewport with a tall content strip, scrolled with the mouse wheel.
        private static RectTransform Scroller(Transform parent, float x, float y, float w, float h, float contentH)
        {
            // Returns the content strip that callers draw into. Its anchored y is the scroll
            // offset that Rebuild saves for the settings tabs.
            RectTransform outer = Ui.Place(Ui.Empty(parent, "Scroll"), x, y, w, h);
            ScrollRect scroll = outer.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 0f;   // our own wheel handler scrolls instead
            scroll.inertia = false;
            // Clamped movement keeps the content from moving past either end.
            scroll.movementType = ScrollRect.MovementType.Clamped;

            RectTransform viewport = Ui.Empty(outer, "Viewport");
            Ui.Stretch(viewport);
            // RectMask2D clips the children to the viewport. The nearly invisible Image gives the
            // viewport a raycast target, so the wheel handler gets events over empty space too.
            viewport.gameObject.AddComponent<RectMask2D>();
            Image vpImg = viewport.gameObject.AddComponent<Image>();
            vpImg.color = new Color(0f, 0f, 0f, 0.001f);
            vpImg.raycastTarget = true;

            RectTransform content = Ui.Empty(viewport, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            // Content is anchored at the top left and is at least as tall as the viewport, so
            // short lists start at the top.
            content.sizeDelta = new Vector2(0f, Mathf.Max(h, contentH));
            content.anchoredPosition = Vector2.zero;

            scroll.viewport = viewport;
            scroll.content = content;

            // GalleryWheel is given the content to move in place of the ScrollRect's own wheel
            // scrolling.
            GalleryWheel wheel = viewport.gameObject.AddComponent<GalleryWheel>();
            wheel.Content = content;
            return content;
        }
    }
}
