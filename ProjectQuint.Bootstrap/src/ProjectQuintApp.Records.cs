/*
 * Records finished plays and course runs, rebuilds the profile's rating and collection summaries,
 * and handles navigation on the profile and results screens. RecordCurrentPlay builds a
 * PlayResultEvent from the judgement, chart and catalog data and commits it through a guard. When
 * the commit succeeds, RefreshProfileSummary recomputes the profile snapshot, collections and
 * rating contexts, using BuildProfileRatingContexts to merge recorded and candidate contexts. The
 * Shift and Set helpers move indices into _ratingContexts, _profileCollectionSelections and the
 * badge list, wrapping or clamping them so they stay in range. RefreshProfileRatingThumbnailSongs
 * uses a hash-like signature to skip rebuilding its thumbnail list when nothing has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProjectQuint.Core.Progression;
using ProjectQuint.Features.Flow;
using ProjectQuint.Features.Results;
using ProjectQuint.Library;
using ProjectQuint.Persistence;
using ProjectQuint.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ProjectQuint.Bootstrap;

public sealed partial class ProjectQuintApp : MonoBehaviour
{
    /// <summary>
    /// Ends a course run. The course session is completed in both branches, with the effective
    /// modifier upper-cased, but the result is stored in AeryCourseRecordStore only when both an
    /// active course and course progress exist.
    /// </summary>
    private void FinishCourseResult(bool passed)
    {
        // Results open with no song entry and a real-time timestamp, before the course session is
        // completed.
        _resultSession.BeginResults(null, passed,
            Time.realtimeSinceStartupAsDouble);
        if (_activeCourse != null && _courseProgress != null)
        {
            var result = _courseSession.Complete(passed,
                EffectiveCourseModifier.ToString()
                    .ToUpperInvariant());
            AeryCourseRecordStore.Record(_activeCourse, result);
        }
        else
            _courseSession.Complete(passed,
                EffectiveCourseModifier.ToString()
                    .ToUpperInvariant());
        // The mode switches only after the result has been recorded, so the results screen reads
        // the finished session.
        _mode = AppMode.CourseResults;
    }

    /// <summary>
    /// Builds a new record with every field copied from source; a null source gives a default
    /// record. The nested rating records are rebuilt through SnapshotRatingRecord, so the snapshot
    /// holds its own rating objects and list. A null BestRatings list becomes an empty list.
    /// </summary>
    private static SongPlayRecord SnapshotPlayRecord(
        SongPlayRecord source)
    {
        if (source is null) return new();
        return new()
        {
            HasRecord = source.HasRecord,
            BestScore = source.BestScore,
            BestAccuracyPercent = source.BestAccuracyPercent,
            BestMaxCombo = source.BestMaxCombo,
            HasBestScoreJudgementBreakdown =
                source.HasBestScoreJudgementBreakdown,
            BestScoreKoolCount = source.BestScoreKoolCount,
            BestScoreCoolCount = source.BestScoreCoolCount,
            BestScoreGoodCount = source.BestScoreGoodCount,
            BestScoreMissCount = source.BestScoreMissCount,
            BestScorePurePerfectCount =
                source.BestScorePurePerfectCount,
            PlayCount = source.PlayCount,
            HasJudgementBreakdown = source.HasJudgementBreakdown,
            LastScore = source.LastScore,
            LastAccuracyPercent = source.LastAccuracyPercent,
            LastMaxCombo = source.LastMaxCombo,
            LastKoolCount = source.LastKoolCount,
            LastCoolCount = source.LastCoolCount,
            LastGoodCount = source.LastGoodCount,
            LastMissCount = source.LastMissCount,
            LastFastCount = source.LastFastCount,
            LastLateCount = source.LastLateCount,
            LastAppliedEventId = source.LastAppliedEventId,
            LastPurePerfectCount = source.LastPurePerfectCount,
            LastJudgedUnits = source.LastJudgedUnits,
            LastTotalScoringUnits = source.LastTotalScoringUnits,
            LastCleared = source.LastCleared,
            LastHardClear = source.LastHardClear,
            EverFullCombo = source.EverFullCombo,
            EverAllPure = source.EverAllPure,
            BestRating = SnapshotRatingRecord(source.BestRating),
            BestRatings = (source.BestRatings
                ?? new List<RatingPlayRecord>()).ConvertAll(
                SnapshotRatingRecord)
        };
    }

    /// <summary>
    /// Copies each field into a new rating record; a null source gives a default instance.
    /// </summary>
    private static RatingPlayRecord SnapshotRatingRecord(
        RatingPlayRecord source)
    {
        if (source is null) return new();
        return new()
        {
            HasRecord = source.HasRecord,
            EventId = source.EventId,
            ProviderId = source.ProviderId,
            ProviderDisplayName = source.ProviderDisplayName,
            DifficultyLabel = source.DifficultyLabel,
            DifficultyValue = source.DifficultyValue,
            Title = source.Title,
            Artist = source.Artist,
            ChartConstant = source.ChartConstant,
            KeyCount = source.KeyCount,
            HasScratch = source.HasScratch,
            LaneModifier = source.LaneModifier,
            HardClear = source.HardClear,
            AccuracyPercent = source.AccuracyPercent,
            PlayRating = source.PlayRating,
            PlayCount = source.PlayCount,
            RatingRulesVersion = source.RatingRulesVersion,
            RecordedUtcTicks = source.RecordedUtcTicks
        };
    }

    /// <summary>
    /// Commits the current play once, as a PlayResultEvent. On success it refreshes the profile; on
    /// failure it stores a failure message so results can still be shown.
    /// </summary>
    private void RecordCurrentPlay(
        bool completed, bool cleared, SongClearLamp lamp)
    {
        // The || chain short-circuits, so TryMarkRecorded runs only after the session allows
        // commits and both the entry and the judgement exist. A false result from it also stops
        // the commit.
        if (_gameplaySession?.AllowsRecordCommit != true
            || _playingEntry is null || _judgement is null
            || !_resultSession.TryMarkRecorded())
        {
            return;
        }

        var catalog = _playingEntry.Catalog;
        var difficultyLabel = catalog?.DifficultyLabel
            ?? string.Empty;
        var difficultyValue = catalog?.DifficultyValue
            ?? string.Empty;
        var chartConstant = catalog?.ChartConstant ?? 0.0;
        // A missing or non-positive catalog constant is resolved from the difficulty value and
        // label strings instead.
        if (chartConstant <= 0.0)
        {
            RatingRules.TryResolveChartConstant(
                difficultyValue, difficultyLabel,
                out chartConstant);
        }
        // The current play event ID is reused when present, so that ID is what gets committed;
        // otherwise a fresh GUID is formatted with "N" as 32 hex digits without hyphens.
        var playEvent = new PlayResultEvent
        {
            EventId = string.IsNullOrWhiteSpace(
                _resultSession.CurrentPlayEventId)
                ? Guid.NewGuid().ToString("N")
                : _resultSession.CurrentPlayEventId,
            PackId = _playingEntry.PackId ?? string.Empty,
            PackDisplayName = _activePack?.DisplayName
                ?? string.Empty,
            ProviderId = catalog?.ProviderId ?? string.Empty,
            ProviderDisplayName = catalog?.ProviderDisplayName
                ?? string.Empty,
            DifficultyLabel = difficultyLabel,
            DifficultyValue = difficultyValue,
            Title = _playingEntry.DisplayTitle ?? string.Empty,
            Artist = _playingEntry.DisplayArtist ?? string.Empty,
            ChartConstant = chartConstant,
            KeyCount = _chart?.Metadata?.KeyCount
                ?? _playingEntry?.EffectiveKeyCount ?? 5,
            HasScratch = _chart?.Metadata?.HasScratch
                ?? _playingEntry?.Metadata?.HasScratch ?? false,
            LaneModifier = _laneModifier.ToString().ToUpperInvariant(),
            GaugeType = (_gauge?.Mode ?? _gaugeType)
                .ToString().ToUpperInvariant(),
            Completed = completed,
            Cleared = cleared,
            HardClear = lamp == SongClearLamp.HardClear
                || lamp == SongClearLamp.ExHardClear,
            ClearLamp = (int)lamp,
            Score = _judgement.Score,
            AccuracyPercent = _judgement.AccuracyPercent,
            MaxCombo = _judgement.MaxCombo,
            KoolCount = _judgement.KoolCount,
            PurePerfectCount = _judgement.PurePerfectCount,
            CoolCount = _judgement.CoolCount,
            GoodCount = _judgement.GoodCount,
            MissCount = _judgement.MissCount,
            FastCount = _judgement.FastCount,
            LateCount = _judgement.LateCount,
            JudgedUnits = _judgement.JudgedNoteCount,
            TotalScoringUnits = _judgement.TotalScoringUnitCount,
            ActivePlaySeconds = Math.Max(0.0, _frameSongTime),
            OccurredUtcTicks = DateTime.UtcNow.Ticks
        };
        // The commit runs inside the guard, which reports success or hands back the failure
        // message and exception through out parameters.
        var committed =
            PlayResultCommitGuard.TryCommit(
                () => _playCommitCoordinator.Commit(
                    _playingEntry, playEvent),
                out var outcome, out var failureMessage, out var exception);
        if (committed)
        {
            _resultSession.SetCommitOutcome(outcome);
            RefreshProfileSummary();
        }
        else
        {
            // The failure is recorded on the result session rather than thrown, so the flow
            // continues.
            _resultSession.SetCommitFailure(failureMessage);
            Debug.LogError(
                "[ProjectQuint Persistence] Play result was not "
                + "saved; gameplay will still advance to its "
                + $"terminal screen. {exception}");
        }
    }

    /// <summary>
    /// Rebuilds all profile state after a commit or a badge change. The snapshot is taken first
    /// because both the rating contexts and the home summary read from it.
    /// </summary>
    private void RefreshProfileSummary()
    {
        _profileSnapshot = _progressionRepository?.Snapshot()
            ?? default;
        // A missing progression repository gives a null featured badge ID.
        _profileCollection = SongRecordRepository.Shared.CalculateCollection();
        _profileCourses = CourseRecordRepository.Shared.CalculateCollection(
            _progressionRepository?.FeaturedCourseBadgeId);
        _ratingContexts = BuildProfileRatingContexts(
            SongRecordRepository.Shared.CalculateRatingContexts(),
            _difficultyTableRegistry?.Tables,
            _libraryController?.State?.AllSongs,
            _activeDifficultyTable?.Id, _profileSnapshot,
            SongRecordRepository.Shared.CalculateRating);
        // When the snapshot names a last-rated provider with a positive key count, the home
        // summary uses that exact context; otherwise it falls back to the most recent context for
        // the stored key count and scratch flag.
        _homeRatingSummary =
            _profileSnapshot.LastRatingKeyCount > 0
            && !string.IsNullOrWhiteSpace(
                _profileSnapshot.LastRatingProviderId)
                ? SongRecordRepository.Shared.CalculateRating(
                    _profileSnapshot.LastRatingProviderId,
                    _profileSnapshot.LastRatingProviderDisplayName,
                    _profileSnapshot.LastRatingKeyCount,
                    _profileSnapshot.LastRatingHasScratch)
                : SongRecordRepository.Shared.CalculateMostRecentRatingContext(
                    _profileSnapshot.LastRatingKeyCount,
                    _profileSnapshot.LastRatingHasScratch);
        _profileRatingContextIndex =
            FindRatingContextIndex(_homeRatingSummary);
        // Whenever any context exists, the index is set to 0, so the profile opens on the first
        // context in BuildProfileRatingContexts order, which is the most active one.
        if (_ratingContexts.Count > 0) _profileRatingContextIndex = 0;
        _profileRatingSummary = _ratingContexts.Count > 0
            ? _ratingContexts[_profileRatingContextIndex]
            : _homeRatingSummary;
        // The badge cursor starts on the featured badge, and collection cursors are clamped
        // because the group counts may have shrunk.
        _profileBadgeSelection = FindFeaturedBadgeIndex(
            _profileCourses);
        ClampProfileCollectionSelections();
    }

    /// <summary>
    /// Collects the chart IDs of every best play across the rating contexts and maps each one to a
    /// library song. The work is skipped when a signature of the inputs is unchanged.
    /// </summary>
    private void RefreshProfileRatingThumbnailSongs()
    {
        var requestedChartIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var summary in _ratingContexts ?? Array.Empty<RatingSummary>())
            foreach (var entry in summary.BestPlays ?? Array.Empty<RatingChartEntry>())
                if (!string.IsNullOrWhiteSpace(entry.ChartId)) requestedChartIds.Add(entry.ChartId);

        // The signature folds in the library revision, the sorted chart IDs, and each pack's ID,
        // cache size and cache write time. Example: revision 3 starts it at 17*31+3 = 530.
        var signature = 17L * 31L + (_libraryController?.State?.SongsRevision ?? 0);
        // IDs are sorted so that HashSet order cannot change the signature.
        foreach (var chartId in requestedChartIds.OrderBy(id => id, StringComparer.Ordinal))
            signature = signature * 31L + StringComparer.Ordinal.GetHashCode(chartId);
        foreach (var pack in _packRegistry?.Packs ?? Array.Empty<BmsPackDefinition>())
        {
            var cacheFile = new FileInfo(_packRegistry.CachePathFor(pack));
            signature = signature * 31L + StringComparer.OrdinalIgnoreCase.GetHashCode(pack.Id ?? string.Empty);
            // A missing cache file adds 0 for both its length and its timestamp.
            signature = signature * 31L + (cacheFile.Exists ? cacheFile.Length : 0L);
            signature = signature * 31L + (cacheFile.Exists ? cacheFile.LastWriteTimeUtc.Ticks : 0L);
        }
        if (signature == _profileRatingThumbnailSourceSignature) return;

        var songsByChartId = new Dictionary<string, SongLibraryEntry>(StringComparer.Ordinal);
        // Keeps the first song found for each requested chart ID. Library songs are added before
        // pack cache entries, so they take precedence.
        void AddSong(SongLibraryEntry song)
        {
            if (song is null) return;
            var chartId = ChartIdentityResolver.Resolve(song).Value;
            if (requestedChartIds.Contains(chartId) && !songsByChartId.ContainsKey(chartId))
                songsByChartId.Add(chartId, song);
        }

        foreach (var song in _libraryController?.State?.AllSongs ?? Array.Empty<SongLibraryEntry>())
            AddSong(song);
        foreach (var pack in _packRegistry?.Packs ?? Array.Empty<BmsPackDefinition>())
        {
            var cacheFile = _packRegistry.CachePathFor(pack);
            // Reads only the requested charts from each pack's cache file.
            foreach (var entry in SongLibraryScanner.LoadCachedThumbnailEntries(
                cacheFile, pack.ContentRoot, pack.Id, requestedChartIds))
                AddSong(entry);
        }
        _profileRatingThumbnailSongs = songsByChartId.Values.ToArray();
        _profileRatingThumbnailSourceSignature = signature;
        // Bumping the revision lets consumers detect that a new thumbnail array is in place.
        _profileRatingThumbnailSongsRevision++;
    }

    /// <summary>
    /// Merges the recorded rating contexts with candidate contexts from table presets, the active
    /// table's songs, and the profile's last context. A context is identified by provider
    /// (case-insensitive, trimmed), key count and scratch flag. Recorded contexts always win,
    /// because a candidate is resolved through resolveRating only when its identity is absent.
    /// </summary>
    internal static IReadOnlyList<RatingSummary>
        BuildProfileRatingContexts(
            IReadOnlyList<RatingSummary> recordedContexts,
            IReadOnlyList<
                BmsDifficultyTableDefinition> registeredTables,
            IReadOnlyList<SongLibraryEntry> activeSongs,
            string activeTableId,
            ProfileProgressSnapshot profile,
            Func<string, string, int, bool, RatingSummary> resolveRating)
    {
        var contexts = new Dictionary<string, RatingSummary>(
            StringComparer.OrdinalIgnoreCase);
        var tableNames = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var table in registeredTables ??
            Array.Empty<BmsDifficultyTableDefinition>())
        {
            if (table is null
                || string.IsNullOrWhiteSpace(table.Id)) continue;
            // Maps each trimmed table ID to its trimmed display name, or to the ID itself when the
            // name is blank. A later duplicate ID overwrites an earlier one.
            tableNames[table.Id.Trim()] =
                string.IsNullOrWhiteSpace(table.DisplayName)
                    ? table.Id.Trim()
                    : table.DisplayName.Trim();
        }

        // Only summaries with a context are kept; duplicates of one identity keep the last one
        // seen.
        foreach (var summary in recordedContexts ?? Array.Empty<RatingSummary>())
            if (summary.HasContext) contexts[RatingContextIdentity(summary.ProviderId, summary.KeyCount, summary.HasScratch)] = summary;

        void AddRuleCandidate(string providerId, string providerName,
            int keyCount, bool hasScratch)
        {
            // Only 4 to 8 keys qualify, so a profile with no last rating (key count 0) adds no
            // candidate.
            if (keyCount < 4 || keyCount > 8) return;
            var identity = RatingContextIdentity(providerId, keyCount, hasScratch);
            if (contexts.ContainsKey(identity)) return;
            contexts[identity] = resolveRating(providerId, providerName, keyCount, hasScratch);
        }

        foreach (var table in registeredTables ?? Array.Empty<BmsDifficultyTableDefinition>())
        {
            if (table is null) continue;
            // With no preset found, the lifted comparison null >= 4 is false and the table is
            // skipped.
            var preset = BmsDifficultyTableIndex.FindPreset(table.Id, table.HeaderUrl);
            if (preset?.DefaultKeyCount >= 4)
                AddRuleCandidate(table.Id, table.DisplayName, preset.Value.DefaultKeyCount,
                    preset.Value.DefaultHasScratch);
        }
        if (!string.IsNullOrWhiteSpace(activeTableId))
        {
            // The lookup is case-insensitive, and an unknown active ID is used as its own display
            // name.
            var tableName = tableNames.TryGetValue(activeTableId, out var name) ? name : activeTableId;
            // Songs are filtered on the metadata key count, but candidates use EffectiveKeyCount,
            // which AddRuleCandidate checks against 4 to 8 again. Distinct on the anonymous type
            // compares by value, so each key-count and scratch pair is resolved once.
            foreach (var context in (activeSongs ?? Array.Empty<SongLibraryEntry>())
                .Where(song => song.Metadata?.KeyCount >= 4)
                .Select(song => new { song.EffectiveKeyCount, song.Metadata.HasScratch })
                .Distinct())
                AddRuleCandidate(activeTableId, tableName, context.EffectiveKeyCount, context.HasScratch);
        }

        AddRuleCandidate(profile.LastRatingProviderId, profile.LastRatingProviderDisplayName,
            profile.LastRatingKeyCount, profile.LastRatingHasScratch);

        // Sorts by most activity, then most filled slots, then name, key count, and non-scratch
        // before scratch (false sorts before true).
        return contexts.Values
            .OrderByDescending(summary => summary.ActivityPlayCount)
            .ThenByDescending(summary => summary.FilledSlots)
            .ThenBy(summary => summary.ProviderDisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(summary => summary.KeyCount)
            .ThenBy(summary => summary.HasScratch)
            .ToArray();
    }

    /// <summary>
    /// For example, provider " Table " with 7 keys and scratch gives "table:7:True".
    /// </summary>
    private static string RatingContextIdentity(string providerId, int keyCount, bool hasScratch) =>
        $"{(providerId ?? string.Empty).Trim().ToLowerInvariant()}:{keyCount}:{hasScratch}";

    /// <summary>
    /// Matches provider case-insensitively along with key count and scratch. Returns 0 when nothing
    /// matches, which also covers an empty list.
    /// </summary>
    private int FindRatingContextIndex(RatingSummary target)
    {
        for (var index = 0; index < _ratingContexts.Count; ++index)
        {
            var candidate = _ratingContexts[index];
            if (string.Equals(candidate.ProviderId, target.ProviderId, StringComparison.OrdinalIgnoreCase)
                && candidate.KeyCount == target.KeyCount
                && candidate.HasScratch == target.HasScratch) return index;
        }
        return 0;
    }

    private void ShiftProfileRatingContext(int delta)
    {
        if (_ratingContexts.Count == 0 || delta == 0) return;
        // C# remainder keeps the sign of the dividend, so it is corrected afterwards. With 4
        // contexts, index 0 and delta -1, -1 % 4 = -1 and becomes 3.
        _profileRatingContextIndex = (_profileRatingContextIndex + delta) % _ratingContexts.Count;
        if (_profileRatingContextIndex < 0) _profileRatingContextIndex += _ratingContexts.Count;
        _profileRatingSummary = _ratingContexts[_profileRatingContextIndex];
    }

    private IReadOnlyList<CollectionGroupSummary> ProfileCollectionGroups(int column)
    {
        // An out-of-range column is clamped: 0 is packs, 1 is key modes, and 2 or above is
        // difficulties.
        return Mathf.Clamp(column, 0, 2) switch
        {
            0 => _profileCollection.Packs,
            1 => _profileCollection.KeyModes,
            _ => _profileCollection.Difficulties
        };
    }

    private void ShiftProfileCollectionColumn(int delta)
    {
        if (delta == 0) return;
        // The three columns wrap, and the per-column selections are re-clamped afterwards.
        _profileCollectionColumn = (_profileCollectionColumn + delta)
            % 3;
        if (_profileCollectionColumn < 0)
            _profileCollectionColumn += 3;
        ClampProfileCollectionSelections();
    }

    private void ShiftProfileCollectionSelection(int delta)
    {
        var groups = ProfileCollectionGroups(_profileCollectionColumn);
        if (groups is null || groups.Count == 0 || delta == 0) return;
        // Each column keeps its own selection, and only the current column's selection moves,
        // wrapping the same way as the rating index.
        var value = _profileCollectionSelections[_profileCollectionColumn];
        value = (value + delta) % groups.Count;
        if (value < 0) value += groups.Count;
        _profileCollectionSelections[_profileCollectionColumn] = value;
    }

    private void SetProfileCollectionSelection(int column, int index)
    {
        _profileCollectionColumn = Mathf.Clamp(
            column, 0, 2);
        var groups = ProfileCollectionGroups(_profileCollectionColumn);
        // A direct selection is clamped into range rather than wrapped; an empty column stores 0.
        _profileCollectionSelections[_profileCollectionColumn] =
            groups is null || groups.Count == 0
                ? 0
                : Mathf.Clamp(index, 0, groups.Count - 1);
    }

    private void ClampProfileCollectionSelections()
    {
        _profileCollectionColumn = Mathf.Clamp(
            _profileCollectionColumn, 0,
            2);
        // Runs over the whole selections array. ProfileCollectionGroups clamps the column, so any
        // slot past 2 is checked against the difficulties.
        for (var i = 0;
            i < _profileCollectionSelections.Length; i++)
        {
            var groups = ProfileCollectionGroups(i);
            _profileCollectionSelections[i] = groups is null
                || groups.Count == 0
                    ? 0
                    : Mathf.Clamp(
                        _profileCollectionSelections[i],
                        0, groups.Count - 1);
        }
    }

    /// <summary>
    /// Returns the index of the featured badge, compared case-insensitively, or 0 when the snapshot
    /// is null or nothing matches.
    /// </summary>
    private static int FindFeaturedBadgeIndex(
        ProfileCourseSnapshot courses)
    {
        if (courses is null) return 0;
        for (var i = 0;
            i < courses.CertificationBadges.Count; i++)
        {
            if (string.Equals(
                courses.CertificationBadges[i].CourseId,
                courses.FeaturedBadgeCourseId,
                StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return 0;
    }

    private void ShiftProfileBadgeSelection(int delta)
    {
        if (_profileCourses.BadgeCount == 0 || delta == 0) return;
        // Wraps around the badge count, as the rating index does; negative remainders are moved
        // into range.
        _profileBadgeSelection = (_profileBadgeSelection + delta)
            % _profileCourses.BadgeCount;
        if (_profileBadgeSelection < 0)
            _profileBadgeSelection += _profileCourses.BadgeCount;
    }

    /// <summary>
    /// Persists the chosen badge as featured, then recomputes the course collection with that ID.
    /// The cursor then follows the new featured badge.
    /// </summary>
    private void SetFeaturedProfileBadge(int badgeIndex)
    {
        if (_profileCourses.BadgeCount == 0) return;
        // Out-of-range indices select the first or the last badge.
        var index = Mathf.Clamp(badgeIndex, 0, _profileCourses.BadgeCount - 1);
        var badge = _profileCourses.CertificationBadges[index];
        _progressionRepository?.SetFeaturedCourseBadge(badge.CourseId);
        _profileCourses = CourseRecordRepository.Shared.CalculateCollection(badge.CourseId);
        _profileBadgeSelection = FindFeaturedBadgeIndex(_profileCourses);
    }

    /// <summary>
    /// Escape comes before R, and R comes before Enter. Each early return allows at most one action
    /// per frame, and nothing happens without a keyboard.
    /// </summary>
    private void UpdateResultsInput()
    {
        var keyboard = Keyboard.current;
        if (keyboard is null) return;
        if (keyboard.escapeKey.wasPressedThisFrame)
        {
            ReturnToLibrary();
            return;
        }
        if (keyboard.rKey.wasPressedThisFrame)
        {
            ActivateResultsAction(ResultsMenuAction.Retry);
            return;
        }
        if (keyboard.enterKey.wasPressedThisFrame
            || keyboard.numpadEnterKey.wasPressedThisFrame)
        {
            ActivateResultsAction(ResultsMenuAction.ReturnToSelect);
        }
    }

    /// <summary>
    /// Retry reloads the current song and ReturnToSelect goes back to the library; any other action
    /// does nothing.
    /// </summary>
    private void ActivateResultsAction(ResultsMenuAction action)
    {
        switch (action)
        {
            case ResultsMenuAction.Retry:
                QuickRetryLoadedSong(); break;
            case ResultsMenuAction.ReturnToSelect: ReturnToLibrary(); break;
        }
    }
}
