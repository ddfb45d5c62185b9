/*
 * Turns per-frame realtime stamps, in seconds, and heap-size readings into frame-pacing reports.
 * AddSample is called once per frame. The first call, and any gap of 250 ms or more, only
 * re-anchors state through Reset and drops the current window. Other calls store the frame time in
 * a fixed 512-slot buffer, count frames that overran the refresh target and track the largest
 * single-frame heap growth. Once the buffer fills or two seconds pass since the window began, it
 * sorts a copy of the samples, fills a GameplayFramePacingSnapshot, clears the window counters and
 * returns true.
 */
using System;

namespace ProjectQuint.Features.Gameplay
{
    /// <summary>
    /// Computes frame-boundary percentiles over a bounded, preallocated sample window.
    /// No formatted diagnostic string or collection allocation is made per frame.
    /// </summary>
    internal sealed class GameplayFramePacingMonitor
    {
        internal const int SampleCapacity = 512;
        internal const double ReportingWindowSeconds = 2d;
        internal const double DiscontinuityThresholdSeconds = 0.25d;

        /// <summary>
        /// _frameMilliseconds keeps samples in arrival order; _sortedMilliseconds is a scratch copy
        /// sorted only at report time. Both are sized once and reused.
        /// </summary>
        private readonly double[] _frameMilliseconds = new double[SampleCapacity];
        private readonly double[] _sortedMilliseconds = new double[SampleCapacity];
        private int _sampleCount;
        /// <summary>
        /// NegativeInfinity marks that no frame has been seen yet, so AddSample treats its first
        /// call as an anchor only and produces no sample.
        /// </summary>
        private double _lastRealtime = double.NegativeInfinity;
        private double _windowStartedRealtime = double.NegativeInfinity;
        private double _frameTotalMilliseconds;
        private long _lastAllocatedBytes;
        private long _maximumAllocatedBytes;
        private int _missedRefreshFrameCount;
        private int _estimatedMissedRefreshCount;

        /// <summary>
        /// Starts a fresh window anchored at the given time and heap size. Unlike the clearing done
        /// after a report, it also moves the realtime and heap baselines and restarts the window
        /// clock.
        /// </summary>
        public void Reset(double realtime, long allocatedBytes)
        {
            _sampleCount = 0;
            _lastRealtime = realtime;
            _windowStartedRealtime = realtime;
            _frameTotalMilliseconds = 0d;
            _lastAllocatedBytes = allocatedBytes;
            _maximumAllocatedBytes = 0L;
            _missedRefreshFrameCount = 0;
            _estimatedMissedRefreshCount = 0;
        }

