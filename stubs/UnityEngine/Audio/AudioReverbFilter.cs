// Stand-in for UnityEngine.AudioReverbFilter: holds the reverb parameters the scripts set; in the filter chain it applies dryLevel as the dry gain (no wet reverb is rendered).
using System;

namespace UnityEngine
{
    public enum AudioReverbPreset { Off = 0, Generic = 1, User = 27 }

    public class AudioReverbFilter : Behaviour
    {
        public float dryLevel, room, roomHF, roomLF, decayTime, decayHFRatio, reflectionsLevel, reflectionsDelay;
        public float reverbLevel, reverbDelay, hfReference, lfReference, diffusion, density;
        private AudioReverbPreset preset = AudioReverbPreset.User;

        public AudioReverbFilter() { LoadDefaults(); }

        // A preset other than User loads the filter's default parameters (per-preset tables are not modelled); User keeps the current ones.
        public AudioReverbPreset reverbPreset
        {
            get { return preset; }
            set { preset = value; if (value != AudioReverbPreset.User) LoadDefaults(); }
        }

        private void LoadDefaults()
        {
            dryLevel = 0f; room = 0f; roomHF = 0f; roomLF = 0f; decayTime = 1f; decayHFRatio = 0.5f;
            reflectionsLevel = -10000f; reflectionsDelay = 0f; reverbLevel = 0f; reverbDelay = 0.04f;
            hfReference = 5000f; lfReference = 250f; diffusion = 100f; density = 100f;
        }

        // dryLevel is in millibels: 2000*log10(gain).
        internal void Process(float[] data)
        {
            float gain = (float)Math.Pow(10.0, dryLevel / 2000.0);
            if (gain == 1f) return;
            for (int i = 0; i < data.Length; i++) data[i] *= gain;
        }
    }
}
