/*
 * Builds a time-sorted list of sounds to play for a chart and plans how many overlapping audio
 * sources that list needs. Build gathers background events, and also note sounds when reactive key
 * sounds are off, then sorts them by time. DspReservationPool hands out playback slots at run
 * time. CalculateRequiredSlotCount replays the same first-free-slot rule ahead of time so sources
 * can be created before playback starts. Both reserve each slot for the clip length plus the
 * shared RecycleGuardSeconds.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;

namespace ProjectQuint.Audio
{
    /// <summary>
    /// One sound to start at Time seconds, measured from the start of the chart.
    /// </summary>
    internal readonly struct ScheduledAudioEvent
    {
        public ScheduledAudioEvent(double time, string soundId)
        {
            Time = time;
            SoundId = soundId;
        }

        public double Time { get; }
        public string SoundId { get; }
    }

    internal static class AudioPlaybackTimeline
    {
        /// <summary>
        /// The result is always a new list sorted by Time. Entries whose sound ID is null, empty or
        /// whitespace are left out.
        /// </summary>
        public static List<ScheduledAudioEvent> Build(PlayableChart chart, bool reactiveKeySoundsEnabled)
        {
            if (chart == null) throw new ArgumentNullException("chart");

            // Note sounds are only added when reactive key sounds are off, so note capacity is
            // reserved only in that case.
            List<ScheduledAudioEvent> result = new List<ScheduledAudioEvent>(
                chart.BackgroundAudioEvents.Count + (reactiveKeySoundsEnabled ? 0 : chart.Notes.Count));
            foreach (PlayableAudioEvent audioEvent in chart.BackgroundAudioEvents)
            {
                if (!string.IsNullOrWhiteSpace(audioEvent.SoundId))
                    result.Add(new ScheduledAudioEvent(audioEvent.Time, audioEvent.SoundId));
            }
            // With reactive key sounds on, note sounds are left out here; they are expected to be
            // played when notes are hit.
            if (!reactiveKeySoundsEnabled)
            {
                foreach (PlayableNote note in chart.Notes)
                {
                    if (!string.IsNullOrWhiteSpace(note.SoundId))
                        result.Add(new ScheduledAudioEvent(note.StartTime, note.SoundId));
                }
            }
            // List.Sort is not stable, so events with equal times may not keep the order in which
            // they were added.
            result.Sort(delegate(ScheduledAudioEvent left, ScheduledAudioEvent right) { return left.Time.CompareTo(right.Time); });
            return result;
        }
    }

    /// <summary>
    /// Tracks, for each slot index, the DSP time at which that slot becomes free again. Slot
    /// indexes are only ever appended, so the number of slots only grows until Reset.
    /// </summary>
    internal sealed class DspReservationPool
    {
        /// <summary>
        /// Extra time a slot stays reserved past the end of its clip before it can be reused.
        /// </summary>
        internal const double RecycleGuardSeconds = 0.02;
        private readonly List<double> _reservedUntil = new List<double>();

        /// <summary>
        /// Returns the first slot that is free at currentDspTime, or a new index equal to the old
        /// count. For example, slot 0 reserved until 1.52 is busy at current 1.0, so Reserve(1.0,
        /// 1.5, 0.5) appends slot 1 and marks it busy until 2.02.
        /// </summary>
        public int Reserve(double currentDspTime, double scheduledDspTime, double durationSeconds)
        {
            int slotIndex = -1;
            for (int i = 0; i < _reservedUntil.Count; i++)
            {
                // Written as a negated comparison, so a NaN reservation also counts as free.
                if (!(_reservedUntil[i] > currentDspTime))
                {
                    slotIndex = i;
                    break;
                }
            }
            if (slotIndex < 0)
            {
                slotIndex = _reservedUntil.Count;
                _reservedUntil.Add(0);
            }
            _reservedUntil[slotIndex] = scheduledDspTime + durationSeconds + RecycleGuardSeconds;
            return slotIndex;
        }

        public void Reset() { _reservedUntil.Clear(); }
    }

    internal static class ScheduledAudioSourcePlanner
    {
        /// <summary>
        /// Runs a first-fit simulation over the events in list order and returns the peak number of
        /// slots in use. Events whose sound has no known duration are skipped.
        /// </summary>
        public static int CalculateRequiredSlotCount(
            IReadOnlyList<ScheduledAudioEvent> events,
            IReadOnlyDictionary<string, double> clipDurations,
            double schedulingHorizon,
            double playbackLeadSeconds)
        {
            if (events == null) throw new ArgumentNullException("events");
            if (clipDurations == null) throw new ArgumentNullException("clipDurations");

            List<double> slotsBusyUntil = new List<double>();
            for (int eventIndex = 0; eventIndex < events.Count; eventIndex++)
            {
                ScheduledAudioEvent scheduledEvent = events[eventIndex];
                double durationSeconds;
                if (!clipDurations.TryGetValue(scheduledEvent.SoundId, out durationSeconds)) continue;

                // Approximates when the event would be scheduled: one horizon before it plays, but
                // no earlier than -playbackLeadSeconds. An event at 3.0 s with horizon 1.0 gives
                // 2.0. An event at 0.2 s with lead 0.35 gives max(-0.35, -0.8) = -0.35.
                double scheduledDspTime = Math.Max(-playbackLeadSeconds, scheduledEvent.Time - schedulingHorizon);
                int slotIndex = -1;
                for (int i = 0; i < slotsBusyUntil.Count; i++)
                {
                    if (!(slotsBusyUntil[i] > scheduledDspTime))
                    {
                        slotIndex = i;
                        break;
                    }
                }
                if (slotIndex < 0)
                {
                    slotIndex = slotsBusyUntil.Count;
                    slotsBusyUntil.Add(0);
                }

                // Very short or zero-length clips still hold a slot for at least 0.01 s plus the
                // guard time.
                slotsBusyUntil[slotIndex] = scheduledEvent.Time +
                    Math.Max(durationSeconds, 0.01) +
                    DspReservationPool.RecycleGuardSeconds;
            }
            return slotsBusyUntil.Count;
        }
    }
}
