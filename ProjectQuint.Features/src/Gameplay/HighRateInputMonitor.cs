/*
 * Collects diagnostics about high-rate keyboard input and about the latency of the work that
 * follows each input. RecordTransition counts each press or release and tracks which lanes are
 * held, so it can spot repeated presses or releases. It also measures the gap from the previous
 * event and the delay until the event was observed, and buckets both into fixed millisecond
 * histograms. Judgement dispatch, reactive audio and visual feedback latencies are measured from
 * Stopwatch timestamps; visual samples wait in a ring buffer until CommitVisualFeedback closes
 * them all with one shared timestamp. CaptureSnapshot turns the running totals into a
 * HighRateInputSnapshot, and Reset clears everything and sets the device label.
 */
using System;
using System.Diagnostics;

namespace ProjectQuint.Features.Gameplay
{
    internal sealed class HighRateInputMonitor
    {
        /// <summary>
        /// Number of histogram buckets; it must match the bucket indexes 0 to 14 returned by
        /// HistogramBucket and handled by HistogramUpperBoundMilliseconds, or the histogram
        /// increments would index out of range.
        /// </summary>
        private const int HistogramBucketCount = 15;
        /// <summary>
        /// Most visual feedback samples that can wait for a commit; once this many are pending,
        /// QueueVisualFeedback drops new samples instead of overwriting old ones.
        /// </summary>
        private const int PendingVisualCapacity = 512;

        /// <summary>
        /// Counts of inter-event gaps per bucket; their sum equals IntervalCount, which
        /// HistogramPercentile uses as the total.
        /// </summary>
        private readonly int[] _intervalHistogram = new int[HistogramBucketCount];
        /// <summary>
        /// Counts of clamped queue delays per bucket, one per recorded event, so their sum equals
        /// EventCount.
        /// </summary>
        private readonly int[] _queueDelayHistogram = new int[HistogramBucketCount];
        private readonly GameplayPhaseHistogram _judgementDispatchLatency = new GameplayPhaseHistogram();
        private readonly GameplayPhaseHistogram _reactiveAudioCommandLatency = new GameplayPhaseHistogram();
        private readonly GameplayPhaseHistogram _visualFeedbackLatency = new GameplayPhaseHistogram();
        /// <summary>
        /// Ring buffer of Stopwatch timestamps for visual feedback awaiting a commit; live entries
        /// start at _pendingVisualHead and run for _pendingVisualCount slots, wrapping at
        /// PendingVisualCapacity.
        /// </summary>
        private readonly long[] _pendingVisualTimestamps = new long[PendingVisualCapacity];

        private string _deviceName = "UNKNOWN KEYBOARD";
        /// <summary>
        /// Negative infinity marks that no event has been seen yet, so the first event records no
        /// interval.
        /// </summary>
        private double _lastEventTime = double.NegativeInfinity;
        private double _intervalTotalSeconds;
        /// <summary>
        /// Reset sets this to positive infinity so that the first measured interval becomes the
        /// minimum.
        /// </summary>
        private double _minimumIntervalSeconds;
        private double _maximumIntervalSeconds;
        private double _queueDelayTotalSeconds;
        private double _maximumQueueDelaySeconds;
        /// <summary>
        /// int.MinValue stands for no frame yet, so the first event's frame index is always treated
        /// as a new frame.
        /// </summary>
        private int _lastFrameIndex = int.MinValue;
        private int _eventsInCurrentFrame;
        /// <summary>
        /// Bit n is set while lane n is held, for lanes 0 to 30.
        /// </summary>
        private int _heldLaneMask;
        private int _pendingVisualHead;
        private int _pendingVisualCount;

        public int EventCount { get; private set; }
        public int PressCount { get; private set; }
        public int ReleaseCount { get; private set; }
        public int IntervalCount { get; private set; }
        public int OutOfOrderCount { get; private set; }
        public int InvalidTransitionCount { get; private set; }
        public int MaximumEventsPerFrame { get; private set; }
        public int DroppedVisualFeedbackSamples { get; private set; }

