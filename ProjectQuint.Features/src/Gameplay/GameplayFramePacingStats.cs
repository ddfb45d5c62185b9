/*
 * Defines two read-only value structs. Each constructor copies every argument into a matching
 * get-only property, so a snapshot cannot change after it is built.
 */
namespace ProjectQuint.Features.Gameplay
{
    /// <summary>
    /// Carries one set of frame-time statistics: sample count, average, three percentiles and
    /// maximum in milliseconds, peak allocated bytes, the frame budget, two missed-refresh counts
    /// and an instability flag. Nothing here computes or checks them, so each value is only as
    /// sound as what the caller passed.
    /// </summary>
    internal readonly struct GameplayFramePacingSnapshot
    {
        public GameplayFramePacingSnapshot(
            int sampleCount,
            double averageMilliseconds,
            double p50Milliseconds,
            double p95Milliseconds,
            double p99Milliseconds,
            double maximumMilliseconds,
            long maximumAllocatedBytes,
            double frameBudgetMilliseconds,
            int missedRefreshFrameCount,
            int estimatedMissedRefreshCount,
            bool isUnstable)
        {
            // Assignments follow parameter order. Most parameters are doubles, so a caller that
            // swaps two of them still compiles and silently stores the wrong statistic.
            SampleCount = sampleCount;
            AverageMilliseconds = averageMilliseconds;
            P50Milliseconds = p50Milliseconds;
            P95Milliseconds = p95Milliseconds;
            P99Milliseconds = p99Milliseconds;
            MaximumMilliseconds = maximumMilliseconds;
            MaximumAllocatedBytes = maximumAllocatedBytes;
            FrameBudgetMilliseconds = frameBudgetMilliseconds;
            MissedRefreshFrameCount = missedRefreshFrameCount;
            EstimatedMissedRefreshCount = estimatedMissedRefreshCount;
            IsUnstable = isUnstable;
        }

        public int SampleCount { get; }
        public double AverageMilliseconds { get; }
        public double P50Milliseconds { get; }
        public double P95Milliseconds { get; }
        public double P99Milliseconds { get; }
        public double MaximumMilliseconds { get; }
        public long MaximumAllocatedBytes { get; }
        public double FrameBudgetMilliseconds { get; }
        public int MissedRefreshFrameCount { get; }
        public int EstimatedMissedRefreshCount { get; }
        public bool IsUnstable { get; }
    }

    /// <summary>
    /// Groups an enabled flag, the vsync rate and sync interval with four phase timings (CPU frame,
    /// main thread, present wait, GPU frame). Values are stored as given, with no range or
    /// consistency checks.
    /// </summary>
    internal readonly struct UnityFrameTimingSnapshot
    {
        public UnityFrameTimingSnapshot(
            bool featureEnabled,
            float vsyncsPerSecond,
            uint syncInterval,
            GameplayPhaseTimingSnapshot cpuFrame,
            GameplayPhaseTimingSnapshot cpuMainThread,
            GameplayPhaseTimingSnapshot cpuPresentWait,
            GameplayPhaseTimingSnapshot gpuFrame)
        {
            FeatureEnabled = featureEnabled;
            VSyncsPerSecond = vsyncsPerSecond;
            SyncInterval = syncInterval;
            CpuFrame = cpuFrame;
            CpuMainThread = cpuMainThread;
            CpuPresentWait = cpuPresentWait;
            GpuFrame = gpuFrame;
        }

        public bool FeatureEnabled { get; }
        public float VSyncsPerSecond { get; }
        public uint SyncInterval { get; }
        public GameplayPhaseTimingSnapshot CpuFrame { get; }
        public GameplayPhaseTimingSnapshot CpuMainThread { get; }
        public GameplayPhaseTimingSnapshot CpuPresentWait { get; }
        public GameplayPhaseTimingSnapshot GpuFrame { get; }
    }
}
