/*
 * Applies two long-note rules: whether a release comes close enough to the tail, and at which song
 * times hold ticks fall. The release policy compares the release time with the tail time using a
 * fixed grace. The tick policy walks the note's beat span in fixed beat steps and converts each
 * step back to seconds through the tempo map.
 */
using System; 
using System.Collections.Generic; 
using ProjectQuint.Core.Charts; 
using ProjectQuint.Core.Judgement; 
using ProjectQuint.Core.Timing; 
 
namespace ProjectQuint.Core.Judgement 
{ 
    public sealed class LongNoteReleasePolicy 
    { 
        public LongNoteReleasePolicy(double earlyReleaseGraceSeconds) 
        { 
            if (earlyReleaseGraceSeconds < 0 || double.IsNaN(earlyReleaseGraceSeconds) || 
                double.IsInfinity(earlyReleaseGraceSeconds)) 
            { 
                throw new ArgumentOutOfRangeException(nameof(earlyReleaseGraceSeconds)); 
            } 
 
            EarlyReleaseGraceSeconds = earlyReleaseGraceSeconds; 
        } 
 
        public double EarlyReleaseGraceSeconds { get; } 
        /// <summary>
        /// Accepts a release up to the grace before the tail, plus a microsecond of tolerance. With
        /// the 0.10 default and a tail at 5.0, a release at 4.92 passes and one at 4.89 fails.
        /// </summary>
        public bool Accepts(double releaseTime, double tailTime) => 
            releaseTime + EarlyReleaseGraceSeconds + 0.000001 >= tailTime; 
        public static LongNoteReleasePolicy DjmaxLike { get; } = new LongNoteReleasePolicy(0.10); 
    } 
 
    public sealed class LongNoteTickPolicy 
    { 
        public const double SixteenthNoteBeats = 0.25; 
        public LongNoteTickPolicy(double beatInterval) 
        { 
            if (!(beatInterval > 0) || double.IsNaN(beatInterval) || double.IsInfinity(beatInterval)) 
            { 
                throw new ArgumentOutOfRangeException(nameof(beatInterval)); 
            } 
 
            BeatInterval = beatInterval; 
        } 
 
        public double BeatInterval { get; } 
        public double[] CreateTickTimes(PlayableNote note, TempoMap tempoMap) 
        { 
            // A null or non-long note yields no ticks instead of an error, so the tempo map is
            // checked only for long notes.
            if (note?.IsLong != true) return Array.Empty<double>(); 
            if (tempoMap == null) throw new ArgumentNullException(nameof(tempoMap)); 
            // The chart's own beats are used when they form a finite, non-empty span. Otherwise
            // the start and end times are mapped to beats through the tempo map.
            bool mapped = IsFinite(note.StartBeat) && IsFinite(note.EndBeat) 
                && note.EndBeat > note.StartBeat; 
            double start = mapped ? note.StartBeat : tempoMap.TimeToBeat(note.StartTime); 
            double end = mapped ? note.EndBeat : tempoMap.TimeToBeat(note.EndTime); 
            if (end <= start) return Array.Empty<double>(); 
 
            // The small epsilon keeps a tick that lands exactly on the tail. For example, beats 4
            // to 5 at a 0.25 interval give a count of 4, with ticks at 4.25, 4.5, 4.75 and 5.0.
            int count = (int)Math.Floor((end - start + 0.000000001) / BeatInterval); 
            if (count <= 0) return Array.Empty<double>(); 
            List<double> ticks = new List<double>(count); 
            for (int index = 1; index <= count; index++) 
            { 
                double tickBeat = start + index * BeatInterval; 
                if (tickBeat > end + 0.000000001) break; 
                // The clamp stops rounding in the beat-to-time conversion from placing a tick
                // after the note's end time.
                ticks.Add(Math.Min(note.EndTime, tempoMap.BeatToTime(tickBeat))); 
            } 
            return ticks.ToArray(); 
        } 
 
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value); 
        public static LongNoteTickPolicy MusicalSixteenths { get; } = new LongNoteTickPolicy(SixteenthNoteBeats); 
    } 
}
