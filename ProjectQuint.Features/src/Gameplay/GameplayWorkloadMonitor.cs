/*
 * Collects timing statistics for seven gameplay workload phases, plus visible-note and mesh-vertex
 * counts, and hands them out as one snapshot per reporting interval. Callers either take a
 * Stopwatch stamp with Timestamp before a phase and pass it to Record afterwards, or report an
 * already measured duration through RecordDuration. Each value lands in that phase's
 * GameplayPhaseHistogram, which keeps only bucket counts, a sum and a maximum. CaptureAndReset
 * reads every histogram and counter into immutable snapshot structs and then zeroes them, so each
 * snapshot covers only what was recorded since the previous capture.
 */
#nullable enable
using System;
using System.Diagnostics;
using UnityEngine;

namespace ProjectQuint.Features.Gameplay
{
    /// <summary>
    /// Per-phase workload timing with visible-note and mesh-vertex counters.
    /// No per-sample allocation is retained.
    /// </summary>
    internal sealed class GameplayWorkloadMonitor
    {
        /// <summary>
        /// There is one histogram per phase, indexed by the phase's integer value. The seven
        /// entries line up with the seven phases read in CaptureAndReset, and a phase value outside
        /// 0..6 throws IndexOutOfRangeException.
        /// </summary>
        private readonly GameplayPhaseHistogram[] _phases = new[]
        {
            new GameplayPhaseHistogram(),
            new GameplayPhaseHistogram(),
            new GameplayPhaseHistogram(),
            new GameplayPhaseHistogram(),
            new GameplayPhaseHistogram(),
            new GameplayPhaseHistogram(),
            new GameplayPhaseHistogram()
        };
        private long _visibleNoteTotal;
        private int _visibleNoteSamples;
        private int _maximumVisibleNotes;
        private long _meshVertexTotal;
        private int _meshVertexSamples;
        private int _maximumMeshVertices;

        /// <summary>
        /// The raw Stopwatch tick stamp that Record expects as its start value.
        /// </summary>
        public static long Timestamp() => Stopwatch.GetTimestamp();

        public void Record(GameplayWorkloadPhase phase, long startedTimestamp)
        {
            // Converts elapsed ticks to milliseconds as ticks × 1000 / Frequency; with a Frequency
            // of 10,000,000, 25,000 ticks give 2.5 ms. The unchecked subtraction cannot throw even
            // in a checked context.
            var elapsed = unchecked(Stopwatch.GetTimestamp() - startedTimestamp) * 1000d
                / System.Diagnostics.Stopwatch.Frequency;
            _phases[(int)phase].Add(elapsed);
        }

        public void RecordDuration(GameplayWorkloadPhase phase, double elapsedMilliseconds)
        {
            _phases[(int)phase].Add(elapsedMilliseconds);
        }

        public void RecordVisibleNotes(int count)
        {
            // Negative counts are clamped to zero before they reach the total, sample count and
            // maximum, so the average is taken over non-negative values only.
            count = Math.Max(0, count);
            _visibleNoteTotal += count;
            _visibleNoteSamples++;
            _maximumVisibleNotes = Math.Max(_maximumVisibleNotes, count);
        }

        public void RecordMeshVertices(int count)
        {
            count = Math.Max(0, count);
            _meshVertexTotal += count;
            _meshVertexSamples++;
            _maximumMeshVertices = Math.Max(_maximumMeshVertices, count);
        }

        public GameplayWorkloadSnapshot CaptureAndReset()
        {
            // Every histogram is captured before any is reset; reversing that order would report
            // empty data. Both averages fall back to 0 when nothing was recorded.
            var snapshot = new GameplayWorkloadSnapshot(
                _phases[(int)GameplayWorkloadPhase.Audio].Capture(),
                _phases[(int)GameplayWorkloadPhase.Judgement].Capture(),
                _phases[(int)GameplayWorkloadPhase.Bga].Capture(),
                _phases[(int)GameplayWorkloadPhase.NoteWindow].Capture(),
                _phases[(int)GameplayWorkloadPhase.PlayfieldSubmit].Capture(),
                _phases[(int)GameplayWorkloadPhase.HudSubmit].Capture(),
                _phases[(int)GameplayWorkloadPhase.PlayfieldMesh].Capture(),
                _visibleNoteSamples == 0 ? 0d : (double)_visibleNoteTotal / _visibleNoteSamples,
                _maximumVisibleNotes,
                _meshVertexSamples == 0 ? 0d : (double)_meshVertexTotal / _meshVertexSamples,
                _maximumMeshVertices);
            foreach (var phase in _phases)
                phase.Reset();
            _visibleNoteTotal = 0L;
            _visibleNoteSamples = 0;
            _maximumVisibleNotes = 0;
            _meshVertexTotal = 0L;
            _meshVertexSamples = 0;
            _maximumMeshVertices = 0;
            return snapshot;
        }
    }

    /// <summary>10 µs buckets to 20 ms, plus one overflow bucket. No retained sample allocation.</summary>
    internal sealed class GameplayPhaseHistogram
    {
        internal const double BucketMilliseconds = 0.01d;
        /// <summary>
        /// Buckets 0..2000 each span 0.01 ms and cover 0 up to 20.01 ms; bucket 2001 collects every
        /// value at or above 20.01 ms.
        /// </summary>
        internal const int BucketCount = 2002;
        private readonly int[] _histogram = new int[BucketCount];
        private int _count;
        private double _totalMilliseconds;
        private double _maximumMilliseconds;

