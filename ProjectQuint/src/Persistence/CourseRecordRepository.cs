/*
 * Keeps one profile's per-course progress in a JSON file, cached in memory as a dictionary keyed
 * by a trimmed, lowercase id of the form "provider-sha256:suffix". Every public method first calls
 * EnsureLoaded, which reads and validates the file once, normalizes ids and score formats, and
 * rewrites the file if the schema was older or anything was normalized. Each mutation is followed
 * by Save, which writes every cached record sorted by id. Record merges a new result into the
 * stored best values. MigrateDifficultyTableProviders moves records to new table ids, merging any
 * that collide. CalculateCollection builds a sorted summary of the courses that have a record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Progression;
using ProjectQuint.Library;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    internal sealed class CourseRecordRepository
    {
        /// <summary>
        /// Files with SchemaVersion from 1 up to this value pass validation, and anything below it
        /// is rewritten on first load.
        /// </summary>
        private const int CurrentSchemaVersion = 6;

        /// <summary>
        /// Built on first access with the default path and Debug.LogWarning.
        /// </summary>
        private static readonly Lazy<CourseRecordRepository> SharedRepository =
            new Lazy<CourseRecordRepository>(() => new CourseRecordRepository());
        /// <summary>
        /// The validator rejects a null document, a version outside 1..CurrentSchemaVersion, or
        /// null Records, so a rejected file behaves like an empty store.
        /// </summary>
        private readonly AtomicJsonFile<CourseRecordsDocument> _file;
        private readonly Action<string> _logWarning;
        /// <summary>
        /// Null means not loaded yet; EnsureLoaded fills it and Reload sets it back to null.
        /// </summary>
        private Dictionary<string, CourseRecordData> _records;

        /// <summary>
        /// A null path falls back to PersistencePaths.CourseRecords, the default profile's
        /// courses.json.
        /// </summary>
        public CourseRecordRepository(string path = null, Action<string> logWarning = null)
        {
            _logWarning = logWarning ?? (message => Debug.LogWarning(message));
            _file = new AtomicJsonFile<CourseRecordsDocument>(
                path ?? PersistencePaths.CourseRecords,
                document => document != null
                    && document.SchemaVersion >= 1
                    && document.SchemaVersion <= CurrentSchemaVersion
                    && document.Records != null,
                _logWarning);
        }

        public static CourseRecordRepository Shared => SharedRepository.Value;

        /// <summary>
        /// The next access rereads the file; every mutating path in this class saves at once, so
        /// dropping the cache loses no written changes.
        /// </summary>
        internal void Reload()
        {
            _records = null;
        }

        /// <summary>
        /// A null course returns a fresh record without touching disk. A known course has its name
        /// and provider refreshed from the definition, and the file is saved only if one of those
        /// changed. An unknown course gets a new record that is not stored.
        /// </summary>
        public AeryCourseRecord Load(AeryCourseDefinition course)
        {
            if (course == null)
            {
                return new AeryCourseRecord();
            }

            EnsureLoaded();
            string courseId = BuildCourseId(course);
            if (_records.TryGetValue(courseId, out var stored))
            {
                if (ApplyCourseMetadata(stored, course))
                {
                    Save();
                }

                if (stored.Record?.HasRecord ?? false)
                {
                    return stored.Record ?? new AeryCourseRecord();
                }
            }

            // This also covers a stored entry whose HasRecord is false: its Record is still
            // returned, or a fresh one if it is null.
            return (stored != null ? stored.Record : null)
                   ?? new AeryCourseRecord();
        }

        /// <summary>
        /// Creates the entry if needed, merges the result into the best values, copies the merged
        /// record back onto the definition and saves every time.
        /// </summary>
        public AeryCourseRecord Record(AeryCourseDefinition course, AeryCourseResult result)
        {
            // A null course or a result without Progress is ignored and nothing is saved.
            if (course == null || result.Progress == null)
            {
                return new AeryCourseRecord();
            }

            EnsureLoaded();
            var stored = GetOrCreate(course);
            ApplyCourseMetadata(stored, course);
            // The definition's own record is preferred as the merge base when it already has a
            // record. Otherwise the stored one is used.
            var baseline = course.Record?.HasRecord == true ? course.Record : stored.Record;

            stored.Record = AeryCourseRecordStore.Merge(baseline, result);
            course.Record = stored.Record;
            Save();
            return stored.Record;
        }

        /// <summary>
        /// providerMap maps old provider keys to new table definitions. A record is matched by its
        /// ProviderId first, then by its course id prefix. A matched record gets a new id of the
        /// form "newid-sha256:suffix". The method returns how many records were matched.
        /// </summary>
        public int MigrateDifficultyTableProviders(
            IReadOnlyDictionary<string, BmsDifficultyTableDefinition> providerMap)
        {
            EnsureLoaded();
            // EnsureLoaded runs before this check, so even an empty map loads the file.
            if (providerMap == null || providerMap.Count == 0) return 0;

            int migrated = 0;
            var remapped = new Dictionary<string, CourseRecordData>(StringComparer.Ordinal);
            foreach (CourseRecordData record in _records.Values)
            {
                if (record == null) continue;

                // On a ProviderId hit providerKey keeps that key for suffix extraction. Otherwise
                // FindTableFromCourseId overwrites it with the matched key, or with an empty
                // string.
                string providerKey = (record.ProviderId ?? string.Empty).Trim();
                BmsDifficultyTableDefinition table =
                    (providerKey.Length > 0 && providerMap.TryGetValue(providerKey, out BmsDifficultyTableDefinition mapped)
                        ? mapped
                        : FindTableFromCourseId(record.CourseId, providerMap, out providerKey));

                if (table != null)
                {
                    // The suffix must be read before CourseId is overwritten. Example: id
                    // "old-sha256:abc" with key "old" and table Id "New" gives "new-sha256:abc".
                    // If the old prefix is absent, the suffix becomes a hash of the whole old id.
                    string suffix = ExtractCourseSuffix(record.CourseId, providerKey);
                    record.ProviderId = table.Id;
                    record.ProviderDisplayName =
                        string.IsNullOrWhiteSpace(table.DisplayName) ? table.Id : table.DisplayName;
                    record.CourseId = NormalizeProviderId(table.Id) + "-sha256:" + suffix;
                    migrated++;
                }

                // Unmatched records are copied too, so they survive the swap. When two records end
                // up with the same id, the first one seen stays and takes the other's best values.
                if (remapped.TryGetValue(record.CourseId, out CourseRecordData existing))
                {
                    MergeCourseRecord(existing, record);
                }
                else
                {
                    remapped[record.CourseId] = record;
                }
            }

            // With nothing migrated the old dictionary is kept and the file is not written.
            if (migrated <= 0) return 0;
            _records = remapped;
            Save();
            return migrated;
        }

        /// <summary>
        /// Only records with HasRecord count. Entries are sorted cleared first, then by higher best
        /// stage, then by name ignoring case. No qualifying records gives
        /// ProfileCourseSnapshot.Empty. Otherwise the snapshot gets the course count, the cleared
        /// count and the summed play count. featuredBadgeCourseId is passed through unchecked.
        /// </summary>
        public ProfileCourseSnapshot CalculateCollection(string featuredBadgeCourseId = null)
        {
            EnsureLoaded();
            CourseCollectionEntry[] entries = _records.Values
                .Where(item => item != null && item.Record?.HasRecord == true)
                .Select(item => new CourseCollectionEntry(
                    item.CourseId,
                    item.ProviderDisplayName,
                    item.CourseName,
                    item.Record.Cleared,
                    item.Record.PlayCount,
                    item.Record.ClearCount,
                    item.Record.BestStageReached,
                    item.Record.BestAccuracyPercent,
                    item.Record.BestTrophyRank,
                    item.Record.BestTrophyName))
                .OrderByDescending(item => item.Cleared)
                .ThenByDescending(item => item.BestStageReached)
                .ThenBy(item => item.CourseName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return entries.Length == 0
                ? ProfileCourseSnapshot.Empty
                : new ProfileCourseSnapshot(
                    entries.Length,
                    entries.Count(item => item.Cleared),
                    entries.Sum(item => item.PlayCount),
                    entries,
                    featuredBadgeCourseId);
        }

        /// <summary>
        /// Example: ProviderId " BMS " gives "bms-sha256:" plus the stage hash. A null course or a
        /// blank provider uses "aery".
        /// </summary>
        internal static string BuildCourseId(AeryCourseDefinition course)
        {
            return NormalizeProviderId(course?.ProviderId) +
                   "-sha256:" +
                   BuildLegacySuffix(course);
        }

        /// <summary>
        /// Stage hashes are joined with ':' in their given order and lowercased before hashing, so
        /// reordered stages give a different suffix but letter case does not matter.
        /// </summary>
        internal static string BuildLegacySuffix(AeryCourseDefinition course)
        {
            string joined = string.Join(":", course?.StageHashes ?? Array.Empty<string>())
                .ToLowerInvariant();
            return ChartIdentityResolver.HashText(joined);
        }

        private void EnsureLoaded()
        {
            if (_records != null)
            {
                return;
            }

            // The dictionary is set before TryLoad, so a missing or invalid file leaves an empty
            // store that is not retried until Reload.
            _records = new Dictionary<string, CourseRecordData>(StringComparer.Ordinal);
            if (!_file.TryLoad(out CourseRecordsDocument document, out _))
            {
                return;
            }

            bool upgradedSchema = document.SchemaVersion < CurrentSchemaVersion;
            bool normalizedRecords = false;
            foreach (CourseRecordData record in document.Records)
            {
                // Records with a blank id are skipped and so drop out of the file on the next
                // save.
                if (record == null || string.IsNullOrWhiteSpace(record.CourseId))
                {
                    continue;
                }

                // If two records normalize to the same id, the later one in the file replaces the
                // earlier.
                record.CourseId = record.CourseId.Trim().ToLowerInvariant();
                record.Record ??= new AeryCourseRecord();
                normalizedRecords |= AeryCourseRecordStore.NormalizeScoreFormat(record.Record);
                _records[record.CourseId] = record;
            }

            if (upgradedSchema || normalizedRecords)
            {
                // Save reads _records, which is already assigned at this point, so calling it from
                // inside loading is fine.
                Save();
            }
        }

        /// <summary>
        /// Adds new entries to the cache only; the caller is responsible for calling Save.
        /// </summary>
        private CourseRecordData GetOrCreate(AeryCourseDefinition course)
        {
            string courseId = BuildCourseId(course);
            if (_records.TryGetValue(courseId, out var stored))
            {
                ApplyCourseMetadata(stored, course);
                return stored;
            }

            stored = new CourseRecordData { CourseId = courseId };
            ApplyCourseMetadata(stored, course);
            _records.Add(courseId, stored);
            return stored;
        }

        /// <summary>
        /// Records are sorted ordinally by id so the same data always gives the same file.
        /// </summary>
        private void Save()
        {
            _file.Save(new CourseRecordsDocument
            {
                Records = _records.Values
                    .OrderBy(record => record.CourseId, StringComparer.Ordinal)
                    .ToList()
            });
        }

        /// <summary>
        /// Returns true when any stored field changed, which callers use to decide whether to save.
        /// A blank display name never overwrites the stored course name.
        /// </summary>
        private static bool ApplyCourseMetadata(CourseRecordData stored, AeryCourseDefinition course)
        {
            if (stored == null || course == null)
            {
                return false;
            }

            bool changed = false;
            string displayName = course.DisplayName;
            if (!string.IsNullOrWhiteSpace(displayName)
                && !string.Equals(stored.CourseName, displayName, StringComparison.Ordinal))
            {
                stored.CourseName = displayName;
                changed = true;
            }

            string providerId = NormalizeProviderId(course.ProviderId);
            // If the definition has no provider display name, the upper-cased provider id is used,
            // e.g. provider "aery" shows as "AERY".
            string providerDisplayName = string.IsNullOrWhiteSpace(course.ProviderDisplayName)
                ? providerId.ToUpperInvariant()
                : course.ProviderDisplayName.Trim();
            if (!string.Equals(stored.ProviderId, providerId, StringComparison.Ordinal))
            {
                stored.ProviderId = providerId;
                changed = true;
            }

            if (!string.Equals(stored.ProviderDisplayName, providerDisplayName, StringComparison.Ordinal))
            {
                stored.ProviderDisplayName = providerDisplayName;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Trims and lowercases the id, with "aery" used for null or blank, so ids built here
        /// always have a provider part.
        /// </summary>
        private static string NormalizeProviderId(string providerId)
        {
            string value = (providerId ?? string.Empty).Trim().ToLowerInvariant();
            return string.IsNullOrWhiteSpace(value) ? "aery" : value;
        }

        /// <summary>
        /// Walks the map in its enumeration order and returns the first key whose normalized
        /// "key-sha256:" prefix starts the id. The raw key is reported back, and
        /// ExtractCourseSuffix normalizes it again.
        /// </summary>
        private static BmsDifficultyTableDefinition FindTableFromCourseId(
            string courseId,
            IReadOnlyDictionary<string, BmsDifficultyTableDefinition> providerMap,
            out string legacyId)
        {
            foreach (KeyValuePair<string, BmsDifficultyTableDefinition> kv in providerMap)
            {
                string prefix = kv.Key.Trim().ToLowerInvariant() + "-sha256:";
                if (!string.IsNullOrWhiteSpace(courseId) &&
                    courseId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    legacyId = kv.Key;
                    return kv.Value;
                }
            }

            legacyId = string.Empty;
            return null;
        }

        /// <summary>
        /// If the id starts with the provider's prefix, that prefix is stripped. Otherwise the
        /// whole id is hashed so the suffix still has a hash form.
        /// </summary>
        private static string ExtractCourseSuffix(string courseId, string providerId)
        {
            string prefix = NormalizeProviderId(providerId) + "-sha256:";
            return !string.IsNullOrWhiteSpace(courseId) &&
                   courseId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? courseId.Substring(prefix.Length)
                : ChartIdentityResolver.HashText(courseId ?? string.Empty);
        }

        /// <summary>
        /// Fills blank metadata on target from source, then merges the records. Counts and best
        /// values take the maximum and flags are combined with OR.
        /// </summary>
        private static void MergeCourseRecord(
            CourseRecordData target,
            CourseRecordData source)
        {
            if (target == null || source == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(target.ProviderId))
            {
                target.ProviderId = source.ProviderId;
            }

            if (string.IsNullOrWhiteSpace(target.ProviderDisplayName))
            {
                target.ProviderDisplayName = source.ProviderDisplayName;
            }

            if (string.IsNullOrWhiteSpace(target.CourseName))
            {
                target.CourseName = source.CourseName;
            }

            // A missing target record is created first so source values have somewhere to go even
            // when target had none.
            AeryCourseRecord merged = target.Record ?? (target.Record = new AeryCourseRecord());
            AeryCourseRecord incoming = source.Record;
            if (incoming == null)
            {
                return;
            }

            // Both records are normalized before comparing so their values are on the same scale.
            AeryCourseRecordStore.NormalizeScoreFormat(merged);
            AeryCourseRecordStore.NormalizeScoreFormat(incoming);

            bool wasEmpty = !merged.HasRecord;
            merged.HasRecord |= incoming.HasRecord;
            merged.Cleared |= incoming.Cleared;
            merged.PlayCount = Math.Max(merged.PlayCount, incoming.PlayCount);
            merged.ClearCount = Math.Max(merged.ClearCount, incoming.ClearCount);
            merged.BestStageReached = Math.Max(merged.BestStageReached, incoming.BestStageReached);
            merged.BestScore = Math.Max(merged.BestScore, incoming.BestScore);
            merged.BestAccuracyPercent = Math.Max(merged.BestAccuracyPercent, incoming.BestAccuracyPercent);
            merged.BestExScore = Math.Max(merged.BestExScore, incoming.BestExScore);
            merged.BestExScoreRate = Math.Max(merged.BestExScoreRate, incoming.BestExScoreRate);
            merged.BestMaxCombo = Math.Max(merged.BestMaxCombo, incoming.BestMaxCombo);
            // A lower miss rate is better. It is taken when the target had no record before this
            // merge, or when the incoming record is lower. wasEmpty is captured before HasRecord
            // is OR-ed above.
            if ((wasEmpty || (incoming.HasRecord && incoming.BestMissRate < merged.BestMissRate)))
            {
                merged.BestMissRate = incoming.BestMissRate;
            }

            // The trophy name moves together with its rank. On a tie the target keeps its own.
            if (incoming.BestTrophyRank > merged.BestTrophyRank)
            {
                merged.BestTrophyRank = incoming.BestTrophyRank;
                merged.BestTrophyName = incoming.BestTrophyName;
            }

            // The target's LastModifier is kept unless it is blank.
            if (string.IsNullOrWhiteSpace(merged.LastModifier))
            {
                merged.LastModifier = incoming.LastModifier;
            }
        }
    }
}
