// Stands in for part of the Unity engine: FrameTiming and FrameTimingManager, measured on the stand-in's own
// frame loop (there is no GPU, so GPU and present-wait times are zero).
using System.Diagnostics;

namespace UnityEngine
{
    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public uint syncInterval;
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuMainThreadPresentWaitTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        private static FrameTiming _captured;
        private static bool _hasCaptured;
        private static FrameTiming _completed;
        private static bool _hasCompleted;
        private static long _lastFrameStart = -1L;

        public static void CaptureFrameTimings()
        {
            _captured = _completed;
            _hasCaptured = _hasCompleted;
        }

        public static bool IsFeatureEnabled()
        {
            // Always true in this stub. Unity answers according to whether frame timing stats are
            // enabled and supported.
            return true;
        }

        public static float GetVSyncsPerSecond()
        {
            return (float)Screen.currentResolution.refreshRateRatio.value;
        }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (!_hasCaptured || numFrames == 0 || timings == null || timings.Length == 0)
            {
                return 0u;
            }
            // At most one entry is filled here, whereas Unity can return up to numFrames captured
            // frames.
            timings[0] = _captured;
            return 1u;
        }

        // Called by the frame loop when a frame is over.
        internal static void RecordFrame(long frameStart, long frameEnd)
        {
            double tickMs = 1000d / Stopwatch.Frequency;
            _completed = new FrameTiming
            {
                frameStartTimestamp = (ulong)frameStart,
                syncInterval = (uint)System.Math.Max(0, QualitySettings.vSyncCount),
                cpuFrameTime = _lastFrameStart < 0L ? (frameEnd - frameStart) * tickMs : (frameStart - _lastFrameStart) * tickMs,
                cpuMainThreadFrameTime = (frameEnd - frameStart) * tickMs,
                cpuMainThreadPresentWaitTime = 0d,
                gpuFrameTime = 0d
            };
            _hasCompleted = true;
            _lastFrameStart = frameStart;
        }

        internal static void ResetTimings()
        {
            _hasCaptured = false;
            _hasCompleted = false;
            _lastFrameStart = -1L;
        }
    }
}
