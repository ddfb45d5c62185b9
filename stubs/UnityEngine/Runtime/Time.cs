// Stands in for part of the Unity engine: Time, read from a real clock and moved once per frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static Stopwatch _clock = Stopwatch.StartNew();
        private static double _frameRealtime;
        private static double _time;
        private static double _unscaledTime;
        private static float _unscaledDeltaTime;
        private static int _frameCount;

        public static float timeScale { get; set; } = 1f;

        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static float time => (float)_time;

        public static float unscaledTime => (float)_unscaledTime;

        public static double unscaledTimeAsDouble => _unscaledTime;

        public static float unscaledDeltaTime => _unscaledDeltaTime;

        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        public static double realtimeSinceStartupAsDouble => _clock.Elapsed.TotalSeconds;

        public static int frameCount => _frameCount;

        internal static void AdvanceFrame()
        {
            double now = _clock.Elapsed.TotalSeconds;
            double unscaledDelta = _frameCount == 0 ? 0d : now - _frameRealtime;
            if (unscaledDelta < 0d)
            {
                unscaledDelta = 0d;
            }
            _frameRealtime = now;
            double clamped = unscaledDelta > maximumDeltaTime ? maximumDeltaTime : unscaledDelta;
            double scaled = clamped * timeScale;
            _unscaledDeltaTime = (float)unscaledDelta;
            _unscaledTime += unscaledDelta;
            _time += scaled;
            _frameCount++;
        }

        internal static void ResetClock()
        {
            // Restarting the stopwatch sends realtimeSinceStartup back to zero, whereas in Unity
            // it counts from player start and is never reset.
            _clock = Stopwatch.StartNew();
            _frameRealtime = 0d;
            _time = 0d;
            _unscaledTime = 0d;
            _unscaledDeltaTime = 0f;
            _frameCount = 0;
            timeScale = 1f;
        }
    }
}
