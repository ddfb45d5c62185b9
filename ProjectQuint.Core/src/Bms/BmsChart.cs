/*
 * Defines the data shapes for BMS chart handling. BmsDocument collects header metadata, resource
 * and value tables keyed by object id string, per-measure lengths, raw channel events and
 * warnings. BmsChart holds timed output: notes, background sounds, lane sounds, BGA events, tempo
 * and scroll maps, and a duration. The types carry no logic apart from BmsNote.IsLong, so the code
 * that fills them decides every value.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Timing;

namespace ProjectQuint.Core.Bms;

/// <summary>
/// Header values for one chart. Each property starts at the default shown, for example Title
/// "Untitled", Rank 3, LnType 1 and KeyCount 5, and keeps it unless a caller overwrites it.
/// </summary>
public sealed class BmsMetadata
{
    public string ChartPath { get; set; } = string.Empty;

    public string Title { get; set; } = "Untitled";

    public string Subtitle { get; set; } = string.Empty;

    public string Artist { get; set; } = "Unknown Artist";

    public string SubArtist { get; set; } = string.Empty;

    public string Genre { get; set; } = string.Empty;

    public string StageFile { get; set; } = string.Empty;

    public string BackBmp { get; set; } = string.Empty;

    public string Md5 { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public double InitialBpm { get; set; } = 120.0d;

    public double MinimumBpm { get; set; }

    public double MaximumBpm { get; set; }

    public double Total { get; set; }

    public int Rank { get; set; } = 3;

    public int PlayLevel { get; set; }

    public int Difficulty { get; set; }

    public int LnType { get; set; } = 1;

    public string LnObj { get; set; } = string.Empty;

    public int ObjectBase { get; set; } = 36;

    public int KeyCount { get; set; } = 5;

    public bool HasScratch { get; set; }

    /// <summary>
    /// Starts at 0 and is stored as a plain int, so any meaning given to its bits comes from the
    /// code that sets it.
    /// </summary>
    public int UsedKeyChannelMask { get; set; }
}

/// <summary>
/// One object from a channel line, kept with its channel and object id as strings. Sequence is a
/// separate integer beside Position, so two events at the same position can still be told apart.
/// </summary>
public sealed class BmsRawEvent
{
    public string Channel { get; set; } = string.Empty;

    public string ObjectId { get; set; } = string.Empty;

    public BmsPosition Position { get; set; }

    public int Sequence { get; set; }
}

public sealed class BmsDocument
{
    public BmsMetadata Metadata { get; } = new();

    /// <summary>
    /// Every id-keyed table here uses an ordinal comparer, so lookups are case-sensitive: "0a" and
    /// "0A" are different keys.
    /// </summary>
    public Dictionary<string, string> WavDefinitions { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, string> BmpDefinitions { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, double> ExtendedBpms { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, double> Stops { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, double> Scrolls { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by measure number with the default int comparer; a measure with no entry simply has no
    /// key here.
    /// </summary>
    public Dictionary<int, double> MeasureLengths { get; } = [];

    public List<BmsRawEvent> Events { get; } = [];

    public List<string> Warnings { get; } = [];
}

public sealed class BmsNote
{
    public int Id { get; set; }

    public int Lane { get; set; }

    public double StartTime { get; set; }

    public double EndTime { get; set; }

    /// <summary>
    /// NaN marks a beat that was never set. NaN compares unequal even to itself, so callers have to
    /// test it with double.IsNaN.
    /// </summary>
    public double StartBeat { get; set; } = double.NaN;

    public double EndBeat { get; set; } = double.NaN;

    public bool IsScratch { get; set; }

    public string SoundId { get; set; } = string.Empty;

    public string TailSoundId { get; set; } = string.Empty;

    /// <summary>
    /// True only when EndTime is strictly greater than StartTime. A note with both times at 1.5 is
    /// short, and so is one whose EndTime is still 0 after a positive StartTime was set.
    /// </summary>
    public bool IsLong => EndTime > StartTime;
}

public sealed class BmsAudioEvent
{
    public double Time { get; set; }

    public string SoundId { get; set; } = string.Empty;
}

public sealed class BmsLaneSoundEvent
{
    public int Lane { get; set; }

    public double Time { get; set; }

    public string SoundId { get; set; } = string.Empty;
}

public sealed class BmsBgaEvent
{
    public double Time { get; set; }

    public BmsBgaLayer Layer { get; set; }

    public string ResourceId { get; set; } = string.Empty;
}

public sealed class BmsChart
{
    public BmsMetadata Metadata { get; set; } = new();

    /// <summary>
    /// Unlike BmsDocument's get-only tables, these tables have setters, so a caller can replace a
    /// whole table and not only its entries.
    /// </summary>
    public Dictionary<string, string> WavDefinitions { get; set; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, string> BmpDefinitions { get; set; } =
        new(StringComparer.Ordinal);

    public List<BmsNote> Notes { get; } = [];

    public List<BmsAudioEvent> BackgroundSounds { get; } = [];

    public List<BmsLaneSoundEvent> LaneSoundEvents { get; } = [];

    public List<BmsBgaEvent> BgaEvents { get; } = [];

    /// <summary>
    /// Holds null until it is assigned, despite the non-nullable type, so reading it on a fresh
    /// chart yields null. ScrollMap below is the same.
    /// </summary>
    public TempoMap TempoMap { get; set; } = default!;

    public ScrollMap ScrollMap { get; set; } = default!;

    public List<string> Warnings { get; } = [];

    public int ScratchObjectCount { get; set; }

    public double Duration { get; set; }
}
