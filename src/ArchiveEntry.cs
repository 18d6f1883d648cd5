/*
 * Plain data for one shared-archive clip: text fields that default to empty, textures, audio
 * bytes, and flags for what has been requested or saved locally.
 */
using UnityEngine;

namespace LannoDor;

/// <summary>One clip listed in the shared archive.</summary>
internal sealed class ArchiveEntry
{
    internal string Id = "", Author = "", Why = "", Moon = "", Clock = "", SavedAt = "";
    internal int Day, Frames, Columns, Fps;
    internal bool HasAudio;
    internal Texture2D Thumb, Sheet;
    internal byte[] AudioBytes;
    internal bool ThumbRequested, SheetRequested, SavedLocally;
}
