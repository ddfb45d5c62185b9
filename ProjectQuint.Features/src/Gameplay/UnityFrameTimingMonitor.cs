/*
 * Polls Unity's FrameTimingManager each frame and folds the CPU frame, main-thread, present-wait
 * and GPU times into four GameplayPhaseHistogram instances. CaptureLatest captures, checks that
 * the feature is enabled, reads the vsync rate and asks for the single latest timing. AddSample
 * skips a timing whose frame-start timestamp matches the previous one, so repeated polling within
 * one frame adds nothing. CaptureAndReset returns the summaries and clears only the histograms;
 * Reset also forgets the last timestamp and the observed settings.
 */
using UnityEngine;

namespace ProjectQuint.Features.Gameplay
{
    /// <summary>
    /// Captures Unity's native frame timings once per presented frame into 0.01 ms-bucket histograms.
    /// </summary>
    internal sealed class UnityFrameTimingMonitor
    {
        /// <summary>
        /// A one-element buffer reused for every GetLatestTimings call, so polling allocates no
        /// array.
        /// </summary>
        private readonly FrameTiming[] _latestTimings = new FrameTiming[1];
        private readonly GameplayPhaseHistogram _cpuFrame = new GameplayPhaseHistogram();
        private readonly GameplayPhaseHistogram _cpuMainThread = new GameplayPhaseHistogram();
        private readonly GameplayPhaseHistogram _cpuPresentWait = new GameplayPhaseHistogram();
        private readonly GameplayPhaseHistogram _gpuFrame = new GameplayPhaseHistogram();
        private ulong _lastFrameStartTimestamp;
        /// <summary>
        /// Kept separately so that the very first timing is accepted even if its timestamp equals
        /// the default 0.
        /// </summary>
        private bool _hasFrameStartTimestamp;
        private bool _featureEnabledObserved;
        private float _vsyncsPerSecond;
        private uint _latestSyncInterval;

        public void Reset()
        {
            ResetSamples();
            _lastFrameStartTimestamp = 0UL;
            _hasFrameStartTimestamp = false;
            _featureEnabledObserved = false;
            _vsyncsPerSecond = 0f;
            _latestSyncInterval = 0u;
        }

        public void CaptureLatest()
        {
            // Capture is deliberately before feature-enabled polling.
            FrameTimingManager.CaptureFrameTimings();
            if (!FrameTimingManager.IsFeatureEnabled())
                return;

            _featureEnabledObserved = true;
            _vsyncsPerSecond = FrameTimingManager.GetVSyncsPerSecond();
            // NaN, infinite or negative vsync rates are stored as 0.
            if (float.IsNaN(_vsyncsPerSecond)
                || float.IsInfinity(_vsyncsPerSecond)
                || _vsyncsPerSecond < 0f)
                _vsyncsPerSecond = 0f;

            // No sample is added when Unity returns no timing.
            if (FrameTimingManager.GetLatestTimings(1u, _latestTimings) == 0u)
                return;

            AddSample(_latestTimings[0]);
        }

        internal void AddSample(FrameTiming timing)
        {
            // A capture can be queried more than once before the next real frame.
            if (_hasFrameStartTimestamp && timing.frameStartTimestamp == _lastFrameStartTimestamp)
                return;
            _hasFrameStartTimestamp = true;
            _lastFrameStartTimestamp = timing.frameStartTimestamp;
            _latestSyncInterval = timing.syncInterval;
            _cpuFrame.Add(timing.cpuFrameTime);
            _cpuMainThread.Add(timing.cpuMainThreadFrameTime);
            _cpuPresentWait.Add(timing.cpuMainThreadPresentWaitTime);
            _gpuFrame.Add(timing.gpuFrameTime);
        }

        /// <summary>
        /// The feature flag, vsync rate and sync interval survive this call, so a later snapshot
        /// still carries the last known values even if no new frame was sampled.
        /// </summary>
        public UnityFrameTimingSnapshot CaptureAndReset()
        {
            var snapshot = new UnityFrameTimingSnapshot(
                _featureEnabledObserved,
                _vsyncsPerSecond,
                _latestSyncInterval,
                _cpuFrame.Capture(),
                _cpuMainThread.Capture(),
                _cpuPresentWait.Capture(),
                _gpuFrame.Capture());
            ResetSamples();
            return snapshot;
        }

        private void ResetSamples()
        {
            _cpuFrame.Reset();
            _cpuMainThread.Reset();
            _cpuPresentWait.Reset();
            _gpuFrame.Reset();
        }
    }
}
