/*
 * Holds a chart's analysis results: counts, active duration, and six axes each kept as a raw
 * double and a float. The vector is stamped with analyzer and calibration versions so that stale
 * results can be detected.
 */
using System;

namespace ProjectQuint.Core.Analysis;

[Serializable]
public sealed class ChartFeatureVector
{
    public const int CurrentAnalyzerVersion = 3;
    public const int CurrentCalibrationVersion = 4;

    public int AnalyzerVersion = CurrentAnalyzerVersion;
    public int CalibrationVersion = CurrentCalibrationVersion;

    public const float ReferenceValue = 100f;
    public const float MaximumValue = 200f;

    /// <summary>
    /// True only when both stamped versions equal the current constants; a vector from any other
    /// analyzer or calibration version reads false.
    /// </summary>
    public bool IsCurrent => AnalyzerVersion == CurrentAnalyzerVersion && CalibrationVersion == CurrentCalibrationVersion;

    public int KeyCount;
    public int TotalLaneCount;
    public int InputCount;
    public int AnomalyCount;
    public double ActiveDurationSeconds;

    public double NotesRaw;
    public double PeakRaw;
    public double ChordRaw;
    public double LongRaw;
    public double SofLanRaw;
    public double TechRaw;

    public float Notes;
    public float Peak;
    public float Chord;
    public float Long;
    public float SofLan;
    public float Tech;

    /// <summary>
    /// Reads the float field, not the raw double; an axis outside the six cases yields 0.
    /// </summary>
    public float Value(ChartFeatureAxis axis) => axis switch
    {
        ChartFeatureAxis.Notes => Notes,
        ChartFeatureAxis.Peak => Peak,
        ChartFeatureAxis.Chord => Chord,
        ChartFeatureAxis.Long => Long,
        ChartFeatureAxis.SofLan => SofLan,
        ChartFeatureAxis.Tech => Tech,
        _ => 0f
    };
}
