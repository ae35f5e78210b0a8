// Stand-in for UnityEngine.AudioSource: plays its clip in frame time and runs the audio filters of its GameObject over the samples.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public class AudioSource : Behaviour
    {
        private enum State { Stopped, Scheduled, Playing, Paused }

        // Playback state lives outside the component's fields, so Instantiate copies the settings but not the playback.
        private sealed class Voice
        {
            public State state;
            public double startAt, position;
            public bool checkedAwake, everStarted;
            public float[] history;
            public long written;
        }

        private const int HistoryFrames = 8192;
        private static readonly ConditionalWeakTable<AudioSource, Voice> voices = new ConditionalWeakTable<AudioSource, Voice>();

        private AudioClip clipRef;
        private float volumeValue = 1f;
        private AnimationCurve customRolloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));

        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public bool bypassEffects { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        private Voice voice { get { return voices.GetValue(this, _ => new Voice()); } }

        // Assigning a different clip stops the source.
        public AudioClip clip
        {
            get { return clipRef; }
            set { if (!ReferenceEquals(clipRef, value)) Stop(); clipRef = value; }
        }

        public float volume { get { return volumeValue; } set { volumeValue = Mathf.Clamp01(value); } }

        // True from Play until the clip ends or Stop, also while a delayed start waits; false while paused.
        public bool isPlaying { get { State s = voice.state; return s == State.Playing || s == State.Scheduled; } }

        // Seconds into the clip; a seek outside the clip is ignored.
        public float time
        {
            get { return clipRef != null ? (float)voice.position : 0f; }
            set { if (clipRef != null && value >= 0f && value < clipRef.length) voice.position = value; }
        }

        // Resumes a paused source; otherwise starts at the position set through time (0 after Stop or the clip's end), or restarts one that plays.
        public void Play()
        {
            if (voice.state == State.Paused) voice.state = State.Playing;
            else StartAt(AudioSettings.dspTime);
        }

        public void PlayDelayed(float delay) { StartAt(AudioSettings.dspTime + delay); }

        public void PlayScheduled(double time) { StartAt(time); }

        public void Pause()
        {
            if (isPlaying) voice.state = State.Paused;
        }

        public void UnPause()
        {
            if (voice.state == State.Paused) voice.state = State.Playing;
        }

        public void Stop()
        {
            Voice v = voice;
            v.state = State.Stopped;
            v.position = 0;
            v.written = 0;
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) { return new AnimationCurve(customRolloff.keys); }

        // The last samples.Length (at most 8192) samples of one channel (0 left, 1 right) of the filtered output; zeros when not playing.
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples, 0, samples.Length);
            Voice v = voice;
            if (v.history == null || channel < 0 || channel > 1) return;
            int n = (int)Math.Min(Math.Min(samples.Length, HistoryFrames), v.written);
            for (int j = 0; j < n; j++)
            {
                long frame = v.written - n + j;
                samples[samples.Length - n + j] = v.history[(int)(frame % HistoryFrames) * 2 + channel];
            }
        }

        // Without a clip there is nothing to play, so the source stays stopped.
        private void StartAt(double dspStart)
        {
            if (clipRef == null) return;
            Voice v = voice;
            if (v.state != State.Stopped) v.position = 0;
            v.state = State.Scheduled;
            v.startAt = dspStart;
            v.everStarted = true;
        }

        // Called by the player loop once a frame with the frame's real delta: mixes every live source, then advances the DSP clock.
        internal static void MixAll(float deltaTime)
        {
            double start = AudioSettings.dspTime, end = start + deltaTime;
            int frames = AudioSettings.FramesBetween(start, end);
            foreach (AudioSource source in Engine.Live<AudioSource>())
            {
                if (source && source.isActiveAndEnabled) source.Mix(start, end, frames);
            }
            AudioSettings.dspTime = end;
        }

        // Output is 2 channels at AudioSettings.outputSampleRate: clip samples picked by sample-and-hold, mono duplicated.
        private void Mix(double start, double end, int frames)
        {
            Voice v = voice;
            if (!v.checkedAwake)
            {
                v.checkedAwake = true;
                if (playOnAwake && !v.everStarted) Play();
            }
            if (v.state == State.Scheduled)
            {
                if (v.startAt >= end) { v.written = 0; return; }
                v.state = State.Playing;
                Engine.Report?.Invoke("SOUND " + clipRef.name + " on " + name + (loop ? ", looping" : ""));
            }
            if (v.state != State.Playing)
            {
                v.written = 0;
                return;
            }
            double from = Math.Max(start, v.startAt);
            int offset = Math.Min(frames, AudioSettings.FramesBetween(start, from));
            float[] buffer = new float[frames * 2];
            AudioClip c = clipRef;
            if (c != null && c.samples > 0)
            {
                double length = (double)c.samples / c.frequency, step = (double)pitch / AudioSettings.outputSampleRate;
                int ch = c.channels;
                for (int k = offset; k < frames; k++)
                {
                    double t = v.position + (k - offset) * step;
                    if (t >= length)
                    {
                        if (!loop) break;
                        t %= length;
                    }
                    if (t < 0) break;
                    long i = Math.Min((long)(t * c.frequency + 1e-6), c.samples - 1) * ch;
                    buffer[2 * k] = c.data[i] * volumeValue;
                    buffer[2 * k + 1] = c.data[ch > 1 ? i + 1 : i] * volumeValue;
                }
                v.position += (end - from) * pitch;
                if (v.position >= length)
                {
                    if (loop) v.position %= length;
                    else { v.state = State.Stopped; v.position = 0; }
                }
            }
            if (!bypassEffects) RunFilters(buffer, frames);
            Remember(v, buffer, frames);
        }

        // Each enabled Behaviour of the GameObject, in component order, gets OnAudioFilterRead in blocks of at most the DSP buffer length.
        private void RunFilters(float[] buffer, int frames)
        {
            Component[] components = gameObject.GetComponents<Component>();
            for (int first = 0; first < frames; first += AudioSettings.BufferLength)
            {
                int n = Math.Min(AudioSettings.BufferLength, frames - first);
                float[] block = n == frames ? buffer : new float[n * 2];
                if (block != buffer) Array.Copy(buffer, first * 2, block, 0, n * 2);
                foreach (Component component in components)
                {
                    if (!(component is Behaviour b) || !b || !b.enabled || !b.awoken || b is AudioSource) continue;
                    if (b is AudioReverbFilter reverb) reverb.Process(block);
                    else Engine.SendTo(b, "OnAudioFilterRead", block, 2);
                }
                if (block != buffer) Array.Copy(block, 0, buffer, first * 2, n * 2);
            }
        }

        private static void Remember(Voice v, float[] buffer, int frames)
        {
            if (v.history == null) v.history = new float[HistoryFrames * 2];
            for (int k = 0; k < frames; k++, v.written++)
            {
                int at = (int)(v.written % HistoryFrames) * 2;
                v.history[at] = buffer[2 * k];
                v.history[at + 1] = buffer[2 * k + 1];
            }
        }
    }
}
