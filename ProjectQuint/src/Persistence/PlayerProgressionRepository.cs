/*
 * Records finished plays into a per-player progression document stored as JSON, and awards XP and
 * per-chart milestones at most once per event ID. PlayerProgressionRepository loads the document
 * lazily through EnsureLoaded. It then builds an in-memory set of applied event IDs and a chart-ID
 * dictionary whose values are the same milestone objects held in the document's list. Every change
 * is written back as a whole document through Save. Record checks for a duplicate event, updates
 * totals and milestones, and returns snapshots from before and after along with first-time flags.
 * Reload drops the cached state so the next access reads the file again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Progression;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    [Serializable]
    internal sealed class PlayResultEvent
    {
        public const int CurrentRulesVersion = 2;
        public int RulesVersion = CurrentRulesVersion;
        public string EventId = string.Empty;
        public string ChartId = string.Empty;
        public string PackId = string.Empty;
        public string PackDisplayName = string.Empty;
        public string ProviderId = string.Empty;
        public string ProviderDisplayName = string.Empty;
        public string DifficultyLabel = string.Empty;
        public string DifficultyValue = string.Empty;
        public string Title = string.Empty;
        public string Artist = string.Empty;
        public string LaneModifier = string.Empty;
        public string GaugeType = string.Empty;
        public double ChartConstant;
        public int KeyCount;
        public bool HasScratch;
        public bool Completed;
        public bool Cleared;
        public bool HardClear;
        public int ClearLamp;
        public int Score;
        public double AccuracyPercent;
        public int MaxCombo;
        public int KoolCount;
        public int PurePerfectCount;
        public int CoolCount;
        public int GoodCount;
        public int MissCount;
        public int FastCount;
        public int LateCount;
        public int JudgedUnits;
        public int TotalScoringUnits;
        /// <summary>
        /// New events start at 5, which NormalizeRatingRules treats as already current.
        /// </summary>
        public int RatingRulesVersion = 5;
        public int XpRulesVersion = 1;
        public double ActivePlaySeconds;
        public long OccurredUtcTicks;

        /// <summary>
        /// A play counts for rating only if all of these hold: it is cleared, it has a non-blank
        /// provider, its chart constant is positive, it uses 4 to 7 keys, and its lane modifier is
        /// not RANDOM (in any case). For example, a cleared 8-key play is excluded.
        /// </summary>
        public bool RatingEligible => Cleared &&
            !string.IsNullOrWhiteSpace(ProviderId) &&
            ChartConstant > 0d &&
            KeyCount >= 4 &&
            KeyCount <= 7 &&
            !string.Equals(LaneModifier, "RANDOM", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ineligible plays rate 0. Eligible plays delegate to RatingRules with the chart constant,
        /// accuracy and hard-clear flag.
        /// </summary>
        public double PlayRating => RatingEligible
            ? RatingRules.CalculatePlayRating(ChartConstant, AccuracyPercent, HardClear)
            : 0d;

        /// <summary>
        /// For version 5 or later it changes nothing and returns false. Otherwise it re-derives
        /// ChartConstant from the difficulty strings, stamps version 5 and returns true. When
        /// resolution fails the constant becomes 0, which also makes the play rating-ineligible.
        /// </summary>
        public bool NormalizeRatingRules()
        {
            if (RatingRulesVersion >= 5)
                return false;

            ChartConstant = RatingRules.TryResolveChartConstant(
                DifficultyValue,
                DifficultyLabel,
                out double resolvedChartConstant)
                ? resolvedChartConstant
                : 0d;
            RatingRulesVersion = 5;
            return true;
        }
    }

    internal readonly struct PlayCommitOutcome
    {
        public PlayCommitOutcome(ProfileProgressUpdate profile, RatingUpdate rating)
        {
            Profile = profile;
            Rating = rating;
        }

        public ProfileProgressUpdate Profile { get; }
        public RatingUpdate Rating { get; }
    }

    [Serializable]
    internal sealed class PlayerProgressionDocument
    {
        /// <summary>
        /// Loading accepts schema versions 1 through this value. EnsureLoaded replaces any older
        /// document.
        /// </summary>
        public const int CurrentSchemaVersion = 2;
        public int SchemaVersion = CurrentSchemaVersion;
        public string ProfileId = "local-player";
        public string DisplayName = "PLAYER";
        public long CreatedUtcTicks;
        public long LastPlayedUtcTicks;
        public long TotalXp;
        public int ValidPlayCount;
        public double ActivePlaySeconds;
        public int XpRulesVersion = 1;
        public string LastRatingProviderId = string.Empty;
        public string LastRatingProviderDisplayName = string.Empty;
        public int LastRatingKeyCount;
        public bool LastRatingHasScratch;
        public string FeaturedCourseBadgeId = string.Empty;
        /// <summary>
        /// Holds every event ID that Record has taken, including those of invalid plays. This lets
        /// a replayed event be rejected even after a restart.
        /// </summary>
        public List<string> AppliedEventIds = new List<string>();
        /// <summary>
        /// After loading, these entries are the same objects as the repository's milestone
        /// dictionary values. Setting a flag through the dictionary therefore changes what Save
        /// writes.
        /// </summary>
        public List<ProfileChartMilestoneData> ChartMilestones = new List<ProfileChartMilestoneData>();
    }

    /// <summary>
    /// Record only ever turns each flag from false to true.
    /// </summary>
    [Serializable]
    internal sealed class ProfileChartMilestoneData
    {
        public string ChartId = string.Empty;
        public bool Played;
        public bool NormalClear;
        public bool HardClear;
        public bool FullCombo;
        public bool AllPure;
    }

    internal sealed class PlayerProgressionRepository
    {
        /// <summary>
        /// Built on first access with the default path and the Unity warning logger.
        /// </summary>
        private static readonly Lazy<PlayerProgressionRepository> SharedRepository =
            new Lazy<PlayerProgressionRepository>(() => new PlayerProgressionRepository());

        private readonly AtomicJsonFile<PlayerProgressionDocument> _file;
        /// <summary>
        /// These three fields stay null until EnsureLoaded fills them, and Reload sets them back to
        /// null.
        /// </summary>
        private PlayerProgressionDocument _document;
        private HashSet<string> _appliedEvents;
        private Dictionary<string, ProfileChartMilestoneData> _milestones;

        public PlayerProgressionRepository(
            string path = null,
            Action<string> logWarning = null)
        {
            // The validator accepts only non-null documents whose schema version is between 1 and
            // CurrentSchemaVersion and whose two lists are both present. Warnings go to
            // Debug.LogWarning unless a logger is passed in.
            _file = new AtomicJsonFile<PlayerProgressionDocument>(
                path ?? PersistencePaths.PlayerProfile,
                document => document != null
                    && document.SchemaVersion >= 1
                    && document.SchemaVersion <= PlayerProgressionDocument.CurrentSchemaVersion
                    && document.AppliedEventIds != null
                    && document.ChartMilestones != null,
                logWarning ?? (message => Debug.LogWarning(message)));
        }

        public static PlayerProgressionRepository Shared => SharedRepository.Value;

        /// <summary>
        /// Reads nothing by itself; the file is reread on the next access. Every mutation saves at
        /// once, so clearing the cache discards no change.
        /// </summary>
        internal void Reload()
        {
            _document = null;
            _appliedEvents = null;
            _milestones = null;
        }

        public ProfileProgressSnapshot Snapshot()
        {
            EnsureLoaded();
            return ToSnapshot(_document);
        }

        public string FeaturedCourseBadgeId
        {
            get
            {
                EnsureLoaded();
                return _document.FeaturedCourseBadgeId ?? string.Empty;
            }
        }

        /// <summary>
        /// Trims the ID and lowercases it; null becomes empty, which clears the badge. It skips the
        /// save when the value is unchanged.
        /// </summary>
        public void SetFeaturedCourseBadge(string courseId)
        {
            EnsureLoaded();
            string normalized = (courseId ?? string.Empty).Trim().ToLowerInvariant();
            if (string.Equals(_document.FeaturedCourseBadgeId, normalized, StringComparison.Ordinal))
                return;
            _document.FeaturedCourseBadgeId = normalized;
            Save();
        }

        /// <summary>
        /// A duplicate event ID returns an update marked not applied, with zero XP and identical
        /// before and after snapshots, and nothing is saved.
        /// </summary>
        public ProfileProgressUpdate Record(PlayResultEvent playEvent)
        {
            if (playEvent == null)
                throw new ArgumentNullException(nameof(playEvent));
            if (string.IsNullOrWhiteSpace(playEvent.EventId))
                throw new ArgumentException("A play event ID is required.", nameof(playEvent));

            EnsureLoaded();
            ProfileProgressSnapshot before = ToSnapshot(_document);
            if (_appliedEvents.Contains(playEvent.EventId))
            {
                return new ProfileProgressUpdate(
                    false,
                    0,
                    before,
                    before,
                    false,
                    false,
                    false,
                    false,
                    false);
            }

            // The ID is recorded before the validity check, so an invalid play also uses up its
            // event ID and a retry of it is ignored.
            _appliedEvents.Add(playEvent.EventId);
            _document.AppliedEventIds.Add(playEvent.EventId);

            // The && binds tighter than ||. An incomplete play is valid only with at least 30
            // active seconds and at least 20 judged units. For example, 45 s with 25 units counts,
            // while 45 s with 10 units does not.
            bool isValidPlay = playEvent.Completed ||
                playEvent.ActivePlaySeconds >= 30d && playEvent.JudgedUnits >= 20;
            bool firstPlay = false;
            bool firstClear = false;
            bool firstHardClear = false;
            bool firstFullCombo = false;
            bool firstAllPure = false;
            int gainedXp = 0;
            if (isValidPlay)
            {
                _document.ValidPlayCount++;
                // Negative seconds are clamped to 0 for the running total, but the raw value is
                // still passed to CalculateBaseXp.
                _document.ActivePlaySeconds += Math.Max(0d, playEvent.ActivePlaySeconds);
                gainedXp = ProfileLevelRules.CalculateBaseXp(
                    playEvent.ActivePlaySeconds,
                    playEvent.JudgedUnits);
                // This per-play clear bonus is paid on every clear, on top of the one-time
                // milestone bonuses below.
                if (playEvent.Cleared)
                    gainedXp += playEvent.HardClear ? 30 : 20;

                // Normalized the same way EnsureLoaded keys the dictionary, so lookups match after
                // a reload. All plays with a blank or null chart ID share the "" milestone.
                string chartId = (playEvent.ChartId ?? string.Empty)
                    .Trim()
                    .ToLowerInvariant();
                if (!_milestones.TryGetValue(chartId, out ProfileChartMilestoneData milestone))
                {
                    milestone = new ProfileChartMilestoneData { ChartId = chartId };
                    _milestones[chartId] = milestone;
                    _document.ChartMilestones.Add(milestone);
                }

                // Each milestone pays once per chart: first play 20, clear 40, hard clear 60, full
                // combo 80, all pure 120. For example, a first-ever cleared hard clear with no
                // misses, short of all pure, earns base + 30 + 20 + 40 + 60 + 80.
                if (!milestone.Played)
                {
                    milestone.Played = true;
                    firstPlay = true;
                    gainedXp += 20;
                }

                if (playEvent.Cleared && !milestone.NormalClear)
                {
                    milestone.NormalClear = true;
                    firstClear = true;
                    gainedXp += 40;
                }

                // Unlike the other clear milestones, this one tests only HardClear and not
                // Cleared.
                if (playEvent.HardClear && !milestone.HardClear)
                {
                    milestone.HardClear = true;
                    firstHardClear = true;
                    gainedXp += 60;
                }

                // A full combo means a cleared play with zero misses; the other judgment counts
                // are not looked at.
                if (playEvent.Cleared && playEvent.MissCount == 0 && !milestone.FullCombo)
                {
                    milestone.FullCombo = true;
                    firstFullCombo = true;
                    gainedXp += 80;
                }

                // The TotalScoringUnits > 0 guard stops a play with no scoring units from meeting
                // the count comparison with zero perfects.
                if (playEvent.Cleared &&
                    playEvent.TotalScoringUnits > 0 &&
                    playEvent.PurePerfectCount >= playEvent.TotalScoringUnits &&
                    !milestone.AllPure)
                {
                    milestone.AllPure = true;
                    firstAllPure = true;
                    gainedXp += 120;
                }

                _document.TotalXp += gainedXp;
                // When the event carries no timestamp, the current UTC time is used instead.
                _document.LastPlayedUtcTicks = playEvent.OccurredUtcTicks > 0L
                    ? playEvent.OccurredUtcTicks
                    : DateTime.UtcNow.Ticks;
                // The last-rating fields change only on eligible plays. The display name falls
                // back to the provider ID when it is blank.
                if (playEvent.RatingEligible)
                {
                    _document.LastRatingProviderId = playEvent.ProviderId ?? string.Empty;
                    _document.LastRatingProviderDisplayName = string.IsNullOrWhiteSpace(playEvent.ProviderDisplayName)
                        ? _document.LastRatingProviderId
                        : playEvent.ProviderDisplayName;
                    _document.LastRatingKeyCount = playEvent.KeyCount;
                    _document.LastRatingHasScratch = playEvent.HasScratch;
                }
            }

            // The save also runs for invalid plays, so the used-up event ID is persisted.
            Save();
            return new ProfileProgressUpdate(
                true,
                gainedXp,
                before,
                ToSnapshot(_document),
                firstPlay,
                firstClear,
                firstHardClear,
                firstFullCombo,
                firstAllPure);
        }

        /// <summary>
        /// If loading fails, a fresh document is created with the current time as its creation
        /// time. An older-schema document is replaced by a new one that keeps only its profile ID,
        /// display name and creation time. Its XP, counts, applied IDs and milestones are dropped,
        /// and the result is saved immediately.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_document == null)
            {
                if (!_file.TryLoad(out _document, out _))
                {
                    _document = new PlayerProgressionDocument
                    {
                        CreatedUtcTicks = DateTime.UtcNow.Ticks
                    };
                }
                else if (_document.SchemaVersion < PlayerProgressionDocument.CurrentSchemaVersion)
                {
                    _document = new PlayerProgressionDocument
                    {
                        ProfileId = string.IsNullOrWhiteSpace(_document.ProfileId)
                            ? "local-player"
                            : _document.ProfileId,
                        DisplayName = string.IsNullOrWhiteSpace(_document.DisplayName) ? "PLAYER" : _document.DisplayName,
                        CreatedUtcTicks = _document.CreatedUtcTicks > 0L
                            ? _document.CreatedUtcTicks
                            : DateTime.UtcNow.Ticks
                    };
                    Save();
                }

                _document.AppliedEventIds ??= new List<string>();
                _document.ChartMilestones ??= new List<ProfileChartMilestoneData>();
                _document.FeaturedCourseBadgeId ??= string.Empty;
                // Blank IDs are left out of the set but stay in the persisted list.
                _appliedEvents = new HashSet<string>(
                    _document.AppliedEventIds.Where(value => !string.IsNullOrWhiteSpace(value)),
                    StringComparer.Ordinal);
                // Null entries and entries with a blank chart ID are skipped. Entries whose
                // normalized IDs collide collapse to the last one. The skipped and duplicate
                // entries still remain in the saved list.
                _milestones = _document.ChartMilestones
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ChartId))
                    .GroupBy(
                        item => item.ChartId.Trim().ToLowerInvariant(),
                        StringComparer.Ordinal)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Last(),
                        StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Every write stamps the current schema version and XP rules version 1, whatever the
        /// document held before.
        /// </summary>
        private void Save()
        {
            _document.SchemaVersion = PlayerProgressionDocument.CurrentSchemaVersion;
            _document.XpRulesVersion = 1;
            _file.Save(_document);
        }

        /// <summary>
        /// A null document yields a snapshot of zeros, false and null strings.
        /// </summary>
        private static ProfileProgressSnapshot ToSnapshot(PlayerProgressionDocument document)
        {
            return new ProfileProgressSnapshot(
                document?.DisplayName,
                document?.TotalXp ?? 0L,
                document?.ValidPlayCount ?? 0,
                document?.ActivePlaySeconds ?? 0d,
                document?.LastRatingProviderId,
                document?.LastRatingProviderDisplayName,
                document?.LastRatingKeyCount ?? 0,
                document?.LastRatingHasScratch ?? false);
        }
    }
}
