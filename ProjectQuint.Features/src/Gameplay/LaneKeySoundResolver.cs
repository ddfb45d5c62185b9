/*
 * Builds, for each lane, a time-sorted list of sounds a key press could play, taken from the
 * chart's notes and lane sound events, and picks the sound in effect at a given song time.
 * TryResolve binary-searches one lane's list, so it relies on the sort that Build performs.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;

namespace ProjectQuint.Features.Gameplay
{
    internal readonly struct LaneKeySoundCandidate
    {
        /// <summary>
        /// Null sound ids become empty strings, so readers never see null.
        /// </summary>
        public LaneKeySoundCandidate(double time, string soundId, bool visibleNote)
        {
            Time = time;
            SoundId = soundId ?? string.Empty;
            VisibleNote = visibleNote;
        }

        public double Time { get; }
        public string SoundId { get; }
        public bool VisibleNote { get; }
    }

    internal static class LaneKeySoundResolver
    {
        public static List<LaneKeySoundCandidate>[] Build(PlayableChart chart, int laneCount)
        {
            if (chart == null)
                throw new ArgumentNullException(nameof(chart));

            // Lane count is clamped to 1 to 8; notes and events on lanes outside that range are
            // skipped, as are those without a sound id.
            laneCount = Math.Max(1, Math.Min(8, laneCount));
            var lanes = new List<LaneKeySoundCandidate>[laneCount];
            for (int lane = 0; lane < laneCount; lane++)
                lanes[lane] = new List<LaneKeySoundCandidate>();

            foreach (var note in chart.Notes)
            {
                if (note.Lane < 0 || note.Lane >= laneCount || string.IsNullOrWhiteSpace(note.SoundId))
                    continue;
                lanes[note.Lane].Add(new LaneKeySoundCandidate(
                    note.StartTime,
                    note.SoundId,
                    true));
            }

            foreach (var soundEvent in chart.LaneSoundEvents)
            {
                if (soundEvent.Lane < 0 || soundEvent.Lane >= laneCount || string.IsNullOrWhiteSpace(soundEvent.SoundId))
                    continue;
                lanes[soundEvent.Lane].Add(new LaneKeySoundCandidate(
                    soundEvent.Time,
                    soundEvent.SoundId,
                    false));
            }

            foreach (var candidates in lanes)
            {
                // Sorts by time and, at equal times, puts lane sound events before visible notes,
                // since false orders before true. TryResolve takes the last entry at or before the
                // song time, so a visible note wins such a tie. List.Sort is unstable, so two
                // entries equal in both keys keep no set order.
                candidates.Sort((left, right) =>
                {
                    int byTime = left.Time.CompareTo(right.Time);
                    if (byTime != 0)
                        return byTime;
                    return left.VisibleNote.CompareTo(right.VisibleNote);
                });
            }
            return lanes;
        }

        /// <summary>
        /// Returns the sound of the latest candidate whose time is at or before songTime; with
        /// times 1.0, 2.0 and 3.0 s and a songTime of 2.5, the search ends on index 1. Before the
        /// first candidate, it falls back to the first visible note in the list. False means there
        /// is no candidate or the chosen sound id is empty or whitespace.
        /// </summary>
        public static bool TryResolve(
            IReadOnlyList<LaneKeySoundCandidate> candidates,
            double songTime,
            out string soundId)
        {
            soundId = string.Empty;
            if (candidates == null || candidates.Count == 0)
                return false;

            int low = 0;
            int high = candidates.Count - 1;
            int candidateIndex = -1;
            while (low <= high)
            {
                int middle = low + ((high - low) >> 1);
                if (candidates[middle].Time <= songTime)
                {
                    candidateIndex = middle;
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            if (candidateIndex >= 0)
            {
                soundId = candidates[candidateIndex].SoundId;
                return !string.IsNullOrWhiteSpace(soundId);
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].VisibleNote)
                {
                    soundId = candidates[i].SoundId;
                    return !string.IsNullOrWhiteSpace(soundId);
                }
            }
            return false;
        }
    }
}
