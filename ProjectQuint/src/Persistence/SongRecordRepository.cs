/*
 * Keeps per-chart play records, clear lamps and rating history in one JSON document that is read
 * lazily into an in-memory dictionary keyed by chart id and rewritten whole by Save. Every public
 * method calls EnsureLoaded first, resolves a library entry to its chart id through
 * ChartIdentityResolver, then reads or changes the SongRecordData held in that dictionary. Write
 * paths call Save once their change is made, and each save emits schema version 9 with records
 * sorted by chart id. Rating queries flatten each record's BestRatings, filter them by provider,
 * key count and scratch, and pass the best plays to RatingRules. Collection queries group recorded
 * charts by pack, key mode and provider difficulty.
 */
using System.Globalization;
using System.Linq;
using ProjectQuint.Core.Progression;
using ProjectQuint.Library;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    internal sealed class SongRecordRepository
    {
        private static readonly System.Lazy<SongRecordRepository> SharedRepository = new System.Lazy<SongRecordRepository>(() => new SongRecordRepository());
        private readonly AtomicJsonFile<SongRecordsDocument> _file;
        private readonly System.Action<string> _logWarning;
        /// <summary>
        /// Null means not yet loaded; EnsureLoaded fills it and Reload clears it. Keys are compared
        /// ordinally, and ids read from disk are trimmed and lowercased first.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, SongRecordData> _records;

        /// <summary>
        /// A null path falls back to PersistencePaths.SongRecords and a null logger to
        /// Debug.LogWarning. The validator passed to AtomicJsonFile accepts only documents whose
        /// SchemaVersion is between 1 and 9 and whose Records list is not null.
        /// </summary>
        public SongRecordRepository(string path = null, System.Action<string> logWarning = null)
        {
            _logWarning = logWarning ?? (message => UnityEngine.Debug.LogWarning(message));
            _file = new AtomicJsonFile<SongRecordsDocument>(
                path ?? PersistencePaths.SongRecords,
                document => document != null && document.SchemaVersion >= 1 && document.SchemaVersion <= 9 && document.Records != null,
                _logWarning);
        }

        public static SongRecordRepository Shared => SharedRepository.Value;

        /// <summary>
        /// Only drops the cache; the file is read again by EnsureLoaded on the next public call.
        /// </summary>
        internal void Reload()
        {
            _records = null;
        }

        /// <summary>
        /// Returns the stored SongPlayRecord object itself whenever the chart has a record, whether
        /// or not HasRecord is set. A null entry or an unknown chart gets a new empty
        /// SongPlayRecord.
        /// </summary>
        public SongPlayRecord LoadPlayRecord(SongLibraryEntry entry)
        {
            if (entry == null)
            {
                return new SongPlayRecord();
            }

            EnsureLoaded();
            var chartId = ChartIdentityResolver.Resolve(entry).Value;
            if (_records.TryGetValue(chartId, out var stored))
            {
                if (stored.PlayRecord?.HasRecord == true)
                {
                    return stored.PlayRecord ?? new SongPlayRecord();
                }
            }

            return stored?.PlayRecord ?? new SongPlayRecord();
        }

        /// <summary>
        /// The stored int is passed through NormalizeLamp, so a missing record or an undefined
        /// stored value both yield SongClearLamp.None.
        /// </summary>
        public SongClearLamp LoadClearLamp(SongLibraryEntry entry)
        {
            if (entry == null)
            {
                return SongClearLamp.None;
            }

            EnsureLoaded();
            var chartId = ChartIdentityResolver.Resolve(entry).Value;
            if (_records.TryGetValue(chartId, out var stored) && NormalizeLamp(stored.ClearLamp) != SongClearLamp.None)
            {
                return NormalizeLamp(stored.ClearLamp);
            }

            return NormalizeLamp(stored?.ClearLamp ?? 0);
        }

        /// <summary>
        /// GetOrCreate has already copied non-blank entry values onto the record, so each
        /// FirstNonEmpty below prefers the run result, then the entry, then the older stored value.
        /// For example, with result.PackId empty, entry "p2" and stored "p1", the record ends as
        /// "p2".
        /// </summary>
        public void RecordPlay(SongLibraryEntry entry, SongPlayResult result)
        {
            if (entry == null)
            {
                return;
            }

            EnsureLoaded();
            var stored = GetOrCreate(entry);
            ApplyEntryMetadata(stored, entry);
            stored.PackId = FirstNonEmpty(result.PackId, stored.PackId, entry.PackId);
            stored.PackDisplayName = FirstNonEmpty(result.PackDisplayName, stored.PackDisplayName, stored.PackId);
            stored.ProviderId = FirstNonEmpty(result.ProviderId, stored.ProviderId);
            stored.ProviderDisplayName = FirstNonEmpty(result.ProviderDisplayName, stored.ProviderDisplayName, stored.ProviderId);
            stored.DifficultyLabel = FirstNonEmpty(result.DifficultyLabel, stored.DifficultyLabel, entry.DifficultyLabel);
            stored.DifficultyValue = FirstNonEmpty(result.DifficultyValue, stored.DifficultyValue, entry.Catalog?.DifficultyValue);
            stored.Title = FirstNonEmpty(result.Title, stored.Title, entry.DisplayTitle);
            stored.Artist = FirstNonEmpty(result.Artist, stored.Artist, entry.DisplayArtist);
            // A run key count below 4 is ignored, which keeps the count taken from the entry or
            // from earlier plays.
            stored.KeyCount = result.KeyCount >= 4 ? result.KeyCount : stored.KeyCount;
            // ApplyEntryMetadata may have just set HasScratch from the entry; a scratch run can
            // still turn it on here but never off.
            stored.HasScratch = result.HasScratch || stored.HasScratch;
            // The entry's BestRecord wins as the merge base when it holds a record, otherwise the
            // stored one is used.
            var previous = entry.BestRecord?.HasRecord == true ? entry.BestRecord : stored.PlayRecord;
            stored.PlayRecord = SongPlayRecordStore.MergeRun(previous, result);
            // The entry and the repository then hold the same SongPlayRecord instance.
            entry.BestRecord = stored.PlayRecord;
            Save();
        }

        /// <summary>
        /// A null providerId is treated as empty and trimmed; the match against each rating's
        /// ProviderId ignores case, while key count and scratch must match exactly.
        /// </summary>
        public ProjectQuint.Core.Progression.RatingSummary CalculateRating(string providerId, string providerDisplayName, int keyCount, bool hasScratch)
        {
            EnsureLoaded();
            var normalizedProviderId = (providerId ?? string.Empty).Trim();
            var records = _records.Values
                .Where(record => record?.PlayRecord?.BestRatings != null)
                .SelectMany(record => record.PlayRecord.BestRatings
                    .Where(rating => rating?.HasRecord == true)
                    .Select(rating => new { Record = record, Rating = rating }))
                .Where(item => string.Equals(item.Rating.ProviderId, normalizedProviderId, System.StringComparison.OrdinalIgnoreCase)
                    && item.Rating.KeyCount == keyCount
                    && item.Rating.HasScratch == hasScratch)
                .ToArray();
            // Keeps the RatingRules.BestCount highest PlayRating values among the matching
            // ratings, highest first.
            var entries = records
                .OrderByDescending(item => item.Rating.PlayRating)
                .Take(RatingRules.BestCount)
                .Select(item => new RatingChartEntry(
                    item.Record.ChartId,
                    item.Rating.Title,
                    item.Rating.Artist,
                    item.Rating.DifficultyLabel,
                    item.Rating.AccuracyPercent,
                    item.Rating.HardClear,
                    item.Rating.PlayRating))
                .ToArray();
            var summary = RatingRules.CalculateBest30(
                normalizedProviderId,
                providerDisplayName,
                keyCount,
                hasScratch,
                entries.Select(item => new RatingContribution(item.ChartId, item.PlayRating)));
            // The last argument counts activity: matching ratings are grouped by chart id, only
            // the first rating's PlayCount in each group is taken, negatives count as 0, and the
            // results are summed. For example, chart A with counts 3 then 5 and chart B with -2
            // gives 3.
            return new RatingSummary(
                summary.ProviderId,
                summary.ProviderDisplayName,
                summary.KeyCount,
                summary.HasScratch,
                summary.Value,
                summary.FilledSlots,
                entries,
                records.GroupBy(item => item.Record.ChartId, System.StringComparer.Ordinal)
                    .Sum(group => System.Math.Max(0, group.First().Rating.PlayCount)));
        }

        /// <summary>
        /// Builds one summary per distinct provider, key count and scratch context found among
        /// recorded ratings with a non-blank provider and at least 4 keys. Each context calls
        /// CalculateRating, which rescans all records, so cost grows with contexts times ratings.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ProjectQuint.Core.Progression.RatingSummary> CalculateRatingContexts()
        {
            EnsureLoaded();
            return _records.Values
                .Where(record => record?.PlayRecord?.BestRatings != null)
                .SelectMany(record => record.PlayRecord.BestRatings)
                .Where(rating => rating != null && rating.HasRecord && !string.IsNullOrWhiteSpace(rating.ProviderId) && rating.KeyCount >= 4)
                .GroupBy(rating => new RatingContextKey(rating.ProviderId, rating.KeyCount, rating.HasScratch), RatingContextKey.Comparer)
                .Select(group =>
                {
                    // The newest rating in the group supplies the provider casing and display name
                    // passed on.
                    var representative = group.OrderByDescending(rating => rating.RecordedUtcTicks).First();
                    return CalculateRating(
                        representative.ProviderId,
                        representative.ProviderDisplayName,
                        representative.KeyCount,
                        representative.HasScratch);
                })
                .OrderByDescending(summary => summary.ActivityPlayCount)
                .ThenByDescending(summary => summary.FilledSlots)
                .ThenBy(summary => summary.ProviderDisplayName, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(summary => summary.KeyCount)
                .ThenBy(summary => summary.HasScratch)
                .ToArray();
        }

        /// <summary>
        /// A keyCount below 4, including the default 0, matches every key mode and ignores
        /// hasScratch. With no matching rating the result is default.
        /// </summary>
        public ProjectQuint.Core.Progression.RatingSummary CalculateMostRecentRatingContext(int keyCount = 0, bool hasScratch = false)
        {
            EnsureLoaded();
            var query = _records.Values
                .Where(record => record?.PlayRecord?.BestRatings != null)
                .SelectMany(record => record.PlayRecord.BestRatings)
                .Where(rating => rating != null && rating.HasRecord && !string.IsNullOrWhiteSpace(rating.ProviderId));
            // Only here are key count and scratch used as filters; otherwise the newest rating of
            // any mode decides the context.
            if (keyCount >= 4)
            {
                query = query.Where(rating => rating.KeyCount == keyCount && rating.HasScratch == hasScratch);
            }

            var latest = query.OrderByDescending(rating => rating.RecordedUtcTicks).FirstOrDefault();
            return latest == null
                ? default
                : CalculateRating(latest.ProviderId, latest.ProviderDisplayName, latest.KeyCount, latest.HasScratch);
        }

        /// <summary>
        /// Only charts that already have a stored record are touched; no record is created. Blank
        /// rating titles and artists are filled from the entry, and provider-specific blanks only
        /// for ratings whose provider matches the entry's catalog provider, ignoring case. The file
        /// is saved once at the end, only if something changed.
        /// </summary>
        public void EnrichChartMetadata(System.Collections.Generic.IReadOnlyList<SongLibraryEntry> entries, string packDisplayName = null)
        {
            EnsureLoaded();
            var changed = false;
            foreach (var entry in entries ?? System.Array.Empty<SongLibraryEntry>())
            {
                if (entry == null)
                {
                    continue;
                }

                var chartId = ChartIdentityResolver.Resolve(entry).Value;
                if (!_records.TryGetValue(chartId, out var stored))
                {
                    continue;
                }

                changed |= ApplyEntryMetadata(stored, entry);
                // A non-blank pack name given by the caller replaces the stored one.
                if (!string.IsNullOrWhiteSpace(packDisplayName))
                {
                    changed |= SetIfDifferent(ref stored.PackDisplayName, packDisplayName);
                }

                var ratings = stored.PlayRecord?.BestRatings;
                if (ratings == null || ratings.Count == 0)
                {
                    continue;
                }

                foreach (var rating in ratings)
                {
                    if (rating == null)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(rating.Title))
                    {
                        rating.Title = entry.DisplayTitle ?? string.Empty;
                        changed = true;
                    }

                    if (string.IsNullOrWhiteSpace(rating.Artist))
                    {
                        rating.Artist = entry.DisplayArtist ?? string.Empty;
                        changed = true;
                    }

                    var currentProvider = string.Equals(rating.ProviderId, entry.Catalog?.ProviderId, System.StringComparison.OrdinalIgnoreCase);
                    if (currentProvider && string.IsNullOrWhiteSpace(rating.ProviderDisplayName))
                    {
                        rating.ProviderDisplayName = entry.Catalog?.ProviderDisplayName ?? rating.ProviderId;
                        changed = true;
                    }

                    if (currentProvider && string.IsNullOrWhiteSpace(rating.DifficultyLabel))
                    {
                        rating.DifficultyLabel = entry.DifficultyLabel ?? string.Empty;
                        changed = true;
                    }
                    if (currentProvider && string.IsNullOrWhiteSpace(rating.DifficultyValue))
                    {
                        rating.DifficultyValue = entry.Catalog?.DifficultyValue ?? string.Empty;
                        // Counts as a change only when the catalog actually supplied a non-blank
                        // value.
                        changed |= !string.IsNullOrWhiteSpace(rating.DifficultyValue);
                    }
                }

                // Its return value reports whether the rating history was altered, which also
                // triggers the save.
                changed |= SongPlayRecordStore.NormalizeRatingHistory(stored.PlayRecord);
            }

            if (changed)
            {
                Save();
            }
        }

        /// <summary>
        /// Same work as EnrichChartMetadata with no pack display name.
        /// </summary>
        public void EnrichRatingMetadata(System.Collections.Generic.IReadOnlyList<ProjectQuint.Library.SongLibraryEntry> entries)
        {
            EnrichChartMetadata(entries);
        }

        /// <summary>
        /// Only records whose PlayRecord has a record are counted; with none, the shared Empty
        /// snapshot is returned.
        /// </summary>
        public ProjectQuint.Core.Progression.ProfileCollectionSnapshot CalculateCollection()
        {
            EnsureLoaded();
            var records = _records.Values
                .Where(record => record?.PlayRecord?.HasRecord == true)
                .ToArray();
            if (records.Length == 0)
            {
                return ProjectQuint.Core.Progression.ProfileCollectionSnapshot.Empty;
            }

            // Packs group by PackId ignoring case, with a blank id grouped as "unknown". The
            // display name is the first non-blank PackDisplayName in the group, else the key, and
            // groups sort by Played descending, then name.
            var packs = records
                .GroupBy(record => string.IsNullOrWhiteSpace(record.PackId) ? "unknown" : record.PackId, System.StringComparer.OrdinalIgnoreCase)
                .Select(group => BuildCollectionGroup(
                    group.Key,
                    FirstNonEmpty(group.Select(item => item.PackDisplayName).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)), group.Key),
                    group))
                .OrderByDescending(group => group.Played)
                .ThenBy(group => group.DisplayName, System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The key is formatted like "7k:True", with negative key counts clamped to 0. A record
            // with key count 0 is labelled through RatingRules as if it had 5 keys.
            var keyModes = records
                .GroupBy(record => string.Format(CultureInfo.InvariantCulture, "{0}k:{1}", System.Math.Max(0, record.KeyCount), record.HasScratch), System.StringComparer.Ordinal)
                .Select(group =>
                {
                    var representative = group.First();
                    var keyCount = representative.KeyCount > 0 ? representative.KeyCount : 5;
                    return BuildCollectionGroup(group.Key, RatingRules.KeyModeLabel(keyCount, representative.HasScratch), group);
                })
                .OrderBy(group => group.DisplayName, System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Groups by provider id and difficulty label ignoring case, with blanks replaced by
            // "unranked" and "UNRANKED", so a record with both blank lands in "unranked:UNRANKED".
            var providers = records
                .GroupBy(record => FirstNonEmpty(record.ProviderId, "unranked") + ":" + FirstNonEmpty(record.DifficultyLabel, "UNRANKED"), System.StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    // The record with the lowest DifficultySortIndex names the group.
                    var representative = group.OrderBy(item => item.DifficultySortIndex).First();
                    var provider = FirstNonEmpty(representative.ProviderDisplayName, representative.ProviderId);
                    var difficulty = FirstNonEmpty(representative.DifficultyLabel, "UNRANKED");
                    // An unranked or blank provider shows only the difficulty, for example
                    // "UNRANKED"; otherwise the name is provider then difficulty.
                    var name = string.Equals(provider, "unranked", System.StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(provider)
                        ? difficulty
                        : provider + " " + difficulty;
                    return BuildCollectionGroup(group.Key, name, group);
                })
                .OrderBy(group => group.DisplayName, System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return new ProjectQuint.Core.Progression.ProfileCollectionSnapshot(
                BuildCollectionGroup("total", "ALL RECORDED CHARTS", records),
                packs,
                keyModes,
                providers);
        }

        /// <summary>
        /// A null sequence counts as empty. Lamps are bucketed in pairs: normal with auto-scratch
        /// clears, hard with ex-hard clears, and failed with normal-failed. Full-combo and all-pure
        /// counts come from the Ever flags, and the group size is the record count.
        /// </summary>
        private static ProjectQuint.Core.Progression.CollectionGroupSummary BuildCollectionGroup(string id, string displayName, System.Collections.Generic.IEnumerable<SongRecordData> records)
        {
            var group = (records ?? System.Array.Empty<SongRecordData>()).ToArray();
            return new ProjectQuint.Core.Progression.CollectionGroupSummary(
                id,
                displayName,
                group.Length,
                group.Count(item => NormalizeLamp(item.ClearLamp) == SongClearLamp.NormalClear || NormalizeLamp(item.ClearLamp) == SongClearLamp.AutoScratchClear),
                group.Count(item => NormalizeLamp(item.ClearLamp) == SongClearLamp.HardClear || NormalizeLamp(item.ClearLamp) == SongClearLamp.ExHardClear),
                group.Count(item => NormalizeLamp(item.ClearLamp) == SongClearLamp.Failed || NormalizeLamp(item.ClearLamp) == SongClearLamp.NormalFailed),
                group.Count(item => item.PlayRecord?.EverFullCombo == true),
                group.Count(item => item.PlayRecord?.EverAllPure == true));
        }

        /// <summary>
        /// Lamps only move up in LampPriority order. For example, a stored HardClear (5) is kept
        /// over a new NormalClear (4): the entry is given the stored lamp and nothing is saved. A
        /// None lamp or null entry does nothing.
        /// </summary>
        public void RecordClearLamp(SongLibraryEntry entry, SongClearLamp lamp)
        {
            if (entry == null || lamp == SongClearLamp.None)
            {
                return;
            }

            EnsureLoaded();
            var stored = GetOrCreate(entry);
            var existing = NormalizeLamp(stored.ClearLamp);
            if (LampPriority(existing) >= LampPriority(lamp))
            {
                entry.ClearLamp = existing;
                return;
            }

            stored.ClearLamp = (int)lamp;
            entry.ClearLamp = lamp;
            Save();
        }

        /// <summary>
        /// Rewrites provider ids and names on each record, on its BestRating and on every entry in
        /// BestRatings, using the map looked up by the trimmed current id. Returns how many records
        /// changed and saves once when any did.
        /// </summary>
        public int MigrateDifficultyTableProviders(System.Collections.Generic.IReadOnlyDictionary<string, BmsDifficultyTableDefinition> providerMap)
        {
            EnsureLoaded();
            if (providerMap == null || providerMap.Count == 0)
            {
                return 0;
            }

            var changed = 0;
            foreach (var stored in _records.Values)
            {
                if (stored == null)
                {
                    continue;
                }

                var storedChanged = MigrateProvider(ref stored.ProviderId, ref stored.ProviderDisplayName, providerMap);
                var playRecord = stored.PlayRecord;
                if (playRecord != null)
                {
                    storedChanged |= MigrateRatingProvider(playRecord.BestRating, providerMap);
                    foreach (var rating in playRecord.BestRatings ?? new System.Collections.Generic.List<RatingPlayRecord>())
                    {
                        storedChanged |= MigrateRatingProvider(rating, providerMap);
                    }

                    storedChanged |= SongPlayRecordStore.NormalizeRatingHistory(playRecord);
                }

                if (storedChanged)
                {
                    changed++;
                }
            }

            if (changed > 0)
            {
                Save();
            }

            return changed;
        }

        /// <summary>
        /// The dictionary is set before TryLoad, so a failed load leaves an empty cache that stays
        /// in use until Reload.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_records != null)
            {
                return;
            }

            _records = new System.Collections.Generic.Dictionary<string, SongRecordData>(System.StringComparer.Ordinal);
            if (!_file.TryLoad(out var document, out _))
            {
                return;
            }

            // A document older than schema 9 is read like the current one and saved again as
            // version 9.
            var changed = document.SchemaVersion < 9;
            // Null records and records with blank ids are skipped. Ids are trimmed and lowercased,
            // and when two ids become equal the later record replaces the earlier one.
            foreach (var stored in document.Records)
            {
                if (stored == null || string.IsNullOrWhiteSpace(stored.ChartId))
                {
                    continue;
                }

                stored.ChartId = stored.ChartId.Trim().ToLowerInvariant();
                // Guarantees PlayRecord and BestRating are not null for every cached record, which
                // later code depends on.
                stored.PlayRecord ??= new SongPlayRecord();
                stored.PlayRecord.BestRating ??= new RatingPlayRecord();
                // Ratings with no difficulty value inherit the record-level one.
                changed |= CopyDifficultyValueIfMissing(stored.PlayRecord.BestRating, stored.DifficultyValue);
                foreach (var rating in stored.PlayRecord.BestRatings ?? new System.Collections.Generic.List<RatingPlayRecord>())
                {
                    changed |= CopyDifficultyValueIfMissing(rating, stored.DifficultyValue);
                }

                changed |= SongPlayRecordStore.NormalizeRatingHistory(stored.PlayRecord);
                // Backfills the Ever flags from the last run: a cleared run with zero misses is a
                // full combo, and a cleared run whose pure-perfect count reaches a positive total
                // of scoring units is all pure.
                stored.PlayRecord.EverFullCombo |= stored.PlayRecord.LastCleared && stored.PlayRecord.LastMissCount == 0;
                stored.PlayRecord.EverAllPure |= stored.PlayRecord.LastCleared && stored.PlayRecord.LastTotalScoringUnits > 0 && stored.PlayRecord.LastPurePerfectCount >= stored.PlayRecord.LastTotalScoringUnits;
                // Stored lamp ints that are not SongClearLamp members are reset to None.
                stored.ClearLamp = (int)NormalizeLamp(stored.ClearLamp);
                _records[stored.ChartId] = stored;
            }

            if (changed)
            {
                Save();
            }
        }

        /// <summary>
        /// A new record goes into the cache only; the caller must Save. For an existing record the
        /// metadata refresh result is discarded.
        /// </summary>
        private SongRecordData GetOrCreate(SongLibraryEntry entry)
        {
            var chartId = ChartIdentityResolver.Resolve(entry).Value;
            if (_records.TryGetValue(chartId, out var stored))
            {
                ApplyEntryMetadata(stored, entry);
                return stored;
            }

            stored = new SongRecordData
            {
                ChartId = chartId,
            };
            ApplyEntryMetadata(stored, entry);
            _records.Add(chartId, stored);
            return stored;
        }

        /// <summary>
        /// Writes every cached record, ordered ordinally by chart id so the file order does not
        /// depend on dictionary order.
        /// </summary>
        private void Save()
        {
            _file.Save(new SongRecordsDocument
            {
                SchemaVersion = 9,
                Records = _records.Values.OrderBy(record => record.ChartId, System.StringComparer.Ordinal).ToList(),
            });
        }

        /// <summary>
        /// Maps any int that is not a defined SongClearLamp value to None.
        /// </summary>
        private static SongClearLamp NormalizeLamp(int stored)
        {
            return System.Enum.IsDefined(typeof(SongClearLamp), stored) ? (SongClearLamp)stored : SongClearLamp.None;
        }

        /// <summary>
        /// Grouping key for rating contexts: provider id is trimmed and compared ignoring case, and
        /// key count and scratch must be equal.
        /// </summary>
        private readonly struct RatingContextKey : System.IEquatable<RatingContextKey>
        {
            public RatingContextKey(string providerId, int keyCount, bool hasScratch)
            {
                ProviderId = (providerId ?? string.Empty).Trim();
                KeyCount = keyCount;
                HasScratch = hasScratch;
            }

            public string ProviderId { get; }

            public int KeyCount { get; }

            public bool HasScratch { get; }

            public bool Equals(RatingContextKey other)
            {
                return string.Equals(ProviderId, other.ProviderId, System.StringComparison.OrdinalIgnoreCase)
                    && KeyCount == other.KeyCount
                    && HasScratch == other.HasScratch;
            }

            public override bool Equals(object obj)
            {
                return obj is RatingContextKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = System.StringComparer.OrdinalIgnoreCase.GetHashCode(ProviderId);
                    // The hash uses the same case-insensitive comparer as Equals, so keys
                    // differing only in provider casing fall into one group.
                    return (hash * 397) ^ (KeyCount * 31) ^ (HasScratch ? 1 : 0);
                }
            }

            /// <summary>
            /// Delegates to the struct's own Equals and GetHashCode, for use with GroupBy.
            /// </summary>
            public static System.Collections.Generic.IEqualityComparer<RatingContextKey> Comparer { get; } = new ContextComparer();

            private sealed class ContextComparer : System.Collections.Generic.IEqualityComparer<RatingContextKey>
            {
                public bool Equals(RatingContextKey x, RatingContextKey y) => x.Equals(y);

                public int GetHashCode(RatingContextKey obj) => obj.GetHashCode();
            }
        }

        private static bool MigrateRatingProvider(RatingPlayRecord rating, System.Collections.Generic.IReadOnlyDictionary<string, BmsDifficultyTableDefinition> providerMap)
        {
            return rating != null && MigrateProvider(ref rating.ProviderId, ref rating.ProviderDisplayName, providerMap);
        }

        /// <summary>
        /// Does nothing when the id is blank, missing from the map, or maps to a null or blank-id
        /// definition. The display name falls back to the new id; for example "old" mapped to Id
        /// "new" with no DisplayName leaves both fields as "new".
        /// </summary>
        private static bool MigrateProvider(ref string providerId, ref string providerDisplayName, System.Collections.Generic.IReadOnlyDictionary<string, BmsDifficultyTableDefinition> providerMap)
        {
            var currentId = (providerId ?? string.Empty).Trim();
            if (currentId.Length == 0 || !providerMap.TryGetValue(currentId, out var provider) || provider == null || string.IsNullOrWhiteSpace(provider.Id))
            {
                return false;
            }

            var changed = SetIfDifferent(ref providerId, provider.Id);
            changed |= SetIfDifferent(ref providerDisplayName, string.IsNullOrWhiteSpace(provider.DisplayName) ? provider.Id : provider.DisplayName);
            return changed;
        }

        /// <summary>
        /// String fields take entry values only when those are non-blank. Sort index is always
        /// copied, key count only when at least 4, and HasScratch is set from entry metadata,
        /// becoming false when Metadata is null. Returns whether any field changed.
        /// </summary>
        private static bool ApplyEntryMetadata(SongRecordData stored, SongLibraryEntry entry)
        {
            if (stored == null || entry == null)
            {
                return false;
            }

            var changed = false;
            changed |= SetIfDifferent(ref stored.PackId, entry.PackId);
            changed |= SetIfDifferent(ref stored.Title, entry.DisplayTitle);
            changed |= SetIfDifferent(ref stored.Artist, entry.DisplayArtist);
            changed |= SetIfDifferent(ref stored.ProviderId, entry.Catalog?.ProviderId);
            changed |= SetIfDifferent(ref stored.ProviderDisplayName, entry.Catalog?.ProviderDisplayName);
            changed |= SetIfDifferent(ref stored.DifficultyLabel, entry.DifficultyLabel);
            changed |= SetIfDifferent(ref stored.DifficultyValue, entry.Catalog?.DifficultyValue);
            if (entry.DifficultySortIndex != stored.DifficultySortIndex)
            {
                stored.DifficultySortIndex = entry.DifficultySortIndex;
                changed = true;
            }

            var keyCount = entry.EffectiveKeyCount;
            if (keyCount >= 4 && stored.KeyCount != keyCount)
            {
                stored.KeyCount = keyCount;
                changed = true;
            }

            var hasScratch = entry.Metadata?.HasScratch == true;
            if (stored.HasScratch != hasScratch)
            {
                stored.HasScratch = hasScratch;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Fills a rating's blank DifficultyValue from a non-blank fallback and reports whether it
        /// did.
        /// </summary>
        private static bool CopyDifficultyValueIfMissing(RatingPlayRecord rating, string difficultyValue)
        {
            if (rating == null || !string.IsNullOrWhiteSpace(rating.DifficultyValue) || string.IsNullOrWhiteSpace(difficultyValue))
            {
                return false;
            }

            rating.DifficultyValue = difficultyValue;
            return true;
        }

        /// <summary>
        /// Blank values never overwrite the target. The comparison is ordinal, so "Abc" replaced by
        /// "abc" counts as a change.
        /// </summary>
        private static bool SetIfDifferent(ref string target, string value)
        {
            var normalized = value ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalized) || string.Equals(target, normalized, System.StringComparison.Ordinal))
            {
                return false;
            }

            target = normalized;
            return true;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return (values ?? System.Array.Empty<string>()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// Ranks lamps from NormalFailed (1) to ExHardClear (6). None and undefined values rank 0,
        /// so any real lamp outranks them.
        /// </summary>
        internal static int LampPriority(SongClearLamp lamp)
        {
            switch (lamp)
            {
                case SongClearLamp.NormalFailed:
                    return 1;
                case SongClearLamp.Failed:
                    return 2;
                case SongClearLamp.AutoScratchClear:
                    return 3;
                case SongClearLamp.NormalClear:
                    return 4;
                case SongClearLamp.HardClear:
                    return 5;
                case SongClearLamp.ExHardClear:
                    return 6;
                default:
                    return 0;
            }
        }
    }
}