        /// <summary>
        /// Returns every counter, histogram and ring-buffer index to its starting value. Old
        /// ring-buffer entries stay in the array, because head and count alone decide which entries
        /// are live. A null, empty or whitespace name falls back to the default label.
        /// </summary>
        public void Reset(string deviceName)
        {
            Array.Clear(_intervalHistogram, 0, _intervalHistogram.Length);
            Array.Clear(_queueDelayHistogram, 0, _queueDelayHistogram.Length);
            _judgementDispatchLatency.Reset();
            _reactiveAudioCommandLatency.Reset();
            _visualFeedbackLatency.Reset();

            _deviceName = string.IsNullOrWhiteSpace(deviceName) ? "UNKNOWN KEYBOARD" : deviceName;
            _lastEventTime = double.NegativeInfinity;
            _intervalTotalSeconds = 0.0;
            _minimumIntervalSeconds = double.PositiveInfinity;
            _maximumIntervalSeconds = 0.0;
            _queueDelayTotalSeconds = 0.0;
            _maximumQueueDelaySeconds = 0.0;
            _lastFrameIndex = int.MinValue;
            _eventsInCurrentFrame = 0;
            _heldLaneMask = 0;
            _pendingVisualHead = 0;
            _pendingVisualCount = 0;
            EventCount = 0;
            PressCount = 0;
            ReleaseCount = 0;
            IntervalCount = 0;
            OutOfOrderCount = 0;
            InvalidTransitionCount = 0;
            MaximumEventsPerFrame = 0;
            DroppedVisualFeedbackSamples = 0;
        }

        /// <summary>
        /// Records one key transition. eventTime and observedInputTime are seconds on one clock,
        /// and frameIndex groups events by frame. The per-frame count only compares against the
        /// previous call, so with frames 5, 6, 5 the second run of frame 5 restarts at one.
        /// </summary>
        public void RecordTransition(
            int lane,
            bool pressed,
            double eventTime,
            double observedInputTime,
            int frameIndex)
        {
            EventCount++;
            if (pressed)
                PressCount++;
            else
                ReleaseCount++;

            if (frameIndex == _lastFrameIndex)
            {
                _eventsInCurrentFrame++;
            }
            else
            {
                _lastFrameIndex = frameIndex;
                _eventsInCurrentFrame = 1;
            }

            if (_eventsInCurrentFrame > MaximumEventsPerFrame)
                MaximumEventsPerFrame = _eventsInCurrentFrame;

            // Only lanes 0 to 30 get press/release checking; other lane values are still counted
            // above but are never marked held or invalid.
            if (lane >= 0 && lane < 31)
            {
                int bit = 1 << lane;
                bool heldBefore = (_heldLaneMask & bit) != 0;
                if (pressed)
                {
                    // A press on a lane already held, or a release of a lane not held, counts as
                    // invalid; the mask still takes the new state, so later checks follow the
                    // latest event.
                    if (heldBefore)
                        InvalidTransitionCount++;
                    _heldLaneMask |= bit;
                }
                else
                {
                    if (!heldBefore)
                        InvalidTransitionCount++;
                    _heldLaneMask &= ~bit;
                }
            }

            // An event earlier than the previous one counts as out of order and adds no interval.
            // _lastEventTime still moves to it below, so with times 1.000, 0.998 and 1.001 s the
            // second event is out of order and the third records a 3 ms gap measured from 0.998.
            if (!double.IsNegativeInfinity(_lastEventTime))
            {
                double elapsed = eventTime - _lastEventTime;
                if (elapsed < 0.0)
                {
                    OutOfOrderCount++;
                }
                else
                {
                    IntervalCount++;
                    _intervalTotalSeconds += elapsed;
                    if (elapsed < _minimumIntervalSeconds)
                        _minimumIntervalSeconds = elapsed;
                    if (elapsed > _maximumIntervalSeconds)
                        _maximumIntervalSeconds = elapsed;
                    // The gap enters the histogram in milliseconds; for example, 0.003 s becomes 3
                    // ms and lands in bucket 5, the range above 2 ms and up to 4 ms.
                    _intervalHistogram[HistogramBucket(elapsed * 1000.0)]++;
                }
            }

            _lastEventTime = eventTime;
            // Queue delay is how long after the event it was observed, clamped to zero when the
            // observed time is earlier; it is taken for every event, including the first one and
            // out-of-order ones.
            double queueDelay = Math.Max(0.0, observedInputTime - eventTime);
            _queueDelayTotalSeconds += queueDelay;
            if (queueDelay > _maximumQueueDelaySeconds)
                _maximumQueueDelaySeconds = queueDelay;
            _queueDelayHistogram[HistogramBucket(queueDelay * 1000.0)]++;
        }

