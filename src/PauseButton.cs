/*
 * Shows a CLIPS button over the pause menu, but only while the local player's quick menu is open
 * on its main panel and neither the gallery nor the reel is showing. Tick runs every frame. It
 * builds the canvas once, on demand, and uses the _shown flag so that SetActive is called only
 * when visibility changes. SceneGone hides the canvas and clears that flag. The label shows how
 * many clips the manifest holds, and a pip lights while DayClips holds any clips.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LannoDor;

/// <summary>An extra CLIPS button beside the game's pause menu: opens the gallery, shows the
/// clip count and lights a pip while the day's reel is ready.</summary>
internal static class PauseButton
{
    /// <summary>
    /// Stays null until the menu is first seen open, then is kept across scene loads, because
    /// EnsureBuilt marks it DontDestroyOnLoad.
    /// </summary>
    private static Canvas _canvas;
    private static TMPro.TextMeshProUGUI _label;
    private static UnityEngine.UI.Image _pip;
    /// <summary>
    /// Records whether the canvas was last set active. Tick uses it to touch the GameObject only on
    /// a change.
    /// </summary>
    private static bool _shown;

    internal static void SceneGone()
    {
        _shown = false;
        if (_canvas != null)
        {
            _canvas.gameObject.SetActive(false);
        }
    }

    internal static void Tick()
    {
        GameNetcodeStuff.PlayerControllerB player = Store.LocalPlayer;
        QuickMenuManager manager = player != null ? player.quickMenuManager : null;
        // Every link is null-checked because the menu objects can be missing between scenes. The
        // button also hides while the gallery or reel covers the screen.
        bool open =
            manager != null && manager.isMenuOpen &&
            manager.menuContainer != null && manager.menuContainer.activeInHierarchy &&
            manager.mainButtonsPanel != null && manager.mainButtonsPanel.activeSelf &&
            !Gallery.IsOpen && !ClipReel.IsOpen;
        if (!open)
        {
            if (_shown && _canvas != null)
            {
                _canvas.gameObject.SetActive(false);
            }
            _shown = false;
            return;
        }

        EnsureBuilt();
        if (!_shown)
        {
            _shown = true;
            _canvas.gameObject.SetActive(true);
        }

        if (_label != null)
        {
            int n = Store.Data.Clips.Count;
            // For example, with 12 saved clips and nothing in DayClips, the label reads CLIPS (12)
            // followed by the gallery key in brackets.
            _label.text = DayClips.Clips.Count > 0
                ? $"CLIPS ({n})  ·  REEL READY"
                : $"CLIPS ({n})  [{Settings.GalleryKey.Value}]";
        }

        if (_pip != null)
        {
            _pip.enabled = DayClips.Clips.Count > 0;
        }
    }

    private static void EnsureBuilt()
    {
        if (_canvas != null)
        {
            return;
        }
        Ui.Prepare();
        _canvas = Ui.Canvas("LannoDor PauseButton", 88);
        // Because the canvas survives scene loads, it is built once per game session, and
        // SceneGone only hides it.
        UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);
        Transform parent = Ui.Root(_canvas.transform, "Root").transform;

        const float rowH = 44f;                                         // the button height
        ClipButton button = Ui.MenuButton(parent, "CLIPS", 16f, () => Gallery.Open(), false, true);
        Ui.Place(button.Fill, 24f, 24f, 290f, rowH);
        _label = button.Fill.GetComponentInChildren<TMPro.TextMeshProUGUI>();

        // A 10 by 10 pip inside the button. It starts hidden, and Tick enables it whenever
        // DayClips is non-empty.
        _pip = Ui.Place(Ui.Panel(button.Fill.transform, "Pip", Ui.Main), 12f, 17f, 10f, 10f);
        _pip.enabled = false;
    }
}
