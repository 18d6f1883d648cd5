// Stand-in for Unity's audio: AudioListener, AudioSource, AudioClip and AudioSettings. Not the engine's
// mixer: each frame the listener hands the scripts on its object a block of plain "game sound" (a tone
// that drifts with time, plus whatever sources are playing), as OnAudioFilterRead does in Unity, and a
// playing source advances its time by the frame's length at its pitch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> Playing = new List<AudioSource>();
        float _time;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool bypassEffects { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get => _time; set => _time = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length); }

        public void Play() { if (clip == null) return; isPlaying = true; if (!Playing.Contains(this)) Playing.Add(this); }
        public void Stop() { isPlaying = false; _time = 0f; Playing.Remove(this); }
        public void Pause() { isPlaying = false; }
        public void UnPause() { if (clip != null) isPlaying = true; }

        /// <summary>Moves the play head on by one frame and mixes what it passed into the listener's block.</summary>
        internal void Advance(float dt, float[] mix, int rate)
        {
            if (!isPlaying || clip == null) return;
            var one = new float[clip.channels];
            for (int i = 0; i < mix.Length / 2; i++)
            {
                int at = (int)((_time + i * pitch / rate) * clip.frequency);
                if (at >= clip.samples) break;
                clip.GetData(one, at);
                mix[i * 2] += one[0] * volume;
                mix[i * 2 + 1] += one[0] * volume;
            }
            _time += dt * pitch;
            if (_time >= clip.length) { if (loop) _time = 0f; else { isPlaying = false; _time = 0f; Playing.Remove(this); } }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        static float _phase;

        /// <summary>One frame of sound: builds the block and calls OnAudioFilterRead on the listener's scripts.</summary>
        internal static void RunFrame(float dt)
        {
            int rate = AudioSettings.outputSampleRate, frames = Math.Max(1, (int)(dt * rate));
            var mix = new float[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                float s = 0.25f * Mathf.Sin(_phase) * (0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 3f));
                _phase += 2f * Mathf.PI * 220f / rate;
                mix[i * 2] = mix[i * 2 + 1] = s;
            }
            foreach (var source in AudioSource.Playing.ToArray()) if (source != null && source.isActiveAndEnabled) source.Advance(dt, mix, rate);
            foreach (var listener in GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<AudioListener>().Where(l => l.enabled).ToList())
                foreach (var mb in listener.gameObject.Components.OfType<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToList())
                    mb.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(mb, new object[] { mix, 2 });
        }
    }
}
