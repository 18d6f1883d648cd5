/*
 * Covers what a host and a joined member share: the end-of-day reel synced on both screens, a
 * client skip and a host end, pause and resume in a solo replay, host steps that leave a client's
 * fullscreen clip alone, lobby settings passed from the host, a manual share relayed by the host
 * and cleared at unload, and the host's crew-clip, quota and audio-quality settings applied to
 * client clips. Host screens come from Screen(); the client's come from Screen("crew ").
 */
using Xunit;

namespace LannoDor.Tests
{
    public class CrewTests
    {
        [Fact]
        public void The_reel_plays_on_every_peer_skips_on_a_crew_vote_and_closes()
        {
            using var crew = new Crew();
            // Each peer makes one manual clip while landed, so the reel that starts after both
            // reach orbit holds two.
            crew.Run("join", "wait 1", "land", "crew land", "wait 2", "key F7", "crew key F7", "wait 4", "orbit", "crew orbit", "wait 6");
            Assert.Contains("ClipReel: host started Day 1 reel (2 clip(s))", crew.Log);
            // Host and client show the same clip position with different control captions.
            Assert.Contains("CLIP 1 / 2 | SYNCED WITH CREW  ·  HOST CONTROLS", crew.Screen());
            Assert.Contains("CLIP 1 / 2 | WATCHING TOGETHER  ·  SYNCED WITH HOST", crew.Screen("crew "));

            // A single Space from the client is enough here to move both screens to the second
            // clip.
            crew.Run("crew key Space", "wait 1");
            Assert.Contains("CLIP 2 / 2", crew.Screen());
            Assert.Contains("CLIP 2 / 2", crew.Screen("crew "));

            crew.Run("click END", "wait 1");
            Assert.Contains("ClipReel: host ended reel", crew.Log);
            // After the host's END, the client's screen no longer shows the reel.
            Assert.DoesNotContain("CLIP 2 / 2", crew.Screen("crew "));
        }

        [Fact]
        public void A_paused_replay_resumes_on_the_clip_it_was_paused_on()
        {
            using var crew = new Crew();
            // A solo host makes two clips, lets the reel run after orbit, and ends it before
            // replaying from the gallery.
            crew.Run("land", "wait 1", "key F7", "wait 3", "key F7", "wait 3", "orbit", "wait 8", "click END", "wait 1");
            // The replay is paused for 15 seconds and then resumed only briefly. Still being on
            // clip 1 shows that paused time did not advance the reel.
            crew.Run("key F8", "wait 1", "click REPLAY TODAY'S REEL", "wait 2.5", "key Space", "wait 15", "key Space", "wait 0.2");
            Assert.Contains("CLIP 1 / 2 | REPLAY MODE", crew.Screen());

            // A clip stepped to while paused starts when the replay resumes, and ends on time.
            crew.Run("key Space", "wait 15", "key D", "wait 0.2", "key Space", "wait 8");
            // After pausing, stepping with D and resuming, eight seconds of play must finish the
            // replay.
            Assert.DoesNotContain("REPLAY MODE", crew.Screen());
        }

        [Fact]
        public void A_host_step_leaves_a_crew_members_fullscreen_clip_in_place()
        {
            using var crew = new Crew();
            crew.Run("join", "wait 1", "land", "crew land", "wait 6", "key F7", "crew key F7", "wait 4", "orbit", "crew orbit", "wait 6");
            // The client opens its own clip fullscreen, and the host then presses A.
            crew.Run("crew key Escape", "wait 1", "crew key F8", "wait 1", "crew click HIGHLIGHT", "wait 1", "crew click WATCH FULLSCREEN  [F]", "wait 1", "key A", "wait 1");
            Assert.Contains("FULLSCREEN PLAYER", crew.Screen("crew "));
        }

        [Fact]
        public void The_hosts_lobby_settings_reach_a_joining_client()
        {
            using var crew = Crew.WithConfig("[Clips - Host & Reel]\nServer archive capacity = 77\n");
            crew.Run("join", "wait 2", "crew key F8", "wait 1", "crew click HOST SETTINGS (LOBBY)", "wait 1");
            // The capacity was set only in the host's config, so the client's HOST SETTINGS tab
            // showing 77 means it came over the lobby.
            Assert.Contains("| 77 |", crew.Screen("crew "));
        }

        [Fact]
        public void A_manual_share_is_relayed_by_the_host_and_its_session_copy_is_cleared_at_the_title_screen()
        {
            // The config goes to the joined member, so its clip leaves only through the explicit
            // SHARE WITH CREW click.
            using var crew = Crew.WithConfig("[Clips - Playback]\nShare day clips = false\n", "crew");
            crew.Run("join", "wait 1", "crew land", "wait 2", "crew key F7", "wait 3", "crew key F8", "wait 1", "crew click HIGHLIGHT", "wait 1", "crew click SHARE WITH CREW", "wait 2");
            Assert.Contains("Share: Employee 2 shared binary clip", crew.Log);
            // The relayed clip lands in the host's clips/_session folder.
            Assert.Single(crew.Files("clips/_session", "*.sheet.jpg"));
            crew.Run("key F8", "wait 1");
            Assert.Contains("SHARED BY YOUR CREW (SESSION)", crew.Screen());

            // Unloading removes every file in that session folder.
            crew.Run("unload", "wait 1");
            Assert.Empty(crew.Files("clips/_session", "*"));
        }

        [Fact]
        public void A_host_with_crew_clips_off_relays_a_clip_but_keeps_no_copy()
        {
            // Crew clips is off on the host only. The log shows the relay still happens, but the
            // host's session folder stays empty.
            using var crew = Crew.WithConfig("[Clips - Playback]\nCrew clips = false\n");
            crew.Run("join", "wait 1", "land", "crew land", "wait 2", "crew key F7", "wait 8");
            Assert.Contains("Share: Employee 2 shared binary clip", crew.Log);
            Assert.Empty(crew.Files("clips/_session", "*"));
        }

        [Fact]
        public void The_day_list_holds_each_players_best_clips_up_to_the_hosts_quota()
        {
            using var crew = Crew.WithConfig("[Clips - Host & Reel]\nMax clips per player = 1\n");
            // The client makes two clips, a manual one and a Thumper kill, but a quota of one puts
            // a single clip in the reel.
            crew.Run("join", "wait 1", "land", "crew land", "wait 2", "crew key F7", "wait 2", "crew kill", "wait 3", "orbit", "crew orbit", "wait 6");
            Assert.Contains("(KILLED THUMPER)", crew.Log);
            Assert.Contains("ClipReel: host started Day 1 reel (1 clip(s))", crew.Log);
            Assert.Contains("CLIP 1 / 1", crew.Screen("crew "));
        }

        [Fact]
        public void A_crew_members_clip_audio_takes_the_hosts_audio_quality()
        {
            using var crew = Crew.WithConfig("[Clips - Audio]\nAudio quality = Compact\n");
            crew.Run("join", "wait 1", "crew land", "wait 2", "crew key F7", "wait 3", "crew key F8", "wait 1", "crew click HIGHLIGHT", "wait 1");
            // Without a host setting the gallery shows 16 kHz (see the gallery test); the host's
            // Compact choice gives the client's clip 11 kHz.
            Assert.Contains("AUDIO | SYNCED  ·  11 kHz", crew.Screen("crew "));
        }
    }
}
