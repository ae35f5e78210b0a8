// Stand-in for Unity's engine: Time, advanced by the host's fixed frame step.
namespace UnityEngine
{
    public static class Time
    {
        private static float scaledTime, unscaled, scaledDelta, unscaledDelta;
        internal static bool inFixedStep;

        /// <summary>
        /// This returns the running scaled time even inside a fixed step, unlike Unity, whose
        /// Time.time gives Time.fixedTime when read from FixedUpdate.
        /// </summary>
        public static float time { get { return scaledTime; } }
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : scaledDelta; } }
        public static float unscaledTime { get { return unscaled; } }
        public static float unscaledDeltaTime { get { return unscaledDelta; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            unscaledDelta = step;
            unscaled += step;
            scaledDelta = step * timeScale;
            scaledTime += scaledDelta;
            frameCount++;
        }

        internal static void Reset()
        {
            scaledTime = unscaled = scaledDelta = unscaledDelta = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
