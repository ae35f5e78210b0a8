// Stand-in for Unity's engine: Input, fed by the host with the keys and touches of the next frame.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>(), previous = new HashSet<KeyCode>(), next = new HashSet<KeyCode>();
        private static Touch[] current = new Touch[0];
        private static List<Touch> nextTouches = new List<Touch>();

        internal static void Feed(IEnumerable<KeyCode> keys, IEnumerable<Touch> touches)
        {
            if (keys != null) next.UnionWith(keys);
            if (touches != null) nextTouches.AddRange(touches);
        }

        internal static void NextFrame()
        {
            previous = held;
            held = next;
            next = new HashSet<KeyCode>();
            current = nextTouches.ToArray();
            nextTouches = new List<Touch>();
        }

        internal static void Reset()
        {
            held.Clear(); previous.Clear(); next.Clear(); nextTouches.Clear();
            current = new Touch[0];
        }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return held.Contains(key) && !previous.Contains(key); }
        public static bool anyKey { get { return held.Count > 0; } }
        public static bool anyKeyDown { get { return held.Any(k => !previous.Contains(k)); } }

        /// <summary>
        /// Gives a raw -1, 0 or 1 from the keys with no smoothing, and 0 for an unknown axis name,
        /// whereas Unity smooths keyboard axes and throws for an axis that is not set up.
        /// </summary>
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                default: return 0f;
            }
        }

        public static int touchCount { get { return current.Length; } }
        public static Touch[] touches { get { return (Touch[])current.Clone(); } }
        public static Touch GetTouch(int index) { return current[index]; }
    }
}
