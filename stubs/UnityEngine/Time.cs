// Stand-in for the Unity engine: Time, advanced by the frame loop with real time.
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// The clocks start when Time is first used, not at game start as in Unity, and they move only
    /// when BeginFrame runs.
    /// </summary>
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double frameStartReal;
        private static double unscaledNow;
        private static double scaledNow;
        private static bool started;

        public static float time => (float)scaledNow;
        public static float unscaledTime => (float)unscaledNow;
        public static double unscaledTimeAsDouble => unscaledNow;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        private const float maximumDeltaTime = 0.33333334f;

        internal static void BeginFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            double unscaled = started ? now - frameStartReal : 0.02;
            started = true;
            frameStartReal = now;
            unscaledDeltaTime = (float)unscaled;
            unscaledNow = now;
            float clamped = System.Math.Min((float)unscaled, maximumDeltaTime);
            deltaTime = clamped * timeScale;
            scaledNow += deltaTime;
            frameCount++;
        }
    }
}
