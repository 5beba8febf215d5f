// Stand-in for the engine: a simulated clock that advances EngineLoop.FrameTime per frame; real time for realtimeSinceStartup.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time;
        internal static double s_FixedTime;
        internal static float s_DeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        internal static float s_FixedDeltaTime = 0.02f;
        internal static Stopwatch s_Real = Stopwatch.StartNew();

        internal static void Reset()
        {
            s_Time = 0;
            s_FixedTime = 0;
            s_DeltaTime = 0f;
            s_FrameCount = 0;
            s_InFixedStep = false;
            s_FixedDeltaTime = 0.02f;
            timeScale = 1f;
            s_Real = Stopwatch.StartNew();
        }

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        /// <summary>
        /// Reads s_Time, as time does outside a fixed step, so the two agree whatever timeScale is;
        /// in Unity, only time follows timeScale.
        /// </summary>
        public static float unscaledTime => (float)s_Time;
        public static double unscaledTimeAsDouble => s_Time;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float deltaTime => s_InFixedStep ? s_FixedDeltaTime : s_DeltaTime;
        public static float unscaledDeltaTime => s_InFixedStep ? s_FixedDeltaTime : s_DeltaTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = value > 0.0001f ? value : 0.0001f; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Real.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Real.Elapsed.TotalSeconds;
    }
}
