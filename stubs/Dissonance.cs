// Stand-in for the game's voice chat library, only its microphone capture: while recording it hands
// each frame's block of microphone samples (a plain hum standing in for a voice) to ConsumeSamples,
// the method that a mic tap patches.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dissonance.Audio.Capture
{
    public class BasicMicrophoneCapture : MonoBehaviour
    {
        public const int SampleRate = 16000;
        public bool IsRecording { get; set; } = true;
        float _phase;

        private void Update()
        {
            if (!IsRecording) return;
            var block = new float[Math.Max(1, (int)(Time.unscaledDeltaTime * SampleRate))];
            for (int i = 0; i < block.Length; i++)
            {
                block[i] = 0.2f * Mathf.Sin(_phase);
                _phase += 2f * Mathf.PI * 140f / SampleRate;
            }
            ConsumeSamples(new ArraySegment<float>(block), SampleRate);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConsumeSamples(ArraySegment<float> samples, int sampleRate) { }
    }
}
