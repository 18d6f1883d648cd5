/*
 * The two plain records that travel as JSON: one saved clip, as Store keeps it, and one step of the
 * end-of-day reel, as ClipReel's host sends it through Net.BroadcastReel. Public fields only, so
 * JsonUtility writes and reads every one of them.
 */
using System;

namespace LannoDor
{
    /// <summary>
    /// One saved clip. File is its still picture under photos/; Clip and Gif are its frame sheet and
    /// GIF under clips/, empty until Clips has written them. Run and Day place it in the runs and
    /// days that DayClips and the Gallery sort by.
    /// </summary>
    [Serializable]
    public sealed class ClipRecord
    {
        public string File = "";
        public string Clip = "";
        public string Gif = "";
        public string Why = "";
        public string Moon = "";
        public string Clock = "";
        public int Day;
        public int Run;
        public int Frames;
        public int Columns;
        public int Fps;
        /// <summary>True once the host's server archive holds it, so it is sent only once.</summary>
        public bool Uploaded;
    }

    /// <summary>One reel step from the host: Action is play, step, pause, resume, votes or end.</summary>
    [Serializable]
    public sealed class ReelPacket
    {
        public string Action = "";
        public int Index;
        public int Day;
        public float Duration;
        public int Votes;
        public int Needed;
    }
}
