/*
 * Turns a parsed BMS document into a chart whose events carry times in seconds. Compile first
 * collapses duplicate channel rows. It then builds cumulative beat starts per measure and walks
 * the events row by row, advancing time at the current BPM and inserting STOP pauses; this
 * produces both the timed events and a tempo map. Separate passes then filter the timed events by
 * channel into scroll nodes, background sounds, BGA events, key notes, long notes, scratch notes
 * and invisible key sounds. Finally the lists are sorted, notes get sequential Ids and a duration
 * is set. All passes share one warning list, deduplicated by AddWarning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Timing;

namespace ProjectQuint.Core.Bms;

public static class BmsTimelineCompiler
{
    public static BmsChart Compile(BmsDocument document)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // The sound and image tables are copied into new ordinal dictionaries rather than shared
        // with the document.
        var chart = new BmsChart
        {
            Metadata = document.Metadata,
            WavDefinitions = new Dictionary<string, string>(document.WavDefinitions, StringComparer.Ordinal),
            BmpDefinitions = new Dictionary<string, string>(document.BmpDefinitions, StringComparer.Ordinal)
        };
        chart.Warnings.AddRange(document.Warnings);

        var events = MergeDuplicateChannelRows(document.Events);
        // Covers both the last measure holding an event and the last measure with an explicit
        // length, so the measure-start table reaches every event; an empty list counts as measure
        // 0.
        int maximumMeasure = Math.Max(events.Count == 0 ? 0 : events.Max(item => item.Position.Measure), document.MeasureLengths.Count == 0 ? 0 : document.MeasureLengths.Keys.Max());
        // Passing maximumMeasure + 1 yields maximumMeasure + 2 entries, so measureStarts[m] exists
        // for every measure up to maximumMeasure and for its end.
        var measureStarts = BuildMeasureStarts(document.MeasureLengths, maximumMeasure + 1);
        var timedEvents = BuildTimedEvents(document, events, measureStarts, chart.Warnings, out var tempoMap);
        chart.TempoMap = tempoMap;
        // The tempo map always holds at least the beat-0 node, so Min and Max never see an empty
        // sequence.
        chart.Metadata.MinimumBpm = tempoMap.Nodes.Min(node => node.Bpm);
        chart.Metadata.MaximumBpm = tempoMap.Nodes.Max(node => node.Bpm);
        chart.ScrollMap = CompileScrollMap(document, timedEvents, tempoMap, chart.Warnings);

        CompileBackgroundSounds(timedEvents, chart);
        CompileBgaEvents(timedEvents, chart);
        CompileVisibleNotes(timedEvents, document.Metadata.LnObj, chart);
        CompileLongNoteChannels(timedEvents, chart);
        CompileScratchObjects(timedEvents, document.Metadata.LnObj, chart);
        CompileInvisibleKeySounds(timedEvents, chart);
        // Counts raw events on the four scratch channels whether or not the chart HasScratch, and
        // includes LNOBJ tails and both ends of long-note pairs.
        chart.ScratchObjectCount = timedEvents.Count(item => item.Raw.Channel is "16" or "56" or "26" or "66");

        // Note Ids are assigned in this order (start time, then lane), so they are stable for a
        // given chart.
        chart.Notes.Sort((left, right) =>
        {
            int comparison = left.StartTime.CompareTo(right.StartTime);
            return comparison == 0 ? left.Lane.CompareTo(right.Lane) : comparison;
        });
        for (int index = 0; index < chart.Notes.Count; index++)
        {
            chart.Notes[index].Id = index;
        }
        chart.BackgroundSounds.Sort((left, right) => left.Time.CompareTo(right.Time));
        chart.LaneSoundEvents.Sort((left, right) =>
        {
            int comparison = left.Time.CompareTo(right.Time);
            return comparison == 0 ? left.Lane.CompareTo(right.Lane) : comparison;
        });
        chart.BgaEvents.Sort((left, right) => left.Time.CompareTo(right.Time));
        // A long note ends at EndTime and a plain note at StartTime. The 2 seconds of padding
        // means a last event at 95.5 s gives a Duration of 97.5 s.
        double noteDuration = chart.Notes.Count == 0 ? 0d : chart.Notes.Max(note => note.IsLong ? note.EndTime : note.StartTime);
        double backgroundDuration = chart.BackgroundSounds.Count == 0 ? 0d : chart.BackgroundSounds.Max(item => item.Time);
        chart.Duration = Math.Max(noteDuration, backgroundDuration) + 2d;
        return chart;
    }

    /// <summary>
    /// Channel 01 events are all kept, because several background sounds may share one position.
    /// For every other channel, a later Sequence at the same position and channel overwrites the
    /// earlier one, so the last written row wins. The result is sorted by position and then
    /// sequence, which BuildTimedEvents needs in order to group rows.
    /// </summary>
    private static List<BmsRawEvent> MergeDuplicateChannelRows(IEnumerable<BmsRawEvent> events)
    {
        var result = new List<BmsRawEvent>();
        var visible = new Dictionary<MergeKey, BmsRawEvent>();
        foreach (var item in events.OrderBy(item => item.Sequence))
        {
            if (item.Channel == "01")
            {
                result.Add(item);
                continue;
            }

            visible[new MergeKey(item.Position, item.Channel)] = item;
        }

        result.AddRange(visible.Values);
        result.Sort(CompareRawEvents);
        return result;
    }

    /// <summary>
    /// Each measure spans 4 beats times its length ratio, defaulting to 1. For example, with three
    /// measures and {1: 0.75}, the starts are 0, 4, 7, 11.
    /// </summary>
    private static double[] BuildMeasureStarts(IReadOnlyDictionary<int, double> measureLengths, int measureCount)
    {
        var result = new double[measureCount + 1];
        for (int measure = 0; measure < measureCount; measure++)
        {
            double ratio = measureLengths.TryGetValue(measure, out var value) ? value : 1.0;
            result[measure + 1] = result[measure] + 4.0 * ratio;
        }

        return result;
    }

    /// <summary>
    /// Expects events sorted by position. The tempo starts at InitialBpm, or at 120 when that value
    /// is not positive.
    /// </summary>
    private static List<TimedEvent> BuildTimedEvents(BmsDocument document, List<BmsRawEvent> events, double[] measureStarts, List<string> warnings, out TempoMap tempoMap)
    {
        var result = new List<TimedEvent>(events.Count);
        double bpm = document.Metadata.InitialBpm > 0 ? document.Metadata.InitialBpm : 120.0;
        double previousBeat = 0.0;
        double time = 0.0;
        var tempoNodes = new List<TempoMapNode> { new(0.0, 0.0, bpm, 0.0) };

        int index = 0;
        while (index < events.Count)
        {
            var position = events[index].Position;
            // Adds the fraction of the measure's 4 × ratio beats to the measure start; measure 1
            // with ratio 0.75 and fraction 0.5 gives 4 + 1.5 = 5.5.
            double beat = measureStarts[position.Measure] + 4.0 * GetMeasureRatio(document.MeasureLengths, position.Measure) * position.Fraction.Value;
            // Uses the BPM in force before this row, so a tempo change on this row only affects
            // later rows; at 120 BPM, 2 beats add 1 second. Max(0, …) keeps time from going
            // backward.
            time += Math.Max(0, beat - previousBeat) * 60.0 / bpm;
            previousBeat = beat;
            int rowStart = index;
            // Every event at exactly this position shares the time computed above.
            while (index < events.Count && events[index].Position.Equals(position))
            {
                result.Add(new TimedEvent(events[index], time, beat));
                index++;
            }

            // Tempo changes are applied after timing the row, and when a row holds several, the
            // last one in row order wins. Channel 03 parses the id as a hex integer and channel 08
            // looks it up in the extended BPM table; unparsable, missing or non-positive values
            // are ignored.
            bool tempoChanged = false;
            for (int rowIndex = rowStart; rowIndex < index; rowIndex++)
            {
                var raw = events[rowIndex];
                if (raw.Channel == "03" && int.TryParse(raw.ObjectId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int nextBpm) && nextBpm > 0)
                {
                    bpm = nextBpm;
                    tempoChanged = true;
                }
                else if (raw.Channel == "08" && document.ExtendedBpms.TryGetValue(raw.ObjectId, out double extendedBpm) && extendedBpm > 0.0)
                {
                    bpm = extendedBpm;
                    tempoChanged = true;
                }
            }

            // Stops are summed after the BPM update, so they use the new tempo. One unit is 1/48
            // of a beat: at 120 BPM, 48 units add 0.5 s.
            double stopSeconds = 0.0;
            for (int rowIndex = rowStart; rowIndex < index; rowIndex++)
            {
                var raw = events[rowIndex];
                if (raw.Channel != "09")
                {
                    continue;
                }

                if (document.Stops.TryGetValue(raw.ObjectId, out double stopUnits))
                {
                    stopSeconds += stopUnits * 60.0 / bpm / 48.0;
                }
                else
                {
                    AddWarning(warnings, $"Undefined STOP object {raw.ObjectId}.");
                }
            }

            if (tempoChanged || stopSeconds > 0.0)
            {
                var node = new TempoMapNode(beat, time, bpm, stopSeconds);
                // A node at the same beat as the previous node replaces it, keeping one node per
                // beat; a change at beat 0 replaces the initial node.
                if (Math.Abs(tempoNodes[^1].Beat - beat) <= 1e-9)
                {
                    tempoNodes[^1] = node;
                }
                else
                {
                    tempoNodes.Add(node);
                }
            }

            // The pause delays all later rows but not this row's events, which were already timed.
            time += stopSeconds;
        }

        tempoMap = new TempoMap(tempoNodes);
        return result;
    }

    /// <summary>
    /// Scroll nodes are keyed by beat rather than time; channel SC ids missing from the scroll
    /// table add a warning and are skipped.
    /// </summary>
    private static ScrollMap CompileScrollMap(BmsDocument document, IEnumerable<TimedEvent> events, TempoMap tempoMap, List<string> warnings)
    {
        var nodes = new List<ScrollMapNode>();
        foreach (var item in events)
        {
            if (item.Raw.Channel != "SC")
            {
                continue;
            }

            if (!document.Scrolls.TryGetValue(item.Raw.ObjectId, out double scroll))
            {
                AddWarning(warnings, $"Undefined SCROLL object {item.Raw.ObjectId}.");
                continue;
            }

            nodes.Add(new ScrollMapNode(item.Beat, scroll));
        }

        return new ScrollMap(tempoMap, nodes);
    }

    /// <summary>
    /// Every channel 01 event becomes a background sound, including events that share a position.
    /// </summary>
    private static void CompileBackgroundSounds(IEnumerable<TimedEvent> events, BmsChart chart)
    {
        foreach (var item in events)
        {
            if (item.Raw.Channel != "01")
            {
                continue;
            }

            chart.BackgroundSounds.Add(new BmsAudioEvent { Time = item.Time, SoundId = item.Raw.ObjectId });
        }
    }

    /// <summary>
    /// Channels 04, 06 and 07 map to the three layers; all other channels are ignored.
    /// </summary>
    private static void CompileBgaEvents(IEnumerable<TimedEvent> events, BmsChart chart)
    {
        foreach (var item in events)
        {
            var layer = item.Raw.Channel switch
            {
                "04" => BmsBgaLayer.Base,
                "06" => BmsBgaLayer.Poor,
                "07" => BmsBgaLayer.Layer,
                _ => (BmsBgaLayer?)null
            };
            if (layer is null)
            {
                continue;
            }

            chart.BgaEvents.Add(new BmsBgaEvent { Time = item.Time, ResourceId = item.Raw.ObjectId, Layer = layer.Value });
        }
    }

    /// <summary>
    /// Each key lane reads its channel's events in time order, then sequence order. Lanes are
    /// shifted by one when the chart has a scratch, which takes lane 0. An event whose id matches
    /// LNOBJ (case-insensitive) closes the latest earlier note not yet IsLong, setting its end and
    /// tail sound.
    /// </summary>
    private static void CompileVisibleNotes(List<TimedEvent> events, string lnObject, BmsChart chart)
    {
        var keyChannels = BmsKeyLayout.ResolveKeyChannels(chart.Metadata);
        int firstKeyLane = chart.Metadata.HasScratch ? 1 : 0;
        for (int keyIndex = 0; keyIndex < keyChannels.Length; keyIndex++)
        {
            int lane = keyIndex + firstKeyLane;
            string channel = keyChannels[keyIndex];
            var channelEvents = events.Where(item => item.Raw.Channel == channel).OrderBy(item => item.Time).ThenBy(item => item.Raw.Sequence).ToList();
            var laneNotes = new List<BmsNote>();
            foreach (var item in channelEvents)
            {
                if (!string.IsNullOrEmpty(lnObject) &&
                    string.Equals(item.Raw.ObjectId, lnObject, StringComparison.OrdinalIgnoreCase))
                {
                    var head = laneNotes.LastOrDefault(note => !note.IsLong && note.StartTime < item.Time);
                    if (head is null)
                    {
                        // The lane number in the warning is 1-based, and the unmatched tail is
                        // dropped.
                        AddWarning(chart.Warnings, $"LNOBJ tail without a head in lane {lane + 1}.");
                        continue;
                    }

                    head.EndTime = item.Time;
                    head.EndBeat = item.Beat;
                    head.TailSoundId = item.Raw.ObjectId;
                    continue;
                }

                laneNotes.Add(new BmsNote
                {
                    Lane = lane,
                    StartTime = item.Time,
                    EndTime = item.Time,
                    StartBeat = item.Beat,
                    EndBeat = item.Beat,
                    SoundId = item.Raw.ObjectId
                });
            }

            chart.Notes.AddRange(laneNotes);
        }
    }

    private static void CompileLongNoteChannels(List<TimedEvent> events, BmsChart chart)
    {
        var keyChannels = BmsKeyLayout.ResolveKeyChannels(chart.Metadata);
        int firstKeyLane = chart.Metadata.HasScratch ? 1 : 0;
        for (int keyIndex = 0; keyIndex < keyChannels.Length; keyIndex++)
        {
            int lane = keyIndex + firstKeyLane;
            // The long-note channel is "5" plus the key channel's second character; for example, a
            // key channel ending in 3 maps to 53.
            string channel = "5" + keyChannels[keyIndex][1];
            var channelEvents = events.Where(item => item.Raw.Channel == channel).OrderBy(item => item.Time).ThenBy(item => item.Raw.Sequence).ToList();
            // Events pair up consecutively in time order as start and end; an odd leftover event
            // is dropped and a warning is added.
            for (int index = 0; index + 1 < channelEvents.Count; index += 2)
            {
                var start = channelEvents[index];
                var end = channelEvents[index + 1];
                chart.Notes.Add(new BmsNote
                {
                    Lane = lane,
                    StartTime = start.Time,
                    EndTime = end.Time,
                    StartBeat = start.Beat,
                    EndBeat = end.Beat,
                    SoundId = start.Raw.ObjectId,
                    TailSoundId = end.Raw.ObjectId
                });
            }

            if ((channelEvents.Count & 1) != 0)
            {
                AddWarning(chart.Warnings, $"Unpaired long-note object in lane {lane + 1}.");
            }
        }
    }

    /// <summary>
    /// Lane 0 collects visible notes from channels 16 and 26 and long notes from 56 and 66; without
    /// HasScratch these channels produce no notes.
    /// </summary>
    private static void CompileScratchObjects(List<TimedEvent> events, string lnObject, BmsChart chart)
    {
        if (!chart.Metadata.HasScratch)
        {
            return;
        }

        CompileVisibleChannel(events, "16", 0, lnObject, chart, isScratch: true);
        CompileVisibleChannel(events, "26", 0, lnObject, chart, isScratch: true);
        CompileLongNoteChannel(events, "56", 0, chart, isScratch: true);
        CompileLongNoteChannel(events, "66", 0, chart, isScratch: true);
    }

    // Invisible key-sound channels (3x per key lane via the key mapping, 36/46 for
    // the scratch). They produce no notes - only LaneSoundEvents played at hit time.
    private static void CompileInvisibleKeySounds(List<TimedEvent> events, BmsChart chart)
    {
        var keyChannels = BmsKeyLayout.ResolveKeyChannels(chart.Metadata);
        int firstKeyLane = chart.Metadata.HasScratch ? 1 : 0;
        for (int keyIndex = 0; keyIndex < keyChannels.Length; keyIndex++)
        {
            string keyChannel = keyChannels[keyIndex];
            if (keyChannel.Length != 2)
            {
                continue;
            }

            // Channel "3" plus the key channel's second character.
            CompileInvisibleChannel(events, "3" + keyChannel[1], keyIndex + firstKeyLane, chart);
        }

        if (chart.Metadata.HasScratch)
        {
            CompileInvisibleChannel(events, "36", 0, chart);
            CompileInvisibleChannel(events, "46", 0, chart);
        }
    }

    /// <summary>
    /// Every event on the channel with a non-blank id becomes a lane sound event at that event's
    /// time.
    /// </summary>
    private static void CompileInvisibleChannel(IEnumerable<TimedEvent> events, string channel, int lane, BmsChart chart)
    {
        foreach (var item in events)
        {
            if (item.Raw.Channel != channel || string.IsNullOrWhiteSpace(item.Raw.ObjectId))
            {
                continue;
            }

            chart.LaneSoundEvents.Add(new BmsLaneSoundEvent
            {
                Lane = lane,
                Time = item.Time,
                SoundId = item.Raw.ObjectId
            });
        }
    }

    /// <summary>
    /// Follows the same per-lane logic as CompileVisibleNotes, but also sets IsScratch, and a LNOBJ
    /// tail without a head is dropped with no warning.
    /// </summary>
    private static void CompileVisibleChannel(List<TimedEvent> events, string channel, int lane, string lnObject, BmsChart chart, bool isScratch = false)
    {
        var channelEvents = events
            .Where(item => item.Raw.Channel == channel)
            .OrderBy(item => item.Time)
            .ThenBy(item => item.Raw.Sequence)
            .ToList();

        var laneNotes = new List<BmsNote>();

        foreach (var item in channelEvents)
        {
            if (!string.IsNullOrEmpty(lnObject) &&
                string.Equals(item.Raw.ObjectId, lnObject, StringComparison.OrdinalIgnoreCase))
            {
                var head = laneNotes.LastOrDefault(note => !note.IsLong && note.StartTime < item.Time);
                if (head is not null)
                {
                    head.EndTime = item.Time;
                    head.EndBeat = item.Beat;
                    head.TailSoundId = item.Raw.ObjectId;
                }

                continue;
            }

            laneNotes.Add(new BmsNote
            {
                Lane = lane,
                StartTime = item.Time,
                EndTime = item.Time,
                StartBeat = item.Beat,
                EndBeat = item.Beat,
                SoundId = item.Raw.ObjectId,
                IsScratch = isScratch
            });
        }

        chart.Notes.AddRange(laneNotes);
    }

    /// <summary>
    /// Pairs events the same way as CompileLongNoteChannels, but an unpaired leftover is dropped
    /// with no warning.
    /// </summary>
    private static void CompileLongNoteChannel(List<TimedEvent> events, string channel, int lane, BmsChart chart, bool isScratch = false)
    {
        var channelEvents = events
            .Where(item => item.Raw.Channel == channel)
            .OrderBy(item => item.Time)
            .ThenBy(item => item.Raw.Sequence)
            .ToList();

        for (int index = 0; index + 1 < channelEvents.Count; index += 2)
        {
            var start = channelEvents[index];
            var end = channelEvents[index + 1];
            chart.Notes.Add(new BmsNote
            {
                Lane = lane,
                StartTime = start.Time,
                EndTime = end.Time,
                StartBeat = start.Beat,
                EndBeat = end.Beat,
                SoundId = start.Raw.ObjectId,
                TailSoundId = end.Raw.ObjectId,
                IsScratch = isScratch
            });
        }
    }

    private static double GetMeasureRatio(IReadOnlyDictionary<int, double> measureLengths, int measure) =>
        measureLengths.TryGetValue(measure, out double ratio) ? ratio : 1.0;

    /// <summary>
    /// Orders by position, then by Sequence for events at the same position.
    /// </summary>
    private static int CompareRawEvents(BmsRawEvent left, BmsRawEvent right)
    {
        int comparison = left.Position.CompareTo(right.Position);
        return comparison == 0 ? left.Sequence.CompareTo(right.Sequence) : comparison;
    }

    /// <summary>
    /// A given warning text is stored once, so repeated undefined objects with the same id report a
    /// single warning.
    /// </summary>
    private static void AddWarning(ICollection<string> warnings, string warning)
    {
        if (!warnings.Contains(warning))
        {
            warnings.Add(warning);
        }
    }

    /// <summary>
    /// Equality over position and channel, used by MergeDuplicateChannelRows to find rows that
    /// overwrite one another.
    /// </summary>
    private readonly struct MergeKey : IEquatable<MergeKey>
    {
        public MergeKey(BmsPosition position, string channel)
        {
            Position = position;
            Channel = channel;
        }

        private BmsPosition Position { get; }

        private string Channel { get; }

        public bool Equals(MergeKey other) => Position.Equals(other.Position) && Channel == other.Channel;

        public override bool Equals(object? obj) => obj is MergeKey key && Equals(key);

        public override int GetHashCode() => HashCode.Combine(Position, Channel);
    }

    /// <summary>
    /// A raw event paired with its absolute time in seconds and its beat position, both fixed when
    /// it is created.
    /// </summary>
    private sealed class TimedEvent
    {
        public TimedEvent(BmsRawEvent raw, double time, double beat)
        {
            Raw = raw;
            Time = time;
            Beat = beat;
        }

        public BmsRawEvent Raw { get; }

        public double Time { get; }

        public double Beat { get; }
    }
}
