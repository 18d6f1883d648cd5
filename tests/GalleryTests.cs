/*
 * Walks the gallery from the pause menu: its tabs, the viewer's audio line, pause, speed, mute and
 * delete controls, and the settings tab rebinding the manual clip key, which is written back to
 * the config file.
 */
using System.IO;
using Xunit;

namespace LannoDor.Tests
{
    public class GalleryTests
    {
        [Fact]
        public void The_pause_menu_opens_the_gallery_whose_viewer_plays_pauses_speeds_and_deletes_a_clip()
        {
            using var crew = new Crew();
            crew.Run("land", "wait 2", "key F7", "wait 3", "key Escape", "wait 1", "click CLIPS (1)  [F8]", "wait 1");
            string grid = crew.Screen();
            foreach (string tab in new[] { "MY CLIPS (1)", "SERVER ARCHIVE (0)", "SETTINGS", "HOST SETTINGS" }) Assert.Contains(tab, grid);

            crew.Run("click HIGHLIGHT", "wait 1");
            Assert.Contains("AUDIO | SYNCED  ·  16 kHz", crew.Screen());
            // All three clicks run before the single screen read. The regex accepts any speed
            // other than 1x, because the test only checks that the speed changed.
            crew.Run("click PAUSE", "click SPEED 1x", "click M", "wait 1");
            string viewer = crew.Screen();
            Assert.Contains("| PLAY |", viewer);
            Assert.Matches(@"SPEED (1\.5|2|0\.5)x", viewer);
            Assert.Contains("MUTED", viewer);

            crew.Run("click DELETE CLIP", "wait 1", "click CONFIRM DELETE", "wait 1");
            Assert.Contains("MY CLIPS (0)", crew.Screen());
            Assert.Empty(crew.Files("clips", "2*"));
        }

        [Fact]
        public void The_settings_tab_rebinds_the_manual_clip_key()
        {
            using var crew = new Crew();
            // Clicking the F7 binding and then pressing F6 rebinds the key; the second F8 closes
            // the gallery.
            crew.Run("land", "key F8", "wait 1", "click SETTINGS", "wait 1", "click F7", "wait 1", "key F6", "wait 1", "key F8", "wait 1");
            Assert.Contains("Manual clip key = F6", File.ReadAllText(Path.Combine(crew.Root, "BepInEx/config/lannodor.cfg")));
            // The new key must now make the highlight clip.
            crew.Run("key F6", "wait 3");
            Assert.Contains("(HIGHLIGHT)", crew.Log);
        }
    }
}