        public bool AddSample(
            double realtime,
            long allocatedBytes,
            int targetFramesPerSecond,
            out GameplayFramePacingSnapshot snapshot)
        {
            snapshot = default;
            if (double.IsNegativeInfinity(_lastRealtime))
            {
                Reset(realtime, allocatedBytes);
                return false;
            }

            // The frame time is the gap since the previous call in milliseconds; a clock that
            // steps backwards yields 0 rather than a negative sample.
            var frameMilliseconds = Math.Max(0d, (realtime - _lastRealtime) * 1000d);
            _lastRealtime = realtime;

            // Editor play-mode entry/exit, pauses, or script reloads are not gameplay hitches.
            if (frameMilliseconds >= DiscontinuityThresholdSeconds * 1000d)
            {
                Reset(realtime, allocatedBytes);
                return false;
            }
            if (_sampleCount < SampleCapacity)
            {
                _frameMilliseconds[_sampleCount++] = frameMilliseconds;
                _frameTotalMilliseconds += frameMilliseconds;

                // A non-positive target falls back to 240 fps. A frame counts as missed at 1.5
                // times the target period. The estimate rounds how many periods it spanned,
                // subtracts the one it should have taken and never adds less than one: at 60 fps
                // (16.67 ms), a 50 ms frame adds 2 and a 26 ms frame adds 1.
                var safeTargetFramesPerSecond = targetFramesPerSecond > 0 ? targetFramesPerSecond : 240;
                var targetFrameMilliseconds = 1000d / safeTargetFramesPerSecond;
                if (frameMilliseconds >= targetFrameMilliseconds * 1.5d)
                {
                    _missedRefreshFrameCount++;
                    _estimatedMissedRefreshCount += Math.Max(
                        1,
                        (int)Math.Round(frameMilliseconds / targetFrameMilliseconds) - 1);
                }
            }

            // Prewarm can legitimately trim the retained heap within a frame. Count only retained growth.
            if (allocatedBytes >= _lastAllocatedBytes)
                _maximumAllocatedBytes = Math.Max(
                    _maximumAllocatedBytes,
                    allocatedBytes - _lastAllocatedBytes);
            // The baseline moves even when the heap shrank, so the next frame's growth is measured
            // from the lower value.
            _lastAllocatedBytes = allocatedBytes;

            // A window reports only when the buffer is full or two seconds have passed since it
            // started; otherwise the sample is just stored.
            if (_sampleCount < SampleCapacity && realtime - _windowStartedRealtime < ReportingWindowSeconds)
                return false;

            // Sorting a copy leaves _frameMilliseconds in arrival order. Only the first
            // _sampleCount slots of either array are valid.
            Array.Copy(_frameMilliseconds, _sortedMilliseconds, _sampleCount);
            Array.Sort(_sortedMilliseconds, 0, _sampleCount);

            var average = _sampleCount == 0 ? 0d : _frameTotalMilliseconds / _sampleCount;
            var p50 = Percentile(_sortedMilliseconds, _sampleCount, 0.50d);
            var p95 = Percentile(_sortedMilliseconds, _sampleCount, 0.95d);
            var p99 = Percentile(_sortedMilliseconds, _sampleCount, 0.99d);
            var maximum = _sampleCount == 0 ? 0d : _sortedMilliseconds[_sampleCount - 1];
            var refreshTargetFramesPerSecond = targetFramesPerSecond > 0 ? targetFramesPerSecond : 240;
            var refreshTargetMilliseconds = 1000d / refreshTargetFramesPerSecond;
            // The spike threshold never drops below 5 ms: at 240 fps it is 6.25 ms, while at 500
            // fps 1.5 × 2 ms = 3 ms is raised to 5 ms. Any missed refresh, or a p99 above the
            // threshold, flags the window.
            var spikeThreshold = Math.Max(5d, refreshTargetMilliseconds * 1.5d);
            var potentiallyDroppedFrame = _missedRefreshFrameCount > 0 || p99 > spikeThreshold;
            snapshot = new GameplayFramePacingSnapshot(
                _sampleCount,
                average,
                p50,
                p95,
                p99,
                maximum,
                _maximumAllocatedBytes,
                refreshTargetMilliseconds,
                _missedRefreshFrameCount,
                _estimatedMissedRefreshCount,
                potentiallyDroppedFrame);

            // Only the per-window accumulators are cleared. The realtime and heap baselines carry
            // over, so the next frame is measured against this one.
            _sampleCount = 0;
            _windowStartedRealtime = realtime;
            _frameTotalMilliseconds = 0d;
            _maximumAllocatedBytes = 0L;
            _missedRefreshFrameCount = 0;
            _estimatedMissedRefreshCount = 0;
            return true;
        }

        /// <summary>
        /// Nearest rank over the first count sorted values: index = ceil(p × count) − 1, clamped
        /// into range. With 100 samples, p95 reads index 94; with 3 samples, p50 reads index 1, the
        /// middle value. Returns 0 when there are no samples.
        /// </summary>
        private static double Percentile(double[] sortedValues, int count, double percentile)
        {
            if (count <= 0)
                return 0d;

            // Nearest-rank percentile. Values are sorted in place, so no LINQ/closure allocation is needed.
            var index = (int)Math.Ceiling(percentile * count) - 1;
            return sortedValues[Math.Max(0, Math.Min(count - 1, index))];
        }
    }
}
