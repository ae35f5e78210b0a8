using System;
using UnityEngine;

namespace Gartelin.BullRoarer.Runtime
{
    /// <summary>
    /// Gives its AudioSource the interaural time difference: the ear farther from the source hears
    /// it later, by the difference of the two paths over the speed of sound (at most the ears'
    /// distance, when the source is straight to one side).
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AudioSource))]
    public sealed class SpatialAudioSource : MonoBehaviour
    {
        // The listener filter's default ears distance, for a listener without one.
        private const float DEFAULT_EARS_DISTANCE = 0.23f;
        // Frames kept per ear: about 85 ms at 48 kHz, more than any ears distance in 0..1 m
        // needs at the speeds of sound of the gases.
        private const int HISTORY_FRAMES = 4096;

        [SerializeField]
        private bool isInternauralDelayEnabled = true;

        private AudioListener listener;
        private BullRoarerListenerFilter listenerFilter;
        // Interleaved left (Sx) and right (Dx) history of the output.
        private float[] history;
        private int historyWrite;
        private float sampleRate;
        // Delays in frames: the targets are set in Update, and each block ramps from the last
        // ones to them.
        private float targetDelaySx, targetDelayDx;
        private float lastDelaySx, lastDelayDx;
        private bool hasRun;

        private void Awake()
        {
            history = new float[HISTORY_FRAMES * 2];
            sampleRate = BullRoarerSettings.Instance.AudioSampleRate;
        }

        private void Update()
        {
            // The listener is found again whenever the one kept is gone or switched off, as when
            // the camera that holds it changes.
            if (!listener || !listener.isActiveAndEnabled)
            {
                listener = FindObjectOfType<AudioListener>();
                listenerFilter = listener ? listener.GetComponent<BullRoarerListenerFilter>() : null;
            }

            targetDelaySx = targetDelayDx = 0f;
            if (!isInternauralDelayEnabled || !listener)
            {
                return;
            }

            // Positions are read here rather than in OnAudioFilterRead, which Unity runs on the
            // audio thread where the transforms cannot be read.
            Transform listenerTrs = listener.transform;
            float earsDistance = listenerFilter ? listenerFilter.EarsDistance : DEFAULT_EARS_DISTANCE;
            Probe probe = listenerFilter ? listenerFilter.CurrentProbe : null;
            float speedOfSound = probe && probe.SpeedOfSound > 0f ? probe.SpeedOfSound : BullRoarerSettings.Instance.DefaultSpeedOfSound;
            Vector3 halfEars = listenerTrs.right * (earsDistance * 0.5f);
            Vector3 sourcePosition = transform.position, listenerPosition = listenerTrs.position;

            // Positive when the left ear is the farther one.
            float pathDifference = Vector3.Distance(sourcePosition, listenerPosition - halfEars) -
                                   Vector3.Distance(sourcePosition, listenerPosition + halfEars);
            float delay = Math.Min(Math.Abs(pathDifference) / speedOfSound * sampleRate, HISTORY_FRAMES - 2);
            if (pathDifference > 0f)
            {
                targetDelaySx = delay;
            }
            else
            {
                targetDelayDx = delay;
            }
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // A mono output has no ears to tell apart.
            if (channels < 2)
            {
                return;
            }

            int frames = data.Length / channels;
            float delaySx = targetDelaySx, delayDx = targetDelayDx;
            // The first block has nothing to ramp from, so it starts at the delays set.
            if (!hasRun)
            {
                lastDelaySx = delaySx;
                lastDelayDx = delayDx;
                hasRun = true;
            }

            for (int f = 0; f < frames; f++)
            {
                int frame = f * channels;
                int write = (historyWrite + f) % HISTORY_FRAMES;
                history[write * 2] = data[frame];
                history[write * 2 + 1] = data[frame + 1];

                float t = (f + 1f) / frames;
                data[frame] = ReadHistory(0, historyWrite + f - (lastDelaySx + (delaySx - lastDelaySx) * t));
                data[frame + 1] = ReadHistory(1, historyWrite + f - (lastDelayDx + (delayDx - lastDelayDx) * t));
            }

            historyWrite = (historyWrite + frames) % HISTORY_FRAMES;
            lastDelaySx = delaySx;
            lastDelayDx = delayDx;
        }

        private float ReadHistory(int channel, float position)
        {
            // Linear interpolation between the two recorded frames around a fractional position.
            int index = (int) Math.Floor(position);
            float frac = position - index;
            float a = history[(((index % HISTORY_FRAMES) + HISTORY_FRAMES) % HISTORY_FRAMES) * 2 + channel];
            float b = history[((((index + 1) % HISTORY_FRAMES) + HISTORY_FRAMES) % HISTORY_FRAMES) * 2 + channel];
            return a + (b - a) * frac;
        }

        /// <summary>
        /// When false the delays ramp back to zero and the source plays as it is.
        /// </summary>
        public bool IsInternauralDelayEnabled
        {
            get { return isInternauralDelayEnabled; }
            set { isInternauralDelayEnabled = value; }
        }
    }
}
