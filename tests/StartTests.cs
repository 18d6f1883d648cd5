/*
 * Checks startup: the first run writes a full config with its defaults, an edited key is read at
 * the next start, and the plug-in stands down without clipping when baconrpg is listed among the
 * host's plug-ins.
 */
using System.IO;
using Xunit;

namespace LannoDor.Tests
{
    public class StartTests
    {
        [Fact]
        public void Starts_writes_every_setting_and_reads_a_change_at_the_next_start()
        {
            using var crew = new Crew();
            Assert.Contains("LannoDor 1.1.1 ready (gallery: F8, manual clip: F7", crew.Log);
            string cfgPath = Path.Combine(crew.Root, "BepInEx/config/lannodor.cfg");
            string cfg = File.ReadAllText(cfgPath);
            foreach (string entry in new[] { "Clips kept = 500", "Death camera = FirstPerson", "Allow crew to watch Server Archive = True", "Record own microphone = True" })
                Assert.Contains(entry, cfg);

            File.WriteAllText(cfgPath, cfg.Replace("Gallery key = F8", "Gallery key = F9"));
            crew.Restart();
            // Log covers both starts, so "gallery: F9" can only come from the restarted session.
            Assert.Contains("ready (gallery: F9", crew.Log);
        }

        [Fact]
        public void Stands_down_beside_baconrpg()
        {
            // The variable is process-wide. The finally block clears it so later tests, which run
            // one at a time under the assembly attribute, start without it.
            System.Environment.SetEnvironmentVariable("HOST_PLUGINS", "baconrpg");
            try
            {
                using var crew = new Crew();
                crew.Run("land", "wait 2", "die Blast", "wait 2");
                Assert.Contains("standing down", crew.Log);
                Assert.DoesNotContain("ready (gallery", crew.Log);
                Assert.Empty(crew.Files("clips", "*"));
            }
            finally { System.Environment.SetEnvironmentVariable("HOST_PLUGINS", null); }
        }
    }
}
