/*
 * Turns a parsed BMS chart into a PlayableChart, moving each note and lane sound onto a new lane
 * through a permutation built from the lane modifier, key count, scratch flag and seed. Convert
 * clamps the key count and builds the permutation. It copies metadata, tempo, scroll and
 * resources, then notes and events. Finally it sorts every event list by time and sets the
 * duration. ConvertMetadata prefers the tempo map's node range over the metadata BPM values, and
 * ConvertLayer maps BGA layers one to one. The permutation is returned with the chart in the
 * conversion result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Timing;

namespace ProjectQuint.Core.Bms
{
    public static class BmsPlayableChartConverter
    {
        public static BmsPlayableChartConversion Convert(BmsChart source, LaneModifier laneModifier = LaneModifier.Off, int randomSeed = 0)
        {
            // Only a null source throws; null Metadata, TempoMap or ScrollMap are handled below
            // with defaults.
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // Key count is held to 4..7 and is 5 when metadata is missing, so a KeyCount of 9
            // becomes 7 and 2 becomes 4.
            int keyCount = Math.Max(4, Math.Min(7, source.Metadata?.KeyCount ?? 5));
            bool hasScratch = source.Metadata?.HasScratch ?? false;
            int[] lanePermutation = LanePermutation.Create(laneModifier, keyCount, hasScratch, randomSeed);

            var playable = new PlayableChart
            {
                Metadata = ConvertMetadata(source.Metadata, source.TempoMap),
                TempoMap = source.TempoMap ?? TempoMap.Constant(source.Metadata != null && source.Metadata.InitialBpm > 0d ? source.Metadata.InitialBpm : 120d),
                AudioResources = new Dictionary<string, string>(source.WavDefinitions, StringComparer.Ordinal),
                VisualResources = new Dictionary<string, string>(source.BmpDefinitions, StringComparer.Ordinal),
                ScratchObjectCount = source.ScratchObjectCount,
            };
            // This is set after the initializer because the fallback scroll map needs
            // playable.TempoMap, which already holds its own fallback.
            playable.ScrollMap = source.ScrollMap ?? new ScrollMap(playable.TempoMap);

            playable.Warnings.AddRange(source.Warnings);

            foreach (BmsNote note in source.Notes)
            {
                // A note whose lane is negative or past the permutation's length is dropped
                // silently rather than failing the conversion.
                if (note.Lane < 0 || note.Lane >= lanePermutation.Length)
                    continue;

                playable.Notes.Add(new PlayableNote
                {
                    Id = note.Id,
                    Lane = lanePermutation[note.Lane],
                    StartTime = note.StartTime,
                    EndTime = note.EndTime,
                    StartBeat = note.StartBeat,
                    EndBeat = note.EndBeat,
                    SoundId = note.SoundId,
                    TailSoundId = note.TailSoundId,
                    IsScratch = note.IsScratch,
                });
            }

            foreach (BmsAudioEvent sound in source.BackgroundSounds)
            {
                playable.BackgroundAudioEvents.Add(new PlayableAudioEvent
                {
                    Time = sound.Time,
                    SoundId = sound.SoundId,
                });
            }

            foreach (BmsLaneSoundEvent sound in source.LaneSoundEvents)
            {
                // This uses the same lane bounds as the notes, so a lane sound is kept only where
                // a note on that lane would be.
                if (sound.Lane < 0 || sound.Lane >= lanePermutation.Length)
                    continue;

                playable.LaneSoundEvents.Add(new PlayableLaneSoundEvent
                {
                    Lane = lanePermutation[sound.Lane],
                    Time = sound.Time,
                    SoundId = sound.SoundId,
                });
            }

            foreach (BmsBgaEvent visual in source.BgaEvents)
            {
                playable.VisualEvents.Add(new PlayableVisualEvent
                {
                    Time = visual.Time,
                    ResourceId = visual.ResourceId,
                    Layer = ConvertLayer(visual.Layer),
                });
            }

            // Notes that start at the same time are ordered by their remapped lane. List.Sort is
            // not stable, so notes sharing both time and lane may come out in any order.
            playable.Notes.Sort((left, right) =>
            {
                int timeOrder = left.StartTime.CompareTo(right.StartTime);
                return timeOrder != 0 ? timeOrder : left.Lane.CompareTo(right.Lane);
            });
            // Background sounds and visuals sort by time alone, so events at equal times may be
            // reordered.
            playable.BackgroundAudioEvents.Sort((left, right) => left.Time.CompareTo(right.Time));
            playable.LaneSoundEvents.Sort((left, right) =>
            {
                int timeOrder = left.Time.CompareTo(right.Time);
                return timeOrder != 0 ? timeOrder : left.Lane.CompareTo(right.Lane);
            });
            playable.VisualEvents.Sort((left, right) => left.Time.CompareTo(right.Time));

            // A note adds its EndTime when IsLong is true and its StartTime otherwise. For
            // example, if the last long note ends at 95.5 and the last background sound plays at
            // 97, Duration becomes 99.
            double lastNoteTime = playable.Notes.Count == 0 ? 0d : playable.Notes.Max(note => note.IsLong ? note.EndTime : note.StartTime);
            double lastSoundTime = playable.BackgroundAudioEvents.Count == 0 ? 0d : playable.BackgroundAudioEvents.Max(item => item.Time);
            playable.Duration = Math.Max(lastNoteTime, lastSoundTime) + 2d;

            return new BmsPlayableChartConversion(playable, lanePermutation);
        }

        private static PlayableChartMetadata ConvertMetadata(BmsMetadata source, TempoMap tempoMap)
        {
            // Null metadata becomes a new default BmsMetadata, so the fields below can be read
            // without null checks.
            if (source == null)
                source = new BmsMetadata();

            double minTempo = source.MinimumBpm;
            double maxTempo = source.MaximumBpm;

            // The metadata BPM values are kept only as a fallback. Any tempo map with nodes
            // replaces them with the lowest and highest node Bpm.
            if (tempoMap?.Nodes != null && tempoMap.Nodes.Count > 0)
            {
                minTempo = tempoMap.Nodes.Min(node => node.Bpm);
                maxTempo = tempoMap.Nodes.Max(node => node.Bpm);
            }

            return new PlayableChartMetadata
            {
                SourcePath = source.ChartPath,
                Title = source.Title,
                Subtitle = source.Subtitle,
                Artist = source.Artist,
                SubArtist = source.SubArtist,
                Genre = source.Genre,
                StageImage = source.StageFile,
                BackgroundImage = source.BackBmp,
                SourceHash = source.Md5,
                InitialTempo = source.InitialBpm,
                MinimumTempo = minTempo,
                MaximumTempo = maxTempo,
                GaugeTotal = source.Total,
                PlayLevel = source.PlayLevel,
                Difficulty = source.Difficulty,
                KeyCount = Math.Max(4, Math.Min(7, source.KeyCount)),
                HasScratch = source.HasScratch,
            };
        }

        private static PlayableVisualLayer ConvertLayer(BmsBgaLayer layer)
        {
            switch (layer)
            {
                case BmsBgaLayer.Base: return PlayableVisualLayer.Base;
                case BmsBgaLayer.Poor: return PlayableVisualLayer.Poor;
                case BmsBgaLayer.Layer: return PlayableVisualLayer.Overlay;
                // An unknown layer throws here, and that aborts the whole Convert call, because
                // every BGA event passes through this method.
                default: throw new ArgumentOutOfRangeException(nameof(layer), layer, null);
            }
        }
    }
}
