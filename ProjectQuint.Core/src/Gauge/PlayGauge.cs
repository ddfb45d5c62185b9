/*
 * Models the life gauge for each gauge mode. The constructor settles Total, using the declared
 * value or else a note-count formula, precomputes the per-note Normal increment and the Hard
 * recovery scale, resets to the mode's start value and may then restore a saved value. Apply and
 * ApplyEmptyInputPenalty add a mode-specific delta and clamp the result to [MinimumValue, 100].
 * Hard-type modes fail at 0 and stop changing after that. Normal can never fail, and clears only
 * at or above 75.
 */
using System;
using ProjectQuint.Core.Judgement;

namespace ProjectQuint.Core.Gauge;

public sealed class PlayGauge
{
    public const double NormalInitialValue = 20d;
    public const double NormalMinimumValue = 2d;
    public const double NormalClearBorder = 75d;
    public const double HardInitialValue = 100d;
    public const double ClassInitialValue = 100d;
    public const double MaximumValue = 100d;

    /// <summary>
    /// Equals Total / TotalNotes: a Total of 300 over 1000 notes adds 0.3 per Kool or Cool.
    /// </summary>
    private readonly double _normalFullHitIncrement;
    private readonly double _standardHardRecoveryScale;
    private readonly CourseGaugeProfile _courseGaugeProfile;

    public PlayGauge(
        GaugeMode mode,
        double declaredTotal,
        int totalNotes,
        double? restoredValue = null,
        CourseGaugeProfile courseGaugeProfile = CourseGaugeProfile.Lr2)
    {
        Mode = mode;
        TotalNotes = Math.Max(0, totalNotes);
        // A declared total of zero or less falls back to CalculateDefaultTotal.
        Total = declaredTotal > 0.0d
            ? declaredTotal
            : CalculateDefaultTotal(TotalNotes);
        _courseGaugeProfile = courseGaugeProfile;
        _normalFullHitIncrement = TotalNotes > 0
            ? Total / TotalNotes
            : 0.0d;
        _standardHardRecoveryScale = CalculateStandardHardRecoveryScale(Total, TotalNotes);
        // Reset runs first so there is always a start value, and Restore runs after Mode is set
        // because its lower clamp depends on MinimumValue.
        Reset();
        if (restoredValue is not null)
        {
            Restore(restoredValue.Value);
        }
    }

    public GaugeMode Mode { get; }

    public int TotalNotes { get; }

    public double Total { get; }

    public double Value { get; private set; }

    /// <summary>
    /// Normal has a floor of 2 and so can never reach 0; every other mode has a floor of 0.
    /// </summary>
    public double MinimumValue => Mode switch
    {
        GaugeMode.Normal => NormalMinimumValue,
        _ => 0.0d
    };

    public double ClearBorder => Mode switch
    {
        GaugeMode.Normal => NormalClearBorder,
        _ => 0.0d
    };

    /// <summary>
    /// Because every mode except Normal clamps at 0, landing exactly on 0 counts as failing.
    /// </summary>
    public bool IsFailed => Mode != GaugeMode.Normal && Value <= 0.0d;

    /// <summary>
    /// Normal clears at or above 75. Every other mode clears as long as it has not failed, which is
    /// why its ClearBorder is 0.
    /// </summary>
    public bool IsCleared => Mode == GaugeMode.Normal
        ? Value >= NormalClearBorder
        : !IsFailed;

    public void Reset()
    {
        // Class starts at 100, and Hard, ExHard and any other mode take the default branch, which
        // also starts at 100.
        Value = Mode switch
        {
            GaugeMode.Normal => NormalInitialValue,
            GaugeMode.Class => ClassInitialValue,
            _ => HardInitialValue
        };
    }

    public void Restore(double value)
    {
        // Clamps into range: 150 becomes 100, and in Normal mode 0 becomes 2.
        Value = Math.Max(MinimumValue, Math.Min(MaximumValue, value));
    }

    public void Apply(JudgementResult result)
    {
        Apply(result.Grade);
    }

    public void Apply(JudgementGrade grade)
    {
        // A None grade is ignored, and a failed gauge never changes again.
        if (IsFailed || grade == JudgementGrade.None)
        {
            return;
        }

        var delta = Mode switch
        {
            GaugeMode.Normal => ResolveNormalDelta(grade),
            GaugeMode.ExHard => ResolveExHardDelta(grade),
            GaugeMode.Class => ResolveCourseDelta(grade, Value, _courseGaugeProfile),
            _ => ResolveHardDelta(grade)
        };
        Value = Math.Max(MinimumValue, Math.Min(MaximumValue, Value + delta));
    }

    public void ApplyEmptyInputPenalty()
    {
        if (IsFailed)
        {
            return;
        }

        // Normal and ExHard use flat penalties. Hard's -5 is reduced at low values, and Class
        // takes its penalty from the course profile.
        var delta = Mode switch
        {
            GaugeMode.Normal => -2d,
            GaugeMode.Class => ResolveCourseEmptyInputDelta(Value, _courseGaugeProfile),
            GaugeMode.ExHard => -8d,
            _ => ApplyStandardHardDamageReduction(-5d, Value)
        };
        Value = Math.Max(MinimumValue, Math.Min(MaximumValue, Value + delta));
    }

    /// <summary>
    /// Example: 1000 notes give 7605 / 16.5 ≈ 460.9. 100 notes give 760.5 / 7.5 = 101.4, which is
    /// raised to the floor of 260. A negative count is treated as 0, which also gives 260.
    /// </summary>
    public static double CalculateDefaultTotal(int totalNotes)
    {
        var count = Math.Max(0, totalNotes);
        return Math.Max(260.0d, 7.605d * count / (0.01d * count + 6.5d));
    }

