/*
 * SharedClip is a flat set of public fields describing a clip passed between players, and CrewClip
 * holds a received clip for viewing. CrewClip keeps its metadata in memory and decodes its poster
 * and frame sheet into Texture2D objects only when Picture or Sheet is first read. The bytes come
 * from PendingThumb or PendingSheet when those are set, and otherwise from the file at ThumbPath
 * or SheetPath. Sheet access reports to Share.TouchSheetLru, while UnloadSheet and UnloadAll
 * destroy decoded textures but keep paths and flags, so the next read decodes again.
 */
using System;
using System.IO;
using UnityEngine;

namespace LannoDor
{
    /// <summary>Serializable clip shared between players.</summary>
    [Serializable]
    internal sealed class SharedClip
    {
        public string Data;
        public string Moon;
        public string Clock;
        public string Why;
        public string Name;
        public string Clip;
        public string Audio;
        public int Day;
        public int Frames;
        public int Columns;
        public int Fps;
        public bool Daily;
        public int ClipId;
        public int Slot = -1;
    }

    /// <summary>A received clip ready to view.</summary>
    internal sealed class CrewClip
    {
        internal string Name;
        internal string Caption;
        internal string Why;
        internal string Moon;
        internal string Clock;
        internal int Day;
        internal int Frames;
        internal int Columns;
        internal int Fps;
        internal bool Daily;
        internal int ClipId;
        internal float At;

        private Texture2D _picture;
        private Texture2D _sheet;

        /// <summary>Disk paths + metadata-only flags. Textures are decoded from disk
        /// on demand.</summary>
        internal bool Saved;
        internal bool HiddenUntilOrbit;
        /// <summary>
        /// HasPicture and HasSheet gate whether a decode is attempted. The getters set them false
        /// after a failed or oversized decode, so a bad image is not decoded again.
        /// </summary>
        internal bool HasPicture;
        internal bool HasSheet;
        internal string ThumbPath;
        internal string SheetPath;
        internal string AudioPath;

        /// <summary>Bytes waiting to be loaded into a Texture2D.</summary>
        internal byte[] PendingThumb;
        internal byte[] PendingSheet;

        /// <summary>Decoded poster, loaded from disk the first time it is needed.</summary>
        internal Texture2D Picture
        {
            get
            {
                // Checks in order: the cached texture, then HasPicture, then PendingThumb, then
                // the file. A missing or unreadable file returns null but leaves HasPicture true,
                // so the next read tries again.
                if (_picture != null)
                {
                    return _picture;
                }
                if (!HasPicture)
                {
                    return null;
                }
                byte[] thumb = PendingThumb;
                if (thumb == null && !string.IsNullOrEmpty(ThumbPath) && File.Exists(ThumbPath))
                {
                    try
                    {
                        thumb = File.ReadAllBytes(ThumbPath);
                    }
                    catch
                    {
                        thumb = null;
                    }
                }
                if (thumb == null)
                {
                    return null;
                }
                // The 2x2 size is a placeholder that LoadImage replaces with the image's own size.
                // HideAndDontSave keeps Unity from unloading the texture by itself, so it lives
                // until Object.Destroy is called on it here, in UnloadAll or in UnloadSheet.
                Texture2D poster = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "Crew photo",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Posters are small; a bounded size keeps oversized images out of memory.
                if (!poster.LoadImage(thumb) || poster.width > 1024 || poster.height > 1024)
                {
                    UnityEngine.Object.Destroy(poster);
                    HasPicture = false;
                    return null;
                }
                _picture = poster;
                return _picture;
            }
            set
            {
                // Assigning null clears the cached texture but leaves HasPicture as it was, so the
                // next get decodes again from pending bytes or from disk.
                _picture = value;
                if (value != null)
                {
                    HasPicture = true;
                }
            }
        }

        internal Texture2D Sheet
        {
            get
            {
                if (_sheet != null)
                {
                    // Every successful read, whether cached or freshly decoded, and every non-null
                    // set reports this clip to Share.TouchSheetLru. The Picture property has no
                    // such call.
                    Share.TouchSheetLru(this);
                    return _sheet;
                }
                if (!HasSheet)
                {
                    return null;
                }
                byte[] png = PendingSheet;
                if (png == null && !string.IsNullOrEmpty(SheetPath) && File.Exists(SheetPath))
                {
                    try
                    {
                        png = File.ReadAllBytes(SheetPath);
                    }
                    catch
                    {
                        png = null;
                    }
                }
                if (png == null)
                {
                    return null;
                }
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "Crew clip",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Sheets may be up to 4096 pixels per side, four times the poster limit. An
                // undecodable or larger sheet is destroyed and HasSheet is cleared.
                if (!tex.LoadImage(png) || tex.width > 4096 || tex.height > 4096)
                {
                    UnityEngine.Object.Destroy(tex);
                    HasSheet = false;
                    return null;
                }
                _sheet = tex;
                Share.TouchSheetLru(this);
                return _sheet;
            }
            set
            {
                _sheet = value;
                if (value != null)
                {
                    HasSheet = true;
                    Share.TouchSheetLru(this);
                }
            }
        }

        internal byte[] AudioBytes
        {
            get
            {
                // Reads the whole file once and keeps the result in _audio. When no readable file
                // exists, it returns null without caching anything, so later reads check the disk
                // again. No flag gates this read.
                if (_audio != null)
                {
                    return _audio;
                }
                if (!string.IsNullOrEmpty(AudioPath) && File.Exists(AudioPath))
                {
                    try
                    {
                        _audio = File.ReadAllBytes(AudioPath);
                    }
                    catch
                    {
                        _audio = null;
                    }
                }
                return _audio;
            }
            set
            {
                _audio = value;
            }
        }
        private byte[] _audio;

        /// <summary>Frees the resident decoded sheet only (metadata + disk files stay, reload on demand).</summary>
        internal void UnloadSheet()
        {
            // HasSheet stays true, so the next Sheet read decodes again from PendingSheet or
            // SheetPath.
            if (_sheet != null)
            {
                UnityEngine.Object.Destroy(_sheet);
                _sheet = null;
            }
        }

        /// <summary>Drops every resident byte and texture; the disk copies stay, so the
        /// clip reloads on next playback.</summary>
        internal void UnloadAll()
        {
            if (_picture != null)
            {
                UnityEngine.Object.Destroy(_picture);
                _picture = null;
            }
            UnloadSheet();
            // Because the pending arrays and audio are cleared as well, later reads of Picture, Sheet
            // and AudioBytes can only decode from ThumbPath, SheetPath and AudioPath.
            PendingThumb = null;
            PendingSheet = null;
            _audio = null;
        }

        internal int Slot = -1;
    }
}
