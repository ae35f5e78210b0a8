using System;
using UnityEngine;

namespace Gartelin.BullRoarer.Runtime
{
    /// <summary>
    /// Added after a BullRoarerSourceFilter, so it runs later in the filter chain. The source
    /// filter copies each block it receives, before equalizing it, into EarlyReflectionsSamples
    /// and sets the reflections' delay, amplitude, pan and density; this filter mixes the delayed
    /// copies into the output.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BullRoarerSourceLateFilter : MonoBehaviour
    {
        // The source filter only takes reflections that arrive within 0.1 s, and the last of the
        // copies comes three delays late.
        private const float MAX_REFLECTION_DELAY = 0.1f;
        private const int MAX_DENSITY = 3;

        private float[] earlyReflectionsSamples;
        // A mono delay line of the copied blocks, long enough for the last copy's delay.
        private float[] history;
        private int historyWrite;
        private float sampleRate;
        // The values reached at the end of the last block. Each block ramps from these to the
        // values set since, so a change of delay, amplitude or pan does not click.
        private float lastDelay;
        private float lastAmplitude;
        private float lastPan = 0.5f;
        private bool hasRun;

        private void Awake()
        {
            earlyReflectionsSamples = new float[BullRoarerSettings.Instance.AudioBufferSize];
            // The rate is read here, since the audio thread must not ask the engine for it.
            sampleRate = BullRoarerSettings.Instance.AudioSampleRate;
            history = new float[(int) Math.Ceiling(MAX_REFLECTION_DELAY * MAX_DENSITY * sampleRate) + 2];
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            int frames = data.Length / channels;
            int historyLength = history.Length;
            int density = Mathf.Clamp(EarlyReflectionsDensity, 0, MAX_DENSITY);
            float delay = Mathf.Clamp(EarlyReflectionsDelay, 0f, MAX_REFLECTION_DELAY) * sampleRate;
            float amplitude = EarlyReflectionsAmplitude;
            float pan = Mathf.Clamp01(LeftRightPan);
            // The first block has nothing to ramp from, so it starts at the values set.
            if (!hasRun)
            {
                lastDelay = delay;
                lastAmplitude = amplitude;
                lastPan = pan;
                hasRun = true;
            }

            for (int f = 0; f < frames; f++)
            {
                int frame = f * channels;
                float mono = 0f;
                for (int c = 0; c < channels; c++)
                {
                    mono += earlyReflectionsSamples[frame + c];
                }
                history[(historyWrite + f) % historyLength] = mono / channels;

                if (density == 0)
                {
                    continue;
                }

                float t = (f + 1f) / frames;
                float frameDelay = lastDelay + (delay - lastDelay) * t;
                float framePan = lastPan + (pan - lastPan) * t;
                float wet = 0f;
                // The k-th copy has travelled k times the reflection's path, so it comes k delays
                // late and at 1/k of the first copy's amplitude.
                for (int k = 1; k <= density; k++)
                {
                    wet += ReadHistory(historyWrite + f - k * frameDelay) / k;
                }
                wet *= lastAmplitude + (amplitude - lastAmplitude) * t;

                // A pan of 1 is full left and 0 full right. At the centre (0.5) both sides get the
                // whole copy, and moving to one side fades the other.
                data[frame] += wet * Math.Min(1f, 2f * framePan);
                if (channels > 1)
                {
                    data[frame + 1] += wet * Math.Min(1f, 2f * (1f - framePan));
                }
                for (int c = 2; c < channels; c++)
                {
                    data[frame + c] += wet;
                }
            }

            // The copy is used up, so a block the source filter does not refresh adds silence to
            // the delay line instead of repeating an old block.
            Array.Clear(earlyReflectionsSamples, 0, Math.Min(data.Length, earlyReflectionsSamples.Length));
            historyWrite = (historyWrite + frames) % historyLength;
            lastDelay = delay;
            lastAmplitude = amplitude;
            lastPan = pan;
        }

        private float ReadHistory(float position)
        {
            // Linear interpolation between the two recorded frames around a fractional position.
            int length = history.Length;
            int index = (int) Math.Floor(position);
            float frac = position - index;
            float a = history[((index % length) + length) % length];
            float b = history[(((index + 1) % length) + length) % length];
            return a + (b - a) * frac;
        }

        /// <summary>
        /// How many delayed copies are mixed in, 0 to 3.
        /// </summary>
        public int EarlyReflectionsDensity { get; set; }
        /// <summary>
        /// The source filter's copy of the current block, interleaved as the block is. Sized from
        /// BullRoarerSettings.AudioBufferSize.
        /// </summary>
        public float[] EarlyReflectionsSamples => earlyReflectionsSamples;
        /// <summary>
        /// Delay of the first copy in seconds; each further copy comes one more delay later.
        /// </summary>
        public float EarlyReflectionsDelay { get; set; }
        public float EarlyReflectionsAmplitude { get; set; }
        /// <summary>
        /// Where the reflections come from: 1 is left, 0.5 centre and 0 right.
        /// </summary>
        public float LeftRightPan { get; set; } = 0.5f;
    }
}
