/*
 * Builds two pages of the Gallery menu: a two-column settings page whose controls read and write
 * BepInEx config entries, and a clip grid that shows crew-shared clips above a paged list of the
 * player's own clips. Every control changes a config value or a static field (_page,
 * _rebindingKey) and then calls Rebuild, so each row shows the values it read when it was built.
 * BuildSettings and BuildGrid both lay out inside _body through Scroller. The settings row
 * builders all draw into _settingsContent, so BuildSettings assigns that field before it places
 * any row. Thumb draws each tile, and Click attaches the tile to its clip.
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

namespace LannoDor;

// Full-screen menu on the shared Ui (hardware cursor; scroll areas with a viewport mask).
// CLIPS grid with tags; YOUR CLIP controls (DELETE→CONFIRM, SHARE WITH CREW, COPY GIF PATH).
// CREW clips open with SAVE CLIP.
internal static partial class Gallery
{
    /// <summary>
    /// True while the gallery-key row is waiting for a new key. Clicking the key button flips it,
    /// and KeyRow reads it to pick the button text and font size.
    /// </summary>
    private static bool _rebindingKey;

    // ---------- settings ----------

    private static void BuildSettings()
    {
        // Splits the body width into two equal columns separated by ColGap. Half rounds up, so the
        // 10 playback rows need 5 row heights and the 9 saving rows also need 5.
        float w = _body.sizeDelta.x, fh = _body.sizeDelta.y, colW = (w - ColGap) / 2f;
        int Half(int n) => (n + 1) / 2;

        // Each row is stored as a deferred builder taking (x, y), so PlaceColumns can decide its
        // column and height after the full list is known.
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
        // Total scroll height is 40 for the first header, the playback rows, a 24 gap, 40 for the
        // second header, the saving rows, and 36 for the footer (10 gap, 20 label, 6 spare). With
        // the current lists that is 140 + 10 × SettingRow.
        float contentH = 40f + Half(play.Count) * SettingRow + 24f + 40f + Half(save.Count) * SettingRow + 36f;
        // This must be assigned before PlaceColumns runs, because ToggleRow, StepperRow and KeyRow
        // all parent their controls to _settingsContent.
        _settingsContent = Scroller(_body, 0f, 0f, w, fh, contentH);

        float y0 = 0f;
        Section(_settingsContent, "PLAYBACK & REEL  " + Ui.Dot + "  HOW CLIPS SHOW AND PLAY", y0, w);
        y0 += 40f;
        PlaceColumns(play, y0, colW);
        y0 += Half(play.Count) * SettingRow + 24f;
        Section(_settingsContent, "SAVING & TRIGGERS  " + Ui.Dot + "  WHAT CLIPS SAVE", y0, w);
        y0 += 40f;
        PlaceColumns(save, y0, colW);
        // Only a 10 gap is added here. The footer's remaining 26 of the 36 reserved in contentH
        // lie below the label.
        y0 += Half(save.Count) * SettingRow + 10f;

        Ui.Place(Ui.Label(_settingsContent, "Changes save automatically to BepInEx/config/lannodor.cfg (also compatible with LethalConfig).", 13f, Ui.InkFaint), 0f, y0, w, 20f);

        // Restores the saved scroll offset and clamps it to the new content height. If the content
        // fits inside the body, maxS is 0 and the page snaps to the top.
        float maxS = Mathf.Max(0f, contentH - fh);
        _settingsContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(_settingsScrollY, 0f, maxS));
    }

    // Row i fills the left column, then the right - so both columns read top to bottom.
    private static void PlaceColumns(List<Action<float, float>> rows, float startY, float colW)
    {
        // Same round-up as Half. With 9 rows, half is 5: i = 0..4 fill left slots 0..4, and i =
        // 5..8 fill right slots 0..3.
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
        // Wide letter spacing styles the header. The 2 px rule placed 28 below it spans the full
        // width of both columns.
        header.characterSpacing = 3f;
        Ui.Place(Ui.Panel(parent, "SecLine", Ui.Line), 0f, y + 28f, w, 2f);
    }

    private static void ToggleRow(float x, float y, float w, string label, string desc, ConfigEntry<bool> entry)
    {
        // Leaves ValWidth on the right for the control, plus a 14 px gap so the label and
        // ellipsised description never touch it.
        float labelW = w - ValWidth - 14f;
        Ui.Place(Ui.Label(_settingsContent, label, 16f, Ui.Ink), x, y + 4f, labelW, 22f);
        Ui.Place(Ui.Label(_settingsContent, desc, 12f, Ui.InkSoft), x, y + 28f, labelW, 18f).overflowMode = TextOverflowModes.Ellipsis;
        // The value is captured once at build time. The click writes !on rather than reading the
        // entry again, which relies on Rebuild recreating the button after each toggle.
        bool on = entry.Value;
        var btn = Ui.MenuButton(_settingsContent, on ? "ON" : "OFF", 15f, () => { entry.Value = !on; Rebuild(); });
        // The ON state gets a stronger accent fill and a Main-coloured frame and text. The label
        // colour is changed on the button's child TMP_Text, if one exists.
        if (on)
        {
            btn.Normal = Ui.Accent(0.18f); btn.Hover = Ui.Accent(0.32f);
            btn.FrameNormal = btn.FrameHover = Ui.Main;
            btn.Apply();
            var t = btn.Fill.GetComponentInChildren<TMP_Text>();
            if (t != null) t.color = Ui.Main;
        }
        // The button is ArrowW tall, the same height as the stepper arrows, so every value control
        // lines up at y + 10.
        Ui.Place(btn.Fill, x + w - ValWidth, y + 10f, ValWidth, ArrowW);
        // A faint 1 px divider sits 4 px above the row's bottom edge, separating rows within the
        // same column.
        Ui.Place(Ui.Panel(_settingsContent, "Div", Ui.Accent(0.08f)), x, y + SettingRow - 4f, w, 1f);
    }

    /// <summary>
    /// Each press moves the value by step and clamps it to [min, max]. For Clips kept, 15 stepped
    /// down gives max(10, 5) = 10, and 1000 stepped up stays 1000. A stored value already out of
    /// range is shown as is until a press pulls it in.
    /// </summary>
    private static void NumberRow(float x, float y, float w, string label, string desc, ConfigEntry<int> entry, int step, int min, int max, string unit)
        => StepperRow(x, y, w, label, desc, $"{entry.Value}{unit}", () => entry.Value = Mathf.Max(min, entry.Value - step), () => entry.Value = Mathf.Min(max, entry.Value + step));

    private static void ChoiceRow<T>(float x, float y, float w, string label, string desc, ConfigEntry<T> entry, Func<T, string> format) where T : struct, Enum
    {
        // Enum.GetValues returns the values sorted by their underlying number, and both arrows
        // wrap around that order. With 3 values at index 0, "<" picks (0 + 2) % 3 = 2, the last
        // one.
        T[] vals = (T[])Enum.GetValues(typeof(T));
        // If the stored value is not a defined member, idx is -1. ">" then picks index 0, and "<"
        // picks the second-to-last value.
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
        // bx is the left edge of the control area. "<" sits at its left end and ">" at its right
        // end, with the value box between them.
        float bx = x + w - ValWidth;
        Ui.Place(Ui.MenuButton(_settingsContent, "<", 16f, () => { down(); Rebuild(); }).Fill, bx, y + 10f, ArrowW, ArrowW);
        Ui.Place(Ui.MenuButton(_settingsContent, ">", 16f, () => { up(); Rebuild(); }).Fill, bx + ValWidth - ArrowW, y + 10f, ArrowW, ArrowW);
        // The value box fills the space between the arrows, keeping a 4 px gap on each side, hence
        // the 8 subtracted.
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
        // Shows the key's enum name in upper case, or a prompt while rebinding is active.
        string shown = _rebindingKey ? "PRESS A KEY..." : Settings.GalleryKey.Value.ToString().ToUpperInvariant();
        // The prompt uses a smaller font to fit the button. Clicking again while waiting sets
        // _rebindingKey back to false.
        Ui.Place(Ui.MenuButton(_settingsContent, shown, _rebindingKey ? 13f : 15f,
            () => { _rebindingKey = !_rebindingKey; Rebuild(); }, _rebindingKey).Fill,
            x + w - ValWidth, y + 10f, ValWidth, ArrowW);
        Ui.Place(Ui.Panel(_settingsContent, "Div", Ui.Accent(0.08f)), x, y + SettingRow - 4f, w, 1f);
    }

    // ---------- gallery grid ----------

    private static void BuildGrid()
    {
        float w = _body.sizeDelta.x, fh = _body.sizeDelta.y;
        // Only the player's own clips are paged. Crew clips are shown in full, and only on the
        // first page.
        var own = Store.Data.Clips.AsEnumerable().Reverse().ToList();   // newest first
        var crew = Share.Crew;
        // Ceiling division, floored at 1 so an empty list still gives one valid page. For example,
        // 25 clips with a PerPage of 12 would give 3 pages.
        int totalPages = Mathf.Max(1, (own.Count + PerPage - 1) / PerPage);
        // Pulls _page back into range when the clip count has dropped since it was set, so Skip
        // never lands past the end.
        _page = Mathf.Clamp(_page, 0, totalPages - 1);
        var pageOwn = own.Skip(_page * PerPage).Take(PerPage).ToList();

        string d = Ui.Dot;
        // The hint is 310 narrower than the body, keeping clear of the pager, which starts at w -
        // 290.
        var hint = Ui.Place(Ui.Label(_body,
            $"CLICK ANY CLIP TO PLAY, SHARE OR COPY ITS GIF PATH  {d}  KEY: [{Settings.GalleryKey.Value}]", 14f, Ui.InkSoft), 0f, 4f, w - 310f, 22f);
        hint.characterSpacing = 2f;

        if (totalPages > 1)
        {
            // PREV is disabled on the first page and NEXT on the last, and both handlers clamp as
            // well.
            Ui.Place(Ui.MenuButton(_body, "< PREV", 13f, () => { _page = Mathf.Max(0, _page - 1); Rebuild(); }, enabled: _page > 0).Fill,
                w - 290f, 0f, 84f, 28f);
            Ui.Place(Ui.Label(_body, $"PAGE {_page + 1} / {totalPages}", 13f, Ui.Main, TextAlignmentOptions.Center), w - 202f, 4f, 114f, 20f);
            Ui.Place(Ui.MenuButton(_body, "NEXT >", 13f,
                () => { _page = Mathf.Min(totalPages - 1, _page + 1); Rebuild(); }, enabled: _page < totalPages - 1).Fill,
                w - 84f, 0f, 84f, 28f);
        }

        // The empty message appears only when there are neither own nor crew clips. Its text
        // depends on whether recording is enabled.
        if (own.Count == 0 && crew.Count == 0)
        {
            Ui.Stretch(Ui.Label(_body, Settings.Enabled.Value
                ? "No clips yet.\nDeaths, witnessed crewmate deaths, monster kills, mine blasts and close calls are captured automatically."
                : "LannoDor is currently disabled. Click SETTINGS above to turn it back on.", 20f, Ui.InkSoft, TextAlignmentOptions.Center, true).rectTransform);
            return;
        }

        // Each tile takes 240 plus a 12 gap (252 total). Adding 12 to the width lets the last
        // column drop its gap, so w = 1000 gives floor(1012 / 252) = 4 columns, with a minimum of
        // 1.
        int cols = Mathf.Max(1, Mathf.FloorToInt((w + 12f) / 252f));
        int Rows(int n) => (n + cols - 1) / cols;
        bool showCrew = crew.Count > 0 && _page == 0;
        // Each tile row is 194 tall: a 144 picture, 44 of captions and a 6 gap. The crew block
        // adds two 28 headers, one for the crew and one for "YOUR CLIPS", and 16 pads the bottom.
        float contentH = (showCrew ? 28f + Rows(crew.Count) * 194f + 28f : 0f) + Rows(pageOwn.Count) * 194f + 16f;
        // The scroller starts 36 down, below the hint and pager line, and its height shrinks by
        // the same amount.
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
                // A crew tile's CLIP tag appears only when the shared clip carries a Sheet. The
                // caption joins the sharer's name and the clip caption with Ui.Dot.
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
            // The caption always starts with D plus the day number. Clock and Moon are appended
            // with Ui.Dot only when non-empty, so day 3 with only a moon reads "D3", Ui.Dot, then
            // the moon.
            string cap = $"D{cr.Day}{(cr.Clock != "" ? " " + d + " " + cr.Clock : "")}{(cr.Moon != "" ? " " + d + " " + cr.Moon : "")}";
            // The photo is loaded per tile on every rebuild, and the CLIP tag shows when Clips.Has
            // reports clip data for the record.
            Click(Thumb(content, Photo.Load(cr), (i % cols) * 252f, y0 + (i / cols) * 194f, 240f, 144f, cap, cr.Why, Clips.Has(cr)), cr);
        }
    }

    // ---------- building blocks ----------

    // One gallery thumbnail: framed photo, a "CLIP" tag top-right for clips, and
    // caption and reason below - "SOLE SURVIVOR" reads gold, other reasons warn red.
    private static RectTransform Thumb(Transform parent, Texture2D tex, float x, float y, float w, float h,
        string caption, string why, bool isClip)
    {
        // The frame is 44 taller than the picture to hold two 18 px text lines, placed at h + 2
        // and h + 21.
        var frame = Ui.Place(Ui.Panel(parent, "Thumb", Ui.Surface), x, y, w, h + 44f);
        Ui.Frame(frame.transform, Ui.Line, 1f);
        // The picture is inset 3 px on each side, so the 1 px frame drawn around the panel stays
        // visible.
        var pic = Ui.Place(Ui.Empty(frame.transform, "Pic").gameObject.AddComponent<RawImage>(), 3f, 3f, w - 6f, h - 6f);
        pic.texture = tex;
        // With no texture, the RawImage is hidden rather than drawn as a blank filled box.
        pic.enabled = tex != null;
        // The picture takes no pointer hits, so clicks land on the frame that Thumb returns and
        // Click wires up.
        pic.raycastTarget = false;
        if (isClip)
        {
            var tag = Ui.Place(Ui.Panel(frame.transform, "Tag", new UnityEngine.Color(0f, 0f, 0f, 0.72f)), w - 58f, 8f, 50f, 20f);
            Ui.Frame(tag.transform, Ui.Main, 1f);
            Ui.Stretch(Ui.Label(tag.transform, "CLIP", 11f, Ui.Main, TextAlignmentOptions.Center).rectTransform);
        }
        Ui.Place(Ui.Label(frame.transform, caption ?? "", 12f, Ui.InkSoft), 6f, h + 2f, w - 12f, 18f)
            .overflowMode = TextOverflowModes.Ellipsis;
        // Captions and reasons use an empty string when null. Only the exact text "SOLE SURVIVOR"
        // switches the reason line to gold.
        Ui.Place(Ui.Label(frame.transform, why ?? "", 12f, why == "SOLE SURVIVOR" ? Ui.Gold : Ui.Warn), 6f, h + 21f, w - 12f, 18f)
            .overflowMode = TextOverflowModes.Ellipsis;
        return frame.rectTransform;
    }
}
