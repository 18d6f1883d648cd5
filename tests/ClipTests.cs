/*
 * Checks saving of single clips: each scripted moment yields a sheet image and audio with its
 * reason in the log; the GIF export has as many frames as the log reports; a manual-key clip
 * survives a restart in the gallery list; and old clips are trimmed to the Clips kept setting.
 */
using System.IO;
using System.Linq;
using StbImageSharp;
using Xunit;

namespace LannoDor.Tests
{
    public class ClipTests
    {
        [Fact]
        public void Each_moment_saves_a_sheet_audio_and_a_gif_of_the_clips_frames()
        {
            using var crew = Crew.WithConfig("[Clips - Saving]\nSave GIF files = true\n");
            crew.Run("land", "wait 2", "kill", "wait 5", "mine", "wait 5", "apparatus", "wait 5", "fall", "wait 5",
                     "hit 45", "wait 5", "crewdie", "wait 5", "orbit", "wait 4");
            // Seven reasons are expected from this script, one clip each, so both file counts
            // below must equal seven.
            string[] whys = { "KILLED THUMPER", "MINE BLAST", "PULLED APPARATUS", "BAD LANDING", "CLOSE CALL (15 HP)", "SAW EMPLOYEE 2 DIE", "SOLE SURVIVOR" };
            foreach (string why in whys) Assert.Contains($"({why})", crew.Log);
            Assert.Equal(whys.Length, crew.Files("clips", "2*.jpg").Length);
            Assert.Equal(whys.Length, crew.Files("clips", "*.bca").Length);

            // Files returns sorted paths, so First picks the earliest GIF. Its name without the
            // extension is the stamp the log uses.
            string gif = crew.Files("clips", "*.gif").First();
            string stamp = Path.GetFileNameWithoutExtension(gif);
            // The frame count the saver logged for this stamp is compared with the frames
            // StbImageSharp decodes from the GIF.
            int frames = int.Parse(System.Text.RegularExpressions.Regex.Match(crew.Log, $"saved {stamp}, (\\d+) frames").Groups[1].Value);
            using var stream = File.OpenRead(gif);
            Assert.Equal(frames, ImageResult.AnimatedGifFramesFromStream(stream).Count());
        }

        [Fact]
        public void The_manual_key_saves_a_highlight_that_the_gallery_lists_after_a_restart()
        {
            using var crew = new Crew();
            crew.Run("land", "wait 1", "key F7", "wait 3");
            Assert.Contains("(HIGHLIGHT)", crew.Log);
            // Restart reopens the same folder, so the gallery must rebuild its list from disk.
            crew.Restart();
            crew.Run("key F8", "wait 1");
            Assert.Contains("MY CLIPS (1)", crew.Screen());
            Assert.Contains("D1 · 6:00 AM · Experimentation | HIGHLIGHT", crew.Screen());
        }

        [Fact]
        public void Old_clips_are_trimmed_to_the_clips_kept()
        {
            using var crew = Crew.WithConfig("[Clips - Saving]\nClips kept = 10\n");
            // Eleven manual clips against a limit of ten means the oldest one must be dropped,
            // both in the gallery count and on disk.
            for (int i = 0; i < 11; i++) crew.Run("land", "key F7", "wait 1");
            crew.Run("wait 2", "key F8", "wait 1");
            Assert.Contains("MY CLIPS (10)", crew.Screen());
            Assert.Equal(10, crew.Files("clips", "2*.jpg").Length);
        }
    }
}
