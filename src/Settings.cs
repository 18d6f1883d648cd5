/*
 * Holds the mod's BepInEx config entries as static fields and derives the lobby rules in
 * ActiveHost from them. Bind must run first: it creates every entry, many with value lists or
 * ranges, and then calls RefreshLocalHostConfig, which copies the host-related entries into a new
 * LobbyHostConfig. ActiveHost is later replaced either by that local snapshot or by a config
 * received from the host through ApplyRemoteHostConfig, and HasRemoteHostConfig tells which of the
 * two it holds. HostChanged rebuilds the local snapshot unless the host's is held and, on the
 * host, sends it to the lobby.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace LannoDor
{
    /// <summary>
    /// Every BepInEx config entry of LannoDor in one place.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Every entry field is null until Bind assigns it, so reading .Value before Bind throws a
        /// NullReferenceException.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> CaptureFps;
        internal static ConfigEntry<int> BufferSeconds;
        // Legacy flag (superseded by CaptureResolution).
        internal static ConfigEntry<bool> HighResCapture;
        internal static ConfigEntry<CaptureResolutionMode> CaptureResolution;
        internal static ConfigEntry<CaptureQualityMode> JpegQuality;
        internal static ConfigEntry<Key> ManualClipKey;
        internal static ConfigEntry<bool> RecordAudio;
        internal static ConfigEntry<bool> RecordMic;
        internal static ConfigEntry<AudioQualityMode> AudioQuality;
        internal static ConfigEntry<int> AudioVolume;
        internal static ConfigEntry<int> MicMixVolume;
        internal static ConfigEntry<bool> ExportWav;
        internal static ConfigEntry<bool> ClipReel;
        internal static ConfigEntry<int> ReelDelay;
        internal static ConfigEntry<int> ReelPause;
        internal static ConfigEntry<bool> ReelKickTerminal;
        /// <summary>
        /// Bound under Clips - Playback, while DayClipsPerPlayer, which limits how many clips are
        /// sent, sits under Clips - Host &amp; Reel.
        /// </summary>
        internal static ConfigEntry<bool> ShareDayClips;
        internal static ConfigEntry<int> DayClipsPerPlayer;
        internal static ConfigEntry<bool> CrewClips;
        internal static ConfigEntry<bool> CinemaPlayer;
        internal static ConfigEntry<Key> GalleryKey;
        internal static ConfigEntry<int> ClipsKept;
        internal static ConfigEntry<bool> SaveGif;
        internal static ConfigEntry<bool> BigGif;
        internal static ConfigEntry<bool> ClipDeaths;
        internal static ConfigEntry<bool> ClipWitness;
        internal static ConfigEntry<bool> ClipFear;
        internal static ConfigEntry<ClipFearSensitivity> ClipFearSensitivity;
        internal static ConfigEntry<bool> ClipKills;
        internal static ConfigEntry<bool> ClipIgnoreSmallKills;
        /// <summary>
        /// Stored as one free-text string with no acceptable-value check, unlike the numeric
        /// entries.
        /// </summary>
        internal static ConfigEntry<string> ClipIgnoredEnemies;
        internal static ConfigEntry<bool> ClipCloseCalls;
        internal static ConfigEntry<bool> ClipMines;
        internal static ConfigEntry<bool> ClipSpecial;
        internal static ConfigEntry<DeathCamMode> DeathCamera;
        /// <summary>
        /// In this class, HostMaxReelClips through HostAllowArchiveBrowse are read only by
        /// BuildHostSnapshot. The same is true of ClipReel, ReelDelay, ReelPause, ReelKickTerminal
        /// and DayClipsPerPlayer.
        /// </summary>
        internal static ConfigEntry<int> HostMaxReelClips;
        internal static ConfigEntry<bool> HostReelAudio;
        internal static ConfigEntry<bool> HostServerArchive;
        internal static ConfigEntry<ArchiveUploadMode> HostArchiveMode;
        internal static ConfigEntry<int> HostArchiveLimit;
        internal static ConfigEntry<bool> HostAllowArchiveBrowse;

        /// <summary>The rules the lobby actually runs on: the host's list (local values
        /// until one is received).</summary>
        internal static LobbyHostConfig ActiveHost { get; private set; } = new LobbyHostConfig();
        /// <summary>
        /// True only between an ApplyRemoteHostConfig call and the next RefreshLocalHostConfig.
        /// Before Bind, it is false and ActiveHost holds LobbyHostConfig's field initializers.
        /// </summary>
        internal static bool HasRemoteHostConfig { get; private set; }

        /// <summary>
        /// Each entry is identified in the config file by its section and key strings. Renaming
        /// either one makes BepInEx treat it as a new entry that starts at its default value.
        /// AcceptableValueList and AcceptableValueRange restrict the values BepInEx accepts.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Clips - Capture", "Enabled", true, "Master switch for automatic suit-cam clip recording.");
            // Only the four listed frame rates are accepted, so a value such as 9 or 30 is not.
            CaptureFps = config.Bind("Clips - Capture", "Capture FPS", 12,
                new ConfigDescription("Frames per second recorded into the rolling buffer (8, 10, 12, or 15). Higher = smoother playback, slightly more RAM & disk.", new AcceptableValueList<int>(8, 10, 12, 15)));
            BufferSeconds = config.Bind("Clips - Capture", "Clip buffer length", 4,
                new ConfigDescription("Seconds kept BEFORE a moment triggers (2 to 6 s; default 4 s + 1 s tail = ~5 s highlight clips).", new AcceptableValueRange<int>(2, 6)));
            HighResCapture = config.Bind("Clips - Capture", "High-res capture", false,
                "Legacy flag (superseded by Capture resolution below).");
            CaptureResolution = config.Bind("Clips - Capture", "Capture resolution", CaptureResolutionMode.Med384p,
                "Low240p: 240x144 retro tiny. Med384p: 384x216 sharp 16:9 (default). High480p: 480x270 HD crisp. Sent over chunked binary (zero Base64 bloat).");
            JpegQuality = config.Bind("Clips - Capture", "Sheet JPEG quality", CaptureQualityMode.Balanced,
                "Compression quality of saved clip sheets: Compact (smallest), Balanced (recommended), or High (crispest).");
            ManualClipKey = config.Bind("Clips - Capture", "Manual clip key", Key.F7,
                "Press anytime on a moon or ship to save a manual HIGHLIGHT clip of the last few seconds.");
            RecordAudio = config.Bind("Clips - Audio", "Record clip audio", true,
                "Capture in-game audio + crewmate proximity voice chat into clips (4-bit IMA-ADPCM, ~22 KB per clip).");
            RecordMic = config.Bind("Clips - Audio", "Record own microphone", true,
                "Mix your own microphone into clips (auto-links with BaconAudio mic boost & noise removal when installed).");
            AudioQuality = config.Bind("Clips - Audio", "Audio quality", AudioQualityMode.Balanced,
                "Compact (11 kHz retro, ~22 KB), Balanced (16 kHz, ~32 KB), Crisp (22 kHz, ~44 KB), or Crystal (32 kHz, ~64 KB).");
            AudioVolume = config.Bind("Clips - Audio", "Playback volume", 85,
                new ConfigDescription("Volume when watching clips in Gallery or Crew Clip Reel (0 to 100%).", new AcceptableValueRange<int>(0, 100)));
            MicMixVolume = config.Bind("Clips - Audio", "Own mic mix level", 100,
                new ConfigDescription("How loud your own microphone is mixed into your clips (50 to 150%).", new AcceptableValueRange<int>(50, 150)));
            ExportWav = config.Bind("Clips - Audio", "Export WAV audio", false,
                "Also export a standard .wav audio file next to each clip for video editing.");
            // Becomes LobbyHostConfig.AutoReel. The ReelDelay range of 1 to 8 and the ReelPause
            // range of 0 to 4 below equal the clamps FromJson applies to "rd" and "rp".
            ClipReel = config.Bind("Clips - Host & Reel", "End-of-day clip reel", true,
                "Back in orbit after a moon, the host opens a synchronized widescreen clip theater so the crew watches the day's best clips together.");
            ReelDelay = config.Bind("Clips - Host & Reel", "Reel start delay", 2,
                new ConfigDescription("Seconds to wait in orbit before opening the synchronized Crew Clip Reel (1 to 8 s; solo uses about half).", new AcceptableValueRange<int>(1, 8)));
            ReelPause = config.Bind("Clips - Host & Reel", "End-of-clip pause", 1,
                new ConfigDescription("Seconds to hold the last frame of each clip in the reel before moving to the next clip or closing (0 to 4 s).", new AcceptableValueRange<int>(0, 4)));
            ReelKickTerminal = config.Bind("Clips - Host & Reel", "Kick from terminal for reel", true,
                "When the Crew Clip Reel starts in orbit, cleanly exits the Terminal so everyone watches together.");
            ShareDayClips = config.Bind("Clips - Playback", "Share day clips", true,
                "Automatically send your best clips from the day back in orbit so they join the end-of-day crew reel.");
            // Its 0 to 50 range is the same one FromJson applies to "mp", so a host's value
            // survives the trip through JSON unchanged.
            DayClipsPerPlayer = config.Bind("Clips - Host & Reel", "Max clips per player", 4,
                new ConfigDescription("How many of each player's best clips are sent to the end-of-day Crew Clip Reel (0 = unlimited, or 1 to 50; all clips still save locally).", new AcceptableValueRange<int>(0, 50)));
            CrewClips = config.Bind("Clips - Playback", "Crew clips", true,
                "Allow receiving clips shared by crewmates in multiplayer.");
            CinemaPlayer = config.Bind("Clips - Playback", "Broader cinema player", true,
                "Uses a larger widescreen theater frame when watching clips in Gallery and Crew Clip Reel.");
            GalleryKey = config.Bind("Clips - Playback", "Gallery key", Key.F8,
                "Key to open or close the Clips Gallery overlay (you can also click CLIPS in the ESC pause menu).");
            ClipsKept = config.Bind("Clips - Saving", "Clips kept", 500,
                new ConfigDescription("How many saved clips (and GIFs) to keep on your PC (0 = unlimited / save all clips, or 10 to 5000).", new AcceptableValueRange<int>(0, 5000)));
            SaveGif = config.Bind("Clips - Saving", "Save GIF files", false,
                "Optional: also write an animated .gif copy in LannoDor/clips for Discord (off by default to save disk & encode time; in-game clips work without GIFs).");
            BigGif = config.Bind("Clips - Saving", "Discord GIF size", true,
                "Export animated GIFs at 480x288 (full Discord embed size) instead of 240x144. Zero multiplayer impact.");
            ClipDeaths = config.Bind("Clips - Triggers", "Clip on death", true,
                "Automatically record a clip (with +1 s post-death tail) when you die.");
            ClipWitness = config.Bind("Clips - Triggers", "Clip witnessed deaths", true,
                "Automatically record a clip when you witness a crewmate die nearby (SAW [NAME] DIE).");
            ClipFear = config.Bind("Clips - Triggers", "Clip fear and jumpscares", true,
                "Automatically record a clip on sudden fear/jumpscare spikes (Coil-head, Bracken, Ghost Girl, Masked) or discovering a dead teammate's body.");
            // The default is written as LannoDor.ClipFearSensitivity.Normal because, inside this
            // class, the field named ClipFearSensitivity hides the enum type of the same name.
            ClipFearSensitivity = config.Bind("Clips - Triggers", "Fear and jumpscare sensitivity", LannoDor.ClipFearSensitivity.Normal,
                "How easily jumpscares trigger a clip: Low (extreme scares + bodies only), Normal (Coil-head, Bracken, Ghost Girl, Masked & bodies — recommended), High (catches smaller scares too).");
            ClipKills = config.Bind("Clips - Triggers", "Clip monster kills", true,
                "Automatically record a clip when you kill a monster (KILLED [MONSTER]).");
            ClipIgnoreSmallKills = config.Bind("Clips - Triggers", "Ignore small enemy kills", true,
                "Skip kill clips for small/nuisance enemies (Tulip Snakes, Snare Fleas, Hoarding Bugs, Manticoils, Bees, Locusts, Spore Lizards). Customize via 'Ignored kill enemies'.");
            ClipIgnoredEnemies = config.Bind("Clips - Triggers", "Ignored kill enemies",
                "Tulip Snake, Centipede, Snare Flea, Hoarding bug, Manticoil, Doublewing, Locust, Bees, Puffer, Spore Lizard",
                "Comma-separated enemy names to skip for monster kill clips when 'Ignore small enemy kills' is ON.");
            ClipCloseCalls = config.Bind("Clips - Triggers", "Clip close calls and falls", true,
                "Automatically record a clip when you survive a critical hit (<= 20 HP) or a hard fall.");
            ClipMines = config.Bind("Clips - Triggers", "Clip mine blasts", true,
                "Automatically record a clip when you survive a nearby landmine explosion.");
            ClipSpecial = config.Bind("Clips - Triggers", "Clip apparatus and clutch", true,
                "Automatically record a clip when pulling the Apparatus or lifting off as the Sole Survivor.");
            DeathCamera = config.Bind("Death Camera", "Death camera", DeathCamMode.FirstPerson,
                "FirstPerson: stabilized camera inside your falling head/ragdoll for 1.8 s. ThirdPerson: holds 1.8 s on your body. Vanilla: untouched.");
            // This 0 to 100 range and the 20 to 500 range of HostArchiveLimit match FromJson's
            // clamps on "mt" and "al". As a result, every number in a host snapshot passes those
            // clamps unchanged.
            HostMaxReelClips = config.Bind("Clips - Host & Reel", "Max total clips in reel", 16,
                new ConfigDescription("Maximum total clips shown in one end-of-day Crew Clip Reel (0 = unlimited, or 1 to 100; all clips remain saved locally).", new AcceptableValueRange<int>(0, 100)));
            HostReelAudio = config.Bind("Clips - Host & Reel", "Include audio in Crew Reel", true,
                "When ON, clips shared to the Crew Reel & Server Archive carry compressed audio so everyone hears reactions & sounds.");
            HostServerArchive = config.Bind("Clips - Host & Reel", "Server Clip Archive", true,
                "Host automatically saves crew clips per save file so everyone in the lobby can browse & watch them anytime without manual sharing.");
            HostArchiveMode = config.Bind("Clips - Host & Reel", "Auto-upload timing", ArchiveUploadMode.InOrbit,
                "InOrbit: uploads quietly back in orbit (ZERO FPS/network impact during moon). Live: uploads right after capture. ManualOnly: host-only unless manually shared.");
            HostArchiveLimit = config.Bind("Clips - Host & Reel", "Server archive capacity", 120,
                new ConfigDescription("Maximum clips kept on the host's server archive per save before oldest are pruned (20 to 500).", new AcceptableValueRange<int>(20, 500)));
            HostAllowArchiveBrowse = config.Bind("Clips - Host & Reel", "Allow crew to watch Server Archive", true,
                "Lets connected clients browse the Server Archive tab and stream clips on demand.");
            // Must come after every Bind call above, because BuildHostSnapshot reads .Value on
            // these entries. It also resets HasRemoteHostConfig to false.
            RefreshLocalHostConfig();
        }

        /// <summary>Snapshot of what THIS machine would impose if it were host.</summary>
        internal static LobbyHostConfig BuildHostSnapshot()
        {
            // Copies the entry values as they are, without clamping, since the BepInEx ranges on
            // the numeric entries already match FromJson's limits. AudioQuality comes from the
            // Clips - Audio entry, so the machine's own recording quality is the value placed in
            // the lobby rules.
            return new LobbyHostConfig
            {
                AutoReel = ClipReel.Value,
                ReelDelay = ReelDelay.Value,
                ReelPause = ReelPause.Value,
                KickTerminal = ReelKickTerminal.Value,
                MaxPerPlayer = DayClipsPerPlayer.Value,
                MaxTotalReel = HostMaxReelClips.Value,
                ReelAudio = HostReelAudio.Value,
                AudioQuality = AudioQuality.Value,
                ServerArchive = HostServerArchive.Value,
                ArchiveMode = HostArchiveMode.Value,
                ArchiveLimit = HostArchiveLimit.Value,
                AllowArchiveBrowse = HostAllowArchiveBrowse.Value
            };
        }

        /// <summary>Resets to this machine's own settings (no lobby host config received).</summary>
        internal static void RefreshLocalHostConfig()
        {
            // Creates a new object on each call, so a LobbyHostConfig that was earlier read from
            // ActiveHost keeps its old values rather than changing under its holder.
            ActiveHost = BuildHostSnapshot();
            HasRemoteHostConfig = false;
        }

        /// <summary>Adopts the host's rules (whole lobby); local settings stay untouched.</summary>
        internal static void ApplyRemoteHostConfig(LobbyHostConfig remote)
        {
            // A null, such as FromJson returns when parsing fails, leaves both ActiveHost and the
            // flag as they were.
            if (remote == null)
            {
                return;
            }
            // Stores the reference itself, not a copy. Gallery.Refresh is called only after both
            // assignments are done.
            ActiveHost = remote;
            HasRemoteHostConfig = true;
            Gallery.Refresh();
        }

        /// <summary>Refreshes the local rules and pushes them to the lobby if this machine
        /// is the host.</summary>
        internal static void HostChanged()
        {
            // A client keeps the rules received from the host; otherwise the local rules are
            // rebuilt. Only the host broadcasts.
            if (!HasRemoteHostConfig) RefreshLocalHostConfig();
            if (Store.IsHost)
            {
                Net.BroadcastHostConfig(ActiveHost);
            }
        }

        /// <summary>JPEG quality for the chosen sheet compression setting.</summary>
        internal static int ActiveJpegQuality()
        {
            // Maps the setting to a JPEG quality number: Compact gives 68, High gives 84, and
            // Balanced or any other value falls to the default of 78.
            switch (JpegQuality.Value)
            {
                case CaptureQualityMode.Compact: return 68;
                case CaptureQualityMode.High: return 84;
                default: return 78;
            }
        }
    }
}
