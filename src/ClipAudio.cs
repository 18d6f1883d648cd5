/*
 * Clip sound. While RecordAudio is on, a tap on the game's audio listener keeps the last seconds of
 * what the player hears in a ring, and, with RecordMic, the mic tap that RegisterMicHook patches
 * into the voice chat's capture keeps the player's own voice in a second ring. Capture mixes the
 * two down to the lobby's AudioQuality rate and packs them as 4-bit IMA-ADPCM in a .bca file:
 *   "BCAD", sample rate (int), sample count (int), first predictor (short), first step index
 *   (byte), channels (byte), then two samples per byte, low nibble first.
 * SaveBeside writes it next to a clip's sheet, with a .wav copy when ExportWav is on. Playback
 * decodes such bytes onto one hidden AudioSource; each PlayBytes hands back a token, and Stop with
 * an old token leaves a newer sound alone.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LannoDor
{
    internal static class ClipAudio
    {
        private const int HeaderBytes = 16;
        private const float RingSeconds = 10f;
        private const string MicCapture = "Dissonance.Audio.Capture.BasicMicrophoneCapture";

        private static readonly int[] StepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
            107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
            876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871,
            5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623,
            27086, 29794, 32767
        };
        private static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

        /// <summary>A mono ring of the newest samples at one rate; written from audio threads, read on the main one.</summary>
        private sealed class Ring
        {
            internal readonly float[] Samples;
            internal readonly int Rate;
            internal long Written;
            internal Ring(int rate) { Rate = rate; Samples = new float[(int)(rate * RingSeconds)]; }

            internal void Push(float sample)
            {
                Samples[Written % Samples.Length] = sample;
                Written++;
            }

            /// <summary>The sample <paramref name="back"/> seconds before the newest one, or silence.</summary>
            internal float At(double back)
            {
                long at = Written - 1 - (long)(back * Rate);
                return at < 0 || Written - at > Samples.Length ? 0f : Samples[at % Samples.Length];
            }
        }

        private static readonly object Gate = new object();
        private static Ring _game, _mic;
        private static AudioListener _listener;
        private static AudioSource _source;
        private static int _token;

        internal static bool MicHooked { get; private set; }
        internal static bool Muted { get; private set; }
        internal static bool BaconAudioLinked => Chainloader.PluginInfos.ContainsKey("baconaudio");

        /// <summary>Puts the tap on the voice chat's microphone capture when that library is loaded.</summary>
        internal static void RegisterMicHook(Harmony harmony)
        {
            var consume = AccessTools.Method(AccessTools.TypeByName(MicCapture), "ConsumeSamples");
            if (consume == null)
            {
                Plugin.Log.LogInfo("ClipAudio: no voice chat mic capture found; clips record game audio only.");
                return;
            }
            harmony.Patch(consume, postfix: new HarmonyMethod(AccessTools.Method(typeof(ClipAudio), nameof(AfterMicSamples))));
            MicHooked = true;
        }

        private static void AfterMicSamples(ArraySegment<float> samples, int sampleRate)
        {
            if (!Settings.RecordAudio.Value || !Settings.RecordMic.Value || sampleRate <= 0) return;
            lock (Gate)
            {
                if (_mic == null || _mic.Rate != sampleRate) _mic = new Ring(sampleRate);
                for (int i = 0; i < samples.Count; i++) _mic.Push(samples.Array[samples.Offset + i]);
            }
        }

        /// <summary>Keeps the tap on whichever listener the scene has, and lets go of it when recording is off.</summary>
        internal static void Tick()
        {
            bool want = Settings.RecordAudio.Value && Settings.Enabled.Value;
            if (want && _listener == null)
            {
                _listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
                if (_listener != null && _listener.GetComponent<ListenerTap>() == null) _listener.gameObject.AddComponent<ListenerTap>();
            }
            else if (!want && _listener != null)
            {
                ListenerTap tap = _listener.GetComponent<ListenerTap>();
                if (tap != null) UnityEngine.Object.Destroy(tap);
                _listener = null;
            }
        }

        /// <summary>Copies what the listener hears into the game ring, mixed down to mono.</summary>
        private sealed class ListenerTap : MonoBehaviour
        {
            private void OnAudioFilterRead(float[] data, int channels)
            {
                if (channels < 1) return;
                lock (Gate)
                {
                    if (_game == null) _game = new Ring(AudioSettings.outputSampleRate);
                    for (int i = 0; i + channels <= data.Length; i += channels)
                    {
                        float sum = 0f;
                        for (int c = 0; c < channels; c++) sum += data[i + c];
                        _game.Push(sum / channels);
                    }
                }
            }
        }

        /// <summary>The last <paramref name="seconds"/> of game sound and mic as .bca bytes, or null when nothing was recorded.</summary>
        internal static byte[] Capture(float seconds)
        {
            if (!Settings.RecordAudio.Value || seconds <= 0f) return null;
            int rate = RateOf(Settings.ActiveHost.AudioQuality);
            var pcm = new short[(int)(Mathf.Min(seconds, RingSeconds) * rate)];
            float micGain = Settings.RecordMic.Value ? Settings.MicMixVolume.Value / 100f : 0f;
            lock (Gate)
            {
                if (_game == null && _mic == null) return null;
                for (int i = 0; i < pcm.Length; i++)
                {
                    double back = (pcm.Length - 1 - i) / (double)rate;
                    float s = (_game != null ? _game.At(back) : 0f) + (_mic != null ? _mic.At(back) * micGain : 0f);
                    pcm[i] = (short)(Mathf.Clamp(s, -1f, 1f) * 32767f);
                }
            }
            return Encode(pcm, rate);
        }

        private static int RateOf(AudioQualityMode quality)
        {
            switch (quality)
            {
                case AudioQualityMode.Compact: return 11025;
                case AudioQualityMode.Crisp: return 22050;
                case AudioQualityMode.Crystal: return 32000;
                default: return 16000;
            }
        }

        /// <summary>Writes stamp.bca beside a clip's sheet, and stamp.wav when ExportWav is on.</summary>
        internal static void SaveBeside(string folder, string stamp, byte[] bytes, bool wav)
        {
            if (bytes == null || bytes.Length <= HeaderBytes) return;
            File.WriteAllBytes(Path.Combine(folder, stamp + ".bca"), bytes);
            if (wav) File.WriteAllBytes(Path.Combine(folder, stamp + ".wav"), Wav(Decode(bytes), ReadSampleRate(bytes)));
        }

        /// <summary>The .bca file beside a clip's sheet, or null when it has none.</summary>
        internal static byte[] ReadFileBytes(ClipRecord clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.Clip)) return null;
            string path = Path.Combine(Clips.Folder, Path.ChangeExtension(clip.Clip, ".bca"));
            try
            {
                byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
                return bytes != null && bytes.Length > HeaderBytes ? bytes : null;
            }
            catch (IOException) { return null; }
        }

        internal static int ReadSampleRate(byte[] bytes)
            => bytes != null && bytes.Length > HeaderBytes ? BitConverter.ToInt32(bytes, 4) : 0;

        private static byte[] Encode(short[] pcm, int rate)
        {
            var bytes = new byte[HeaderBytes + (pcm.Length + 1) / 2];
            "BCAD"u8.CopyTo(bytes);
            BitConverter.GetBytes(rate).CopyTo(bytes, 4);
            BitConverter.GetBytes(pcm.Length).CopyTo(bytes, 8);
            int predictor = pcm.Length > 0 ? pcm[0] : 0, index = 0;
            BitConverter.GetBytes((short)predictor).CopyTo(bytes, 12);
            bytes[14] = 0;
            bytes[15] = 1;
            for (int i = 0; i < pcm.Length; i++)
            {
                int step = StepTable[index], diff = pcm[i] - predictor, nibble = 0;
                if (diff < 0) { nibble = 8; diff = -diff; }
                if (diff >= step) { nibble |= 4; diff -= step; }
                if (diff >= step / 2) { nibble |= 2; diff -= step / 2; }
                if (diff >= step / 4) nibble |= 1;
                predictor = Step(predictor, step, nibble);
                index = Mathf.Clamp(index + IndexTable[nibble], 0, StepTable.Length - 1);
                bytes[HeaderBytes + i / 2] |= (byte)(i % 2 == 0 ? nibble : nibble << 4);
            }
            return bytes;
        }

        private static int Step(int predictor, int step, int nibble)
        {
            int delta = step >> 3;
            if ((nibble & 4) != 0) delta += step;
            if ((nibble & 2) != 0) delta += step >> 1;
            if ((nibble & 1) != 0) delta += step >> 2;
            return Mathf.Clamp((nibble & 8) != 0 ? predictor - delta : predictor + delta, short.MinValue, short.MaxValue);
        }

        private static short[] Decode(byte[] bytes)
        {
            int count = Mathf.Clamp(BitConverter.ToInt32(bytes, 8), 0, (bytes.Length - HeaderBytes) * 2);
            var pcm = new short[count];
            int predictor = BitConverter.ToInt16(bytes, 12), index = Mathf.Clamp(bytes[14], 0, StepTable.Length - 1);
            for (int i = 0; i < count; i++)
            {
                int nibble = (bytes[HeaderBytes + i / 2] >> (i % 2 == 0 ? 0 : 4)) & 15;
                predictor = Step(predictor, StepTable[index], nibble);
                index = Mathf.Clamp(index + IndexTable[nibble], 0, StepTable.Length - 1);
                pcm[i] = (short)predictor;
            }
            return pcm;
        }

        private static byte[] Wav(short[] pcm, int rate)
        {
            using var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write("RIFF"u8);
            w.Write(36 + pcm.Length * 2);
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data"u8);
            w.Write(pcm.Length * 2);
            foreach (short s in pcm) w.Write(s);
            w.Flush();
            return stream.ToArray();
        }

        // ------------------------------------------------ playback

        /// <summary>Plays .bca bytes from <paramref name="offset"/> seconds at a speed; 0 when they can't be played.</summary>
        internal static int PlayBytes(byte[] bytes, float offset, float speed)
        {
            int rate = ReadSampleRate(bytes);
            if (rate <= 0) return 0;
            short[] pcm = Decode(bytes);
            if (pcm.Length == 0) return 0;
            var samples = new float[pcm.Length];
            for (int i = 0; i < pcm.Length; i++) samples[i] = pcm[i] / 32768f;
            AudioClip clip = AudioClip.Create("LannoDor clip audio", samples.Length, 1, rate, false);
            clip.SetData(samples, 0);

            AudioSource source = Source();
            source.Stop();
            if (source.clip != null) UnityEngine.Object.Destroy(source.clip);
            source.clip = clip;
            source.pitch = speed;
            ApplyVolume();
            source.Play();
            source.time = Mathf.Clamp(offset, 0f, clip.length);
            return ++_token;
        }

        private static AudioSource Source()
        {
            if (_source != null) return _source;
            var go = new GameObject("LannoDor Audio") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _source = go.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
            _source.ignoreListenerPause = true;
            return _source;
        }

        /// <summary>0 stops whatever plays; any other token stops only the sound it started.</summary>
        internal static void Stop(int token = 0)
        {
            if (_source == null || (token != 0 && token != _token)) return;
            _source.Stop();
        }

        internal static void SetPitch(float speed)
        {
            if (_source != null) _source.pitch = speed;
        }

        internal static void SetPaused(bool paused)
        {
            if (_source == null || _source.clip == null) return;
            if (paused) _source.Pause();
            else _source.UnPause();
        }

        /// <summary>Moves the sound that <paramref name="token"/> started, or starts the bytes afresh there.</summary>
        internal static int SeekSeconds(float seconds, byte[] bytes, float speed, bool paused, int token)
        {
            if (token == 0 || token != _token || _source == null || _source.clip == null) token = PlayBytes(bytes, seconds, speed);
            else
            {
                if (!_source.isPlaying && !paused) _source.Play();
                _source.time = Mathf.Clamp(seconds, 0f, _source.clip.length);
            }
            if (token != 0) SetPaused(paused);
            return token;
        }

        internal static void ToggleMute()
        {
            Muted = !Muted;
            ApplyVolume();
        }

        internal static void ApplyVolume()
        {
            if (_source != null) _source.volume = Muted ? 0f : Settings.AudioVolume.Value / 100f;
        }
    }
}
