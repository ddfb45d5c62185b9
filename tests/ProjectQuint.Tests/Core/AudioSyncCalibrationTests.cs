/*
 * Tests audio-sync calibration end to end in memory. MatchTaps places simulated taps at a fixed
 * latency with cycling jitter and matches each to its click through AudioSyncTapMatcher. The
 * matched offsets, in milliseconds, feed AudioSyncCalibrationEstimator, whose recommendation,
 * sample counts, stability grade and apply flag are asserted.
 */
using System.Collections.Generic;
using ProjectQuint.Core.Timing;
using Xunit;

namespace ProjectQuint.Tests.Core
{
    public class AudioSyncCalibrationTests
    {
        /// <summary>
        /// Taps on the measurement clicks at latencyMilliseconds, then jitterMilliseconds late, then
        /// as much early, in turn; the taps are matched to their clicks as the calibration screen does.
        /// </summary>
        private static List<double> MatchTaps(double latencyMilliseconds, double jitterMilliseconds, int count, double? strayTapMilliseconds = null)
        {
            var clicks = new List<double>();
            // Clicks fall every 0.5 s from 1.0 s, so index 3 sounds at 2.5 s.
            for (int index = 0; index < count; index++) clicks.Add(1.0 + index * 0.5);
            var offsets = new List<double>();
            for (int index = 0; index < count; index++)
            {
                // The jitter cycles 0, +j, -j by index mod 3. With j = 3, taps 0 to 2 land 0, +3
                // and -3 ms from the latency.
                double jitter = index % 3 == 0 ? 0.0 : index % 3 == 1 ? jitterMilliseconds : -jitterMilliseconds;
                // Only tap 0 can be a stray. A tap that fails to match adds no offset, so fewer
                // taps than clicks can reach the estimator.
                double tapMilliseconds = index == 0 && strayTapMilliseconds.HasValue ? strayTapMilliseconds.Value : latencyMilliseconds + jitter;
                if (AudioSyncTapMatcher.TryMatchExpected(clicks, index, clicks[index] + tapMilliseconds / 1000.0, out double offsetSeconds))
                    offsets.Add(offsetSeconds * 1000.0);
            }
            return offsets;
        }

        [Fact]
        public void CalibrationRecommendsTheTapLatency()
        {
            var offsets = MatchTaps(80.0, 3.0, AudioSyncCalibrationEstimator.MeasurementClickCount, strayTapMilliseconds: 400.0);

            var result = AudioSyncCalibrationEstimator.Estimate(offsets);

            Assert.Equal(80, result.RecommendedLatencyMilliseconds);
            // Accepted and rejected add up to 24, so the 400 ms stray was matched and then thrown
            // out by the estimator. The other 23 taps (indices 1 to 23) split 8 at +3, 8 at -3 and
            // 7 at 0, averaging exactly 80 ms.
            Assert.Equal(23, result.AcceptedSampleCount);
            Assert.Equal(1, result.RejectedSampleCount);
            Assert.Equal(AudioSyncStability.Good, result.Stability);
            Assert.True(result.CanApply);
        }

        /// <summary>
        /// At 24 taps, a spread of 15 ms still applies as Fair, while 25 ms is Unstable and cannot
        /// apply. Ten taps are Insufficient even at 3 ms.
        /// </summary>
        [Theory]
        [InlineData(15.0, 24, AudioSyncStability.Fair, true)]
        [InlineData(25.0, 24, AudioSyncStability.Unstable, false)]
        [InlineData(3.0, 10, AudioSyncStability.Insufficient, false)]
        public void SpreadAndTapCountDecideWhetherCalibrationApplies(double jitter, int taps, AudioSyncStability expected, bool canApply)
        {
            var result = AudioSyncCalibrationEstimator.Estimate(MatchTaps(100.0, jitter, taps));

            Assert.Equal(expected, result.Stability);
            Assert.Equal(canApply, result.CanApply);
        }

        [Fact]
        public void TapsBeforeTheClickOrTooLateAreNotMatched()
        {
            var clicks = new[] { 1.0 };

            // A tap 10 ms before its click never matches. A tap 700 ms after it neither matches
            // nor waits, because the click counts as expired.
            Assert.False(AudioSyncTapMatcher.TryMatchExpected(clicks, 0, 0.99, out _));
            Assert.False(AudioSyncTapMatcher.TryMatchExpected(clicks, 0, 1.7, out _));
            Assert.True(AudioSyncTapMatcher.HasExpired(clicks, 0, 1.7));
        }
    }
}
