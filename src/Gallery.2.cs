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

namespace LannoDor;

// Full-screen menu on the shared Ui (hardware cursor; scroll areas with a viewport mask).
// CLIPS grid with tags; YOUR CLIP controls (DELETE→CONFIRM, SHARE WITH CREW, COPY GIF PATH).
// CREW clips open with SAVE CLIP.
internal static partial class Gallery
{
    private const float WinW = 1520f, WinH = 920f, Pad = 28f;
    private const float SettingRow = 62f;
    private const float ValWidth = 200f, ArrowW = 34f, ColGap = 28f;
    /// <summary>
    /// Own clips per page; crew clips are not counted.
    /// </summary>
    private const int PerPage = 36;

    private static Canvas _canvas;
    private static RectTransform _body, _headerRow, _settingsContent;
    private static bool _open, _inSettings, _rebindingKey;
    /// <summary>
    /// Either a ClipRecord or a CrewClip; null shows the grid.
    /// </summary>
    private static object _selected;
    private static ClipRecord _confirmDeleteClip;
    private static string _note;
    private static int _page;
    private static float _settingsScrollY;

    /// <summary>
    /// Also reads closed if the canvas was deactivated by another path while _open is still set.
    /// </summary>
    internal static bool IsOpen => _open && _canvas != null && _canvas.gameObject.activeSelf;

    internal static void Tick()
    {
        // The reel and the gallery never run together. While the reel is open, no gallery key is
        // handled.
        if (ClipReel.IsOpen) return;
        var player = Store.LocalPlayer;
        // Without a local player the gallery is hidden, but the cursor and the quick menu flag are
        // left alone.
        if (player == null) { if (_open) CloseImmediate(); return; }
        var key = Keyboard.current;
        if (key == null) return;

        // While rebinding, every key press is captured, so Escape cancels the rebind instead of
        // closing the gallery. The mouse click that starts a rebind is not a key, so it is never
        // captured.
        if (IsOpen && _rebindingKey)
        {
            if (key.escapeKey.wasPressedThisFrame) { _rebindingKey = false; Rebuild(); return; }
            foreach (var control in key.allKeys)
                if (control != null && control.wasPressedThisFrame && control.keyCode != Key.None)
                {
                    Settings.GalleryKey.Value = control.keyCode;
                    _rebindingKey = false;
                    Rebuild();
                    // Returning here keeps the newly bound key from also toggling the gallery in
                    // this same frame, because the hotkey check below would see it as pressed.
                    return;
                }
            return;
        }
        if (IsOpen && key.escapeKey.wasPressedThisFrame) { Close(); return; }

        var gKey = Settings.GalleryKey.Value;
        // Key.None means unbound, so the hotkey never toggles the gallery then.
        if (gKey != Key.None && key[gKey].wasPressedThisFrame)
        {
            if (IsOpen) Close();
            else if (!player.inTerminalMenu && !player.isTypingChat) Open();
        }
    }

    internal static void Open()
    {
        // Mutually exclusive with the clip reel; the game's quick menu is closed
        // before the gallery takes over.
        if (ClipReel.IsOpen) ClipReel.HideLocal();
        EnsureBuilt();
        var player = Store.LocalPlayer;
        if (player != null && player.quickMenuManager != null)
        {
            if (player.quickMenuManager.isMenuOpen
                && player.quickMenuManager.menuContainer != null
                && player.quickMenuManager.menuContainer.activeSelf)
                player.quickMenuManager.CloseQuickMenu();   // close the vanilla quick menu
            // Marks the game's quick menu as open while the gallery shows; Close clears it.
            player.quickMenuManager.isMenuOpen = true;
        }
        _open = true;
        _inSettings = false;
        _rebindingKey = false;
        _selected = null;
        _note = null;
        _settingsScrollY = 0f;
        _canvas.gameObject.SetActive(true);
        Cursor.lockState = CursorLockMode.None;   // release for the whole menu
        Cursor.visible = true;
        Rebuild();
    }

    internal static void Close()
    {
        _open = false;
        _inSettings = false;
        _rebindingKey = false;
        _selected = null;
        _note = null;
        if (_canvas != null) _canvas.gameObject.SetActive(false);
        var player = Store.LocalPlayer;
        if (player != null && player.quickMenuManager != null) player.quickMenuManager.isMenuOpen = false;
        Cursor.lockState = CursorLockMode.Locked;   // back to gameplay
        Cursor.visible = false;
    }

