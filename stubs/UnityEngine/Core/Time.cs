// Stand-in for UnityEngine (Unity engine core): Time, advanced by the stand-in player loop (simulated clock).
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_FixedTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static bool s_InFixedStep;
        // True while PlayerLoop.Frame runs: input given between frames is read by the next frame, as Unity processes it.
        internal static bool s_InFrame;
        private static float s_TimeScale = 1f;

        public static float time { get { return s_InFixedStep ? (float)s_FixedTime : (float)s_Time; } }
        public static float unscaledTime { get { return (float)s_UnscaledTime; } }
        public static float realtimeSinceStartup { get { return (float)s_UnscaledTime; } }
        public static double realtimeSinceStartupAsDouble { get { return s_UnscaledTime; } }
        public static float deltaTime { get { return s_InFixedStep ? fixedDeltaTime : s_DeltaTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        // Counts clock resets, so that input recorded at a frame number before a reset is not read after it.
        internal static int s_ClockEpoch;

        internal static void ResetClock()
        {
            s_ClockEpoch++;
            s_Time = 0.0;
            s_UnscaledTime = 0.0;
            s_FixedTime = 0.0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_InFixedStep = false;
            s_InFrame = false;
            s_TimeScale = 1f;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 0.3333333f;
        }
    }
}
