/*
 * Builds lists of courses from a table header JSON and links each course's stage hashes to local
 * songs. It then checks whether the resolved charts can be played together and merges play results
 * into per-course records. Loading goes through ExternalJsonDataSource, which hands the text to
 * ParseValidated. That method reads the header fields with JsonUtility and cuts each course object
 * out of the "course" array with a hand-written scanner. After ResolveSongs has run with the
 * library, each course has its Stages, a compatibility result and its stored Record, and
 * AeryCourseRecordStore.Merge folds each new AeryCourseResult into that record, keeping best
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ProjectQuint.Library
{
    /// <summary>
    /// The index's properties are fixed after construction except Origin, but the course objects it
    /// holds are changed in place by the constructor and by ResolveSongs.
    /// </summary>
    public sealed class AeryCourseIndex
    {
        public const string HeaderUrl = "https://table-host.example/table/aery/header.json";

        /// <summary>
        /// Never null: a null list passed to the constructor becomes an empty one.
        /// </summary>
        private readonly List<AeryCourseDefinition> _courses;
        /// <summary>
        /// Stamps every course with this index's normalized provider id and display name and
        /// rebuilds its Rules from its constraint array, replacing the defaults set in
        /// AeryCourseDefinition. A blank display name falls back to tableName, then to "BMS TABLE".
        /// </summary>
        private AeryCourseIndex(string providerId, string providerDisplayName, string tableName, string symbol, string lastUpdate, List<AeryCourseDefinition> courses)
        {
            ProviderId = NormalizeProviderId(providerId);
            ProviderDisplayName = string.IsNullOrWhiteSpace(providerDisplayName) ? tableName ?? "BMS TABLE" : providerDisplayName.Trim();
            TableName = tableName ?? string.Empty;
            Symbol = symbol ?? string.Empty;
            LastUpdate = lastUpdate ?? string.Empty;
            _courses = courses ?? new List<AeryCourseDefinition>();
            foreach (AeryCourseDefinition course in _courses)
            {
                course.ProviderId = ProviderId;
                course.ProviderDisplayName = ProviderDisplayName;
                course.Rules = BmsCourseRules.Analyze(course.constraint);
            }
        }
        public string ProviderId { get; }
        public string ProviderDisplayName { get; }
        public string TableName { get; }
        public string Symbol { get; }
        public string LastUpdate { get; }
        public ExternalDataOrigin Origin { get; private set; }
        public IReadOnlyList<AeryCourseDefinition> Courses => _courses;

        /// <summary>
        /// Until this runs, each course's Stages is empty, so MissingStageCount equals StageCount
        /// and no course is available. A null song list leaves every stage unresolved.
        /// </summary>
        public void ResolveSongs(IReadOnlyList<SongLibraryEntry> songs)
        {
            IReadOnlyList<SongLibraryEntry> safeSongs = songs ?? Array.Empty<SongLibraryEntry>();
            // Each song is indexed under both its MD5 and its SHA-256, trimmed and
            // case-insensitive. When two songs share a hash, GroupBy keeps the first in input
            // order, and entries with a blank hash or a null song are dropped.
            Dictionary<string, (string Hash, SongLibraryEntry Song)> songsByHash = safeSongs
                .SelectMany(song => new[]
                {
                    (Hash: song?.Metadata?.Md5, Song: song),
                    (Hash: song?.Metadata?.Sha256, Song: song)
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.Hash) && item.Song != null)
                .GroupBy(item => item.Hash.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (AeryCourseDefinition course in _courses)
            {
                string[] hashes = course.StageHashes;
                // A fresh array sized to the stage hashes; stages with no matching song stay null
                // and count as missing.
                course.Stages = new SongLibraryEntry[hashes.Length];
                for (int index = 0; index < hashes.Length; index++)
                {
                    // Stage hashes are looked up as given and matched case-insensitively against
                    // the trimmed keys.
                    if (songsByHash.TryGetValue(hashes[index] ?? string.Empty, out (string Hash, SongLibraryEntry Song) resolved))
                        course.Stages[index] = resolved.Song;
                }
                // Runs after Stages is filled because its IsAvailable check needs every stage
                // resolved; the record is then loaded for the now-resolved course.
                course.EvaluateStageCompatibility();
                course.Record = AeryCourseRecordStore.Load(course);
            }
        }

        /// <summary>
        /// Reads the cached or bundled AERY header. When nothing parses, Data becomes an empty
        /// index, so callers never receive null Data, and the result's Origin is copied onto the
        /// index.
        /// </summary>
        internal static ExternalDataResult<AeryCourseIndex> LoadLocal(string cachePath, string bundledJson)
        {
            ExternalDataResult<AeryCourseIndex> result = ExternalJsonDataSource.LoadLocal(
                "AERY courses",
                cachePath,
                bundledJson,
                json => ParseValidated("aery", "AERY", json));
            result.Data = result.Data ?? Empty("aery", "AERY");
            result.Data.Origin = result.Origin;
            return result;
        }

        /// <summary>
        /// Version of LoadLocal for any table, keyed by the caller's provider id and name, reading
        /// the header cache with string.Empty as the bundled JSON; the empty-index and Origin
        /// handling match LoadLocal.
        /// </summary>
        internal static ExternalDataResult<AeryCourseIndex> LoadTableLocal(string providerId, string providerDisplayName, string headerCachePath)
        {
            ExternalDataResult<AeryCourseIndex> result = ExternalJsonDataSource.LoadLocal(
                providerDisplayName + " courses",
                headerCachePath,
                string.Empty,
                json => ParseValidated(providerId, providerDisplayName, json));
            result.Data = result.Data ?? Empty(providerId, providerDisplayName);
            result.Data.Origin = result.Origin;
            return result;
        }

        /// <summary>
        /// Coroutine that yields the data source's own enumerator. completed is invoked only from
        /// the data source's callback, after Data has been defaulted and Origin copied.
        /// </summary>
        internal static IEnumerator LoadOnline(string cachePath, string bundledJson, Action<ExternalDataResult<AeryCourseIndex>> completed)
        {
            yield return ExternalJsonDataSource.LoadOnline(
                "AERY courses",
                HeaderUrl,
                cachePath,
                bundledJson,
                json => ParseValidated("aery", "AERY", json),
                result =>
                {
                    result.Data = result.Data ?? Empty("aery", "AERY");
                    result.Data.Origin = result.Origin;
                    completed?.Invoke(result);
                });
        }

        /// <summary>
        /// Online counterpart of LoadTableLocal: the table's header is fetched again and its courses
        /// read; without a usable download the header cache is read instead.
        /// </summary>
        internal static IEnumerator LoadTableOnline(string providerId, string providerDisplayName, string headerUrl, string headerCachePath, Action<ExternalDataResult<AeryCourseIndex>> completed)
        {
            yield return ExternalJsonDataSource.LoadOnline(
                providerDisplayName + " courses",
                headerUrl,
                headerCachePath,
                string.Empty,
                json => ParseValidated(providerId, providerDisplayName, json),
                result =>
                {
                    result.Data = result.Data ?? Empty(providerId, providerDisplayName);
                    result.Data.Origin = result.Origin;
                    completed?.Invoke(result);
                });
        }

        /// <summary>
        /// Parses with the default AERY provider id and display name.
        /// </summary>
        internal static AeryCourseIndex Parse(string json)
        {
            return Parse("aery", "AERY", json);
        }

        /// <summary>
        /// Never returns null: a null parse gives an empty index. Any exception, such as the
        /// FormatException from the array scanners, is logged as a warning and also gives an empty
        /// index.
        /// </summary>
        internal static AeryCourseIndex Parse(string providerId, string providerDisplayName, string json)
        {
            try
            {
                return ParseValidated(providerId, providerDisplayName, json) ?? Empty(providerId, providerDisplayName);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[ProjectQuint] Failed to parse BMSTable course data for '{providerId}': {exception.Message}");
                return Empty(providerId, providerDisplayName);
            }
        }

        /// <summary>
        /// Returns null rather than an empty index for blank JSON or when no course has a stage
        /// hash; Parse and the loaders turn null into Empty. Throws FormatException when the course
        /// array is absent or unbalanced.
        /// </summary>
        private static AeryCourseIndex ParseValidated(string providerId, string providerDisplayName, string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // JsonUtility fills only the header's top-level fields here; a null result becomes an
            // all-null header so the fallbacks below apply.
            AeryCourseHeaderMetadata header = UnityEngine.JsonUtility.FromJson<AeryCourseHeaderMetadata>(json) ?? new AeryCourseHeaderMetadata();
            // The course array is cut out by hand so each course object can be deserialized on its
            // own and tagged with the inner array it came from.
            string courseArray = ExtractArrayProperty(json, "course");
            List<AeryCourseDefinition> courses = ExtractCourseObjects(courseArray)
                .Select(item =>
                {
                    AeryCourseDefinition course = UnityEngine.JsonUtility.FromJson<AeryCourseDefinition>(item.Json);
                    if (course != null) course.GroupIndex = item.GroupIndex;
                    return course;
                })
                .Where(course => course != null && course.StageHashes.Length > 0)
                .ToList();
            if (courses.Count <= 0)
                return null;
            // When the header has a name, it replaces the caller's display name. TableName keeps
            // the raw header name, and the constructor turns a null one into an empty string.
            return new AeryCourseIndex(
                providerId,
                string.IsNullOrWhiteSpace(header.name) ? providerDisplayName : header.name,
                header.name,
                header.symbol,
                header.last_update,
                courses);
        }

        /// <summary>
        /// Unlike a parsed index, the empty one uses the display name as its TableName.
        /// </summary>
        private static AeryCourseIndex Empty(string providerId, string providerDisplayName)
        {
            return new AeryCourseIndex(providerId, providerDisplayName, providerDisplayName, string.Empty, string.Empty, new List<AeryCourseDefinition>());
        }

        /// <summary>
        /// Finds the first '[' after the first occurrence of the quoted property name and returns
        /// the text through its matching ']'. For {"course":[[{...}]]} it returns [[{...}]].
        /// </summary>
        private static string ExtractArrayProperty(string json, string propertyName)
        {
            int propertyIndex = json.IndexOf("\"" + propertyName + "\"", StringComparison.Ordinal);
            if (propertyIndex < 0)
                throw new FormatException($"JSON property '{propertyName}' was not found.");
            int arrayStart = json.IndexOf('[', propertyIndex);
            if (arrayStart < 0)
                throw new FormatException($"JSON property '{propertyName}' is not an array.");
            int arrayEnd = FindMatchingContainerEnd(json, arrayStart, '[', ']');
            return json.Substring(arrayStart, arrayEnd - arrayStart + 1);
        }

        /// <summary>
        /// One course object's raw JSON, paired with the zero-based index of the inner array that
        /// held it.
        /// </summary>
        private readonly struct CourseJsonItem
        {
            public CourseJsonItem(int groupIndex, string json)
            {
                GroupIndex = groupIndex;
                Json = json;
            }

            public int GroupIndex { get; }
            public string Json { get; }
        }

        /// <summary>
        /// Tracks bracket depth outside strings, and each time depth reaches 2 a new group starts.
        /// For [[{a},{b}],[{c}]] it yields a and b in group 0 and c in group 1. For a flat
        /// [{a},{b}] groupIndex stays -1 and is clamped to 0. After each yield the scan resumes
        /// past the object's closing brace, so brackets inside an object are not counted.
        /// </summary>
        private static IEnumerable<CourseJsonItem> ExtractCourseObjects(string courseArray)
        {
            int arrayDepth = 0;
            int groupIndex = -1;
            bool inString = false;
            bool escaped = false;
            for (int index = 0; index < courseArray.Length; index++)
            {
                char character = courseArray[index];
                // The escape flag keeps a backslash-quote inside a string from ending that string.
                if (inString)
                {
                    if (escaped)
                        escaped = false;
                    else if (character == '\\')
                        escaped = true;
                    else if (character == '"')
                        inString = false;
                    continue;
                }

                if (character == '"')
                {
                    inString = true;
                    continue;
                }
                if (character == '[')
                {
                    arrayDepth++;
                    if (arrayDepth == 2) groupIndex++;
                    continue;
                }
                if (character == ']')
                {
                    arrayDepth--;
                    continue;
                }
                if (character != '{')
                    continue;
                int end = FindMatchingContainerEnd(courseArray, index, '{', '}');
                yield return new CourseJsonItem(Math.Max(0, groupIndex), courseArray.Substring(index, end - index + 1));
                index = end;
            }
        }

        /// <summary>
        /// Returns the index of the close character that balances the open one at start. Only that
        /// pair is counted, and both are ignored inside strings, so for {"a":"}"} the quoted brace
        /// is skipped and the last index is returned. Throws FormatException when the text ends
        /// first.
        /// </summary>
        private static int FindMatchingContainerEnd(string json, int start, char open, char close)
        {
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int index = start; index < json.Length; index++)
            {
                char character = json[index];
                if (inString)
                {
                    if (escaped)
                        escaped = false;
                    else if (character == '\\')
                        escaped = true;
                    else if (character == '"')
                        inString = false;
                    continue;
                }
                if (character == '"')
                    inString = true;
                else if (character == open)
                    depth++;
                else if (character == close && --depth == 0)
                    return index;
            }
            throw new FormatException($"Unterminated JSON container '{open}'.");
        }

        /// <summary>
        /// Trims and lowercases, so " AERY " becomes "aery"; a blank or null id becomes "bmstable".
        /// </summary>
        private static string NormalizeProviderId(string providerId)
        {
            string normalized = (providerId ?? string.Empty).Trim().ToLowerInvariant();
            return string.IsNullOrWhiteSpace(normalized) ? "bmstable" : normalized;
        }

        /// <summary>
        /// Holds only the header fields JsonUtility is asked to fill; the course array is read
        /// separately.
        /// </summary>
        [Serializable]
        private sealed class AeryCourseHeaderMetadata
        {
            public string name;
            public string symbol;
            public string last_update;
        }
    }

    /// <summary>
    /// Its public fields are filled by JsonUtility from matching JSON keys. The NonSerialized
    /// members keep their defaults until AeryCourseIndex and ResolveSongs set them.
    /// </summary>
    [Serializable]
    public sealed class AeryCourseDefinition
    {
        public string name;
        public string[] constraint;
        public AeryCourseTrophy[] trophy;
        public string[] md5;
        public string[] sha256;
        /// <summary>
        /// Zero-based index of the inner course array this course was read from; it is 0 when the
        /// array was flat.
        /// </summary>
        [NonSerialized] public int GroupIndex;
        [NonSerialized] public string ProviderId = "aery";
        [NonSerialized] public string ProviderDisplayName = "AERY";
        [NonSerialized] public BmsCourseRules Rules = BmsCourseRules.Analyze(Array.Empty<string>());
        [NonSerialized] public ProjectQuint.Core.Gauge.CourseGaugeProfile ResolvedGaugeProfile;
        [NonSerialized] public int ResolvedKeyCount;
        [NonSerialized] public bool ResolvedHasScratch;
        [NonSerialized] public string StageCompatibilityError = string.Empty;

        /// <summary>
        /// MD5 hashes are used whenever present; SHA-256 is used only when md5 is null or empty.
        /// </summary>
        public string[] StageHashes => md5 != null && md5.Length > 0 ? md5 : sha256 ?? Array.Empty<string>();
        [NonSerialized] public SongLibraryEntry[] Stages = Array.Empty<SongLibraryEntry>();
        public int StageCount => StageHashes.Length;
        /// <summary>
        /// Until ResolveSongs sizes Stages to match, every stage counts as missing. Example: 4
        /// hashes with Stages [song, null, song, null] gives 2.
        /// </summary>
        public int MissingStageCount => Stages != null && Stages.Length == StageCount
            ? Stages.Count(stage => stage == null)
            : StageCount;
        public bool IsAvailable => StageCount > 0 && MissingStageCount == 0;
        public bool AllowsMirror => Rules?.AllowsMirror == true;
        /// <summary>
        /// Requires every stage resolved, a supported constraint, and no error from
        /// EvaluateStageCompatibility.
        /// </summary>
        public bool IsPlayable => IsAvailable
            && Rules?.IsConstraintSupported == true
            && string.IsNullOrWhiteSpace(StageCompatibilityError);
        /// <summary>
        /// Checks in priority order: unsupported constraint, compatibility error, missing charts,
        /// then no stages, and returns empty when none applies. A null Rules skips the first check.
        /// </summary>
        public string UnavailableReason
        {
            get
            {
                if (Rules?.IsConstraintSupported == false)
                    return Rules.UnsupportedReason;
                if (!string.IsNullOrWhiteSpace(StageCompatibilityError))
                    return StageCompatibilityError;
                if (MissingStageCount > 0)
                    return $"{MissingStageCount} LOCAL CHART(S) MISSING";
                return StageCount == 0 ? "COURSE HAS NO STAGES" : string.Empty;
            }
        }

        /// <summary>
        /// Clears earlier results, then recomputes the key mode and gauge from the current Stages.
        /// It stops without setting an error when the course is unavailable, a case
        /// UnavailableReason reports separately.
        /// </summary>
        internal void EvaluateStageCompatibility()
        {
            StageCompatibilityError = string.Empty;
            ResolvedKeyCount = 0;
            ResolvedHasScratch = false;
            if (!IsAvailable)
                return;

            // All stages must share one effective key count from 4 to 7. Example: counts 7, 7, 5
            // give two distinct values and fail, while 7, 7, 7 resolve to 7.
            int[] keyCounts = Stages.Select(stage => stage?.EffectiveKeyCount ?? 0).Distinct().ToArray();
            if (keyCounts.Length != 1 || keyCounts[0] < 4 || keyCounts[0] > 7)
            {
                StageCompatibilityError = "MIXED OR UNSUPPORTED KEY MODES";
                return;
            }

            ResolvedKeyCount = keyCounts[0];
            // The course has scratch if any one stage does.
            ResolvedHasScratch = Stages.Any(stage => stage != null && stage.Metadata?.HasScratch == true);
            // A gauge rule tied to one key mode rejects any other count, for example a SevenKeys
            // rule with a 5-key course.
            if (Rules.GaugeRule == BmsCourseGaugeRule.FiveKeys && ResolvedKeyCount != 5)
            {
                StageCompatibilityError = $"5KEY GAUGE CANNOT RUN A {ResolvedKeyCount}KEY COURSE";
                return;
            }
            if (Rules.GaugeRule == BmsCourseGaugeRule.SevenKeys && ResolvedKeyCount != 7)
            {
                StageCompatibilityError = $"7KEY GAUGE CANNOT RUN A {ResolvedKeyCount}KEY COURSE";
                return;
            }
            // Assigned only when every earlier check passes.
            ResolvedGaugeProfile = Rules.ResolveGaugeProfile(ResolvedKeyCount);
        }
        /// <summary>
        /// Holds a blank record until ResolveSongs replaces it with the stored one.
        /// </summary>
        [NonSerialized] public AeryCourseRecord Record = new AeryCourseRecord();

        public string DisplayName
        {
            get
            {
                string value = name ?? string.Empty;
                int index = value.IndexOf("段位認定 ", StringComparison.Ordinal);
                if (index >= 0)
                    value = value.Substring(index + "段位認定 ".Length);
                int guidelineIndex = value.IndexOf(" /", StringComparison.Ordinal);
                return (guidelineIndex >= 0 ? value.Substring(0, guidelineIndex) : value).Trim();
            }
        }
        public string Version
        {
            get
            {
                // Takes the text from the last "ver." in any case to the end, trimmed: "Course A
                // ver.2" gives "ver.2", and a name without it gives an empty string.
                string value = name ?? string.Empty;
                int index = value.LastIndexOf("ver.", StringComparison.OrdinalIgnoreCase);
                return index < 0 ? string.Empty : value.Substring(index).Trim();
            }
        }
        /// <summary>
        /// Returns the last trophy in array order whose limits the play meets, or null when none
        /// does or trophy is null. Both comparisons allow a 0.000001 tolerance. Example: for
        /// entries (missrate 10, scorerate 50) then (5, 60), a play at missRate 4 and scoreRate 65
        /// meets both and gets the second.
        /// </summary>
        public AeryCourseTrophy ResolveTrophy(double missRate, double scoreRate)
        {
            AeryCourseTrophy best = null;
            foreach (AeryCourseTrophy candidate in trophy ?? Array.Empty<AeryCourseTrophy>())
            {
                if (missRate <= candidate.missrate + 0.000001 && scoreRate + 0.000001 >= candidate.scorerate)
                    best = candidate;
            }
            return best;
        }
    }

    [Serializable]
    public sealed class AeryCourseTrophy
    {
        public string name;
        public float missrate;
        public float scorerate;
        /// <summary>
        /// Ranks trophies by name, ignoring case: goldmedal 3, silvermedal 2, bronzemedal 1, and
        /// any other name 0.
        /// </summary>
        public int Rank => string.Equals(name, "goldmedal", StringComparison.OrdinalIgnoreCase)
            ? 3
            : string.Equals(name, "silvermedal", StringComparison.OrdinalIgnoreCase)
                ? 2
                : string.Equals(name, "bronzemedal", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        /// <summary>
        /// Empty for rank 0, so an unrecognized trophy has no label.
        /// </summary>
        public string DisplayName => Rank == 3 ? "GOLD" : Rank == 2 ? "SILVER" : Rank == 1 ? "BRONZE" : string.Empty;
    }

    /// <summary>
    /// Stored best values for one course. Merge raises them, keeps BestMissRate at its lowest and
    /// overwrites LastModifier on each play.
    /// </summary>
    [Serializable]
    public sealed class AeryCourseRecord
    {
        public bool HasRecord;
        public bool Cleared;
        public int PlayCount;
        public int ClearCount;
        public int BestStageReached;
        /// <summary>
        /// Records not at format 2 have BestScore reset by NormalizeScoreFormat.
        /// </summary>
        public int ScoreFormatVersion;
        public int BestScore;
        public double BestAccuracyPercent;
        public int BestExScore;
        public double BestExScoreRate;
        public double BestMissRate;
        public int BestMaxCombo;
        public int BestTrophyRank;
        public string BestTrophyName = string.Empty;
        public string LastModifier = string.Empty;
    }

    /// <summary>
    /// One finished course play as passed to AeryCourseRecordStore.Merge; a null modifier is stored
    /// as empty.
    /// </summary>
    internal readonly struct AeryCourseResult
    {
        public AeryCourseResult(bool cleared, int stageReached, ProjectQuint.Core.Course.CourseProgress progress, AeryCourseTrophy trophy, string modifier)
        {
            Cleared = cleared;
            StageReached = stageReached;
            Progress = progress;
            Trophy = trophy;
            Modifier = modifier ?? string.Empty;
        }

        public bool Cleared { get; }
        public int StageReached { get; }
        public ProjectQuint.Core.Course.CourseProgress Progress { get; }
        public AeryCourseTrophy Trophy { get; }
        public string Modifier { get; }
    }

    /// <summary>
    /// Load and Record hand off to the shared CourseRecordRepository; Merge holds the rules for
    /// folding a result into a record.
    /// </summary>
    internal static class AeryCourseRecordStore
    {
        private const string PreferencePrefix = "ProjectQuint.AeryCourseRecordV3.";

        public static AeryCourseRecord Load(AeryCourseDefinition course)
        {
            return ProjectQuint.Persistence.CourseRecordRepository.Shared.Load(course);
        }

        public static AeryCourseRecord Record(AeryCourseDefinition course, AeryCourseResult result)
        {
            return ProjectQuint.Persistence.CourseRecordRepository.Shared.Record(course, result);
        }

        /// <summary>
        /// Creates a record when given null, and upgrades its score format first so a BestScore
        /// from another format is cleared before the comparison. Stored counters are clamped at
        /// zero before each increment.
        /// </summary>
        internal static AeryCourseRecord Merge(AeryCourseRecord record, AeryCourseResult result)
        {
            record = record ?? new AeryCourseRecord();
            NormalizeScoreFormat(record);
            bool firstRecord = !record.HasRecord;
            record.HasRecord = true;
            record.PlayCount = Math.Max(0, record.PlayCount) + 1;
            record.BestStageReached = Math.Max(record.BestStageReached, Math.Max(0, result.StageReached));
            record.BestScore = Math.Max(record.BestScore, result.Progress.Score);
            record.BestAccuracyPercent = Math.Max(record.BestAccuracyPercent, result.Progress.AccuracyPercent);
            record.BestExScore = Math.Max(record.BestExScore, result.Progress.ExScore);
            record.BestExScoreRate = Math.Max(record.BestExScoreRate, result.Progress.ExScoreRate);
            record.BestMaxCombo = Math.Max(record.BestMaxCombo, result.Progress.MaxCombo);
            // A lower miss rate is better and the field defaults to 0, so the first play sets it
            // unconditionally; otherwise no later play could beat the default.
            if (firstRecord || result.Progress.MissRate < record.BestMissRate)
                record.BestMissRate = result.Progress.MissRate;
            if (result.Cleared)
            {
                record.Cleared = true;
                record.ClearCount = Math.Max(0, record.ClearCount) + 1;
            }
            // Only a strictly higher rank replaces the stored trophy; a null trophy counts as rank
            // 0.
            if ((result.Trophy?.Rank ?? 0) > record.BestTrophyRank)
            {
                record.BestTrophyRank = result.Trophy.Rank;
                record.BestTrophyName = result.Trophy.DisplayName;
            }
            record.LastModifier = result.Modifier;
            return record;
        }

        /// <summary>
        /// Returns true only when it changed the record, which sets BestScore to 0 and marks format
        /// 2; null records and those already at 2 are left alone.
        /// </summary>
        internal static bool NormalizeScoreFormat(AeryCourseRecord record)
        {
            if (record == null || record.ScoreFormatVersion == 2)
                return false;
            record.BestScore = 0;
            record.ScoreFormatVersion = 2;
            return true;
        }

        /// <summary>
        /// The key is the prefix constant followed by the suffix the repository builds for the
        /// course.
        /// </summary>
        internal static string BuildPreferenceKey(AeryCourseDefinition course)
        {
            return PreferencePrefix + ProjectQuint.Persistence.CourseRecordRepository.BuildLegacySuffix(course);
        }

    }
}
