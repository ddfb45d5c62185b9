/*
 * Turns a playable chart into six raw difficulty features (note rate, peak rate, chords, holds,
 * scroll changes and technical patterns) and passes them to ChartFeatureCalibration.Apply for
 * scaling. Notes are first filtered, sorted and collapsed into onset groups, one per instant
 * within half a millisecond. Notes in out-of-range lanes, and repeats of a lane already in the
 * same group, are dropped and counted as anomalies. Each metric then reads these time-sorted
 * groups or the surviving notes, and several use forward-only scans that rely on that ordering.
 * Notes, chord, scroll and tech values are per minute over an active duration running from the
 * first onset to the last note end, floored at fifteen seconds.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Timing;

namespace ProjectQuint.Core.Analysis
{
    public static class ChartFeatureAnalyzer
    {
        /// <summary>
        /// A note whose start lies within this many seconds of a group's first note joins that
        /// group; the same slack is reused for window edges and hold merging.
        /// </summary>
        const double SimultaneousEpsilonSeconds = 0.0005;
        /// <summary>
        /// Floor on the active duration: a chart spanning 9 seconds is rated as if it lasted 15.
        /// </summary>
        const double MinimumActiveDurationSeconds = 15d;
        /// <summary>
        /// Spacing between rolling-window samples in RollingNpsQuantile.
        /// </summary>
        const double PeakSampleStepSeconds = 0.05;
        /// <summary>
        /// Tempo and scroll nodes whose beats differ by no more than this are treated as one
        /// change.
        /// </summary>
        const double SofLanEventBeatEpsilon = 1e-9;
        /// <summary>
        /// A speed ratio within 1 percent of 1, either way, counts as no change.
        /// </summary>
        const double SofLanEffectiveSpeedTolerance = 0.01;

        /// <summary>
        /// Key count is clamped to 4..7, or 5 when metadata is missing, and lane count defaults to
        /// it. The clamped key count drives scratch-aware lane positions and calibration scaling.
        /// </summary>
        public static ChartFeatureVector Analyze(PlayableChart chart)
        {
            if (chart == null) throw new ArgumentNullException(nameof(chart));

            int keyCount = Math.Max(4, Math.Min(7, chart.Metadata?.KeyCount ?? 5));
            int lanes = Math.Max(1, chart.Metadata?.TotalLaneCount ?? keyCount);
            var groups = BuildOnsetGroups(chart.Notes, lanes, out List<PlayableNote> uniqueNotes, out int anomalies);
            // With no valid onsets, the vector is returned without calibration, carrying only
            // counts and the minimum duration.
            if (groups.Count == 0)
            {
                return new ChartFeatureVector
                {
                    KeyCount = keyCount,
                    TotalLaneCount = lanes,
                    AnomalyCount = anomalies,
                    ActiveDurationSeconds = MinimumActiveDurationSeconds
                };
            }

            double activeStart = groups[0].Time;
            double activeEnd = activeStart;
            // The active span ends at the latest hold end or note start; a non-finite hold end
            // falls back to that note's start time.
            foreach (PlayableNote note in uniqueNotes) activeEnd = Math.Max(activeEnd, note.IsLong && IsFinite(note.EndTime) ? note.EndTime : note.StartTime);
            // Raising the duration also moves activeEnd, so peak sampling and hold clipping cover
            // the whole floored window: notes from 2 s to 8 s give a window of 2..17 s.
            double activeDuration = Math.Max(MinimumActiveDurationSeconds, activeEnd - activeStart);
            activeEnd = activeStart + activeDuration;
            int inputCount = 0;
            foreach (var group in groups) inputCount += group.Count;

            // Inputs per minute; for example, 300 inputs over 120 s gives 150.
            double notes = 60d * inputCount / activeDuration;
            double peak = CalculatePeak(groups, activeStart, activeEnd);
            double chord = CalculateChord(groups, activeDuration, lanes);
            double longNote = CalculateLong(uniqueNotes, groups, activeStart, activeEnd, lanes);
            double sofLan = CalculateSofLan(chart, groups, activeDuration, inputCount);
            // Scratch presence comes from metadata rather than from the notes, and it shifts the
            // key-lane origin in KeyCenter.
            double tech = CalculateTech(uniqueNotes, groups, activeDuration, keyCount, chart.Metadata?.HasScratch == true);

            return ChartFeatureCalibration.Apply(new ChartFeatureVector
            {
                KeyCount = keyCount,
                TotalLaneCount = lanes,
                InputCount = inputCount,
                AnomalyCount = anomalies,
                ActiveDurationSeconds = activeDuration,
                NotesRaw = notes,
                PeakRaw = peak,
                ChordRaw = chord,
                LongRaw = longNote,
                SofLanRaw = sofLan,
                TechRaw = tech
            });
        }

        /// <summary>
        /// One onset instant. Time is the start of its first note, each mask has one bit per lane,
        /// and the key fields exclude scratch notes.
        /// </summary>
        sealed class OnsetGroup
        {
            public double Time;
            public int LaneMask;
            public int KeyLaneMask;
            public int Count;
            public int KeyCount;
            public bool HasScratch;

            public OnsetGroup(double time) { Time = time; }
        }

        /// <summary>
        /// Drops null notes and notes with a non-finite start, sorts the rest by start then lane,
        /// and groups them. uniqueNotes keeps the accepted notes in that same order for the metrics
        /// that read notes directly.
        /// </summary>
        static List<OnsetGroup> BuildOnsetGroups(IReadOnlyList<PlayableNote> source, int totalLaneCount,
            out List<PlayableNote> uniqueNotes, out int anomalyCount)
        {
            var sorted = new List<PlayableNote>();
            if (source != null)
            {
                foreach (PlayableNote note in source)
                {
                    if (note != null && IsFinite(note.StartTime)) sorted.Add(note);
                }
            }
            sorted.Sort((left, right) =>
            {
                int order = left.StartTime.CompareTo(right.StartTime);
                return order == 0 ? left.Lane.CompareTo(right.Lane) : order;
            });
            uniqueNotes = new List<PlayableNote>(sorted.Count);
            var groups = new List<OnsetGroup>();
            anomalyCount = 0;
            OnsetGroup current = null;
            foreach (PlayableNote note in sorted)
            {
                // Notes outside lanes 0..totalLaneCount-1 are dropped as anomalies before they can
                // reach the lane bitmask.
                if (note.Lane < 0 || note.Lane >= totalLaneCount) { anomalyCount++; continue; }
                // The comparison is against the group's first note, so notes spaced 0.4 ms apart
                // split into a new group once they drift more than 0.5 ms from the start, instead
                // of chaining on.
                if (current == null || note.StartTime - current.Time > SimultaneousEpsilonSeconds)
                {
                    current = new OnsetGroup(note.StartTime);
                    groups.Add(current);
                }
                int bit = 1 << note.Lane;
                // A second note on a lane this onset already uses is dropped as an anomaly, so
                // each lane adds at most one input per group.
                if ((current.LaneMask & bit) != 0) { anomalyCount++; continue; }
                current.LaneMask |= bit;
                current.Count++;
                if (note.IsScratch) current.HasScratch = true;
                else { current.KeyLaneMask |= bit; current.KeyCount++; }
                uniqueNotes.Add(note);
            }
            return groups;
        }

        /// <summary>
        /// Blends a sustained peak (2 s window, 98th percentile) with a burst peak (0.5 s window,
        /// 99th percentile), in notes per second, weighted 60/40.
        /// </summary>
        static double CalculatePeak(IReadOnlyList<OnsetGroup> groups, double activeStart, double activeEnd)
        {
            double twoSecondPeak = RollingNpsQuantile(groups, activeStart, activeEnd, 2d, 0.98);
            double halfSecondPeak = RollingNpsQuantile(groups, activeStart, activeEnd, 0.5, 0.99);
            return twoSecondPeak * 0.6 + halfSecondPeak * 0.4;
        }

        /// <summary>
        /// Samples the window every 0.05 s across the active span and returns the requested
        /// quantile of the sampled rates. Near the end, the window may run past activeEnd.
        /// </summary>
        static double RollingNpsQuantile(IReadOnlyList<OnsetGroup> groups, double activeStart, double activeEnd,
            double windowSeconds, double quantile)
        {
            int sampleCount = Math.Max(1, (int)Math.Ceiling((activeEnd - activeStart) / PeakSampleStepSeconds));
            var rates = new double[sampleCount];
            int leftIndex = 0, rightIndex = 0, inputs = 0;
            for (int sample = 0; sample < sampleCount; sample++)
            {
                double leftEdge = activeStart + sample * PeakSampleStepSeconds;
                double rightEdge = leftEdge + windowSeconds;
                // Both pointers only move forward, which needs groups sorted by time. The window
                // holds groups with Time in [leftEdge - eps, rightEdge - eps).
                while (leftIndex < groups.Count && groups[leftIndex].Time < leftEdge - SimultaneousEpsilonSeconds)
                    inputs -= groups[leftIndex++].Count;
                while (rightIndex < groups.Count && groups[rightIndex].Time < rightEdge - SimultaneousEpsilonSeconds)
                    inputs += groups[rightIndex++].Count;
                rates[sample] = inputs / windowSeconds;
            }
            Array.Sort(rates);
            // The index is ceil(n·q) − 1, clamped to the array: 301 samples at 0.98 give
            // ceil(294.98) − 1 = 294.
            int quantileIndex = Math.Max(0, Math.Min(rates.Length - 1, (int)Math.Ceiling(rates.Length * quantile) - 1));
            return rates[quantileIndex];
        }

        /// <summary>
        /// Scores chord mass and how much consecutive chords change lanes, per minute. Single-note
        /// groups never become previous, so they are skipped in the transition chain.
        /// </summary>
        static double CalculateChord(IReadOnlyList<OnsetGroup> groups, double activeDuration, int laneCount)
        {
            double excessInputCount = 0d;
            double repeatedTransitionWeight = 0d;
            OnsetGroup previous = null;
            foreach (var group in groups)
            {
                if (group.Count >= 2)
                {
                    // Grows faster than the number of extra notes: a 2-note chord adds 1, a 3-note
                    // chord about 2.55.
                    excessInputCount += Math.Pow(group.Count - 1, 1.35);
                    if (previous != null)
                    {
                        double gap = group.Time - previous.Time;
                        // Only chords at most 0.6 s apart count, and the weight decays with a 0.18
                        // s time constant.
                        if (gap >= 0d && gap <= 0.6)
                        {
                            // Fraction of lanes that differ between the two chords. For example,
                            // {0,1} then {1,2} on 7 lanes gives 2/7, which adds about 0.105 at a
                            // 0.18 s gap.
                            double changedLanes = (double)PopCount(group.LaneMask ^ previous.LaneMask) / Math.Max(1, laneCount);
                            repeatedTransitionWeight += changedLanes * Math.Exp(-gap / 0.18d);
                        }
                    }
                    previous = group;
                }
            }
            double density = 60d / activeDuration;
            return 0.75 * excessInputCount * density + 0.25 * repeatedTransitionWeight * density;
        }

        /// <summary>
        /// Combines three parts into a 0..1 score: hold coverage, overlap of simultaneous holds,
        /// and the share of onsets played while a hold is down.
        /// </summary>
        static double CalculateLong(IReadOnlyList<PlayableNote> notes, IReadOnlyList<OnsetGroup> groups,
            double activeStart, double activeEnd, int laneCount)
        {
            var perLane = new List<HoldInterval>[laneCount];
            for (int lane = 0; lane < laneCount; lane++) perLane[lane] = new List<HoldInterval>();
            foreach (PlayableNote note in notes)
            {
                // Only holds with a finite end in a valid lane count. After clipping, intervals no
                // longer than the epsilon are discarded.
                if (!note.IsLong || note.Lane < 0 || note.Lane >= laneCount || !IsFinite(note.EndTime)) continue;
                double clippedStart = Math.Max(activeStart, note.StartTime);
                double clippedEnd = Math.Min(activeEnd, note.EndTime);
                if (clippedEnd > clippedStart + SimultaneousEpsilonSeconds)
                    perLane[note.Lane].Add(new HoldInterval(clippedStart, clippedEnd));
            }

            var normalized = new List<HoldInterval>();
            double laneNoteTime = 0d;
            foreach (List<HoldInterval> lane in perLane)
            {
                lane.Sort((left, right) => left.Start.CompareTo(right.Start));
                for (int index = 0; index < lane.Count; index++)
                {
                    double start = lane[index].Start;
                    double end = lane[index].End;
                    // Holds on one lane that overlap, or touch within the epsilon, are merged so
                    // that lane's time isn't counted twice.
                    while (index + 1 < lane.Count && lane[index + 1].Start <= end + SimultaneousEpsilonSeconds)
                    {
                        index++;
                        end = Math.Max(end, lane[index].End);
                    }
                    var merged = new HoldInterval(start, end);
                    normalized.Add(merged);
                    laneNoteTime += end - start;
                }
            }
            if (normalized.Count == 0) return 0d;

            var events = new List<HoldSweepEvent>(normalized.Count * 2);
            foreach (HoldInterval interval in normalized)
            {
                events.Add(new HoldSweepEvent(interval.Start, 1));
                events.Add(new HoldSweepEvent(interval.End, -1));
            }
            // At equal times, end events (−1) sort before start events (+1), so a hold released
            // just as another begins isn't counted as overlap.
            events.Sort((left, right) =>
            {
                int order = left.Time.CompareTo(right.Time);
                return order == 0 ? left.Delta.CompareTo(right.Delta) : order;
            });
            int activeHolds = 0;
            double cursor = activeStart;
            double coincidentArea = 0d;
            foreach (HoldSweepEvent change in events)
            {
                double changeTime = Math.Max(activeStart, Math.Min(activeEnd, change.Time));
                // Accumulates time weighted by the holds beyond the first; for example, three
                // holds down for 2 s adds 4.
                if (changeTime > cursor) coincidentArea += Math.Max(0, activeHolds - 1) * (changeTime - cursor);
                activeHolds += change.Delta;
                cursor = changeTime;
            }

            int multiHoldInputs = 0;
            activeHolds = 0;
            int eventIndex = 0;
            foreach (OnsetGroup group in groups)
            {
                // Events clearly before the onset are applied first. A hold starting at this onset
                // is therefore not counted as held during it, while one ending at it still is. The
                // remaining events up to onset + eps are consumed afterwards.
                while (eventIndex < events.Count && events[eventIndex].Time < group.Time - SimultaneousEpsilonSeconds)
                    activeHolds += events[eventIndex++].Delta;
                if (activeHolds > 0) multiHoldInputs++;
                while (eventIndex < events.Count && events[eventIndex].Time <= group.Time + SimultaneousEpsilonSeconds)
                    activeHolds += events[eventIndex++].Delta;
            }

            double activeDuration = activeEnd - activeStart;
            // Share of lane-time covered by holds; for example, one lane held throughout on 7
            // lanes gives 1/7.
            double holdDensity = laneNoteTime / (activeDuration * Math.Max(1, laneCount));
            double signedComplexity = coincidentArea / (activeDuration * Math.Max(1, laneCount - 1));
            // Fraction of onset groups played with at least one hold down.
            double releaseExposure = multiHoldInputs / (double)Math.Max(1, groups.Count);
            return 0.45 * Clamp01(holdDensity) + 0.25 * Clamp01(signedComplexity) + 0.30 * Clamp01(releaseExposure);
        }

        /// <summary>
        /// Scores stops and effective-speed changes, per minute. Each is weighted by how busy the
        /// nearby notes are compared with the mean rate.
        /// </summary>
        static double CalculateSofLan(PlayableChart chart, IReadOnlyList<OnsetGroup> groups, double activeDuration, int inputCount)
        {
            IReadOnlyList<TempoMapNode> tempoNodes = chart.TempoMap?.Nodes;
            if (tempoNodes == null || tempoNodes.Count == 0 || inputCount <= 0) return 0d;
            double meanNps = inputCount / activeDuration;
            double weightedSpeedChange = 0d;

            foreach (TempoMapNode node in tempoNodes)
            {
                if (node.StopDuration > 0d)
                {
                    double postStopNps = CountInputs(groups, node.StopEndTime, node.StopEndTime + 2d) / 2d;
                    // A stop's contribution is capped at 2 s of stop time and uses the note rate
                    // in the 2 s after the stop ends.
                    weightedSpeedChange += Math.Min(2d, node.StopDuration) * Exposure(postStopNps, meanNps);
                }
            }

            IReadOnlyList<ScrollMapNode> scrollNodes = chart.ScrollMap?.Nodes;
            // The first tempo and scroll nodes set the starting speed; scroll defaults to 1 when
            // the chart has no scroll nodes.
            double currentBpm = tempoNodes[0].Bpm;
            double currentScroll = scrollNodes != null && scrollNodes.Count > 0 ? scrollNodes[0].Multiplier : 1d;
            int tempoIndex = 1;
            int scrollIndex = scrollNodes != null && scrollNodes.Count > 0 ? 1 : 0;
            // Merges the two node lists by beat. Each pass consumes at least the node at the
            // minimum beat, so the loop ends.
            while (tempoIndex < tempoNodes.Count || (scrollNodes != null && scrollIndex < scrollNodes.Count))
            {
                double nextTempoBeat = tempoIndex < tempoNodes.Count ? tempoNodes[tempoIndex].Beat : double.PositiveInfinity;
                double nextScrollBeat = scrollNodes != null && scrollIndex < scrollNodes.Count ? scrollNodes[scrollIndex].Beat : double.PositiveInfinity;
                double beat = Math.Min(nextTempoBeat, nextScrollBeat);
                double previousBpm = currentBpm;
                double previousScroll = currentScroll;
                // All tempo and scroll nodes at the same beat are applied together, so a
                // simultaneous BPM and scroll change is measured as one net change.
                while (tempoIndex < tempoNodes.Count && Math.Abs(tempoNodes[tempoIndex].Beat - beat) <= SofLanEventBeatEpsilon)
                    currentBpm = tempoNodes[tempoIndex++].Bpm;
                while (scrollNodes != null && scrollIndex < scrollNodes.Count && Math.Abs(scrollNodes[scrollIndex].Beat - beat) <= SofLanEventBeatEpsilon)
                    currentScroll = scrollNodes[scrollIndex++].Multiplier;

                double change = EffectiveScrollSpeedChange(previousBpm, previousScroll, currentBpm, currentScroll);
                if (change <= 0d) continue;

                double time = chart.TempoMap.BeatToTime(beat);
                // Busyness is the input rate from 1 s before to 2 s after the change.
                double localNps = CountInputs(groups, time - 1d, time + 2d) / 3d;
                weightedSpeedChange += Math.Min(4d, change) * Exposure(localNps, meanNps);
            }
            return weightedSpeedChange * 60d / activeDuration;
        }

        /// <summary>
        /// Measures a change in BPM × scroll. Doubling or halving gives 1, starting or stopping
        /// gives 2.5, reversing direction gives 4, and a ratio within the tolerance gives 0.
        /// </summary>
        static double EffectiveScrollSpeedChange(double previousBpm, double previousScroll, double currentBpm, double currentScroll)
        {
            double previousSpeed = previousBpm * previousScroll;
            double currentSpeed = currentBpm * currentScroll;
            bool previousStopped = Math.Abs(previousSpeed) <= 1e-6;
            bool currentStopped = Math.Abs(currentSpeed) <= 1e-6;
            if (previousStopped && currentStopped) return 0d;
            if (previousStopped || currentStopped) return 2.5;
            if (Math.Sign(previousSpeed) != Math.Sign(currentSpeed)) return 4d;

            double ratio = Math.Abs(currentSpeed / previousSpeed);
            // A ratio that overflows or vanishes is treated like a reversal.
            if (ratio <= 0d || double.IsNaN(ratio) || double.IsInfinity(ratio)) return 4d;
            if (ratio >= 1d / (1d + SofLanEffectiveSpeedTolerance) && ratio <= 1d + SofLanEffectiveSpeedTolerance) return 0d;
            return Math.Abs(Log2(ratio));
        }

        /// <summary>
        /// Sums four pattern scores per minute: fast same-lane repeats, A-B-A-B trills, jumps in
        /// key center, and key notes near scratches.
        /// </summary>
        static double CalculateTech(IReadOnlyList<PlayableNote> notes, IReadOnlyList<OnsetGroup> groups,
            double activeDuration, int keyCount, bool hasScratch)
        {
            var previousLaneTimes = new Dictionary<int, double>();
            double repeatSimilarity = 0d;
            foreach (PlayableNote note in notes)
            {
                // Notes arrive sorted by start, so gap is the time since the previous note on the
                // same lane. A 0.05 s repeat adds 0.75, and anything over 0.2 s adds nothing.
                if (previousLaneTimes.TryGetValue(note.Lane, out double previous))
                {
                    double gap = note.StartTime - previous;
                    if (gap >= 0d && gap <= 0.2) repeatSimilarity += 1d - gap / 0.2;
                }
                previousLaneTimes[note.Lane] = note.StartTime;
            }

            double trill = 0d;
            // Slides over runs of four consecutive groups that each hold one key note. Overlapping
            // windows each count, so A-B-A-B-A-B scores three times.
            for (int index = 3; index < groups.Count; index++)
            {
                OnsetGroup first = groups[index - 3], second = groups[index - 2], third = groups[index - 1], fourth = groups[index];
                if (first.Count != 1 || second.Count != 1 || third.Count != 1 || fourth.Count != 1) continue;
                if (first.HasScratch || second.HasScratch || third.HasScratch || fourth.HasScratch) continue;
                if (first.LaneMask != third.LaneMask || second.LaneMask != fourth.LaneMask || first.LaneMask == second.LaneMask) continue;
                double firstGap = second.Time - first.Time;
                double secondGap = third.Time - second.Time;
                double thirdGap = fourth.Time - third.Time;
                if (firstGap <= 0d || secondGap <= 0d || thirdGap <= 0d || firstGap > 0.25 || secondGap > 0.25 || thirdGap > 0.25) continue;
                // The weight decays with the mean gap; for example, gaps of 0.15 s give e^-1 ≈
                // 0.37.
                trill += Math.Exp(-((firstGap + secondGap + thirdGap) / 3d) / 0.15d);
            }

            double keyJump = 0d;
            OnsetGroup previousKeyGroup = null;
            foreach (OnsetGroup group in groups)
            {
                // Scratch-only groups are skipped, so movement is measured between consecutive
                // groups that contain keys.
                if (group.KeyCount <= 0) continue;
                if (previousKeyGroup != null)
                {
                    double gap = group.Time - previousKeyGroup.Time;
                    if (gap >= 0d && gap <= 0.3)
                    {
                        // Key centers lie in 0..1, so a jump from the leftmost key to the
                        // rightmost key moves 1.
                        double movement = Math.Abs(KeyCenter(group.KeyLaneMask, keyCount, hasScratch) - KeyCenter(previousKeyGroup.KeyLaneMask, keyCount, hasScratch));
                        keyJump += movement * Math.Exp(-gap / 0.18d);
                    }
                }
                previousKeyGroup = group;
            }

            double coincident = 0d;
            for (int index = 0; index < groups.Count; index++)
            {
                // For each scratch onset, adds the largest key count among groups within 0.15 s on
                // either side, including the onset itself. The scans stop early because groups are
                // sorted.
                if (!groups[index].HasScratch) continue;
                int heavierKeyNeighbor = 0;
                for (int search = index - 1; search >= 0; search--)
                {
                    if (groups[index].Time - groups[search].Time > 0.15d) break;
                    heavierKeyNeighbor = Math.Max(heavierKeyNeighbor, groups[search].KeyCount);
                }
                for (int search = index + 1; search < groups.Count; search++)
                {
                    if (groups[search].Time - groups[index].Time > 0.15d) break;
                    heavierKeyNeighbor = Math.Max(heavierKeyNeighbor, groups[search].KeyCount);
                }
                heavierKeyNeighbor = Math.Max(heavierKeyNeighbor, groups[index].KeyCount);
                coincident += heavierKeyNeighbor;
            }

            double density = 60d / activeDuration;
            return 0.35 * repeatSimilarity * density + 0.30 * trill * density + 0.20 * keyJump * density + 0.15 * coincident * density;
        }

        /// <summary>
        /// Averages the normalized positions of the key lanes set in the mask, skipping lane 0 when
        /// the chart has scratch. An empty key mask returns the middle, 0.5. For example, 7 keys
        /// with scratch and lanes 1 and 7 set give (0 + 1) / 2 = 0.5.
        /// </summary>
        static double KeyCenter(int laneMask, int keyCount, bool hasScratch)
        {
            int firstKeyLane = hasScratch ? 1 : 0;
            double total = 0d;
            int count = 0;
            for (int key = 0; key < keyCount; key++)
            {
                int bit = 1 << (key + firstKeyLane);
                if ((laneMask & bit) != 0)
                {
                    total += key / (double)Math.Max(1, keyCount - 1);
                    count++;
                }
            }
            return count > 0 ? total / count : 0.5d;
        }

        /// <summary>
        /// Sums the inputs of groups with Time in [start, end), scanning from the first group and
        /// stopping at the first group at or past end.
        /// </summary>
        static int CountInputs(IReadOnlyList<OnsetGroup> groups, double start, double end)
        {
            int count = 0;
            foreach (var group in groups)
            {
                if (group.Time < start) continue;
                if (group.Time >= end) break;
                count += group.Count;
            }
            return count;
        }

        /// <summary>
        /// Maps the ratio of local to mean note rate into 0.25..2.5. Equal rates give 1 and a
        /// silent stretch gives 0.25; a non-positive or NaN mean also falls back to 0.25.
        /// </summary>
        static double Exposure(double localNps, double meanNps)
        {
            if (!(meanNps > 0d)) return 0.25;
            double relative = Math.Max(0d, Math.Min(3d, localNps / meanNps));
            return 0.25 + 0.75 * relative;
        }

        static int PopCount(int value)
        {
            int count = 0;
            // Works on the unsigned value, so the sign bit is cleared like any other bit and the
            // loop ends.
            uint bits = (uint)value;
            while (bits != 0)
            {
                bits &= bits - 1u;
                count++;
            }
            return count;
        }

        static double Clamp01(double value) { return Math.Max(0d, Math.Min(1d, value)); }
        static double Log2(double value) { return Math.Log(value) / Math.Log(2d); }
        static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Start and end times, in seconds, of one hold on a lane.
        /// </summary>
        readonly struct HoldInterval
        {
            public HoldInterval(double start, double end) { Start = start; End = end; }
            public double Start { get; }
            public double End { get; }
        }

        /// <summary>
        /// One step of the hold sweep: +1 when a hold begins, −1 when it ends.
        /// </summary>
        readonly struct HoldSweepEvent
        {
            public HoldSweepEvent(double time, int delta) { Time = time; Delta = delta; }
            public double Time { get; }
            public int Delta { get; }
        }
    }

    /// <summary>
    /// Axes that select the thresholds in ChartFeatureCalibration.Normalize; Tech takes the default
    /// branch.
    /// </summary>
    public enum ChartFeatureAxis { Notes, Peak, Chord, Long, SofLan, Tech }
}
