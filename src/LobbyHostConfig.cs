/*
 * Carries the host's reel and archive rules as twelve fields and converts them to and from a
 * compact JSON object with two-letter keys. ToJson writes every field in a fixed order, with
 * booleans as true/false literals and the two enums as their integer values. FromJson reads the
 * same keys back through SimpleJson and clamps every number into a fixed range, so a received
 * message can only yield values inside those ranges.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LannoDor
{
    /// <summary>
    /// What the host sends the whole lobby: the behaviour the host configured decides the
    /// clip rules for everyone in that lobby, without touching anyone's config file.
    /// </summary>
    internal sealed class LobbyHostConfig
    {
        internal bool AutoReel = true;
        internal int ReelDelay = 2;
        internal int ReelPause = 1;
        internal bool KickTerminal = true;
        internal int MaxPerPlayer = 4;
        internal int MaxTotalReel = 16;
        internal bool ReelAudio = true;
        internal AudioQualityMode AudioQuality = AudioQualityMode.Balanced;
        internal bool ServerArchive = true;
        /// <summary>
        /// Has no initializer, so it starts as the enum's zero value, the same number FromJson
        /// passes for "am".
        /// </summary>
        internal ArchiveUploadMode ArchiveMode;
        internal int ArchiveLimit = 120;
        internal bool AllowArchiveBrowse = true;

        internal string ToJson()
        {
            StringBuilder b = new StringBuilder(256);
            b.Append('{');
            b.Append("\"ar\":").Append(AutoReel ? "true" : "false");
            b.Append(",\"rd\":").Append(ReelDelay);
            b.Append(",\"rp\":").Append(ReelPause);
            b.Append(",\"kt\":").Append(KickTerminal ? "true" : "false");
            b.Append(",\"mp\":").Append(MaxPerPlayer);
            b.Append(",\"mt\":").Append(MaxTotalReel);
            b.Append(",\"ra\":").Append(ReelAudio ? "true" : "false");
            b.Append(",\"aq\":").Append((int)AudioQuality);
            b.Append(",\"sa\":").Append(ServerArchive ? "true" : "false");
            b.Append(",\"am\":").Append((int)ArchiveMode);
            b.Append(",\"al\":").Append(ArchiveLimit);
            b.Append(",\"ab\":").Append(AllowArchiveBrowse ? "true" : "false");
            b.Append('}');
            return b.ToString();
        }

        /// <summary>
        /// Returns null when SimpleJson.ParseObj gives null, and ApplyRemoteHostConfig ignores a
        /// null. Each number goes through Math.Max(low, Math.Min(high, v)), so an "rd" of 12
        /// becomes 8, an "rd" of 0 becomes 1, and an "al" of 5 becomes 20. Enum values are clamped
        /// before the cast, so "aq" yields only 0 to 3 and "am" only 0 to 2.
        /// </summary>
        internal static LobbyHostConfig FromJson(string json)
        {
            Dictionary<string, object> o = SimpleJson.ParseObj(json);
            if (o == null)
            {
                return null;
            }
            return new LobbyHostConfig
            {
                AutoReel = SimpleJson.Bool(o, "ar", true),
                ReelDelay = Math.Max(1, Math.Min(8, SimpleJson.Int(o, "rd", 2))),
                ReelPause = Math.Max(0, Math.Min(4, SimpleJson.Int(o, "rp", 1))),
                KickTerminal = SimpleJson.Bool(o, "kt", true),
                MaxPerPlayer = Math.Max(0, Math.Min(50, SimpleJson.Int(o, "mp", 4))),
                MaxTotalReel = Math.Max(0, Math.Min(100, SimpleJson.Int(o, "mt", 16))),
                ReelAudio = SimpleJson.Bool(o, "ra", true),
                AudioQuality = (AudioQualityMode)Math.Max(0, Math.Min(3, SimpleJson.Int(o, "aq", 1))),
                ServerArchive = SimpleJson.Bool(o, "sa", true),
                ArchiveMode = (ArchiveUploadMode)Math.Max(0, Math.Min(2, SimpleJson.Int(o, "am", 0))),
                ArchiveLimit = Math.Max(20, Math.Min(500, SimpleJson.Int(o, "al", 120))),
                AllowArchiveBrowse = SimpleJson.Bool(o, "ab", true)
            };
        }
    }
}
