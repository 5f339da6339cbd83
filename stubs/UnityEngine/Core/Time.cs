// Stand-in for the Unity engine: Time. Each frame of the PlayerLoopRunner is a fixed 1/60 s of real
// time (so runs are deterministic); scaled time moves by that times timeScale. Written from the callers.
namespace UnityEngine
{
    public static class Time
    {
        public const float FrameSeconds = 1f / 60f;
        internal static double s_time, s_unscaled, s_fixedTime, s_levelLoad;
        internal static float s_delta, s_unscaledDelta;
        internal static bool s_inFixed;
        static float scale = 1f;

        public static float time => s_inFixed ? (float)s_fixedTime : (float)s_time;
        public static double timeAsDouble => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_delta;
        public static float unscaledTime => (float)s_unscaled;
        public static double unscaledTimeAsDouble => s_unscaled;
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float realtimeSinceStartup => (float)s_unscaled;
        public static double realtimeSinceStartupAsDouble => s_unscaled;
        public static float fixedTime => (float)s_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// maximumDeltaTime is only stored in this stub: Advance never limits the step by it, while
        /// Unity caps Time.deltaTime at this value.
        /// </summary>
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static bool inFixedTimeStep => s_inFixed;
        public static int frameCount { get; internal set; }
        public static float timeSinceLevelLoad => (float)(s_time - s_levelLoad);
        public static float timeScale
        {
            get => scale;
            set { if (value >= 0f) scale = value; else Debug.LogError("Time.timeScale is out of range. The value must be non-negative."); }
        }

        internal static void Reset()
        {
            s_time = s_unscaled = s_fixedTime = s_levelLoad = 0;
            s_delta = s_unscaledDelta = 0;
            s_inFixed = false;
            scale = 1f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
            frameCount = 0;
        }

        internal static void Advance()
        {
            frameCount++;
            s_unscaledDelta = FrameSeconds;
            s_unscaled += FrameSeconds;
            s_delta = FrameSeconds * scale;
            s_time += s_delta;
        }
    }
}
