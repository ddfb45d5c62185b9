/*
 * Turns measured tap offsets in milliseconds into a recommended latency, and decides whether a tap
 * belongs to the expected calibration click. Estimate drops non-finite samples and rejects
 * outliers around a first median. It then recomputes the median and median absolute deviation over
 * the kept samples to grade stability and to round a latency. AudioSyncTapMatcher works in
 * seconds, against a list of click times and an expected click index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectQuint.Core.Timing;

public readonly struct AudioSyncCalibrationResult
{
    public AudioSyncCalibrationResult(
        int recommendedLatencyMilliseconds,
        double medianMilliseconds,
        double medianAbsoluteDeviationMilliseconds,
        int acceptedSampleCount,
        int rejectedSampleCount,
        AudioSyncStability stability)
    {
        RecommendedLatencyMilliseconds = recommendedLatencyMilliseconds;
        MedianMilliseconds = medianMilliseconds;
        MedianAbsoluteDeviationMilliseconds = medianAbsoluteDeviationMilliseconds;
        AcceptedSampleCount = acceptedSampleCount;
        RejectedSampleCount = rejectedSampleCount;
        Stability = stability;
    }

    public int RecommendedLatencyMilliseconds { get; }

    public double MedianMilliseconds { get; }

    public double MedianAbsoluteDeviationMilliseconds { get; }

    public int AcceptedSampleCount { get; }

    public int RejectedSampleCount { get; }

    public AudioSyncStability Stability { get; }

    /// <summary>
    /// Insufficient is only assigned when fewer than MinimumAcceptedSamples were kept, so this
    /// holds exactly for Good and Fair results.
    /// </summary>
    public bool CanApply =>
        AcceptedSampleCount >= AudioSyncCalibrationEstimator.MinimumAcceptedSamples &&
        Stability != AudioSyncStability.Unstable &&
        Stability != AudioSyncStability.OutOfRange;
}

public static class AudioSyncCalibrationEstimator
{
    public const int PracticeClickCount = 4;

    public const int MeasurementClickCount = 24;

    public const int MinimumAcceptedSamples = 18;

    public const int MaximumLatencyMilliseconds = 500;

    /// <summary>
    /// The floor for the outlier window, so tightly clustered samples with a small MAD are not
    /// rejected over a few milliseconds.
    /// </summary>
    private const double MinimumOutlierThresholdMilliseconds = 30.0;

    public static AudioSyncCalibrationResult Estimate(IReadOnlyList<double> samplesMilliseconds)
    {
        if (samplesMilliseconds is null)
        {
            throw new ArgumentNullException(nameof(samplesMilliseconds));
        }

        if (samplesMilliseconds.Count == 0)
        {
            // An empty list reports zero rejected samples, whereas the all-non-finite case below
            // counts every input sample as rejected.
            return new AudioSyncCalibrationResult(0, 0.0, 0.0, 0, 0, AudioSyncStability.Insufficient);
        }

        List<double> finite = CopyFinite(samplesMilliseconds);
        if (finite.Count == 0)
        {
            return new AudioSyncCalibrationResult(0, 0.0, 0.0, 0, samplesMilliseconds.Count, AudioSyncStability.Insufficient);
        }

        // Median needs ascending order, so every list is sorted before it is passed in.
        finite.Sort();
        double preliminaryMedian = Median(finite);
        var deviations = new List<double>(finite.Count);
        foreach (double value in finite)
        {
            deviations.Add(Math.Abs(value - preliminaryMedian));
        }

        deviations.Sort();
        double preliminaryMad = Median(deviations);
        // A sample is dropped when it lies farther than three MADs from the first median, but the
        // window is never narrower than 30 ms. With median 120 and MAD 5 the window is 30, which
        // keeps values from 90 to 150 inclusive.
        double threshold = Math.Max(
            MinimumOutlierThresholdMilliseconds,
            preliminaryMad * 3.0);
        var accepted = new List<double>(finite.Count);
        foreach (double value in finite)
        {
            if (Math.Abs(value - preliminaryMedian) <= threshold)
            {
                accepted.Add(value);
            }
        }

        if (accepted.Count == 0)
        {
            return new AudioSyncCalibrationResult(
                0,
                preliminaryMedian,
                preliminaryMad,
                0,
                samplesMilliseconds.Count,
                AudioSyncStability.Insufficient);
        }

        accepted.Sort();
        double medianMilliseconds = Median(accepted);
        deviations.Clear();
        foreach (double value in accepted)
        {
            deviations.Add(Math.Abs(value - medianMilliseconds));
        }

        deviations.Sort();
        double medianAbsoluteDeviation = Median(deviations);
        AudioSyncStability stability;
        // The order of checks matters. An out-of-range median is reported before the sample count
        // is looked at, and the count before the spread. A run with too few kept samples is
        // therefore Insufficient even when its MAD is tiny.
        if (medianMilliseconds > MaximumLatencyMilliseconds)
        {
            stability = AudioSyncStability.OutOfRange;
        }
        else if (accepted.Count < MinimumAcceptedSamples)
        {
            stability = AudioSyncStability.Insufficient;
        }
        else if (medianAbsoluteDeviation <= 12.0)
        {
            stability = AudioSyncStability.Good;
        }
        else if (medianAbsoluteDeviation <= 22.0)
        {
            stability = AudioSyncStability.Fair;
        }
        else
        {
            stability = AudioSyncStability.Unstable;
        }

        // The median is clamped to 0 to 500 ms and rounded half away from zero, so 87.5 becomes 88
        // and a negative median becomes 0.
        int recommended = (int)Math.Round(
            Math.Max(0.0, Math.Min(MaximumLatencyMilliseconds, medianMilliseconds)),
            MidpointRounding.AwayFromZero);
        // The rejected count is taken against the original list, so it includes non-finite samples
        // as well as outliers.
        return new AudioSyncCalibrationResult(
            recommended,
            medianMilliseconds,
            medianAbsoluteDeviation,
            accepted.Count,
            samplesMilliseconds.Count - accepted.Count,
            stability);
    }

    private static List<double> CopyFinite(IReadOnlyList<double> values)
    {
        var result = new List<double>(values.Count);
        for (int index = 0; index < values.Count; index++)
        {
            double value = values[index];
            if (!double.IsNaN(value) && !double.IsInfinity(value))
            {
                result.Add(value);
            }
        }

        return result;
    }

    /// <summary>
    /// Expects a non-empty ascending list; an even count averages the two middle values, so 10, 20,
    /// 30, 40 gives 25.
    /// </summary>
    private static double Median(IReadOnlyList<double> sorted)
    {
        int middle = sorted.Count / 2;
        return sorted.Count % 2 == 1
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) * 0.5;
    }
}

/// <summary>
/// Matches a tap to the expected calibration click and accepts it only when
/// it follows that click within the maximum offset.
/// </summary>
public static class AudioSyncTapMatcher
{
    public const double MaximumOffsetSeconds = 0.65;

    public static bool TryMatchExpected(IReadOnlyList<double> clickTimes, int expectedClickIndex, double tapTime, out double offsetSeconds)
    {
        if (clickTimes is null)
        {
            throw new ArgumentNullException(nameof(clickTimes));
        }

        // The out value is zero whenever the index is out of range.
        offsetSeconds = 0.0;
        if (expectedClickIndex < 0 || expectedClickIndex >= clickTimes.Count)
        {
            return false;
        }

        // The offset is measured from the expected click only. A tap 0.18 s after a click at 2.0 s
        // matches, while a tap at 1.95 s gives -0.05 and is rejected.
        offsetSeconds = tapTime - clickTimes[expectedClickIndex];
        return offsetSeconds >= 0.0 && offsetSeconds <= MaximumOffsetSeconds;
    }

    /// <summary>
    /// A click only expires strictly after its time plus 0.65 s, the last offset TryMatchExpected
    /// still accepts. An out-of-range index is never reported as expired.
    /// </summary>
    public static bool HasExpired(IReadOnlyList<double> clickTimes, int expectedClickIndex, double currentTime)
    {
        if (clickTimes is null)
        {
            throw new ArgumentNullException(nameof(clickTimes));
        }

        return expectedClickIndex >= 0
            && expectedClickIndex < clickTimes.Count
            && currentTime > clickTimes[expectedClickIndex] + MaximumOffsetSeconds;
    }
}
