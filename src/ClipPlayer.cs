/*
 * Plays an animated picture-sheet clip on a RawImage by moving its uvRect to one frame at a time,
 * with optional sound, speed, pause, seeking and looping. Set loads a clip and resets all playback
 * state. Update then advances an unscaled clock each frame, and ApplyFrame maps that clock to a
 * cell of the sheet. Sound goes through ClipAudio, and each play or seek call hands back a token
 * that is kept for stopping it later. In loop mode, every cycle includes a short pad after the
 * last frame, and the sound is restarted whenever a new cycle begins.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LannoDor
{
    // Plays a sprite-sheet clip in place on its picture. 'Set' is called once, the update loop does the rest.
    internal sealed class ClipPlayer : MonoBehaviour
    {
        private RawImage _picture;
        /// <summary>
        /// _audioToken is the handle returned by ClipAudio for the sound now playing; 0 means none,
        /// which is why OnDisable and OnDestroy stop it only when it is nonzero.
        /// </summary>
        private int _frames, _columns, _rows, _audioToken;
        private float _fps;
        private float _elapsed;
        /// <summary>
        /// -1 means no frame has been applied yet, so the next ApplyFrame always writes the uvRect.
        /// </summary>
        private int _shown = -1;
        private byte[] _audioBytes;
        /// <summary>
        /// Index of the loop cycle in which the sound was last started; Update restarts the sound
        /// when the computed cycle differs from it.
        /// </summary>
        private int _lastCycle = -1;
        private float _speed = 1f;
        private bool _loop = true;
        internal bool Paused;

        internal bool HasAudio { get { return _audioBytes != null && _audioBytes.Length >= 17; } }
        internal int AudioSampleRate { get { return ClipAudio.ReadSampleRate(_audioBytes); } }
        internal int FrameCount { get { return _frames; } }
        internal int Fps { get { return Mathf.RoundToInt(_fps); } }
        internal float Speed { get { return _speed; } }
        internal bool Loop { get { return _loop; } set { _loop = value; } }

        internal float PlaySeconds
        {
            get { return _frames > 1 && _fps > 0f ? _frames / _fps : 0f; }
        }

        /// <summary>
        /// For example, 30 frames at 10 fps give PlaySeconds 3 and Duration 4.2 s; a clip of 0 or 1
        /// frames reports 0 and never animates.
        /// </summary>
        internal float Duration
        {
            // When looping, allow a small visible hold on the first frame before restarting.
            get { return _frames > 1 && _fps > 0f ? _frames / _fps + Clips.Hold : 0f; }
        }

        internal float CurrentSeconds
        {
            get
            {
                float play = PlaySeconds;
                if (play <= 0.01f) return 0f;
                if (!_loop) return Mathf.Clamp(_elapsed, 0f, play);
                float total = Duration;
                // Looping example with Duration 4.2 and PlaySeconds 3: at an elapsed time of 5 s
                // the position is 0.8; at 3.8 s it is held to 3, so the seek bar stays at the end
                // during the pad.
                float position = total > 0.01f ? Mathf.Repeat(Mathf.Max(0f, _elapsed), total) : 0f;
                return Mathf.Min(position, play);
            }
        }

        internal float Progress
        {
            get
            {
                float play = PlaySeconds;
                if (play <= 0.01f) return 1f;
                return Mathf.Clamp01(CurrentSeconds / play);
            }
        }

        internal void Set(RawImage picture, int frames, int columns, int rows, int fps, bool loop = true,
            byte[] audioBytes = null)
        {
            _picture = picture; _frames = frames; _columns = columns; _rows = rows; _fps = fps; _loop = loop;
            _audioBytes = audioBytes;
            // _lastCycle starts at 0 to match cycle 0, which this call has just started the sound
            // for, so Update does not start it a second time.
            Paused = false; _elapsed = 0f; _speed = 1f; _shown = -1; _lastCycle = 0;
            if (HasAudio)
                _audioToken = ClipAudio.PlayBytes(_audioBytes, 0f, _speed);
            else
            {
                _audioToken = 0;
                ClipAudio.Stop(0);
            }
            ApplyFrame();
        }

        internal void SetSpeed(float speed)
        {
            // Speed is limited to 0.25x–3x and scales both the frame clock in Update and the sound
            // pitch.
            _speed = Mathf.Clamp(speed, 0.25f, 3f);
            if (HasAudio)
                ClipAudio.SetPitch(_speed); // adjusts live — no restart
        }

        internal void SetPaused(bool paused)
        {
            // Returning when nothing changes avoids sending a redundant pause or resume to
            // ClipAudio.
            if (Paused == paused) return;
            Paused = paused;
            if (HasAudio)
                ClipAudio.SetPaused(paused);
        }

        internal void Restart()
        {
            _elapsed = 0f; _lastCycle = 0; _shown = -1; Paused = false;
            if (HasAudio) _audioToken = ClipAudio.PlayBytes(_audioBytes, 0f, _speed);
            ApplyFrame();
        }

        internal void SeekNormalized(float norm)
        {
            float sec = Mathf.Clamp01(norm) * PlaySeconds;
            _elapsed = sec;
            // A seek lands within PlaySeconds, which is always inside cycle 0 of Duration, so the
            // cycle counter is reset to 0 to match and the sound is not restarted on the next
            // Update.
            _lastCycle = 0;
            _shown = -1;
            if (HasAudio)
                _audioToken = ClipAudio.SeekSeconds(sec, _audioBytes, _speed, Paused, _audioToken);
            ApplyFrame();
        }

        /// <summary>
        /// A re-enabled image may be showing a stale rect, so the sentinel forces a rewrite on the
        /// next frame.
        /// </summary>
        private void OnEnable() => _shown = -1;

        // Audio stops when the player is hidden.
        private void OnDisable()
        {
            if (_audioToken != 0)
            {
                ClipAudio.Stop(_audioToken);
                _audioToken = 0;
            }
        }

        private void OnDestroy()
        {
            if (_audioToken != 0)
            {
                ClipAudio.Stop(_audioToken);
                _audioToken = 0;
            }
        }

        private void Update()
        {
            if (_picture == null || _frames < 2) return;
            if (!Paused)
            {
                // Unscaled time keeps playback running even when the game's time scale is changed
                // or paused.
                _elapsed += Time.unscaledDeltaTime * _speed;
                if (_loop)
                {
                    float total = Duration;
                    // With Duration 4.2, an elapsed time of 4.3 gives cycle 1, which differs from
                    // 0, so the sound is restarted from its start for the new loop.
                    int cycle = total > 0.01f ? (int)(Mathf.Max(0f, _elapsed) / total) : 0;
                    if (cycle != _lastCycle)
                    {
                        _lastCycle = cycle;
                        if (HasAudio)
                            _audioToken = ClipAudio.PlayBytes(_audioBytes, 0f, _speed);
                    }
                }
            }
            ApplyFrame();
        }

        private void ApplyFrame()
        {
            if (_picture == null || _frames < 2) return;
            int shown;
            if (_loop)
            {
                int total = _frames + Mathf.RoundToInt(_fps * Clips.Hold);
                // Frame indices past the last frame are clamped to it, so the pad shows the final
                // frame. For example, with 30 frames at 10 fps the total is 42, and 3.5 s gives
                // index 35, which becomes 29.
                shown = Mathf.Min((int)(Mathf.Max(0f, _elapsed) * _fps) % Mathf.Max(1, total), _frames - 1);
            }
            else
            {
                shown = Mathf.Clamp((int)(Mathf.Max(0f, _elapsed) * _fps), 0, _frames - 1);
            }
            if (shown == _shown) return;
            _shown = shown;
            var w = 1f / _columns;
            var h = 1f / _rows;
            // Frames go left to right, then top to bottom, while UV y counts up from the bottom.
            // With 4 columns and 3 rows, frame 5 is column 1, row 1, giving x 0.25 and y
            // 1−2/3≈0.333.
            _picture.uvRect = new Rect((shown % _columns) * w, 1f - (shown / _columns + 1) * h, w, h);
        }
    }
}