    private double ResolveNormalDelta(JudgementGrade grade)
    {
        // Good recovers half the full increment; Miss costs a flat 6 whatever the chart's total.
        return grade switch
        {
            JudgementGrade.Kool or JudgementGrade.Cool => _normalFullHitIncrement,
            JudgementGrade.Good => _normalFullHitIncrement * 0.5d,
            JudgementGrade.Miss => -6.0d,
            _ => 0.0d
        };
    }

    private double ResolveHardDelta(JudgementGrade grade)
    {
        // Recovery values are multiplied by the 0..1 recovery scale. Only Miss damage is reduced
        // when the gauge is low.
        return grade switch
        {
            JudgementGrade.Kool => 0.15d * _standardHardRecoveryScale,
            JudgementGrade.Cool => 0.12d * _standardHardRecoveryScale,
            JudgementGrade.Good => 0.03d * _standardHardRecoveryScale,
            JudgementGrade.Miss => ApplyStandardHardDamageReduction(-10.0d, Value),
            _ => 0.0d
        };
    }

    private double ResolveExHardDelta(JudgementGrade grade)
    {
        // Good gives no recovery, and the 16-point Miss penalty is never reduced.
        return grade switch
        {
            JudgementGrade.Kool => 0.15d * _standardHardRecoveryScale,
            JudgementGrade.Cool => 0.06d * _standardHardRecoveryScale,
            JudgementGrade.Good => 0.0d,
            JudgementGrade.Miss => -16.0d,
            _ => 0.0d
        };
    }

    private static double ResolveCourseDelta(
        JudgementGrade grade,
        double currentValue,
        CourseGaugeProfile profile)
    {
        // FiveKey recovers very little and loses 1 per Miss. SevenKey and the default branch,
        // which covers Lr2, both lose 3 per Miss before any reduction.
        var delta = profile switch
        {
            CourseGaugeProfile.FiveKey => grade switch
            {
                JudgementGrade.Kool => 0.01d,
                JudgementGrade.Cool => 0.01d,
                JudgementGrade.Good => 0.0d,
                JudgementGrade.Miss => -1.0d,
                _ => 0.0d
            },
            CourseGaugeProfile.SevenKey => grade switch
            {
                JudgementGrade.Kool => 0.15d,
                JudgementGrade.Cool => 0.12d,
                JudgementGrade.Good => 0.06d,
                JudgementGrade.Miss => -3.0d,
                _ => 0.0d
            },
            _ => grade switch
            {
                JudgementGrade.Kool => 0.1d,
                JudgementGrade.Cool => 0.1d,
                JudgementGrade.Good => 0.05d,
                JudgementGrade.Miss => -3.0d,
                _ => 0.0d
            }
        };
        return ApplyCourseDamageReduction(delta, currentValue, profile);
    }

    private static double ResolveCourseEmptyInputDelta(
        double currentValue,
        CourseGaugeProfile profile)
    {
        var delta = profile switch
        {
            CourseGaugeProfile.FiveKey => -0.5d,
            CourseGaugeProfile.SevenKey => -1.5d,
            _ => -2.0d
        };
        return ApplyCourseDamageReduction(delta, currentValue, profile);
    }

    private static double ApplyCourseDamageReduction(
        double delta,
        double currentValue,
        CourseGaugeProfile profile)
    {
        // Recovery values pass through unchanged, and FiveKey damage is never reduced.
        if (delta >= 0.0d || profile == CourseGaugeProfile.FiveKey)
        {
            return delta;
        }

        // Example: under Lr2, a Miss at a value of 25 costs -3 × 0.6 = -1.8.
        if (profile == CourseGaugeProfile.Lr2)
        {
            return currentValue < 30.0d
                ? delta * 0.6d
                : delta;
        }

        // This branch covers SevenKey and any other profile. Damage shrinks in steps as the value
        // falls; the NormalInitialValue step sits at 20. Example: a Miss at 12 costs -3 × 0.6 =
        // -1.8.
        return currentValue switch
        {
            < 5.0d => delta * 0.4d,
            < 10.0d => delta * 0.5d,
            < 15.0d => delta * 0.6d,
            < NormalInitialValue => delta * 0.7d,
            < 25.0d => delta * 0.8d,
            _ => delta
        };
    }

    private static double CalculateStandardHardRecoveryScale(double total, int totalNotes)
    {
        if (totalNotes <= 0)
        {
            return 0.0d;
        }

        // The raw per-note rate is clamped to 0..0.15 and then divided by 0.15, giving a scale
        // from 0 to 1. Example: Total 260 over 2000 notes gives 200 / 2000 = 0.1, a scale of about
        // 0.667, so a Kool recovers 0.1. With zero notes the scale is 0.
        var delta = Math.Max(0.0d, Math.Min(0.15d, (2.0d * total - 320.0d) / totalNotes));
        return delta / 0.15d;
    }

    private static double ApplyStandardHardDamageReduction(double delta, double currentValue)
    {
        if (delta >= 0.0d)
        {
            return delta;
        }

        // The 20 threshold comes from NormalInitialValue. Example: a Hard Miss of -10 at a value
        // of 35 becomes -7, and at a value of 8 it becomes -4.
        return currentValue switch
        {
            < 10.0d => delta * 0.4d,
            < NormalInitialValue => delta * 0.5d,
            < 30.0d => delta * 0.6d,
            < 40.0d => delta * 0.7d,
            < 50.0d => delta * 0.8d,
            _ => delta
        };
    }
}
