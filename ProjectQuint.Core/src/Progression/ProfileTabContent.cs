/*
 * Holds immutable profile-screen data: per-group play and clear tallies, and course records from
 * which certification badges are derived. Constructors normalize their input by turning null lists
 * into empty arrays, negative counts into zero and blank names into placeholder text.
 * ProfileCourseSnapshot filters its entries down to cleared courses as badges and picks one
 * featured badge id from that list. FeaturedBadge then finds that badge again by id. The Empty
 * instances are ready-made blank snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectQuint.Core.Progression;

/// <summary>Cleared/failed/FC/AP counts for one profile grouping.</summary>
public readonly struct CollectionGroupSummary
{
    /// <summary>
    /// Each count is clamped at zero on its own, and nothing here checks Played against the sum of
    /// the other counts.
    /// </summary>
    public CollectionGroupSummary(
        string id,
        string displayName,
        int played,
        int normalClear,
        int hardClear,
        int failed,
        int fullCombo,
        int allPure)
    {
        Id = id ?? string.Empty;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? "UNKNOWN" : displayName;
        Played = Math.Max(0, played);
        NormalClear = Math.Max(0, normalClear);
        HardClear = Math.Max(0, hardClear);
        Failed = Math.Max(0, failed);
        FullCombo = Math.Max(0, fullCombo);
        AllPure = Math.Max(0, allPure);
    }

    public string Id { get; }

    public string DisplayName { get; }

    public int Played { get; }

    public int NormalClear { get; }

    public int HardClear { get; }

    public int Failed { get; }

    public int FullCombo { get; }

    public int AllPure { get; }

    /// <summary>
    /// Only normal and hard clears are summed; FullCombo and AllPure are separate tallies and are
    /// not added.
    /// </summary>
    public int Cleared => NormalClear + HardClear;

    /// <summary>
    /// A percentage rather than a fraction: Played 8 with 3 normal and 1 hard clear gives 4 * 100.0
    /// / 8 = 50.0. Zero plays yield 0.0 instead of dividing by zero.
    /// </summary>
    public double ClearRate => Played <= 0 ? 0.0 : Cleared * 100.0 / Played;
}

/// <summary>COLLECTION/PROFILE snapshot of grouped play counts.</summary>
public sealed class ProfileCollectionSnapshot
{
    public ProfileCollectionSnapshot(
        CollectionGroupSummary total,
        IReadOnlyList<CollectionGroupSummary> packs,
        IReadOnlyList<CollectionGroupSummary> keyModes,
        IReadOnlyList<CollectionGroupSummary> difficulties)
    {
        Total = total;
        // Null group lists become empty arrays so consumers can iterate without null checks;
        // non-null lists are stored as passed.
        Packs = packs ?? Array.Empty<CollectionGroupSummary>();
        KeyModes = keyModes ?? Array.Empty<CollectionGroupSummary>();
        Difficulties = difficulties ?? Array.Empty<CollectionGroupSummary>();
    }

    public CollectionGroupSummary Total { get; }

    public IReadOnlyList<CollectionGroupSummary> Packs { get; }

    public IReadOnlyList<CollectionGroupSummary> KeyModes { get; }

    public IReadOnlyList<CollectionGroupSummary> Difficulties { get; }

    /// <summary>
    /// Total is default(CollectionGroupSummary), which bypasses its constructor, so its Id and
    /// DisplayName are null rather than the "UNKNOWN" fallback, and every count is zero.
    /// </summary>
    public static readonly ProfileCollectionSnapshot Empty = new ProfileCollectionSnapshot(
        default,
        Array.Empty<CollectionGroupSummary>(),
        Array.Empty<CollectionGroupSummary>(),
        Array.Empty<CollectionGroupSummary>());
}

/// <summary>One course record in the COURSE tab.</summary>
public readonly struct CourseCollectionEntry
{
    public CourseCollectionEntry(
        string courseId,
        string providerDisplayName,
        string courseName,
        bool cleared,
        int playCount,
        int clearCount,
        int bestStageReached,
        double bestAccuracyPercent,
        int bestTrophyRank,
        string bestTrophyName)
    {
        CourseId = courseId ?? string.Empty;
        ProviderDisplayName = providerDisplayName ?? string.Empty;
        CourseName = string.IsNullOrWhiteSpace(courseName) ? "UNKNOWN COURSE" : courseName;
        Cleared = cleared;
        PlayCount = Math.Max(0, playCount);
        ClearCount = Math.Max(0, clearCount);
        BestStageReached = Math.Max(0, bestStageReached);
        // Accuracy is clamped to the 0 to 100 percent range, so 104.2 is stored as 100.0 and -3 as
        // 0.0.
        BestAccuracyPercent = Math.Max(0.0, Math.Min(100.0, bestAccuracyPercent));
        BestTrophyRank = Math.Max(0, bestTrophyRank);
        BestTrophyName = bestTrophyName ?? string.Empty;
    }

    public string CourseId { get; }

    public string ProviderDisplayName { get; }

    public string CourseName { get; }

    public bool Cleared { get; }

    public int PlayCount { get; }

    public int ClearCount { get; }

    public int BestStageReached { get; }

    public double BestAccuracyPercent { get; }

    /// <summary>Zero means no trophy yet.</summary>
    public int BestTrophyRank { get; }

    public string BestTrophyName { get; }
}

/// <summary>One cleared course encoded as a sidebar/card certification badge.</summary>
public readonly struct CourseCertificationBadge
{
    public CourseCertificationBadge(CourseCollectionEntry course)
    {
        CourseId = course.CourseId;
        ProviderDisplayName = course.ProviderDisplayName;
        CourseName = course.CourseName;
        BestAccuracyPercent = course.BestAccuracyPercent;
        TrophyRank = course.BestTrophyRank;
        TrophyName = course.BestTrophyName;
    }

    public string CourseId { get; }

    public string ProviderDisplayName { get; }

    public string CourseName { get; }

    public double BestAccuracyPercent { get; }

    public int TrophyRank { get; }

    public string TrophyName { get; }

    /// <summary>
    /// Joins provider and course with a spaced double slash, so provider "X" and course "Y" give "X
    /// //  Y". A blank provider yields the course name alone.
    /// </summary>
    public string CertificationLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(ProviderDisplayName))
            {
                return ProviderDisplayName + "  //  " + CourseName;
            }

            return CourseName;
        }
    }
}

/// <summary>Profile-local course aggregate.</summary>
public sealed class ProfileCourseSnapshot
{
    public ProfileCourseSnapshot(
        int recordedCourses,
        int clearedCourses,
        int totalPlayCount,
        IReadOnlyList<CourseCollectionEntry> entries,
        string featuredBadgeCourseId = null)
    {
        RecordedCourses = Math.Max(0, recordedCourses);
        ClearedCourses = Math.Max(0, clearedCourses);
        TotalPlayCount = Math.Max(0, totalPlayCount);
        Entries = entries ?? Array.Empty<CourseCollectionEntry>();
        // Badges must exist before the featured id is resolved, because resolution searches this
        // badge list.
        CertificationBadges = BuildCertificationBadges(Entries);
        FeaturedBadgeCourseId = ResolveFeaturedBadgeCourseId(
            CertificationBadges,
            featuredBadgeCourseId);
    }

    public int RecordedCourses { get; }

    public int ClearedCourses { get; }

    public int TotalPlayCount { get; }

    public IReadOnlyList<CourseCollectionEntry> Entries { get; }

    public IReadOnlyList<CourseCertificationBadge> CertificationBadges { get; }

    public string FeaturedBadgeCourseId { get; }

    public int BadgeCount => CertificationBadges.Count;

    /// <summary>
    /// True whenever any badge exists, because resolution falls back to the first badge whenever
    /// the list is non-empty.
    /// </summary>
    public bool HasFeaturedBadge => BadgeCount > 0;

    /// <summary>
    /// Linear ordinal search by FeaturedBadgeCourseId. If course ids repeat, the first matching
    /// badge wins. With no badges the result is default, whose string fields are null.
    /// </summary>
    public CourseCertificationBadge FeaturedBadge
    {
        get
        {
            foreach (CourseCertificationBadge badge in CertificationBadges)
            {
                if (string.Equals(badge.CourseId, FeaturedBadgeCourseId, StringComparison.Ordinal))
                {
                    return badge;
                }
            }

            return default;
        }
    }

    /// <summary>
    /// Keeps entry order and admits only entries whose Cleared flag is set. ClearCount is not
    /// consulted, so an entry with clears counted but Cleared false gets no badge.
    /// </summary>
    private static IReadOnlyList<CourseCertificationBadge> BuildCertificationBadges(
        IReadOnlyList<CourseCollectionEntry> entries)
    {
        var badges = new List<CourseCertificationBadge>();
        foreach (CourseCollectionEntry entry in entries ?? Array.Empty<CourseCollectionEntry>())
        {
            if (entry.Cleared)
            {
                badges.Add(new CourseCertificationBadge(entry));
            }
        }

        return badges;
    }

    private static string ResolveFeaturedBadgeCourseId(
        IReadOnlyList<CourseCertificationBadge> badges,
        string requestedCourseId)
    {
        // The requested id is trimmed before the ordinal comparison, so " C1 " matches a badge
        // with id "C1", but ids that differ only in case do not match.
        string requested = (requestedCourseId ?? string.Empty).Trim();
        foreach (CourseCertificationBadge badge in badges ?? Array.Empty<CourseCertificationBadge>())
        {
            if (string.Equals(badge.CourseId, requested, StringComparison.Ordinal))
            {
                return badge.CourseId;
            }
        }

        // Without a match, the first cleared course in entry order becomes featured; with no
        // badges the id is empty.
        return badges is { Count: > 0 } ? badges[0].CourseId : string.Empty;
    }

    /// <summary>
    /// No entries are given, so this snapshot has no badges and HasFeaturedBadge is false.
    /// </summary>
    public static readonly ProfileCourseSnapshot Empty = new ProfileCourseSnapshot(
        0,
        0,
        0,
        Array.Empty<CourseCollectionEntry>());
}