        /// <summary>
        /// Values are clamped at zero and bucketed by truncation, so 3.456 ms lands in bucket 345
        /// and 25 ms lands in overflow bucket 2001. The sum and maximum keep the exact values.
        /// </summary>
        public void Add(double milliseconds)
        {
            milliseconds = Math.Max(0d, milliseconds);
            var bucket = Math.Min(BucketCount - 1, (int)(milliseconds / BucketMilliseconds));
            _histogram[bucket]++;
            _count++;
            _totalMilliseconds += milliseconds;
            _maximumMilliseconds = Math.Max(_maximumMilliseconds, milliseconds);
        }

        public GameplayPhaseTimingSnapshot Capture() => new GameplayPhaseTimingSnapshot(
            _count,
            _count == 0 ? 0d : _totalMilliseconds / _count,
            Percentile(0.50d),
            Percentile(0.95d),
            Percentile(0.99d),
            _maximumMilliseconds);

        public void Reset()
        {
            Array.Clear(_histogram, 0, _histogram.Length);
            _count = 0;
            _totalMilliseconds = 0d;
            _maximumMilliseconds = 0d;
        }

        /// <summary>
        /// Walks the cumulative bucket counts until they reach rank = ceil(count × p) and returns
        /// that bucket's lower edge, so a result may read up to 0.01 ms low. With 200 samples, p99
        /// needs rank 198; an answer in the overflow bucket reads as 20.01 ms.
        /// </summary>
        private double Percentile(double percentile)
        {
            if (_count == 0)
                return 0d;
            var rank = (int)Math.Ceiling(_count * percentile);
            var seen = 0;
            for (var bucket = 0; bucket < _histogram.Length; bucket++)
            {
                seen += _histogram[bucket];
                if (seen >= rank)
                    return bucket * BucketMilliseconds;
            }
            return 20.01d;
        }
    }

    /// <summary>
    /// Immutable per-phase summary built by GameplayPhaseHistogram.Capture; every value is 0 when
    /// no sample was recorded since the last reset.
    /// </summary>
    internal readonly struct GameplayPhaseTimingSnapshot
    {
        public GameplayPhaseTimingSnapshot(
            int sampleCount,
            double averageMilliseconds,
            double p50Milliseconds,
            double p95Milliseconds,
            double p99Milliseconds,
            double maximumMilliseconds)
        {
            SampleCount = sampleCount;
            AverageMilliseconds = averageMilliseconds;
            P50Milliseconds = p50Milliseconds;
            P95Milliseconds = p95Milliseconds;
            P99Milliseconds = p99Milliseconds;
            MaximumMilliseconds = maximumMilliseconds;
        }

        public int SampleCount { get; }
        public double AverageMilliseconds { get; }
        public double P50Milliseconds { get; }
        public double P95Milliseconds { get; }
        public double P99Milliseconds { get; }
        public double MaximumMilliseconds { get; }
    }

    /// <summary>
    /// Immutable result of GameplayWorkloadMonitor.CaptureAndReset: one timing summary per phase
    /// plus note and vertex averages and maxima.
    /// </summary>
    internal readonly struct GameplayWorkloadSnapshot
    {
        public GameplayWorkloadSnapshot(
            GameplayPhaseTimingSnapshot audio,
            GameplayPhaseTimingSnapshot judgement,
            GameplayPhaseTimingSnapshot bga,
            GameplayPhaseTimingSnapshot noteWindow,
            GameplayPhaseTimingSnapshot playfieldSubmit,
            GameplayPhaseTimingSnapshot hudSubmit,
            GameplayPhaseTimingSnapshot playfieldMesh,
            double averageVisibleNotes,
            int maximumVisibleNotes,
            double averageMeshVertices,
            int maximumMeshVertices)
        {
            Audio = audio;
            Judgement = judgement;
            Bga = bga;
            NoteWindow = noteWindow;
            PlayfieldSubmit = playfieldSubmit;
            HudSubmit = hudSubmit;
            PlayfieldMesh = playfieldMesh;
            AverageVisibleNotes = averageVisibleNotes;
            MaximumVisibleNotes = maximumVisibleNotes;
            AverageMeshVertices = averageMeshVertices;
            MaximumMeshVertices = maximumMeshVertices;
        }

        public GameplayPhaseTimingSnapshot Audio { get; }
        public GameplayPhaseTimingSnapshot Judgement { get; }
        public GameplayPhaseTimingSnapshot Bga { get; }
        public GameplayPhaseTimingSnapshot NoteWindow { get; }
        public GameplayPhaseTimingSnapshot PlayfieldSubmit { get; }
        public GameplayPhaseTimingSnapshot HudSubmit { get; }
        public GameplayPhaseTimingSnapshot PlayfieldMesh { get; }
        public double AverageVisibleNotes { get; }
        public int MaximumVisibleNotes { get; }
        public double AverageMeshVertices { get; }
        public int MaximumMeshVertices { get; }
    }
}