        /// <summary>
        /// Both timestamps are Stopwatch ticks; their difference becomes milliseconds in
        /// ElapsedMilliseconds before it enters the phase histogram.
        /// </summary>
        public void RecordJudgementDispatch(long callbackTimestamp, long completedTimestamp)
        {
            _judgementDispatchLatency.Add(ElapsedMilliseconds(callbackTimestamp, completedTimestamp));
        }

        public void RecordReactiveAudioCommand(long callbackTimestamp, long completedTimestamp)
        {
            _reactiveAudioCommandLatency.Add(ElapsedMilliseconds(callbackTimestamp, completedTimestamp));
        }

        /// <summary>
        /// Opens a visual feedback sample at a Stopwatch timestamp. The next free slot is head plus
        /// count, wrapped; for example, head 510 and count 5 give slot 3. With 512 samples already
        /// pending, the new sample is only counted as dropped.
        /// </summary>
        public void QueueVisualFeedback(long callbackTimestamp)
        {
            if (_pendingVisualCount >= PendingVisualCapacity)
            {
                DroppedVisualFeedbackSamples++;
                return;
            }

            int slot = (_pendingVisualHead + _pendingVisualCount) % PendingVisualCapacity;
            _pendingVisualTimestamps[slot] = callbackTimestamp;
            _pendingVisualCount++;
        }

        /// <summary>
        /// Closes every pending sample, in queue order, against the same commit timestamp and
        /// leaves the buffer empty; with nothing pending it does nothing.
        /// </summary>
        public void CommitVisualFeedback(long committedTimestamp)
        {
            while (_pendingVisualCount > 0)
            {
                long callbackTimestamp = _pendingVisualTimestamps[_pendingVisualHead];
                _pendingVisualHead = (_pendingVisualHead + 1) % PendingVisualCapacity;
                _pendingVisualCount--;
                _visualFeedbackLatency.Add(
                    ElapsedMilliseconds(callbackTimestamp, committedTimestamp));
            }
        }

        /// <summary>
        /// Interval minimum, average and maximum read 0 when no interval was measured, which also
        /// keeps the positive-infinity minimum out of the result. Each average divides only when
        /// its count is above zero. Percentiles report bucket upper bounds, not exact sample
        /// values.
        /// </summary>
        public HighRateInputSnapshot CaptureSnapshot()
        {
            return new HighRateInputSnapshot(
                _deviceName,
                EventCount,
                PressCount,
                ReleaseCount,
                OutOfOrderCount,
                InvalidTransitionCount,
                MaximumEventsPerFrame,
                IntervalCount > 0 ? _minimumIntervalSeconds * 1000.0 : 0.0,
                IntervalCount > 0 ? _intervalTotalSeconds * 1000.0 / IntervalCount : 0.0,
                IntervalCount > 0 ? _maximumIntervalSeconds * 1000.0 : 0.0,
                HistogramPercentile(_intervalHistogram, IntervalCount, 0.50),
                HistogramPercentile(_intervalHistogram, IntervalCount, 0.95),
                HistogramPercentile(_intervalHistogram, IntervalCount, 0.99),
                EventCount > 0 ? _queueDelayTotalSeconds * 1000.0 / EventCount : 0.0,
                HistogramPercentile(_queueDelayHistogram, EventCount, 0.50),
                HistogramPercentile(_queueDelayHistogram, EventCount, 0.95),
                HistogramPercentile(_queueDelayHistogram, EventCount, 0.99),
                _maximumQueueDelaySeconds * 1000.0,
                _judgementDispatchLatency.Capture(),
                _reactiveAudioCommandLatency.Capture(),
                _visualFeedbackLatency.Capture(),
                DroppedVisualFeedbackSamples);
        }

