// Stand-in for UnityEngine.Audio.AudioMixer and AudioMixerGroup: named groups found by path and exposed float parameters; the host creates the mixer.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        // Group paths such as "Master/3D/Sfx"; missing parent groups are added first, so groups stay in tree order.
        public AudioMixer(string name, params string[] groupPaths)
        {
            this.name = name;
            foreach (string path in groupPaths)
            {
                string[] parts = path.Split('/');
                for (int i = 1; i <= parts.Length; i++)
                {
                    string p = string.Join("/", parts, 0, i);
                    if (!groups.Any(g => g.path == p)) groups.Add(new AudioMixerGroup(p));
                }
            }
        }

        // Every group whose full path contains subPath, in tree order.
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return groups.Where(g => g.path.Contains(subPath ?? "")).ToArray();
        }

        // False (and 0) for a parameter that was never set: not exposed.
        public bool GetFloat(string name, out float value) { return parameters.TryGetValue(name, out value); }

        // Setting a parameter exposes it.
        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }
    }

    public class AudioMixerGroup : Object
    {
        internal readonly string path;

        internal AudioMixerGroup(string path)
        {
            this.path = path;
            name = path.Substring(path.LastIndexOf('/') + 1);
        }
    }
}
