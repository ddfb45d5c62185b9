/*
 * Keeps a chain of play gauges that all receive every judgement, and reports when play moves from
 * a failed gauge to the next one. The constructor builds one gauge per mode. With fallback
 * enabled, no restored value and a mode other than Class, Hard expands to Hard then Normal, and
 * ExHard to ExHard, Hard, Normal. Otherwise the chain holds a single gauge. Each Apply overload
 * feeds every gauge, then moves the active index forward past failed gauges. It returns a
 * transition naming the old and new modes.
 */
using System;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Judgement;

namespace ProjectQuint.Core.Gauge;

public sealed class GaugeFallbackChain
{
    private readonly PlayGauge[] _gauges;
    private int _activeIndex;

    public GaugeFallbackChain(
        GaugeMode initialMode,
        double declaredTotal,
        int totalNotes,
        bool fallbackEnabled,
        double? restoredValue = null,
        CourseGaugeProfile courseGaugeProfile = CourseGaugeProfile.Lr2)
    {
        // A restored value or Class mode always gives a single gauge, even when fallback is
        // enabled.
        GaugeMode[] modes = fallbackEnabled && !restoredValue.HasValue && initialMode != GaugeMode.Class
            ? ResolveModes(initialMode)
            : new[] { initialMode };
        _gauges = new PlayGauge[modes.Length];
        for (int i = 0; i < modes.Length; i++)
            _gauges[i] = new PlayGauge(modes[i], declaredTotal, totalNotes, i == 0 ? restoredValue : null, courseGaugeProfile);
    }

    public PlayGauge ActiveGauge => _gauges[_activeIndex];
    public int GaugeCount => _gauges.Length;
    public bool HasFallback => _activeIndex + 1 < _gauges.Length;

    public GaugeTransition Apply(JudgementResult result)
    {
        // Inactive gauges are updated too, so a fallback gauge has tracked the whole play by the
        // time it becomes active.
        for (int i = 0; i < _gauges.Length; i++)
            _gauges[i].Apply(result);
        return AdvancePastFailedGauges();
    }

    public GaugeTransition Apply(JudgementGrade grade)
    {
        for (int i = 0; i < _gauges.Length; i++)
            _gauges[i].Apply(grade);
        return AdvancePastFailedGauges();
    }

    public GaugeTransition ApplyEmptyInputPenalty()
    {
        for (int i = 0; i < _gauges.Length; i++)
            _gauges[i].ApplyEmptyInputPenalty();
        return AdvancePastFailedGauges();
    }

    internal PlayGauge GaugeAt(int index)
    {
        if (index < 0 || index >= _gauges.Length)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _gauges[index];
    }

    private GaugeTransition AdvancePastFailedGauges()
    {
        // A gauge that has not failed, or a failed last gauge, stays active and yields None.
        if (!ActiveGauge.IsFailed || !HasFallback)
            return GaugeTransition.None;
        GaugeMode from = ActiveGauge.Mode;
        // Several gauges can be skipped in one call. If ExHard and Hard failed on the same
        // judgement, the transition goes from ExHard to Normal.
        do
        {
            _activeIndex++;
        }
        while (ActiveGauge.IsFailed && HasFallback);
        return new GaugeTransition(from, ActiveGauge.Mode);
    }

    private static GaugeMode[] ResolveModes(GaugeMode initialMode) => initialMode switch
    {
        GaugeMode.Hard => new[] { GaugeMode.Hard, GaugeMode.Normal },
        GaugeMode.ExHard => new[] { GaugeMode.ExHard, GaugeMode.Hard, GaugeMode.Normal },
        _ => new[] { initialMode }
    };
}

public readonly struct GaugeTransition
{
    /// <summary>
    /// The default value has Changed false, so None never reports a change.
    /// </summary>
    public static readonly GaugeTransition None = default;

    public GaugeTransition(GaugeMode from, GaugeMode to)
    {
        From = from;
        To = to;
        Changed = from != to;
    }

    public GaugeMode From { get; }
    public GaugeMode To { get; }
    public bool Changed { get; }
}
