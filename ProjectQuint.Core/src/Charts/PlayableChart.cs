/*
 * Defines the chart model handed to gameplay, with metadata, timed notes, audio and visual events,
 * and tempo and scroll maps. ChartKeyMode builds a key-mode label, and LanePermutation builds a
 * per-lane index array for a lane modifier. Off keeps the identity order. Mirror reverses the key
 * lanes, and Random shuffles them with a seeded generator and never returns the identity order.
 * When a scratch lane exists it stays at index 0 in every mode.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Bms;
using ProjectQuint.Core.Timing;

namespace ProjectQuint.Core.Charts;

public static class ChartKeyMode
{
    /// <summary>
    /// The key count is clamped to 4..7 before formatting: 9 with scratch gives "1+7K", and 2
    /// without scratch gives "4K".
    /// </summary>
    public static string FormatLabel(int keyCount, bool hasScratch)
    {
        var normalizedKeyCount = Math.Max(4, Math.Min(7, keyCount));
        return hasScratch
            ? $"1+{normalizedKeyCount}K"
            : $"{normalizedKeyCount}K";
    }
}

public sealed class PlayableChartMetadata
{
    public string SourcePath { get; set; } = string.Empty;

    public string Title { get; set; } = "Untitled";

    public string Subtitle { get; set; } = string.Empty;

    public string Artist { get; set; } = "Unknown Artist";

    public string SubArtist { get; set; } = string.Empty;

    public string Genre { get; set; } = string.Empty;

    public string StageImage { get; set; } = string.Empty;

    public string BackgroundImage { get; set; } = string.Empty;

    public string SourceHash { get; set; } = string.Empty;

    public double InitialTempo { get; set; } = 120.0d;

    public double MinimumTempo { get; set; }

    public double MaximumTempo { get; set; }

    public double GaugeTotal { get; set; }

    public int PlayLevel { get; set; }

    public int Difficulty { get; set; }

    public string DifficultyLabel { get; set; } = string.Empty;

    public int KeyCount { get; set; } = 5;

    public bool HasScratch { get; set; }

    /// <summary>
    /// KeyCount is floored at 1, and the scratch lane adds one more: KeyCount 7 with scratch gives
    /// 8, and KeyCount 0 without scratch gives 1.
    /// </summary>
    public int TotalLaneCount => Math.Max(1, KeyCount) + (HasScratch ? 1 : 0);
}

public sealed class PlayableNote
{
    public int Id { get; set; }

    public int Lane { get; set; }

    public double StartTime { get; set; }

    public double EndTime { get; set; }

    public double StartBeat { get; set; } = double.NaN;

    public double EndBeat { get; set; } = double.NaN;

    public bool IsScratch { get; set; }

    public string SoundId { get; set; } = string.Empty;

    public string TailSoundId { get; set; } = string.Empty;

    public bool IsLong => EndTime > StartTime;
}

public sealed class PlayableAudioEvent
{
    public double Time { get; set; }

    public string SoundId { get; set; } = string.Empty;
}

public sealed class PlayableLaneSoundEvent
{
    public int Lane { get; set; }

    public double Time { get; set; }

    public string SoundId { get; set; } = string.Empty;
}

public sealed class PlayableVisualEvent
{
    public double Time { get; set; }

    public PlayableVisualLayer Layer { get; set; }

    public string ResourceId { get; set; } = string.Empty;
}

public sealed class PlayableChart
{
    public PlayableChartMetadata Metadata { get; set; } = new();

    /// <summary>
    /// Both default maps use one shared constant 120 BPM TempoMap, so a newly created chart already
    /// has usable timing. Its ScrollMap is built on that same map.
    /// </summary>
    public TempoMap TempoMap { get; set; } = DefaultTempoMap;

    public ScrollMap ScrollMap { get; set; } = new(DefaultTempoMap);

    public Dictionary<string, string> AudioResources { get; set; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, string> VisualResources { get; set; } =
        new(StringComparer.Ordinal);

    public List<PlayableNote> Notes { get; } = [];

    public List<PlayableAudioEvent> BackgroundAudioEvents { get; } = [];

    public List<PlayableLaneSoundEvent> LaneSoundEvents { get; } = [];

    public List<PlayableVisualEvent> VisualEvents { get; } = [];

    public List<string> Warnings { get; } = [];

    public int ScratchObjectCount { get; set; }

    public double Duration { get; set; }

    /// <summary>
    /// Static initialization finishes before any instance is constructed, so the instance
    /// initializers above can use this map even though it is declared after them.
    /// </summary>
    private static readonly TempoMap DefaultTempoMap = TempoMap.Constant(120.0d);
}

public static class LanePermutation
{
    /// <summary>
    /// Returns one entry per lane, keyCount + 1 entries when hasScratch is set. Key lanes occupy
    /// indices scratchOffset onward.
    /// </summary>
    public static int[] Create(LaneModifier modifier, int keyCount = 5, bool hasScratch = false, int randomSeed = 0)
    {
        // Out-of-range key counts throw here, whereas FormatLabel clamps them.
        if (keyCount < 4 || keyCount > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(keyCount), "BMS key count must be between 4 and 7.");
        }

        var scratchOffset = hasScratch ? 1 : 0;
        var mapping = new int[keyCount + scratchOffset];
        if (hasScratch)
        {
            mapping[0] = 0;
        }

        // Fills the identity order first: keyCount 5 with scratch gives [0,1,2,3,4,5].
        for (var index = 0; index < keyCount; index++)
        {
            mapping[index + scratchOffset] = index + scratchOffset;
        }

        switch (modifier)
        {
            case LaneModifier.Off:
                return mapping;
            case LaneModifier.Mirror:
                // Only the key range is reversed, so the scratch entry stays at index 0:
                // [0,1,2,3,4,5] becomes [0,5,4,3,2,1].
                Array.Reverse(mapping, scratchOffset, keyCount);
                return mapping;
            case LaneModifier.Random:
                var random = new Random(randomSeed);
                // Runs a Fisher–Yates shuffle limited to the key range. The lower bound
                // scratchOffset keeps index 0 out of every swap when there is a scratch lane. The
                // same seed reproduces the same order with the same Random implementation.
                for (var index = mapping.Length - 1; index > scratchOffset; index--)
                {
                    var swapIndex = random.Next(scratchOffset, index + 1);
                    (mapping[index], mapping[swapIndex]) = (mapping[swapIndex], mapping[index]);
                }

                // If the shuffle happened to return the identity order, the first two key lanes
                // are swapped so Random always changes the layout: [0,1,2,3,4,5] becomes
                // [0,2,1,3,4,5].
                var unchanged = true;
                for (var index = scratchOffset; index < mapping.Length; index++)
                {
                    unchanged &= mapping[index] == index;
                }

                if (unchanged)
                {
                    (mapping[scratchOffset], mapping[scratchOffset + 1]) = (mapping[scratchOffset + 1], mapping[scratchOffset]);
                }

                return mapping;
            default:
                throw new ArgumentOutOfRangeException(nameof(modifier), modifier, null);
        }
    }
}
