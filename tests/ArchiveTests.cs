/*
 * Drives a host and a joined crew member through scripted commands and checks the host's server
 * archive: which clips reach it, how a client browses, streams, saves and sees deletions from it,
 * and how the upload timing setting changes when clips arrive. Each test uses a fresh Crew in its
 * own temporary folder. Commands prefixed with "crew " go to the joined member. Results are read
 * from the shared log, from files under save/LannoDor, and from the rendered screen text.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LannoDor.Tests
{
    public class ArchiveTests
    {
        [Fact]
        public void A_clients_clip_reaches_the_hosts_archive_in_orbit_and_the_clients_archive_tab()
        {
            using var crew = new Crew();
            // The client's Blast death is the only clip-worthy moment here, so once both peers are
            // in orbit the host's server folder should hold exactly one sheet image and one .bca
            // file.
            crew.Run("join", "wait 1", "land", "crew land", "wait 3", "crew die Blast", "wait 4", "orbit", "crew orbit", "wait 5");
            Assert.Contains("ServerArchive: stored", crew.Log);
            Assert.Contains("by Employee 2 (BLAST, +audio)", crew.Log);
            Assert.Single(crew.Files("server", "*.sheet.jpg"));
            Assert.Single(crew.Files("server", "*.bca"));

            // Escape clears whatever the client has on screen before F8 opens its gallery. The
            // archive tab's label carries the clip count, so it is clicked as "(1)".
            crew.Run("crew key Escape", "wait 1", "crew key F8", "wait 1", "crew click SERVER ARCHIVE (1)", "wait 2");
            Assert.Contains("HOST SERVER ARCHIVE  ·  1 CLIP(S) ON THIS SAVE", crew.Screen("crew "));
        }

        [Fact]
        public void A_crew_clip_saved_from_the_reel_keeps_its_audio()
        {
            using var crew = new Crew();
            // Only the host goes to orbit, and it saves the client's clip from the reel with SAVE
            // CLIP.
            crew.Run("join", "wait 1", "land", "crew land", "wait 3", "crew die Blast", "wait 4", "orbit", "wait 5", "click SAVE CLIP", "wait 2");
            // A .bca beside the .jpg shows that the audio came along with the saved picture.
            Assert.Single(crew.Files("clips", "2*.jpg"));
            Assert.Single(crew.Files("clips", "2*.bca"));
        }

        [Fact]
        public void A_client_streams_an_archived_clip_and_saves_it_and_the_host_deletes_it()
        {
            using var crew = new Crew();
            // The archive clip here is the host's own manual F7 highlight, made while landed.
            crew.Run("join", "wait 1", "land", "wait 2", "key F7", "wait 3", "orbit", "crew orbit", "wait 5", "key Escape", "crew key Escape", "wait 1");
            crew.Run("crew key F8", "wait 1", "crew click SERVER ARCHIVE (1)", "wait 2", "crew click HIGHLIGHT", "wait 2", "crew click SAVE TO MY PC", "wait 2");
            // The who argument "crew" points Files at the client's folder, so these are the
            // client's own saved copies.
            Assert.Single(crew.Files("clips", "2*.jpg", "crew"));
            Assert.Single(crew.Files("clips", "2*.bca", "crew"));

            crew.Run("key F8", "wait 1", "click SERVER ARCHIVE (1)", "wait 1", "click HIGHLIGHT", "wait 1", "click DELETE FROM SERVER", "wait 1", "click CONFIRM DELETE", "wait 2");
            Assert.Empty(crew.Files("server", "*.sheet.jpg"));
            // The client's tab label dropping to zero shows that the host's delete reached the
            // joined member.
            Assert.Contains("SERVER ARCHIVE (0)", crew.Screen("crew "));
        }

        [Fact]
        public void Live_uploads_on_the_moon_and_manual_only_uploads_nothing()
        {
            using (var live = Crew.WithConfig("[Clips - Host & Reel]\nAuto-upload timing = Live\n"))
            {
                // With Live timing there is no orbit: the upload is checked while the host is
                // still landed.
                live.Run("land", "wait 1", "key F7", "wait 4");
                Assert.Single(live.Files("server", "*.sheet.jpg"));
                // An index that is locked at the start is read again, so the next upload keeps it.
                string index = live.Files("server", "archive.json").Single();
                // FileShare.None holds the index exclusively through the restart and a short frame
                // run, so the startup read meets a locked file. The handle closes before the next
                // upload.
                using (File.Open(index, FileMode.Open, FileAccess.Read, FileShare.None)) { live.Restart(); live.Run("wait 0.1"); }
                live.Run("land", "wait 1", "key F7", "wait 4");
                // Counting "Id" keys in the index gives the number of entries. Two means the
                // earlier entry survived next to the new one; one would mean it was lost.
                Assert.Equal(2, Regex.Matches(File.ReadAllText(index), "\"Id\"").Count);
            }
            using var manual = Crew.WithConfig("[Clips - Host & Reel]\nAuto-upload timing = ManualOnly\n");
            // Even after orbit, ManualOnly leaves the server folder empty.
            manual.Run("land", "wait 1", "key F7", "wait 4", "orbit", "wait 4");
            Assert.Empty(manual.Files("server", "*.sheet.jpg"));
        }
    }
}
