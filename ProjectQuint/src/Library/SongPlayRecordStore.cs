/*
 * Keeps per-song play records and folds finished runs into them. Load and Record pass through to
 * SongRecordRepository.Shared. MergeRun does the merge itself. It skips a run whose event id was
 * the last one applied, raises the bests through Merge, and stores judgement counts for the
 * best-score run and for the latest run. It also keeps one best RatingPlayRecord for each
 * provider, key count and scratch scope. NormalizeRatingHistory runs before each rating update to
 * migrate older record shapes. RefreshLegacyBestRating then copies the top scoped rating into the
 * single BestRating field. Records are changed in place and returned.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Persistence;
using ProjectQuint.Core.Progression;
using UnityEngine;

namespace ProjectQuint.Library
{
    /// <summary>
    /// The best rated run for one scope. HasRecord false marks an inactive entry, which
    /// IsScopedRating and RefreshLegacyBestRating ignore.
    /// </summary>
    [Serializable]
    public sealed class RatingPlayRecord
    {
        public bool HasRecord;
        public string EventId = string.Empty;
        public string ProviderId = string.Empty;
        public string ProviderDisplayName = string.Empty;
        public string DifficultyLabel = string.Empty;
        public string DifficultyValue = string.Empty;
        public string Title = string.Empty;
        public string Artist = string.Empty;
        /// <summary>
        /// Set to 0 by NormalizeRatingRules when the chart constant can no longer be resolved.
        /// </summary>
        public double ChartConstant;
        public int KeyCount;
        public bool HasScratch;
        public string LaneModifier = string.Empty;
        public bool HardClear;
        public double AccuracyPercent;
        public double PlayRating;
        /// <summary>
        /// Counts every rating-eligible run in this scope, including runs that did not beat the
        /// stored rating.
        /// </summary>
        public int PlayCount;
        /// <summary>
        /// Values below 5 make NormalizeRatingRules recalculate ChartConstant and PlayRating.
        /// </summary>
        public int RatingRulesVersion;
        /// <summary>
        /// Ticks of the run that set this rating. They stay unchanged when a later run only ties
        /// it.
        /// </summary>
        public long RecordedUtcTicks;
    }

    /// <summary>
    /// Aggregate record for one chart. Best fields only rise through Merge, Last fields are
    /// overwritten on every merged run, and the Ever flags are never reset once true.
    /// </summary>
    [Serializable]
    public sealed class SongPlayRecord
    {
        public bool HasRecord;
        public int BestScore;
        public double BestAccuracyPercent;
        public int BestMaxCombo;

        // The judgement breakdown belongs to the run that earned BestScore.
        // Plain aggregate counters can legitimately be absent in records saved
        // before best-score breakdowns existed and must never imply a perfect run.
        public bool HasBestScoreJudgementBreakdown;
        public int BestScoreKoolCount;
        public int BestScoreCoolCount;
        public int BestScoreGoodCount;
        public int BestScoreMissCount;
        public int BestScorePurePerfectCount;
        /// <summary>
        /// Counts every merged run, whether or not it was rating-eligible.
        /// </summary>
        public int PlayCount;

        // Optional scoreboard-style breakdown for the latest play.
        // Records saved before this field was introduced must keep these false,
        // otherwise an old completion-only record can look like a perfect run.
        public bool HasJudgementBreakdown;
        public int LastScore;
        public double LastAccuracyPercent;
        public int LastMaxCombo;
        public int LastKoolCount;
        public int LastCoolCount;
        public int LastGoodCount;
        public int LastMissCount;
        public int LastFastCount;
        public int LastLateCount;
        public int LastPurePerfectCount;
        public int LastJudgedUnits;
        public int LastTotalScoringUnits;
        public bool LastCleared;
        public bool LastHardClear;
        /// <summary>
        /// Set by any cleared run with zero misses.
        /// </summary>
        public bool EverFullCombo;
        public bool EverAllPure;
        /// <summary>
        /// MergeRun compares only against this id, so only the most recently applied event is
        /// recognised as a repeat.
        /// </summary>
        public string LastAppliedEventId = string.Empty;

        /// <summary>
        /// A copy of the highest active entry in BestRatings, rebuilt by RefreshLegacyBestRating.
        /// It is not a shared reference.
        /// </summary>
        public RatingPlayRecord BestRating = new RatingPlayRecord();
        /// <summary>
        /// After NormalizeRatingHistory this holds at most one entry per provider, key count and
        /// scratch scope, and only scoped, active ratings.
        /// </summary>
        public List<RatingPlayRecord> BestRatings = new List<RatingPlayRecord>();
    }

    internal readonly struct SongPlayResult
    {
        /// <summary>
        /// Null strings become empty, so the code downstream can call Trim and IsNullOrWhiteSpace
        /// without null checks. For example, MergeRun trims ProviderId directly.
        /// </summary>
        public SongPlayResult(
            int score,
            double accuracyPercent,
            int maxCombo,
            int koolCount,
            int coolCount,
            int goodCount,
            int missCount,
            int fastCount,
            int lateCount,
            string eventId = "",
            int purePerfectCount = 0,
            int judgedUnits = 0,
            int totalScoringUnits = 0,
            bool cleared = false,
            bool hardClear = false,
            string packId = "",
            string packDisplayName = "",
            string providerId = "",
            string providerDisplayName = "",
            string difficultyLabel = "",
            string difficultyValue = "",
            string title = "",
            string artist = "",
            double chartConstant = 0.0,
            int keyCount = 0,
            bool hasScratch = false,
            string laneModifier = "",
            long occurredUtcTicks = 0L)
        {
            Score = score;
            AccuracyPercent = accuracyPercent;
            MaxCombo = maxCombo;
            KoolCount = koolCount;
            CoolCount = coolCount;
            GoodCount = goodCount;
            MissCount = missCount;
            FastCount = fastCount;
            LateCount = lateCount;
            EventId = eventId ?? string.Empty;
            PurePerfectCount = purePerfectCount;
            JudgedUnits = judgedUnits;
            TotalScoringUnits = totalScoringUnits;
            Cleared = cleared;
            HardClear = hardClear;
            PackId = packId ?? string.Empty;
            PackDisplayName = packDisplayName ?? string.Empty;
            ProviderId = providerId ?? string.Empty;
            ProviderDisplayName = providerDisplayName ?? string.Empty;
            DifficultyLabel = difficultyLabel ?? string.Empty;
            DifficultyValue = difficultyValue ?? string.Empty;
            Title = title ?? string.Empty;
            Artist = artist ?? string.Empty;
            ChartConstant = chartConstant;
            KeyCount = keyCount;
            HasScratch = hasScratch;
            LaneModifier = laneModifier ?? string.Empty;
            OccurredUtcTicks = occurredUtcTicks;
        }

        public int Score { get; }
        public double AccuracyPercent { get; }
        public int MaxCombo { get; }
        public int KoolCount { get; }
        public int CoolCount { get; }
        public int GoodCount { get; }
        public int MissCount { get; }
        public int FastCount { get; }
        public int LateCount { get; }
        public string EventId { get; }
        public int PurePerfectCount { get; }
        public int JudgedUnits { get; }
        public int TotalScoringUnits { get; }
        public bool Cleared { get; }
        public bool HardClear { get; }
        public string PackId { get; }
        public string PackDisplayName { get; }
        public string ProviderId { get; }
        public string ProviderDisplayName { get; }
        public string DifficultyLabel { get; }
        public string DifficultyValue { get; }
        public string Title { get; }
        public string Artist { get; }
        public double ChartConstant { get; }
        public int KeyCount { get; }
        public bool HasScratch { get; }
        public string LaneModifier { get; }
        public long OccurredUtcTicks { get; }
        /// <summary>
        /// A run needs a clear, a non-blank provider, a positive chart constant, 4 to 7 keys and
        /// any lane modifier except RANDOM (compared ignoring case). For example, a cleared 8-key
        /// run is not eligible.
        /// </summary>
        public bool RatingEligible => Cleared
            && !string.IsNullOrWhiteSpace(ProviderId)
            && ChartConstant > 0.0
            && KeyCount >= 4
            && KeyCount <= 7
            && !string.Equals(LaneModifier, "RANDOM", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Ineligible runs rate 0, so they can never beat a stored best.
        /// </summary>
        public double PlayRating => RatingEligible ? RatingRules.CalculatePlayRating(ChartConstant, AccuracyPercent, HardClear) : 0.0;

        /// <summary>
        /// Copies each event field into the constructor in parameter order, so the constructor's
        /// null-to-empty handling applies to the event's strings.
        /// </summary>
        public static SongPlayResult FromEvent(PlayResultEvent playEvent)
        {
            return new SongPlayResult(
                playEvent.Score,
                playEvent.AccuracyPercent,
                playEvent.MaxCombo,
                playEvent.KoolCount,
                playEvent.CoolCount,
                playEvent.GoodCount,
                playEvent.MissCount,
                playEvent.FastCount,
                playEvent.LateCount,
                playEvent.EventId,
                playEvent.PurePerfectCount,
                playEvent.JudgedUnits,
                playEvent.TotalScoringUnits,
                playEvent.Cleared,
                playEvent.HardClear,
                playEvent.PackId,
                playEvent.PackDisplayName,
                playEvent.ProviderId,
                playEvent.ProviderDisplayName,
                playEvent.DifficultyLabel,
                playEvent.DifficultyValue,
                playEvent.Title,
                playEvent.Artist,
                playEvent.ChartConstant,
                playEvent.KeyCount,
                playEvent.HasScratch,
                playEvent.LaneModifier,
                playEvent.OccurredUtcTicks);
        }
    }

    internal static class SongPlayRecordStore
    {
        /// <summary>
        /// Used only by BuildPreferenceKey as the key prefix.
        /// </summary>
        private const string PreferencePrefix = "ProjectQuint.PlayRecordV3.";

        public static SongPlayRecord Load(SongLibraryEntry entry)
        {
            return SongRecordRepository.Shared.LoadPlayRecord(entry);
        }

        public static void Record(SongLibraryEntry entry, SongPlayResult result)
        {
            SongRecordRepository.Shared.RecordPlay(entry, result);
        }

        internal static SongPlayRecord MergeRun(SongPlayRecord current, SongPlayResult result)
        {
            if (current == null)
            {
                current = new SongPlayRecord();
            }

            // A run whose non-blank event id equals the last applied one returns the record
            // unchanged, so the same event is not counted twice. Runs with blank ids are always
            // applied.
            if (!string.IsNullOrWhiteSpace(result.EventId)
                && string.Equals(current.LastAppliedEventId, result.EventId, StringComparison.Ordinal))
            {
                return current;
            }

            // Treat the first zero-based run separately so BestScore = 0 still
            // gets a complete breakdown/last-result snapshot.
            int priorBestScore = Math.Max(0, current.BestScore);
            // This is computed before Merge raises BestScore, because afterwards the run's score
            // could never exceed it. For example, with a best of 900 and a stored breakdown, a run
            // of 950 replaces the counts but a run of 900 keeps the earlier run's counts. An old
            // 900 record without a breakdown takes the counts of a new 900 run.
            bool updateBestBreakdown = !current.HasRecord
                || result.Score > priorBestScore
                || (!current.HasBestScoreJudgementBreakdown && result.Score == priorBestScore);
            // Merge raises each best on its own, so best accuracy and best combo can come from
            // different runs than BestScore.
            current = Merge(current, result.Score, result.AccuracyPercent, result.MaxCombo);

            // Keep judgement counts paired with the highest score. Otherwise a
            // later higher-score run with more misses can save its score while
            // leaving the skin result panel displaying stale counts from an
            // older play, which makes the saved pack look miscounted.
            if (updateBestBreakdown)
            {
                current.HasBestScoreJudgementBreakdown = true;
                current.BestScoreKoolCount = Math.Max(0, result.KoolCount);
                current.BestScoreCoolCount = Math.Max(0, result.CoolCount);
                current.BestScoreGoodCount = Math.Max(0, result.GoodCount);
                current.BestScoreMissCount = Math.Max(0, result.MissCount);
                current.BestScorePurePerfectCount = Math.Max(0, result.PurePerfectCount);
            }

            // Negative inputs are clamped to 0 and accuracy to 0–100, so a malformed run cannot
            // lower or corrupt the stored snapshot.
            current.PlayCount = Math.Max(0, current.PlayCount) + 1;
            current.HasJudgementBreakdown = true;
            current.LastScore = Math.Max(0, result.Score);
            current.LastAccuracyPercent = Math.Max(0.0, Math.Min(100.0, result.AccuracyPercent));
            current.LastMaxCombo = Math.Max(0, result.MaxCombo);
            current.LastKoolCount = Math.Max(0, result.KoolCount);
            current.LastCoolCount = Math.Max(0, result.CoolCount);
            current.LastGoodCount = Math.Max(0, result.GoodCount);
            current.LastMissCount = Math.Max(0, result.MissCount);
            current.LastFastCount = Math.Max(0, result.FastCount);
            current.LastLateCount = Math.Max(0, result.LateCount);
            current.LastAppliedEventId = result.EventId ?? string.Empty;
            current.LastPurePerfectCount = Math.Max(0, result.PurePerfectCount);
            current.LastJudgedUnits = Math.Max(0, result.JudgedUnits);
            current.LastTotalScoringUnits = Math.Max(0, result.TotalScoringUnits);
            current.LastCleared = result.Cleared;
            current.LastHardClear = result.HardClear;
            current.EverFullCombo = current.EverFullCombo
                || (result.Cleared && result.MissCount == 0);
            // A positive unit total is required, so a cleared run with zero scoring units never
            // counts as all pure.
            current.EverAllPure = current.EverAllPure
                || (result.Cleared
                    && result.TotalScoringUnits > 0
                    && result.PurePerfectCount >= result.TotalScoringUnits);
            // Normalizing first means the scope lookup sees the migrated legacy rating and a list
            // with duplicate scopes already merged.
            NormalizeRatingHistory(current);
            if (result.RatingEligible)
            {
                // A scope is the provider id (trimmed, ignoring case), the key count and the
                // scratch flag.
                int scopeIndex = FindRatingScope(current.BestRatings, result.ProviderId, result.KeyCount, result.HasScratch);
                RatingPlayRecord existing = scopeIndex >= 0 ? current.BestRatings[scopeIndex] : null;
                // The count rises for every eligible run in the scope, whether or not it replaces
                // the stored rating.
                int nextPlayCount = Math.Max(0, existing?.PlayCount ?? 0) + 1;
                // Equal ratings retain the earlier run so the recorded date and
                // achievement time remain stable instead of moving to a
                // replay that produced exactly the same evaluation result.
                if (existing == null || result.PlayRating > existing.PlayRating + 1.0E-9)
                {
                    // A blank display name falls back to the trimmed provider id.
                    var bestRating = new RatingPlayRecord
                    {
                        HasRecord = true,
                        EventId = result.EventId,
                        ProviderId = result.ProviderId.Trim(),
                        ProviderDisplayName = string.IsNullOrWhiteSpace(result.ProviderDisplayName) ? result.ProviderId.Trim() : result.ProviderDisplayName.Trim(),
                        DifficultyLabel = result.DifficultyLabel,
                        DifficultyValue = result.DifficultyValue,
                        Title = result.Title,
                        Artist = result.Artist,
                        ChartConstant = result.ChartConstant,
                        KeyCount = result.KeyCount,
                        HasScratch = result.HasScratch,
                        LaneModifier = result.LaneModifier,
                        HardClear = result.HardClear,
                        AccuracyPercent = Math.Max(0.0, Math.Min(100.0, result.AccuracyPercent)),
                        PlayRating = result.PlayRating,
                        PlayCount = nextPlayCount,
                        RatingRulesVersion = 5,
                        RecordedUtcTicks = result.OccurredUtcTicks
                    };
                    // Replacing by index keeps the scope's position in the list.
                    if (scopeIndex >= 0) current.BestRatings[scopeIndex] = bestRating;
                    else current.BestRatings.Add(bestRating);
                }
                else
                {
                    existing.PlayCount = nextPlayCount;
                }
            }
            // This runs after every merge, including ineligible runs, so BestRating always mirrors
            // the current list.
            RefreshLegacyBestRating(current);
            return current;
        }

        // Old records stored whichever play had the highest Play Rating as a
        // single record. Outdated ratings are recalculated with the current
        // rules, but the pack provider and lane scope are deliberately not
        // guessed: doing so could assign a run to an unrelated pack and create
        // a false best. Normalize is idempotent and retains the higher rating
        // if two entries contain the same scope.
        internal static bool NormalizeRatingHistory(SongPlayRecord record)
        {
            // A null record reports no change.
            if (record == null) return false;
            bool changed = false;
            record.BestRatings ??= new List<RatingPlayRecord>();
            // The legacy field is updated to the current rules first, so its rating is comparable
            // with the scoped entries below.
            changed |= NormalizeRatingRules(record.BestRating);

            // Records written before per-pack segmentation deliberately have
            // no provider identity. Keep only the normalized legacy field so
            // a new pack starts unrated instead of inheriting an unrelated
            // run. Once a run records ProviderId, it becomes an identity.
            if (record.BestRating?.HasRecord == true && IsScopedRating(record.BestRating))
            {
                // A fully scoped legacy rating is cloned into the list, either as a new scope or
                // replacing a lower-rated entry for the same scope.
                int scopeIndex = FindRatingScope(record.BestRatings, record.BestRating.ProviderId, record.BestRating.KeyCount, record.BestRating.HasScratch);
                if (scopeIndex < 0)
                {
                    record.BestRatings.Add(CloneRating(record.BestRating));
                    changed = true;
                }
                else if (record.BestRating.PlayRating > record.BestRatings[scopeIndex].PlayRating)
                {
                    record.BestRatings[scopeIndex] = CloneRating(record.BestRating);
                    changed = true;
                }
            }

            // The list is rebuilt, dropping unscoped or inactive entries and merging duplicate
            // scopes. Play counts are summed and the higher rating wins; on equal ratings the
            // earlier entry stays. For example, ratings 14.0 with count 3 and 14.5 with count 2
            // become one 14.5 entry with count 5.
            var normalized = new List<RatingPlayRecord>(record.BestRatings.Count);
            foreach (RatingPlayRecord candidate in record.BestRatings)
            {
                changed |= NormalizeRatingRules(candidate);
                if (!IsScopedRating(candidate))
                {
                    changed = true;
                    continue;
                }

                int existingIndex = FindRatingScope(normalized, candidate.ProviderId, candidate.KeyCount, candidate.HasScratch);
                if (existingIndex < 0)
                {
                    normalized.Add(candidate);
                    continue;
                }

                changed = true;
                RatingPlayRecord existing = normalized[existingIndex];
                int mergedPlayCount = Math.Max(0, existing.PlayCount) + Math.Max(0, candidate.PlayCount);
                if (candidate.PlayRating > existing.PlayRating)
                {
                    candidate.PlayCount = mergedPlayCount;
                    normalized[existingIndex] = candidate;
                }
                else
                {
                    existing.PlayCount = mergedPlayCount;
                }
            }
            // A dropped entry shortens the list. Merged duplicates have already set changed above.
            if (normalized.Count != record.BestRatings.Count) changed = true;
            record.BestRatings = normalized;

            // The pre-segmentation build stored one run total on its single
            // best-rating object. Preserve the visible total while giving the
            // migrated legacy run and a later run in a new pack independent
            // scoped values.
            for (int index = 0; index < record.BestRatings.Count; index++)
            {
                RatingPlayRecord rating = record.BestRatings[index];
                // A single scope inherits the record's total play count (at least 1). When there
                // are several scopes, each unset one gets 1. For example, a record with PlayCount
                // 12 and one scope at 0 sets that scope to 12.
                if (rating.PlayCount <= 0)
                {
                    rating.PlayCount = record.BestRatings.Count == 1
                        ? Math.Max(1, record.PlayCount)
                        : 1;
                    changed = true;
                }
            }
            // The previous value is kept to report whether the mirror moved. SameRating compares
            // identity fields and the rating, not every field.
            RatingPlayRecord previousBest = record.BestRating;
            RefreshLegacyBestRating(record);
            if (!SameRating(previousBest, record.BestRating)) changed = true;
            return changed;
        }

        /// <summary>
        /// Returns true when the rating was changed. Only active records below version 5 are
        /// touched.
        /// </summary>
        private static bool NormalizeRatingRules(RatingPlayRecord rating)
        {
            if (rating == null || !rating.HasRecord || rating.RatingRulesVersion >= 5) return false;
            // The constant is looked up again from the stored difficulty value and label.
            if (!RatingRules.TryResolveChartConstant(rating.DifficultyValue, rating.DifficultyLabel, out double chartConstant))
            {
                // If the cached chart identity is no longer present, keep the
                // record inactive rather than evaluating it with a constant
                // from a different provider.
                rating.HasRecord = false;
                rating.ChartConstant = 0.0;
                rating.PlayRating = 0.0;
                rating.RatingRulesVersion = 5;
                return true;
            }

            rating.ChartConstant = chartConstant;
            rating.PlayRating = RatingRules.CalculatePlayRating(chartConstant, rating.AccuracyPercent, rating.HardClear);
            rating.RatingRulesVersion = 5;
            return true;
        }

        /// <summary>
        /// Picks the highest active entry; because the test is strict, the first entry wins a tie.
        /// If there is none, the existing BestRating is kept (or a new empty one is made), so an
        /// unscoped legacy rating still shows. The result is cloned, so later edits to the list do
        /// not change it.
        /// </summary>
        private static void RefreshLegacyBestRating(SongPlayRecord record)
        {
            RatingPlayRecord bestScoped = null;
            foreach (RatingPlayRecord candidate in record.BestRatings ?? new List<RatingPlayRecord>())
            {
                if (candidate == null || !candidate.HasRecord) continue;
                if (bestScoped == null || candidate.PlayRating > bestScoped.PlayRating) bestScoped = candidate;
            }
            record.BestRating = bestScoped != null ? CloneRating(bestScoped) : (record.BestRating ?? new RatingPlayRecord());
        }

        /// <summary>
        /// Returns the first matching index, or -1 for a null list or no match, and skips null
        /// entries. Two null provider ids count as equal.
        /// </summary>
        private static int FindRatingScope(IReadOnlyList<RatingPlayRecord> ratings, string providerId, int keyCount, bool hasScratch)
        {
            for (int index = 0; ratings != null && index < ratings.Count; index++)
            {
                RatingPlayRecord candidate = ratings[index];
                if (candidate == null) continue;
                if (string.Equals(candidate.ProviderId?.Trim(), providerId?.Trim(), StringComparison.OrdinalIgnoreCase)
                    && candidate.KeyCount == keyCount
                    && candidate.HasScratch == hasScratch)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// The 4–7 key range matches RatingEligible, so entries that a new run could not produce
        /// are dropped.
        /// </summary>
        private static bool IsScopedRating(RatingPlayRecord rating)
        {
            return rating != null
                && rating.HasRecord
                && !string.IsNullOrWhiteSpace(rating.ProviderId)
                && rating.KeyCount >= 4
                && rating.KeyCount <= 7
                && rating.PlayRating > 0.0;
        }

        /// <summary>
        /// Uses the same 1e-9 tolerance that MergeRun uses for rating comparisons.
        /// </summary>
        private static bool SameRating(RatingPlayRecord left, RatingPlayRecord right)
        {
            return ReferenceEquals(left, right)
                || (left != null
                    && right != null
                    && string.Equals(left.EventId, right.EventId, StringComparison.Ordinal)
                    && string.Equals(left.ProviderId, right.ProviderId, StringComparison.OrdinalIgnoreCase)
                    && left.KeyCount == right.KeyCount
                    && left.HasScratch == right.HasScratch
                    && Math.Abs(left.PlayRating - right.PlayRating) <= 1.0E-9);
        }

        /// <summary>
        /// A field-by-field copy. A null source yields an empty, inactive record.
        /// </summary>
        internal static RatingPlayRecord CloneRating(RatingPlayRecord source)
        {
            if (source == null) return new RatingPlayRecord();
            return new RatingPlayRecord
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
        /// A null record is created. Each best is raised independently after clamping, so a lower
        /// or negative input never reduces a stored best.
        /// </summary>
        internal static SongPlayRecord Merge(SongPlayRecord current, int score, double accuracyPercent, int maxCombo)
        {
            if (current == null)
            {
                current = new SongPlayRecord();
            }

            current.HasRecord = true;
            current.BestScore = Math.Max(current.BestScore, Math.Max(0, score));
            current.BestAccuracyPercent = Math.Max(current.BestAccuracyPercent, Math.Max(0.0, Math.Min(100.0, accuracyPercent)));
            current.BestMaxCombo = Math.Max(current.BestMaxCombo, Math.Max(0, maxCombo));
            return current;
        }

        /// <summary>
        /// The key is the prefix followed by the suffix from
        /// ChartIdentityResolver.BuildLegacyPreferenceSuffix.
        /// </summary>
        internal static string BuildPreferenceKey(SongLibraryEntry entry)
        {
            return PreferencePrefix + ChartIdentityResolver.BuildLegacyPreferenceSuffix(entry);
        }
    }
}