        /// <summary>
        /// Converts a Stopwatch tick difference to milliseconds using Stopwatch.Frequency ticks per
        /// second; a completion before the start gives 0. With a frequency of 10,000,000, a
        /// difference of 25,000 ticks gives 2.5 ms.
        /// </summary>
        private static double ElapsedMilliseconds(long startedTimestamp, long completedTimestamp)
        {
            long elapsed = Math.Max(0L, completedTimestamp - startedTimestamp);
            return elapsed * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Maps milliseconds to one of 15 buckets with inclusive upper bounds that double up to 16
        /// ms, then step through 33, 50, 100, 250, 500 and 1000 ms. Zero and negative values land
        /// in bucket 0, and anything above 1000 ms, or NaN, lands in bucket 14.
        /// </summary>
        private static int HistogramBucket(double milliseconds)
        {
            if (milliseconds <= 0.125) return 0;
            if (milliseconds <= 0.25) return 1;
            if (milliseconds <= 0.50) return 2;
            if (milliseconds <= 1.0) return 3;
            if (milliseconds <= 2.0) return 4;
            if (milliseconds <= 4.0) return 5;
            if (milliseconds <= 8.0) return 6;
            if (milliseconds <= 16.0) return 7;
            if (milliseconds <= 33.0) return 8;
            if (milliseconds <= 50.0) return 9;
            if (milliseconds <= 100.0) return 10;
            if (milliseconds <= 250.0) return 11;
            if (milliseconds <= 500.0) return 12;
            if (milliseconds <= 1000.0) return 13;
            return 14;
        }

        /// <summary>
        /// Walks the buckets until the running total reaches ceil(count × percentile), at least 1,
        /// and returns that bucket's upper bound. With 10 samples and 0.95 the target is 10, so the
        /// answer is the bound of the bucket holding the largest sample, which is positive infinity
        /// if that sample is in bucket 14. A count of zero or less returns 0.
        /// </summary>
        private static double HistogramPercentile(int[] histogram, int count, double percentile)
        {
            if (count <= 0)
                return 0.0;

            int target = Math.Max(1, (int)Math.Ceiling(count * percentile));
            int seen = 0;
            for (int i = 0; i < histogram.Length; i++)
            {
                seen += histogram[i];
                if (seen >= target)
                    return HistogramUpperBoundMilliseconds(i);
            }
            // Reached only when the buckets hold fewer samples than the target, i.e. when count
            // exceeds the histogram's sum.
            return HistogramUpperBoundMilliseconds(histogram.Length - 1);
        }

        /// <summary>
        /// Inverse of HistogramBucket's thresholds; the open-ended last bucket, and any
        /// out-of-range index, report positive infinity.
        /// </summary>
        private static double HistogramUpperBoundMilliseconds(int bucket)
        {
            switch (bucket)
            {
                case 0: return 0.125;
                case 1: return 0.25;
                case 2: return 0.50;
                case 3: return 1.0;
                case 4: return 2.0;
                case 5: return 4.0;
                case 6: return 8.0;
                case 7: return 16.0;
                case 8: return 33.0;
                case 9: return 50.0;
                case 10: return 100.0;
                case 11: return 250.0;
                case 12: return 500.0;
                case 13: return 1000.0;
                default: return double.PositiveInfinity;
            }
        }
    }

