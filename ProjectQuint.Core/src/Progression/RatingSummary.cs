using System;
using System.Collections.Generic;

namespace ProjectQuint.Core.Progression;

/// <summary>
/// One chart's contribution to the personal rating, keyed by chart id.
/// Negative ratings are clamped to zero.
/// </summary>
public readonly struct RatingContribution
{
    public RatingContribution(string chartId, double playRating)
    {
        // A null chart id becomes empty and negative ratings become zero.
        ChartId = chartId ?? string.Empty;
        PlayRating = Math.Max(0.0, playRating);
    }

    public string ChartId { get; }

    public double PlayRating { get; }
}

/// <summary>
/// One row of the rating detail view: the chart's resolved metadata plus
/// its rating contribution.
/// </summary>
public readonly struct RatingChartEntry
{
    public RatingChartEntry(
        string chartId,
        string title,
        string artist,
        string difficultyLabel,
        double accuracyPercent,
        bool hardClear,
        double playRating)
    {
        ChartId = chartId ?? string.Empty;
        Title = string.IsNullOrWhiteSpace(title) ? "UNKNOWN CHART" : title;
        Artist = artist ?? string.Empty;
        DifficultyLabel = difficultyLabel ?? string.Empty;
        // Accuracy is clamped into 0..100; a blank title is shown as UNKNOWN CHART.
        AccuracyPercent = Math.Max(0.0, Math.Min(100.0, accuracyPercent));
        HardClear = hardClear;
        PlayRating = Math.Max(0.0, playRating);
    }

    public string ChartId { get; }

    public string Title { get; }

    public string Artist { get; }

    public string DifficultyLabel { get; }

    public double AccuracyPercent { get; }

    public bool HardClear { get; }

    public double PlayRating { get; }
}

/// <summary>
/// Rating of one profile under a selected provider and key count, with the
/// best plays that make it up.
/// </summary>
public readonly struct RatingSummary
{
    public RatingSummary(
        string providerId,
        string providerDisplayName,
        int keyCount,
        bool hasScratch,
        double value,
        int filledSlots,
        IReadOnlyList<RatingChartEntry> bestPlays,
        int activityPlayCount)
    {
        ProviderId = providerId;
        ProviderDisplayName = providerDisplayName;
        KeyCount = keyCount;
        HasScratch = hasScratch;
        Value = value;
        FilledSlots = filledSlots;
        // Null when the summary carries no rows, as the best-30 calculation passes.
        BestPlays = bestPlays;
        ActivityPlayCount = activityPlayCount;
    }

    public string ProviderId { get; }

    public string ProviderDisplayName { get; }

    public int KeyCount { get; }

    public bool HasScratch { get; }

    public double Value { get; }

    public int FilledSlots { get; }

    public IReadOnlyList<RatingChartEntry> BestPlays { get; }

    /// <summary>Total play count across all contexts.</summary>
    public int ActivityPlayCount { get; }

    /// <summary>True when a provider is set and the key count is between 4 and 7.</summary>
    public bool HasContext =>
        !string.IsNullOrWhiteSpace(ProviderId) && KeyCount >= 4 && KeyCount <= 7;

    /// <summary>Provider and key-mode rating label; bare "RATING" without context.</summary>
    public string ContextLabel
    {
        get
        {
            if (HasContext)
            {
                // ProviderDisplayName is upper-cased without a null check, so it must be set
                // whenever HasContext is true.
                return ProviderDisplayName.ToUpperInvariant() + " " +
                       RatingRules.KeyModeLabel(KeyCount, HasScratch) + " RATING";
            }

            return "RATING";
        }
    }
}
