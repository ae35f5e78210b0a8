// Stand-in for UnityEngine.AudioSettings: the output device's sample rate, DSP buffer size and DSP clock.
using System;

namespace UnityEngine
{
    public static class AudioSettings
    {
        internal const int BufferLength = 1024;

        public static int outputSampleRate { get { return 48000; } }

        // Seconds of audio mixed so far; AudioSource.MixAll advances it by each frame's real delta.
        public static double dspTime { get; internal set; }

        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            bufferLength = BufferLength;
            numBuffers = 4;
        }

        internal static int FramesBetween(double start, double end)
        {
            return (int)(Math.Round(end * outputSampleRate) - Math.Round(start * outputSampleRate));
        }
    }
}
