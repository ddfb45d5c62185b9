/*
 * Tracks play across the stages of a course. CourseLaneModifierPolicy limits lane modifiers to Off
 * and Mirror. CourseStageResult takes a value snapshot of one stage's judgement engine.
 * CourseProgress accumulates finished stages through AddStage and derives course-wide rates from
 * the summed counts. Its Combined* methods fold in a stage still in progress without recording it.
 * Accuracy weighs each Kool at 1000, each Cool at 700 and each Good at 200, out of 1000 per judged
 * note.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;

namespace ProjectQuint.Core.Course;

public static class CourseLaneModifierPolicy
{
    /// <summary>
    /// Only Off and Mirror pass; Random and any other value are rejected.
    /// </summary>
    public static bool IsAllowed(LaneModifier modifier)
    {
        return modifier == LaneModifier.Off || modifier == LaneModifier.Mirror;
    }

    /// <summary>
    /// Any modifier other than Mirror, Random included, becomes Off.
    /// </summary>
    public static LaneModifier Normalize(LaneModifier modifier)
    {
        return modifier == LaneModifier.Mirror ? LaneModifier.Mirror : LaneModifier.Off;
    }

    /// <summary>
    /// When mirrorAllowed is false the result is Off, even if Mirror was requested.
    /// </summary>
    public static LaneModifier Normalize(LaneModifier modifier, bool mirrorAllowed)
    {
        return mirrorAllowed ? Normalize(modifier) : LaneModifier.Off;
    }
}

/// <summary>
/// The constructor copies plain values from the engine, so later changes to that engine do not
/// alter a stored result.
/// </summary>
public readonly struct CourseStageResult
{
    public CourseStageResult(RhythmJudgementEngine judgement, bool cleared)
    {
        if (judgement is null)
        {
            throw new ArgumentNullException(nameof(judgement));
        }

        Cleared = cleared;
        Score = judgement.Score;
        AccuracyPercent = judgement.AccuracyPercent;
        // Counts two points per Kool and one per Cool: 10 Kool and 5 Cool give 25.
        ExScore = judgement.KoolCount * 2 + judgement.CoolCount;
        // Gives a percentage of the two-per-note maximum: 25 points over 20 judged notes give
        // 62.5. With no judged notes the result is 0 instead of a division by zero.
        ExScoreRate = judgement.JudgedNoteCount <= 0
            ? 0.0d
            : ExScore * 100.0d / (judgement.JudgedNoteCount * 2.0d);
        BreakPointCount = judgement.MissCount;
        MaxCombo = judgement.MaxCombo;
        JudgedNotes = judgement.JudgedNoteCount;
        TotalScoringUnits = judgement.TotalScoringUnitCount;
        KoolCount = judgement.KoolCount;
        CoolCount = judgement.CoolCount;
        GoodCount = judgement.GoodCount;
        MissCount = judgement.MissCount;
        PurePerfectCount = judgement.PurePerfectCount;
    }

    public bool Cleared { get; }

    public int Score { get; }

    public double AccuracyPercent { get; }

    public int ExScore { get; }

    public double ExScoreRate { get; }

    public int BreakPointCount { get; }

    public int MaxCombo { get; }

    public int JudgedNotes { get; }

    public int TotalScoringUnits { get; }

    public int KoolCount { get; }

    public int CoolCount { get; }

    public int GoodCount { get; }

    public int MissCount { get; }

    public int PurePerfectCount { get; }
}

public sealed class CourseProgress
{
    public const int ScoreFormatVersion = 2;

    /// <summary>
    /// Four is only the starting capacity; the list grows with each stage added.
    /// </summary>
    private readonly List<CourseStageResult> _stageResults = new(4);
    /// <summary>
    /// A long running sum of per-note accuracy weights (1000, 700 and 200) over all recorded
    /// stages.
    /// </summary>
    private long _accuracyValueTotal;
    private int _stageScoreTotal;

    public int StagesPlayed { get; private set; }

    public int ClearedStages { get; private set; }

    public int JudgedNotes { get; private set; }

    public int KoolCount { get; private set; }

    public int CoolCount { get; private set; }

    public int GoodCount { get; private set; }

    public int MissCount { get; private set; }

    public int FastCount { get; private set; }

    public int LateCount { get; private set; }

    public int PurePerfectCount { get; private set; }

    public int CurrentCombo { get; private set; }

    public int MaxCombo { get; private set; }

    public IReadOnlyList<CourseStageResult> StageResults => _stageResults;

    public int ExScore => KoolCount * 2 + CoolCount;

    public int BreakPointCount => MissCount;

    public int Score => _stageScoreTotal;

    /// <summary>
    /// Example: 8 Kool and 2 Good over 10 notes give (8000 + 400) × 100 / 10000 = 84.
    /// </summary>
    public double AccuracyPercent => JudgedNotes > 0
        ? _accuracyValueTotal * 100.0d / (JudgedNotes * 1000.0d)
        : 0.0d;

    public double ExScoreRate => JudgedNotes > 0
        ? ExScore * 100.0d / (JudgedNotes * 2.0d)
        : 0.0d;

    /// <summary>
    /// Returns 100 when nothing has been judged, whereas the other rates return 0 in that case.
    /// </summary>
    public double MissRate => JudgedNotes > 0
        ? BreakPointCount * 100.0d / JudgedNotes
        : 100.0d;

    /// <summary>
    /// Adds a live stage's score to the recorded total without storing it; with a null stage the
    /// result is the recorded total.
    /// </summary>
    public int CombinedScore(RhythmJudgementEngine? currentStage)
    {
        return _stageScoreTotal + (currentStage?.Score ?? 0);
    }

    /// <summary>
    /// Uses the same weights as AddStage, so the figure matches what AccuracyPercent will show once
    /// that stage is added. It returns 100, not 0, when nothing has been judged.
    /// </summary>
    public double CombinedAccuracyPercent(RhythmJudgementEngine? currentStage)
    {
        var currentJudged = currentStage?.JudgedNoteCount ?? 0;
        var totalJudged = JudgedNotes + currentJudged;
        if (totalJudged <= 0)
        {
            return 100.0d;
        }

        var currentAccuracy = (currentStage?.KoolCount ?? 0) * 1000L +
                              (currentStage?.CoolCount ?? 0) * 700L +
                              (currentStage?.GoodCount ?? 0) * 200L;
        return (_accuracyValueTotal + currentAccuracy) * 100.0d / (totalJudged * 1000.0d);
    }

    /// <summary>
    /// Call this once for each finished stage; a second call with the same engine counts that stage
    /// twice. CurrentCombo is replaced by the stage's final combo instead of being summed, and
    /// MaxCombo keeps the highest single-stage maximum, so combos do not join across stages.
    /// </summary>
    public void AddStage(RhythmJudgementEngine judgement, bool cleared)
    {
        if (judgement is null)
        {
            throw new ArgumentNullException(nameof(judgement));
        }

        var stage = new CourseStageResult(judgement, cleared);
        _stageResults.Add(stage);
        StagesPlayed++;
        if (cleared)
        {
            ClearedStages++;
        }

        _stageScoreTotal += stage.Score;
        JudgedNotes += judgement.JudgedNoteCount;
        KoolCount += judgement.KoolCount;
        CoolCount += judgement.CoolCount;
        GoodCount += judgement.GoodCount;
        MissCount += judgement.MissCount;
        // Fast and late counts exist only in this running total; CourseStageResult has no fields
        // for them.
        FastCount += judgement.FastCount;
        LateCount += judgement.LateCount;
        PurePerfectCount += judgement.PurePerfectCount;
        CurrentCombo = judgement.Combo;
        MaxCombo = Math.Max(MaxCombo, judgement.MaxCombo);
        _accuracyValueTotal += judgement.KoolCount * 1000L +
                               judgement.CoolCount * 700L +
                               judgement.GoodCount * 200L;
    }
}