    /// <summary>
    /// Hides the canvas and clears state only. Unlike Close, it leaves the cursor, the quick menu
    /// flag and _note as they are. Used when there is no local player and when the reel takes over.
    /// </summary>
    internal static void CloseImmediate()
    {
        _open = false;
        _inSettings = false;
        _rebindingKey = false;
        _selected = null;
        if (_canvas != null) _canvas.gameObject.SetActive(false);
    }

    // Re-render the current page if the gallery is open.
    internal static void Refresh()
    {
        if (IsOpen) Rebuild();
    }

    private static void EnsureBuilt()
    {
        if (_canvas != null) return;
        Ui.Prepare();
        _canvas = Ui.Canvas("LannoDor Gallery", 92);
        // Built once and kept across scene loads; EnsureBuilt returns early after that.
        UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);

        // dim backdrop that blocks clicks to the game behind the window
        var shade = Ui.Panel(_canvas.transform, "Shade", new Color(0f, 0f, 0f, 0.86f));
        // Blocks clicks so nothing behind the window reacts.
        shade.raycastTarget = true;
        Ui.Stretch(shade.rectTransform);

        var window = Ui.Empty(Ui.Root(_canvas.transform, "Root"), "Window");
        window.pivot = window.anchorMax = window.anchorMin = new Vector2(0.5f, 0.5f);
        window.sizeDelta = new Vector2(WinW, WinH);
        window.anchoredPosition = Vector2.zero;
        Ui.Stretch(Ui.Panel(window, "Bg", Ui.Window).rectTransform);
        Ui.Frame(window, Ui.Main, 2f);

