// Stands in for the Unity engine: frame time, stepped by a fixed frame in the player loop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        static double _time;
        static double _unscaledTime;
        static double _levelStart;

        public static float time => (float)_time;
        public static float unscaledTime => (float)_unscaledTime;
        public static double unscaledTimeAsDouble => _unscaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeSinceLevelLoad => (float)(_time - _levelStart);
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => _clock.Elapsed.TotalSeconds;
        public static int captureFramerate { get; set; }

        /// Starts a frame: one fixed step (or the capture frame rate's step when one is set).
        internal static void Advance(float frameSeconds)
        {
            frameCount++;
            unscaledDeltaTime = captureFramerate > 0 ? 1f / captureFramerate : frameSeconds;
            deltaTime = unscaledDeltaTime;
            _time += deltaTime;
            _unscaledTime += unscaledDeltaTime;
        }

        internal static void LevelLoaded() => _levelStart = _time;
    }
}