    /// <summary>
    /// Read-only set of figures produced by CaptureSnapshot; recording more events afterwards does
    /// not change the counts and doubles it holds.
    /// </summary>
    internal readonly struct HighRateInputSnapshot
    {
        public HighRateInputSnapshot(
            string deviceName,
            int eventCount,
            int pressCount,
            int releaseCount,
            int outOfOrderCount,
            int invalidTransitionCount,
            int maximumEventsPerFrame,
            double minimumIntervalMilliseconds,
            double averageIntervalMilliseconds,
            double maximumIntervalMilliseconds,
            double p50IntervalMilliseconds,
            double p95IntervalMilliseconds,
            double p99IntervalMilliseconds,
            double averageQueueDelayMilliseconds,
            double p50QueueDelayMilliseconds,
            double p95QueueDelayMilliseconds,
            double p99QueueDelayMilliseconds,
            double maximumQueueDelayMilliseconds,
            GameplayPhaseTimingSnapshot judgementDispatchLatency,
            GameplayPhaseTimingSnapshot reactiveAudioCommandLatency,
            GameplayPhaseTimingSnapshot visualFeedbackLatency,
            int droppedVisualFeedbackSamples)
        {
            DeviceName = deviceName;
            EventCount = eventCount;
            PressCount = pressCount;
            ReleaseCount = releaseCount;
            OutOfOrderCount = outOfOrderCount;
            InvalidTransitionCount = invalidTransitionCount;
            MaximumEventsPerFrame = maximumEventsPerFrame;
            MinimumIntervalMilliseconds = minimumIntervalMilliseconds;
            AverageIntervalMilliseconds = averageIntervalMilliseconds;
            MaximumIntervalMilliseconds = maximumIntervalMilliseconds;
            P50IntervalMilliseconds = p50IntervalMilliseconds;
            P95IntervalMilliseconds = p95IntervalMilliseconds;
            P99IntervalMilliseconds = p99IntervalMilliseconds;
            AverageQueueDelayMilliseconds = averageQueueDelayMilliseconds;
            P50QueueDelayMilliseconds = p50QueueDelayMilliseconds;
            P95QueueDelayMilliseconds = p95QueueDelayMilliseconds;
            P99QueueDelayMilliseconds = p99QueueDelayMilliseconds;
            MaximumQueueDelayMilliseconds = maximumQueueDelayMilliseconds;
            JudgementDispatchLatency = judgementDispatchLatency;
            ReactiveAudioCommandLatency = reactiveAudioCommandLatency;
            VisualFeedbackLatency = visualFeedbackLatency;
            DroppedVisualFeedbackSamples = droppedVisualFeedbackSamples;
        }

        public string DeviceName { get; }
        public int EventCount { get; }
        public int PressCount { get; }
        public int ReleaseCount { get; }
        public int OutOfOrderCount { get; }
        public int InvalidTransitionCount { get; }
        public int MaximumEventsPerFrame { get; }
        public double MinimumIntervalMilliseconds { get; }
        public double AverageIntervalMilliseconds { get; }
        public double MaximumIntervalMilliseconds { get; }
        public double P50IntervalMilliseconds { get; }
        public double P95IntervalMilliseconds { get; }
        public double P99IntervalMilliseconds { get; }
        public double AverageQueueDelayMilliseconds { get; }
        public double P50QueueDelayMilliseconds { get; }
        public double P95QueueDelayMilliseconds { get; }
        public double P99QueueDelayMilliseconds { get; }
        public double MaximumQueueDelayMilliseconds { get; }
        public GameplayPhaseTimingSnapshot JudgementDispatchLatency { get; }
        public GameplayPhaseTimingSnapshot ReactiveAudioCommandLatency { get; }
        public GameplayPhaseTimingSnapshot VisualFeedbackLatency { get; }
        public int DroppedVisualFeedbackSamples { get; }
    }
}
