using System.Linq;
using Xunit;

namespace LannoDor.Tests
{
    public class ArchiveTests
    {
        [Fact]
        public void A_clients_clip_reaches_the_hosts_archive_in_orbit_and_the_clients_archive_tab()
        {
            using var crew = new Crew();
            crew.Run("join", "wait 1", "land", "crew land", "wait 3", "crew die Blast", "wait 4", "orbit", "crew orbit", "wait 5");
            Assert.Contains("ServerArchive: stored", crew.Log);
            Assert.Contains("by Employee 2 (BLAST, +audio)", crew.Log);
            Assert.Single(crew.Files("server", "*.sheet.jpg"));
            Assert.Single(crew.Files("server", "*.bca"));

            crew.Run("crew key Escape", "wait 1", "crew key F8", "wait 1", "crew click SERVER ARCHIVE (1)", "wait 2");
            Assert.Contains("HOST SERVER ARCHIVE  ·  1 CLIP(S) ON THIS SAVE", crew.Screen("crew "));
        }

        [Fact]
        public void A_crew_clip_saved_from_the_reel_keeps_its_audio()
        {
            using var crew = new Crew();
            crew.Run("join", "wait 1", "land", "crew land", "wait 3", "crew die Blast", "wait 4", "orbit", "wait 5", "click SAVE CLIP", "wait 2");
            Assert.Single(crew.Files("clips", "2*.jpg"));
            Assert.Single(crew.Files("clips", "2*.bca"));
        }
    }
}