        _headerRow = Ui.Place(Ui.Empty(window, "Header"), Pad, 18f, WinW - Pad * 2f, 44f);
        Ui.Place(Ui.Panel(window, "Line", Ui.Accent(0.30f)), Pad, 68f, WinW - Pad * 2f, 1f);
        // The body spans y 82 to 892, leaving the 28 pad below.
        _body = Ui.Place(Ui.Empty(window, "Body"), Pad, 82f, WinW - Pad * 2f, WinH - 110f);
    }

    private static void Clear(RectTransform t)
    {
        for (int i = t.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
    }

    // Rebuild header tabs + current page contents.
    private static void Rebuild()
    {
        if (_canvas == null) return;
        // Read the scroll offset before the old content is cleared, so changing a setting keeps
        // the page where it was. The reference is dropped right after so a stale rect is never
        // read on the next pass.
        if (_inSettings && _settingsContent != null) _settingsScrollY = _settingsContent.anchoredPosition.y;
        _settingsContent = null;
        Clear(_headerRow);
        Clear(_body);

        // rx starts at the right edge and moves left, so the first button added is the rightmost.
        float hw = _headerRow.sizeDelta.x, rx = hw;
        string d = Ui.Dot;
        var title = _inSettings ? "LANNODOR  " + d + "  SETTINGS"
                                : $"LANNODOR  {d}  {Store.Data.Clips.Count} / {Settings.ClipsKept.Value} SAVED";
        var titleLabel = Ui.Place(Ui.Label(_headerRow, title, 24f, Ui.Main), 0f, 6f, 700f, 32f);
        titleLabel.characterSpacing = 3f;
        void RightBtn(string label, float w, Action onClick, bool filled = false)
        {
            rx -= w;
            Ui.Place(Ui.MenuButton(_headerRow, label, 14f, onClick, filled).Fill, rx, 2f, w, 38f);
            rx -= 10f;
        }
        RightBtn("CLOSE [ESC]", 136f, Close);
        RightBtn(_inSettings ? "CLIPS" : "SETTINGS", 124f, () =>
        {
            _inSettings = !_inSettings;
            _rebindingKey = false;
            _selected = null;
            _note = null;
            // Leaving settings forgets the scroll offset, so the next visit starts at the top.
            if (!_inSettings) _settingsScrollY = 0f;
            Rebuild();
        }, _inSettings);
        if (DayClips.Clips.Count > 0)
            RightBtn(Store.IsHost && Share.CrewHere ? "PLAY CREW REEL" : "REPLAY TODAY'S REEL", 210f,
                () => { CloseImmediate(); ClipReel.OpenLocal(0); }, filled: true);

        // Settings takes priority over an open clip, and an open clip over the grid.
        if (_inSettings) { BuildSettings(); return; }
        if (_selected != null) { BuildViewer(); return; }
        BuildGrid();
    }

    // ---------- settings ----------

    private static void BuildSettings()
    {
        float w = _body.sizeDelta.x, fh = _body.sizeDelta.y, colW = (w - ColGap) / 2f;
        // Rows per column, rounded up: 10 rows give 5, and 9 rows also give 5.
        int Half(int n) => (n + 1) / 2;

        var play = new List<Action<float, float>>
        {
            (x, y) => ToggleRow(x, y, colW, "Enabled", "Master switch for automatic suit-cam clip recording.", Settings.Enabled),
            (x, y) => ToggleRow(x, y, colW, "End-of-day clip reel", "Plays the crew's day clips together in orbit (Content Warning style).", Settings.ClipReel),
            (x, y) => NumberRow(x, y, colW, "Reel start delay", "Seconds to wait in orbit before starting the reel (solo uses half).", Settings.ReelDelay, 1, 1, 8, " s"),
            (x, y) => NumberRow(x, y, colW, "End-of-clip pause", "Seconds to hold the last frame before moving to next clip or closing.", Settings.ReelPause, 1, 0, 4, " s"),
            (x, y) => ToggleRow(x, y, colW, "Kick from terminal", "Cleanly exits the Terminal when the reel starts so everyone watches together.", Settings.ReelKickTerminal),
            (x, y) => ChoiceRow(x, y, colW, "Death camera", "First person (head cam + flying gib), third person hold, or vanilla.", Settings.DeathCamera,
                v => v == DeathCamMode.ThirdPerson ? "THIRD PERSON" : v == DeathCamMode.FirstPerson ? "FIRST PERSON" : "VANILLA"),
            (x, y) => ToggleRow(x, y, colW, "Share day clips", "Automatically sends your best clips from each day to the crew reel.", Settings.ShareDayClips),
            (x, y) => NumberRow(x, y, colW, "Max clips per player", "How many of your clips can join each day's crew reel (1 to 4).", Settings.DayClipsPerPlayer, 1, 1, 4, ""),
            (x, y) => ToggleRow(x, y, colW, "Crew clips", "Shows clips your crewmates share with you.", Settings.CrewClips),
            (x, y) => KeyRow(x, y, colW, "Gallery key", "Hotkey to open or close this Clips Gallery (ESC cancels rebind)."),
        };
        var save = new List<Action<float, float>>
        {
            (x, y) => NumberRow(x, y, colW, "Clips kept", "Maximum clips & GIFs kept on your PC (10 to 1000). Oldest go first.", Settings.ClipsKept, 10, 10, 1000, ""),
            (x, y) => ToggleRow(x, y, colW, "Save GIF files", "Also writes an animated .gif copy in LannoDor/clips for sharing.", Settings.SaveGif),
            (x, y) => ToggleRow(x, y, colW, "Discord GIF size", "ON: 480x288 Discord size. OFF: compact 240x144. Zero online impact.", Settings.BigGif),
            (x, y) => ToggleRow(x, y, colW, "Clip on death", "Record your deaths with a +1 s post-death ragdoll/head-cam tail.", Settings.ClipDeaths),
            (x, y) => ToggleRow(x, y, colW, "Clip witnessed deaths", "Record when you see a crewmate die nearby (SAW [NAME] DIE).", Settings.ClipWitness),
            (x, y) => ToggleRow(x, y, colW, "Clip monster kills", "Record when you kill a monster (KILLED [MONSTER]).", Settings.ClipKills),
            (x, y) => ToggleRow(x, y, colW, "Clip close calls & falls", "Record surviving <=20 HP hits and hard landings.", Settings.ClipCloseCalls),
            (x, y) => ToggleRow(x, y, colW, "Clip mine blasts", "Record surviving a nearby landmine explosion.", Settings.ClipMines),
            (x, y) => ToggleRow(x, y, colW, "Clip apparatus & clutch", "Record pulling the Apparatus and Sole Survivor lift-offs.", Settings.ClipSpecial),
        };
        // Must follow the y0 steps below: section header 40, rows, 24 gap, header 40, rows, then
        // 36 for the footer (10 gap plus a 20 label). With 10 and 9 rows: 40 + 5*62 + 24 + 40 +
        // 5*62 + 36 = 760, which fits the 810 body, so nothing scrolls.
        float contentH = 40f + Half(play.Count) * SettingRow + 24f + 40f + Half(save.Count) * SettingRow + 36f;
        _settingsContent = Scroller(_body, 0f, 0f, w, fh, contentH);

        float y0 = 0f;
        Section(_settingsContent, "PLAYBACK & REEL  " + Ui.Dot + "  HOW CLIPS SHOW AND PLAY", y0, w);
        y0 += 40f;
        PlaceColumns(play, y0, colW);
        y0 += Half(play.Count) * SettingRow + 24f;
        Section(_settingsContent, "SAVING & TRIGGERS  " + Ui.Dot + "  WHAT CLIPS SAVE", y0, w);
        y0 += 40f;
        PlaceColumns(save, y0, colW);
        y0 += Half(save.Count) * SettingRow + 10f;

        Ui.Place(Ui.Label(_settingsContent, "Changes save automatically to BepInEx/config/lannodor.cfg (also compatible with LethalConfig).", 13f, Ui.InkFaint), 0f, y0, w, 20f);

        // Clamp the restored offset to the current content; it is 0 when the content fits.
        float maxS = Mathf.Max(0f, contentH - fh);
        _settingsContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(_settingsScrollY, 0f, maxS));
    }

    // Row i fills the left column, then the right - so both columns read top to bottom.
    private static void PlaceColumns(List<Action<float, float>> rows, float startY, float colW)
    {
        // With 9 rows the left column gets 5 and the right gets 4. Row 5 starts the right column
        // at its top.
        int half = (rows.Count + 1) / 2;
        for (int i = 0; i < rows.Count; i++)
        {
            bool right = i >= half;
            rows[i](right ? colW + ColGap : 0f, startY + (right ? i - half : i) * SettingRow);
        }
    }

    private static void Section(Transform parent, string title, float y, float w)
    {
        var header = Ui.Place(Ui.Label(parent, title, 15f, Ui.Main), 0f, y, w, 22f);
        header.characterSpacing = 3f;
        Ui.Place(Ui.Panel(parent, "SecLine", Ui.Line), 0f, y + 28f, w, 2f);
    }

    private static void ToggleRow(float x, float y, float w, string label, string desc, ConfigEntry<bool> entry)
    {
        float labelW = w - ValWidth - 14f;
        Ui.Place(Ui.Label(_settingsContent, label, 16f, Ui.Ink), x, y + 4f, labelW, 22f);
        Ui.Place(Ui.Label(_settingsContent, desc, 12f, Ui.InkSoft), x, y + 28f, labelW, 18f).overflowMode = TextOverflowModes.Ellipsis;
        bool on = entry.Value;
        // The captured value is fixed at build time. This works because every click rebuilds the
        // row.
        var btn = Ui.MenuButton(_settingsContent, on ? "ON" : "OFF", 15f, () => { entry.Value = !on; Rebuild(); });
        if (on)
        {
            btn.Normal = Ui.Accent(0.18f); btn.Hover = Ui.Accent(0.32f);
            btn.FrameNormal = btn.FrameHover = Ui.Main;
            btn.Apply();
            var t = btn.Fill.GetComponentInChildren<TMP_Text>();
            if (t != null) t.color = Ui.Main;
        }
        Ui.Place(btn.Fill, x + w - ValWidth, y + 10f, ValWidth, ArrowW);
        Ui.Place(Ui.Panel(_settingsContent, "Div", Ui.Accent(0.08f)), x, y + SettingRow - 4f, w, 1f);
    }

    /// <summary>
    /// The range is enforced only when stepping. A config value outside it shows as is until a
    /// button is pressed. Example for Clips kept: 995 steps up to 1000, and 15 steps down to 10.
    /// </summary>
    private static void NumberRow(float x, float y, float w, string label, string desc, ConfigEntry<int> entry, int step, int min, int max, string unit)
        => StepperRow(x, y, w, label, desc, $"{entry.Value}{unit}", () => entry.Value = Mathf.Max(min, entry.Value - step), () => entry.Value = Mathf.Min(max, entry.Value + step));

    private static void ChoiceRow<T>(float x, float y, float w, string label, string desc, ConfigEntry<T> entry, Func<T, string> format) where T : struct, Enum
    {
        T[] vals = (T[])Enum.GetValues(typeof(T));
        // IndexOf gives -1 for a value not in the enum. In that case "<" picks the second-to-last
        // value and ">" the first. Adding Length before the modulo makes index 0 wrap to the last
        // value instead of going negative.
        int idx = Array.IndexOf(vals, entry.Value);
        StepperRow(x, y, w, label, desc, format(entry.Value),
            () => entry.Value = vals[(idx + vals.Length - 1) % vals.Length],
            () => entry.Value = vals[(idx + 1) % vals.Length]);
    }

    private static void StepperRow(float x, float y, float w, string label, string desc, string shown, Action down, Action up)
    {
        float labelW = w - ValWidth - 14f;
        Ui.Place(Ui.Label(_settingsContent, label, 16f, Ui.Ink), x, y + 4f, labelW, 22f);
        Ui.Place(Ui.Label(_settingsContent, desc, 12f, Ui.InkSoft), x, y + 28f, labelW, 18f).overflowMode = TextOverflowModes.Ellipsis;
        float bx = x + w - ValWidth;
        Ui.Place(Ui.MenuButton(_settingsContent, "<", 16f, () => { down(); Rebuild(); }).Fill, bx, y + 10f, ArrowW, ArrowW);
        Ui.Place(Ui.MenuButton(_settingsContent, ">", 16f, () => { up(); Rebuild(); }).Fill, bx + ValWidth - ArrowW, y + 10f, ArrowW, ArrowW);
        // 200 - 2*34 - 8 = 124, so the value box sits 4 px in from each arrow.
        float valW = ValWidth - ArrowW * 2f - 8f;
        var val = Ui.Place(Ui.Panel(_settingsContent, "Val", Ui.Window), bx + ArrowW + 4f, y + 10f, valW, ArrowW);
        Ui.Frame(val.transform, Ui.Line, 1f);
        Ui.Stretch(Ui.Label(val.transform, shown, 14f, Ui.Main, TextAlignmentOptions.Center).rectTransform);
        Ui.Place(Ui.Panel(_settingsContent, "Div", Ui.Accent(0.08f)), x, y + SettingRow - 4f, w, 1f);
    }

    private static void KeyRow(float x, float y, float w, string label, string desc)
    {
        float labelW = w - ValWidth - 14f;
        Ui.Place(Ui.Label(_settingsContent, label, 16f, Ui.Ink), x, y + 4f, labelW, 22f);
        Ui.Place(Ui.Label(_settingsContent, desc, 12f, Ui.InkSoft), x, y + 28f, labelW, 18f).overflowMode = TextOverflowModes.Ellipsis;
        string shown = _rebindingKey ? "PRESS A KEY..." : Settings.GalleryKey.Value.ToString().ToUpperInvariant();
        Ui.Place(Ui.MenuButton(_settingsContent, shown, _rebindingKey ? 13f : 15f,
            () => { _rebindingKey = !_rebindingKey; Rebuild(); }, _rebindingKey).Fill,
            x + w - ValWidth, y + 10f, ValWidth, ArrowW);
        Ui.Place(Ui.Panel(_settingsContent, "Div", Ui.Accent(0.08f)), x, y + SettingRow - 4f, w, 1f);
    }

    // ---------- gallery grid ----------

    private static void BuildGrid()
    {
        float w = _body.sizeDelta.x, fh = _body.sizeDelta.y;
        var own = Store.Data.Clips.AsEnumerable().Reverse().ToList();   // newest first
        var crew = Share.Crew;
        // There is always at least one page, so the clamp below has a valid range when there are
        // no own clips. 36 clips make 1 page, and 37 make 2.
        int totalPages = Mathf.Max(1, (own.Count + PerPage - 1) / PerPage);
        // _page survives closing, reopening and deletions, so it is clamped to the pages that
        // exist now.
        _page = Mathf.Clamp(_page, 0, totalPages - 1);
        var pageOwn = own.Skip(_page * PerPage).Take(PerPage).ToList();

        string d = Ui.Dot;
        var hint = Ui.Place(Ui.Label(_body,
            $"CLICK ANY CLIP TO PLAY, SHARE OR COPY ITS GIF PATH  {d}  KEY: [{Settings.GalleryKey.Value}]", 14f, Ui.InkSoft), 0f, 4f, w - 310f, 22f);
        hint.characterSpacing = 2f;

        if (totalPages > 1)
        {
            Ui.Place(Ui.MenuButton(_body, "< PREV", 13f, () => { _page = Mathf.Max(0, _page - 1); Rebuild(); }, enabled: _page > 0).Fill,
                w - 290f, 0f, 84f, 28f);
            Ui.Place(Ui.Label(_body, $"PAGE {_page + 1} / {totalPages}", 13f, Ui.Main, TextAlignmentOptions.Center), w - 202f, 4f, 114f, 20f);
            Ui.Place(Ui.MenuButton(_body, "NEXT >", 13f,
                () => { _page = Mathf.Min(totalPages - 1, _page + 1); Rebuild(); }, enabled: _page < totalPages - 1).Fill,
                w - 84f, 0f, 84f, 28f);
        }

        // The empty message shows only when both lists are empty. Crew clips alone still get the
        // grid.
        if (own.Count == 0 && crew.Count == 0)
        {
            Ui.Stretch(Ui.Label(_body, Settings.Enabled.Value
                ? "No clips yet.\nDeaths, witnessed crewmate deaths, monster kills, mine blasts and close calls are captured automatically."
                : "LannoDor is currently disabled. Click SETTINGS above to turn it back on.", 20f, Ui.InkSoft, TextAlignmentOptions.Center, true).rectTransform);
            return;
        }

        // Each cell is 240 wide plus a 12 gap, and adding 12 allows for no gap after the last
        // column. For the 1464-wide body: (1464 + 12) / 252 = 5.86, so 5 columns.
        int cols = Mathf.Max(1, Mathf.FloorToInt((w + 12f) / 252f));
        int Rows(int n) => (n + cols - 1) / cols;
        // Crew clips are not paged. They show only above the first page of own clips.
        bool showCrew = crew.Count > 0 && _page == 0;
        // Rows are 194 tall: a 188 thumbnail (144 picture plus 44 caption) and a 6 gap. Example: a
        // full page of 36 own clips in 5 columns is 8 rows, so 8*194 + 16 = 1568.
        float contentH = (showCrew ? 28f + Rows(crew.Count) * 194f + 28f : 0f) + Rows(pageOwn.Count) * 194f + 16f;
        var content = Scroller(_body, 0f, 36f, w, fh - 36f, contentH);

        float y0 = 0f;
        if (showCrew)
        {
            var hCrew = Ui.Place(Ui.Label(content, "SHARED BY YOUR CREW", 13f, Ui.Main), 0f, y0 + 4f, w, 18f);
            hCrew.characterSpacing = 4f;
            y0 += 28f;
            for (int i = 0; i < crew.Count; i++)
            {
                var sc = crew[i];
                Click(Thumb(content, sc.Picture, (i % cols) * 252f, y0 + (i / cols) * 194f, 240f, 144f, sc.Name + " " + d + " " + sc.Caption, sc.Why, sc.Sheet != null),
                    sc);
            }
            y0 += Rows(crew.Count) * 194f;

            var hOwn = Ui.Place(Ui.Label(content, "YOUR CLIPS", 13f, Ui.Main), 0f, y0 + 4f, w, 18f);
            hOwn.characterSpacing = 4f;
            y0 += 28f;
        }
        for (int i = 0; i < pageOwn.Count; i++)
        {
            var cr = pageOwn[i];
            string cap = $"D{cr.Day}{(cr.Clock != "" ? " " + d + " " + cr.Clock : "")}{(cr.Moon != "" ? " " + d + " " + cr.Moon : "")}";
            Click(Thumb(content, Photo.Load(cr), (i % cols) * 252f, y0 + (i / cols) * 194f, 240f, 144f, cap, cr.Why, Clips.Has(cr)), cr);
        }
    }

    // ---------- fullscreen viewer ----------

    private static void BuildViewer()
    {
        float w = _body.sizeDelta.x, fh = _body.sizeDelta.y;
        string d = Ui.Dot;
        var own = _selected as ClipRecord;
        var crew = _selected as CrewClip;
        // Confirm state is tied to one clip by reference, so opening a different clip never shows
        // CONFIRM DELETE.
        bool confirmingDelete = own != null && _confirmDeleteClip == own;

        Ui.Place(Ui.MenuButton(_body, "< BACK", 15f, () => { _selected = null; _confirmDeleteClip = null; _note = null; Rebuild(); }).Fill,
            0f, 0f, 120f, 36f);
        string who = crew != null ? "SHARED BY " + crew.Name : "YOUR CLIP";
        var whoLabel = Ui.Place(Ui.Label(_body, who, 16f, Ui.Main), 128f + 8f, 8f, 420f, 24f);
        whoLabel.characterSpacing = 3f;

        // buttons laid out right-to-left
        float rx = w;
        ClipButton Btn(string label, float bw, Action onClick, bool filled = false, bool enabled = true)
        {
            rx -= bw;
            var b = Ui.MenuButton(_body, label, 14f, onClick, filled, enabled);
            Ui.Place(b.Fill, rx, 0f, bw, 36f);
            rx -= 10f;
            return b;
        }
        if (own != null)
        {
            if (confirmingDelete)
            {
                var warnBtn = Btn("CONFIRM DELETE", 180f, () => { var uncommit = own; _selected = null; _confirmDeleteClip = null; _note = null; Photo.Remove(uncommit); }, filled: true);
                warnBtn.Normal = UnityEngine.Color.Lerp(Ui.Window, Ui.Warn, 0.85f); warnBtn.Hover = Ui.Warn;
                warnBtn.FrameNormal = warnBtn.FrameHover = Ui.Warn;
                warnBtn.Apply();
                Btn("CANCEL", 104f, () => { _confirmDeleteClip = null; _note = null; Rebuild(); });
            }
            else
            {
                var del = Btn("DELETE", 104f, () => { _confirmDeleteClip = own; _note = "CLICK CONFIRM TO PERMANENTLY DELETE THIS CLIP"; Rebuild(); });
                del.Normal = new UnityEngine.Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.14f);
                del.Hover = new UnityEngine.Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.28f);
                del.FrameNormal = del.FrameHover = Ui.Warn;
                del.Apply();
                var delT = del.Fill.GetComponentInChildren<TMP_Text>();
                if (delT != null) delT.color = Ui.Warn;
            }
            bool shared = Share.WasShared(own);
            float wait = Share.WaitLeft;
            // Sharing needs all three: not yet shared, cooldown over, and a crewmate present. The
            // label checks them in that order.
            bool canShare = !shared && wait <= 0f && Share.CrewHere;
            string label = shared ? "SHARED"
                : wait > 0f ? $"SHARE IN {Mathf.CeilToInt(wait)} s"
                : Share.CrewHere ? "SHARE WITH CREW" : "NO CREW ONLINE";
            Btn(label, 210f, () =>
            {
                _confirmDeleteClip = null;
                string err = Share.SendManual(own);
                // A non-null result is shown as the error text. Null means the clip was sent.
                _note = err != null ? err : $"SENT TO YOUR CREW {d} 1 SHARE EVERY 30 s";
                Rebuild();
            }, filled: canShare, enabled: canShare);
            // a GIF path, or the photo path if no GIF exists yet
            string gif = Clips.GifPath(own);
            // With neither a GIF nor a photo file name there is nothing to copy, and the button is
            // left out.
            string gifPath = gif ?? (!string.IsNullOrEmpty(own.File) ? System.IO.Path.Combine(Photo.Folder, own.File) : null);
            if (gifPath != null)
                Btn(gif != null ? "COPY GIF PATH" : "COPY PHOTO PATH", 180f, () =>
                {
                    _confirmDeleteClip = null;
                    GUIUtility.systemCopyBuffer = gifPath;
                    _note = "PATH COPIED " + d + " PASTE IN FILE EXPLORER OR DISCORD UPLOAD";
                    Rebuild();
                });
        }
        else if (crew != null)
            Btn(crew.Saved ? "SAVED" : "SAVE CLIP", 180f, () =>
            {
                // The note changes only on success. A failed save keeps the previous note.
                if (Photo.SaveFromCrew(crew)) _note = "SAVED TO YOUR CLIPS (+ DISCORD GIF)";
                Rebuild();
            }, filled: !crew.Saved, enabled: !crew.Saved);

        // 5:3 frame fit into the space below the buttons, centered horizontally.
        float avail = fh - 122f;
        // Example with the 1464x810 body: avail = 688, and 688*5/3 = 1146.7 is narrower than 1464.
        // So the frame is 1146.7x688 at x 158.7. The info line below sits at 748, and the GIF or
        // note line ends at 794, inside 810. The 122 covers the 50 top offset plus room for those
        // lines.
        float vw = Mathf.Min(w, avail * 5f / 3f), vh = vw * 3f / 5f;
        float vx = (w - vw) / 2f, vy = 50f;
        var frame = Ui.Place(Ui.Panel(_body, "Frame", new Color(0.02f, 0.02f, 0.02f, 1f)), vx, vy, vw, vh);
        Ui.Frame(frame.transform, Ui.Line, 2f);
        var video = Ui.Empty(frame.transform, "Video").gameObject.AddComponent<RawImage>();
        video.raycastTarget = false;
        Ui.Stretch(video.rectTransform);

        var still = own != null ? Photo.Load(own) : crew?.Picture;
        video.texture = still;
        // A RawImage with no texture would draw a white box, so it stays off until a picture
        // exists.
        video.enabled = still != null;
        if (own != null)
            Clips.Play(video, own, loop: true);            // looping preview of the clip
        else if (crew != null && crew.Sheet != null)
            Clips.Play(video, crew.Sheet, crew.Frames, crew.Columns, crew.Fps, loop: true);

        string info = own != null
            ? $"D{own.Day}{(own.Clock != "" ? " " + d + " " + own.Clock : "")}{(own.Moon != "" ? " " + d + " " + own.Moon : "")}"
            : crew?.Caption ?? "";
        string how = own != null ? own.Why : crew?.Why ?? "";
        // Info is left-aligned in the left 55%, and the reason right-aligned in the right 55%, so
        // each has room when the other is short.
        Ui.Place(Ui.Label(_body, info, 15f, Ui.InkSoft), vx, vy + vh + 10f, vw * 0.55f, 22f);
        // reason highlighted: clutch escape is high praise, so it reads gold
        Ui.Place(Ui.Label(_body, how, 16f, how == "SOLE SURVIVOR" ? Ui.Gold : Ui.Warn,
            TextAlignmentOptions.TopRight), vx + vw * 0.45f, vy + vh + 10f, vw * 0.55f, 22f);

        string gifLine = Clips.GifShown(own);
        if (gifLine != null)
            Ui.Place(Ui.Label(_body, "GIF: " + gifLine, 13f, Ui.InkFaint), vx, vy + vh + 36f, vw, 20f)
                .overflowMode = TextOverflowModes.Ellipsis;
        // Right-aligned on the same row as the left-aligned GIF line.
        if (!string.IsNullOrEmpty(_note))
            Ui.Place(Ui.Label(_body, _note, 14f, Ui.Main, TextAlignmentOptions.TopRight), vx, vy + vh + 36f, vw, 20f);
    }

    // ---------- building blocks ----------

    // One gallery thumbnail: framed photo, a "CLIP" tag top-right for clips, and
    // caption and reason below - "SOLE SURVIVOR" reads gold, other reasons warn red.
    private static RectTransform Thumb(Transform parent, Texture2D tex, float x, float y, float w, float h,
        string caption, string why, bool isClip)
    {
        // The extra 44 of height holds two 18-high lines at h + 2 and h + 21.
        var frame = Ui.Place(Ui.Panel(parent, "Thumb", Ui.Surface), x, y, w, h + 44f);
        Ui.Frame(frame.transform, Ui.Line, 1f);
        var pic = Ui.Place(Ui.Empty(frame.transform, "Pic").gameObject.AddComponent<RawImage>(), 3f, 3f, w - 6f, h - 6f);
        pic.texture = tex;
        // Hidden without a texture, as in the viewer, so no white box shows.
        pic.enabled = tex != null;
        // The picture takes no raycasts, so clicks fall through to the frame's Button.
        pic.raycastTarget = false;
        if (isClip)
        {
            var tag = Ui.Place(Ui.Panel(frame.transform, "Tag", new UnityEngine.Color(0f, 0f, 0f, 0.72f)), w - 58f, 8f, 50f, 20f);
            Ui.Frame(tag.transform, Ui.Main, 1f);
            Ui.Stretch(Ui.Label(tag.transform, "CLIP", 11f, Ui.Main, TextAlignmentOptions.Center).rectTransform);
        }
        Ui.Place(Ui.Label(frame.transform, caption ?? "", 12f, Ui.InkSoft), 6f, h + 2f, w - 12f, 18f)
            .overflowMode = TextOverflowModes.Ellipsis;
        Ui.Place(Ui.Label(frame.transform, why ?? "", 12f, why == "SOLE SURVIVOR" ? Ui.Gold : Ui.Warn), 6f, h + 21f, w - 12f, 18f)
            .overflowMode = TextOverflowModes.Ellipsis;
        return frame.rectTransform;
    }

    // Makes a thumbnail open the viewer for its item (no button transition).
    private static void Click(RectTransform frame, object item)
    {
        var img = frame.GetComponent<Image>();
        // The Button only gets pointer clicks through a raycast-target Graphic on its own object.
        if (img != null) img.raycastTarget = true;
        var b = frame.gameObject.AddComponent<Button>();
        b.transition = Selectable.Transition.None;
        b.onClick.AddListener(() => { _selected = item; _note = null; Rebuild(); });
    }

    // Vertical scroll area inside `parent` with a masked viewport; returns the content rect.
    private static RectTransform Scroller(Transform parent, float x, float y, float w, float h, float contentH)
    {
        var scroll = Ui.Place(Ui.Empty(parent, "Scroll"), x, y, w, h);
        var rect = scroll.gameObject.AddComponent<ScrollRect>();
        rect.horizontal = false;
        rect.vertical = true;
        rect.scrollSensitivity = 0f;   // wheel handled by GalleryWheel
        rect.inertia = false;          // no content spring-back past the limits
        rect.movementType = ScrollRect.MovementType.Clamped;

        var viewport = Ui.Empty(scroll, "Viewport");
        Ui.Stretch(viewport);
        viewport.gameObject.AddComponent<RectMask2D>();
        // near-transparent Image so the viewport receives ScrollRect raycasts
        var hit = viewport.gameObject.AddComponent<Image>();
        hit.color = new UnityEngine.Color(0f, 0f, 0f, 0.001f);
        hit.raycastTarget = true;

        var content = Ui.Empty(viewport, "Content");
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0f, 1f);
        // Content is anchored and pivoted to the top, so anchoredPosition.y is the distance
        // scrolled down: 0 at the top, contentH - h at the bottom. BuildSettings saves and
        // restores this value. The height is never below the viewport's.
        content.sizeDelta = new Vector2(0f, Mathf.Max(h, contentH));
        content.anchoredPosition = Vector2.zero;

        rect.viewport = viewport;
        rect.content = content;
        viewport.gameObject.AddComponent<GalleryWheel>().Content = content;
        return content;
    }
}
