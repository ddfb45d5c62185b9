/*
 * Turns raw play state (loading counts, option settings, judgement totals, gauge, saved records,
 * course progress) into immutable display models for the session screens. Each model has a static
 * Create factory that replaces nulls and blanks with defaults and formats every value into a
 * ready-to-draw label. A private constructor then only stores the results. The results model also
 * compares this play against the previous record. It does so only when the record was saved and
 * the play was not auto play, and it scales its headline numbers by an elapsed-time progress value
 * so they count up. Menu selections pass through SessionScreensPresenter.NormalizeSelection before
 * they are stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Course;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Progression;
using ProjectQuint.Infrastructure;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using UnityEngine;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Progress for the loading screen. It shows a percentage and a count only when a positive
    /// total is known, and placeholder text otherwise.
    /// </summary>
    internal readonly struct LoadingSessionScreenModel
    {
        private LoadingSessionScreenModel(string title, string detail, int current, int total, double elapsedSeconds)
        {
            Title = title;
            Detail = detail;
            Current = current;
            Total = total;
            ElapsedSeconds = elapsedSeconds;
        }
        public string Title { get; }
        public string Detail { get; }
        public int Current { get; }
        public int Total { get; }
        public double ElapsedSeconds { get; }
        /// <summary>
        /// Every derived label branches on this, so a zero total never reaches the division in
        /// Progress.
        /// </summary>
        public bool IsDeterminate => Total > 0;
        /// <summary>
        /// For example, current 50 and total 200 give 0.25. The clamp caps a current beyond the
        /// total at 1.
        /// </summary>
        public float Progress => IsDeterminate ? Mathf.Clamp01((float)Current / Total) : 0f;
        /// <summary>
        /// The value is rounded and zero-padded to three digits, so 0.25 gives "025%" and 1 gives
        /// "100%".
        /// </summary>
        public string PercentLabel => IsDeterminate ? $"{Mathf.RoundToInt(Progress * 100f):000}%" : "...";
        public string CountLabel => IsDeterminate ? $"{Current:N0} / {Total:N0}" : "PREPARING RESOURCES";
        /// <summary>
        /// Blank text falls back to defaults and other text is trimmed. Negative counts and times
        /// clamp to zero, so a negative total also produces the indeterminate state.
        /// </summary>
        public static LoadingSessionScreenModel Create(string title, string detail, int current, int total, double elapsedSeconds) =>
            new LoadingSessionScreenModel(
                string.IsNullOrWhiteSpace(title) ? "PREPARING CHART" : title.Trim(),
                string.IsNullOrWhiteSpace(detail) ? "Preparing timeline" : detail.Trim(),
                Math.Max(0, current),
                Math.Max(0, total),
                Math.Max(0d, elapsedSeconds));
    }

    /// <summary>
    /// Labels for the in-session quick options list, one preformatted string per row, plus the
    /// highlighted row.
    /// </summary>
    internal readonly struct QuickOptionsSessionScreenModel
    {
        private QuickOptionsSessionScreenModel(
            string playMode,
            string autoScratch,
            string gearPosition,
            string noteSpeed,
            string gauge,
            string gaugeFallback,
            string pattern,
            string colorSkin,
            string noteSkin,
            string longNote,
            string bgaLayout,
            string laneSeparators,
            string timingMeter,
            int selectedRow)
        {
            PlayMode = playMode;
            AutoScratch = autoScratch;
            GearPosition = gearPosition;
            NoteSpeed = noteSpeed;
            Gauge = gauge;
            GaugeFallback = gaugeFallback;
            Pattern = pattern;
            ColorSkin = colorSkin;
            NoteSkin = noteSkin;
            LongNote = longNote;
            BgaLayout = bgaLayout;
            LaneSeparators = laneSeparators;
            TimingMeter = timingMeter;
            SelectedRow = selectedRow;
        }
        public string PlayMode { get; }
        public string AutoScratch { get; }
        public string GearPosition { get; }
        public string NoteSpeed { get; }
        public string Gauge { get; }
        public string GaugeFallback { get; }
        public string Pattern { get; }
        public string ColorSkin { get; }
        public string NoteSkin { get; }
        public string LongNote { get; }
        public string BgaLayout { get; }
        public string LaneSeparators { get; }
        public string TimingMeter { get; }
        public int SelectedRow { get; }

        /// <summary>
        /// The row order differs from the constructor order: AutoScratch sits in the default arm.
        /// Row 12, and any index outside 0–11, including negative ones, returns the auto scratch
        /// label.
        /// </summary>
        public string ValueAt(int row) =>
            row switch
            {
                0 => PlayMode,
                1 => GearPosition,
                2 => NoteSpeed,
                3 => Gauge,
                4 => GaugeFallback,
                5 => Pattern,
                6 => ColorSkin,
                7 => NoteSkin,
                8 => LongNote,
                9 => BgaLayout,
                10 => LaneSeparators,
                11 => TimingMeter,
                _ => AutoScratch
            };

        /// <summary>
        /// Booleans become "ON"/"OFF". Each two-valued enum is tested against one member, and every
        /// other value gets the other label. Note speed shows one decimal, so 3.46 gives "3.5".
        /// autoScratchEnabled comes last here with a default of false, but it is passed second to
        /// the constructor.
        /// </summary>
        public static QuickOptionsSessionScreenModel Create(
            bool autoPlayEnabled, GameplayGearPosition gearPosition, float noteSpeed,
            GaugeMode gaugeType, bool gaugeFallbackEnabled, LaneModifier laneModifier,
            GameplaySkin gameplaySkin, GameplayNoteSkin noteSkin,
            LongNoteVisualStyle longNoteStyle, BgaDisplayMode bgaDisplayMode,
            bool laneSeparatorsEnabled, bool timingMeterEnabled, int selectedRow,
            bool autoScratchEnabled = false) =>
            new QuickOptionsSessionScreenModel(
                autoPlayEnabled ? "AUTO" : "MANUAL",
                autoScratchEnabled ? "ON" : "OFF", gearPosition.ToString().ToUpperInvariant(),
                noteSpeed.ToString("0.0"),
                GaugeModeText.Format(gaugeType),
                gaugeFallbackEnabled ? "ON" : "OFF",
                laneModifier == LaneModifier.Off ? "OFF" : laneModifier.ToString().ToUpperInvariant(),
                gameplaySkin == GameplaySkin.IceBlue ? "ICE BLUE" : "ROSE",
                noteSkin == GameplayNoteSkin.Circle ? "CIRCLE" : "BAR",
                longNoteStyle == LongNoteVisualStyle.Full ? "FULL" : "THIN",
                bgaDisplayMode == BgaDisplayMode.Cinema ? "CINEMA" : "FULL",
                laneSeparatorsEnabled ? "ON" : "OFF",
                timingMeterEnabled ? "ON" : "OFF",
                SessionScreensPresenter.NormalizeSelection(selectedRow, ProjectQuintPresentation.QuickOptionRowCount));
    }

    /// <summary>
    /// Everything the single-play results screen draws: headline figures, per-judgement counts with
    /// deltas against the saved best, timing and gauge lines, personal-best and rating panels, and
    /// status lines about saving.
    /// </summary>
    internal readonly struct ResultsSessionScreenModel
    {
        private ResultsSessionScreenModel(
            string playedAt,
            string keyMode,
            string player,
            string state,
            string rank,
            string title,
            string artist,
            string difficulty,
            string chartFacts,
            string score,
            string scoreBaseline,
            string accuracy,
            string maxCombo,
            string pure,
            string playRating,
            DaylightMetricDeltaContent scoreMetric,
            DaylightMetricDeltaContent accuracyMetric,
            DaylightMetricDeltaContent comboMetric,
            DaylightMetricDeltaContent pureMetric,
            string kool,
            string cool,
            string good,
            string miss,
            DaylightMetricDeltaContent koolMetric,
            DaylightMetricDeltaContent coolMetric,
            DaylightMetricDeltaContent goodMetric,
            DaylightMetricDeltaContent missMetric,
            int koolCount,
            int coolCount,
            int goodCount,
            int missCount,
            string fast,
            string late,
            string averageTiming,
            string timing,
            string gauge,
            float gaugePercent,
            string personalBestTitle,
            string bestScore,
            string scoreDelta,
            string bestAccuracy,
            string accuracyDelta,
            string bestRating,
            string ratingDelta,
            string previousRating,
            string currentRating,
            string recordStatus,
            string profileStatus,
            string ratingStatus,
            string saveError,
            IReadOnlyList<int> timingHistogram,
            double timingWindowMilliseconds,
            double perfectTimingWindowMilliseconds,
            Texture thumbnail,
            int selectedAction,
            float reveal)
        {
            PlayedAt = playedAt;
            KeyMode = keyMode;
            Player = player;
            State = state;
            Rank = rank;
            Title = title;
            Artist = artist;
            Difficulty = difficulty;
            ChartFacts = chartFacts;
            Score = score;
            ScoreBaseline = scoreBaseline;
            Accuracy = accuracy;
            MaxCombo = maxCombo;
            Pure = pure;
            PlayRating = playRating;
            ScoreMetric = scoreMetric;
            AccuracyMetric = accuracyMetric;
            ComboMetric = comboMetric;
            PureMetric = pureMetric;
            Kool = kool;
            Cool = cool;
            Good = good;
            Miss = miss;
            KoolMetric = koolMetric;
            CoolMetric = coolMetric;
            GoodMetric = goodMetric;
            MissMetric = missMetric;
            KoolCount = koolCount;
            CoolCount = coolCount;
            GoodCount = goodCount;
            MissCount = missCount;
            Fast = fast;
            Late = late;
            AverageTiming = averageTiming;
            Timing = timing;
            Gauge = gauge;
            GaugePercent = gaugePercent;
            PersonalBestTitle = personalBestTitle;
            BestScore = bestScore;
            ScoreDelta = scoreDelta;
            BestAccuracy = bestAccuracy;
            AccuracyDelta = accuracyDelta;
            BestRating = bestRating;
            RatingDelta = ratingDelta;
            PreviousRating = previousRating;
            CurrentRating = currentRating;
            RecordStatus = recordStatus;
            ProfileStatus = profileStatus;
            RatingStatus = ratingStatus;
            SaveError = saveError;
            TimingHistogram = timingHistogram;
            TimingWindowMilliseconds = timingWindowMilliseconds;
            PerfectTimingWindowMilliseconds = perfectTimingWindowMilliseconds;
            Thumbnail = thumbnail;
            SelectedAction = selectedAction;
            Reveal = reveal;
        }
        public string PlayedAt { get; }
        public string KeyMode { get; }
        public string Player { get; }
        public string State { get; }
        public string Rank { get; }
        public string Title { get; }
        public string Artist { get; }
        public string Difficulty { get; }
        public string ChartFacts { get; }
        public string Score { get; }
        public string ScoreBaseline { get; }
        public string Accuracy { get; }
        public string MaxCombo { get; }
        public string Pure { get; }
        public string PlayRating { get; }
        public DaylightMetricDeltaContent ScoreMetric { get; }
        public DaylightMetricDeltaContent AccuracyMetric { get; }
        public DaylightMetricDeltaContent ComboMetric { get; }
        public DaylightMetricDeltaContent PureMetric { get; }
        public string Kool { get; }
        public string Cool { get; }
        public string Good { get; }
        public string Miss { get; }
        public DaylightMetricDeltaContent KoolMetric { get; }
        public DaylightMetricDeltaContent CoolMetric { get; }
        public DaylightMetricDeltaContent GoodMetric { get; }
        public DaylightMetricDeltaContent MissMetric { get; }
        public int KoolCount { get; }
        public int CoolCount { get; }
        public int GoodCount { get; }
        public int MissCount { get; }
        public string Fast { get; }
        public string Late { get; }
        public string AverageTiming { get; }
        public string Timing { get; }
        public string Gauge { get; }
        public float GaugePercent { get; }
        public string PersonalBestTitle { get; }
        public string BestScore { get; }
        public string ScoreDelta { get; }
        public string BestAccuracy { get; }
        public string AccuracyDelta { get; }
        public string BestRating { get; }
        public string RatingDelta { get; }
        public string PreviousRating { get; }
        public string CurrentRating { get; }
        public string RecordStatus { get; }
        public string ProfileStatus { get; }
        public string RatingStatus { get; }
        public string SaveError { get; }
        public IReadOnlyList<int> TimingHistogram { get; }
        public double TimingWindowMilliseconds { get; }
        public double PerfectTimingWindowMilliseconds { get; }
        public Texture Thumbnail { get; }
        public int SelectedAction { get; }
        public float Reveal { get; }

        public static ResultsSessionScreenModel Create(
            PlayableChart chart,
            RhythmJudgementEngine judgement,
            PlayGauge gauge,
            bool cleared,
            bool autoPlay,
            Texture thumbnail,
            SongPlayRecord previousRecord,
            ProfileProgressUpdate profileUpdate,
            RatingUpdate ratingUpdate,
            string recordSaveError,
            long playedUtcTicks,
            string player,
            int selectedAction,
            double elapsedSeconds,
            bool autoScratch = false)
        {
            // Every read of chart, judgement and gauge is null-conditional with a zero default, so
            // a model can still be built when any of them is null.
            var metadata = chart?.Metadata;
            // Count-up progress used to scale the headline score, accuracy, combo and pure labels.
            // It is separate from the reveal value stored in Reveal.
            float reveal = ProjectQuintPresentation.CalculateResultCountUpProgress(elapsedSeconds);
            int score = judgement?.Score ?? 0;
            double accuracy = judgement?.AccuracyPercent ?? 0;
            int maxCombo = judgement?.MaxCombo ?? 0;
            bool saveFailed = !string.IsNullOrWhiteSpace(recordSaveError);
            bool hasPrevious = previousRecord?.HasRecord == true;
            // Priority: auto play wins, then a cleared auto scratch play, then failure, then the
            // gauge mode. A null gauge gives a null mode, which falls to "NORMAL CLEAR".
            string stateLabel = autoPlay
                ? "AUTO PLAY"
                : autoScratch && cleared
                    ? "AUTO SCRATCH CLEAR"
                    : !cleared
                        ? "FAILED"
                        : gauge?.Mode switch
                        {
                            GaugeMode.Hard => "HARD CLEAR",
                            GaugeMode.ExHard => "EX HARD CLEAR",
                            _ => "NORMAL CLEAR"
                        };
            // A save error overrides everything else. For example, a previous best of 900,000 and
            // a score of 912,345 give "PB 900,000  //  +12,345". An equal score uses the third
            // format section and shows "0".
            string recordStatus = saveFailed
                ? "RECORD NOT SAVED"
                : autoPlay ? "AUTO PLAY  //  RECORD NOT SAVED"
                : !hasPrevious ? "FIRST LOCAL RECORD"
                : $"PB {previousRecord.BestScore:N0}  //  {score - previousRecord.BestScore:+#,0;-#,0;0}";
            // When no XP was applied, the line shows the play count including this play, which is
            // the previous count plus one, or 1 with no record.
            string profileStatus = saveFailed ? "PROFILE UNCHANGED"
                : autoPlay ? "PROFILE XP NOT ELIGIBLE"
                : profileUpdate.Applied
                    ? $"PROFILE XP +{profileUpdate.XpAwarded:N0}  //  LV.{profileUpdate.Current.Level}"
                    : $"PLAY COUNT {Math.Max(0, (previousRecord?.PlayCount ?? 0) + 1):N0}";
            string ratingStatus = saveFailed ? "RATING UNCHANGED"
                : autoPlay ? "RATING NOT ELIGIBLE  //  AUTO PLAY"
                : ratingUpdate.Eligible
                    ? $"PLAY {ratingUpdate.PlayRating:0.000}  //  B30 {ratingUpdate.Current.Value:0.000}  " +
                        $"({ratingUpdate.Delta:+0.000;-0.000;0.000})"
                    : "RATING NOT ELIGIBLE";
            // Charts without a difficulty label show their numeric play level instead, with 0 when
            // metadata is null.
            string difficulty = string.IsNullOrWhiteSpace(metadata?.DifficultyLabel)
                ? $"PLAY LEVEL {metadata?.PlayLevel ?? 0}"
                : metadata.DifficultyLabel;
            // Zero or negative ticks mean the time is unknown. Values above
            // DateTime.MaxValue.Ticks are also rejected, because the DateTime constructor would
            // throw on them. A stored UTC time is shown in local time.
            string played = playedUtcTicks <= 0 || playedUtcTicks > DateTime.MaxValue.Ticks
                ? "CURRENT SESSION"
                : new DateTime(playedUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("yyyy.MM.dd  HH:mm");
            // With no previous record the delta is measured from zero. The labels use it only when
            // a comparison is available.
            int scoreDelta = hasPrevious ? score - previousRecord.BestScore : score;
            double accuracyDelta = hasPrevious ? accuracy - previousRecord.BestAccuracyPercent : accuracy;
            int purePerfect = judgement?.PurePerfectCount ?? 0;
            // A play counts toward records only when the save succeeded and it was not auto play.
            // Comparisons also need an earlier record.
            bool recordValidated = !saveFailed && !autoPlay;
            bool comparisonAvailable = hasPrevious && recordValidated;
            // Per-judgement deltas need the earlier best score to have stored its own judgement
            // breakdown. Without one, the pure, kool, cool, good and miss metrics stay hidden.
            bool breakdownComparable = comparisonAvailable
                && previousRecord.HasBestScoreJudgementBreakdown;
            bool newPersonalBest = Features.Results.GameplayCompletionOutcome.IsNewPersonalBest(
                previousRecord,
                autoPlay,
                saveFailed,
                score,
                accuracy,
                maxCombo);
            // The best shown folds in this play only when it counted. For example, a previous best
            // of 900,000 with a counted 950,000 displays 950,000, while an auto play leaves
            // 900,000.
            bool personalBestKnown = hasPrevious || recordValidated;
            int personalBestScoreDisplay = hasPrevious ? previousRecord.BestScore : 0;
            double personalBestAccuracyDisplay = hasPrevious ? previousRecord.BestAccuracyPercent : 0d;
            if (recordValidated)
            {
                personalBestScoreDisplay = Math.Max(personalBestScoreDisplay, score);
                personalBestAccuracyDisplay = Math.Max(personalBestAccuracyDisplay, accuracy);
            }

            // Only the score metric can append "NEW BEST", and only when it beats the previous
            // best.
            DaylightMetricDeltaContent scoreMetricContent = CreateIntegerMetric(
                score, hasPrevious ? previousRecord.BestScore : 0, comparisonAvailable,
                higherIsBetter: true, appendNewBest: true);
            DaylightMetricDeltaContent accuracyMetricContent = CreateDoubleMetric(
                accuracy, hasPrevious ? previousRecord.BestAccuracyPercent : 0, comparisonAvailable,
                higherIsBetter: true, "0.00", "%");
            DaylightMetricDeltaContent comboMetricContent = CreateIntegerMetric(
                maxCombo, hasPrevious ? previousRecord.BestMaxCombo : 0, comparisonAvailable,
                higherIsBetter: true);
            DaylightMetricDeltaContent pureMetricContent = CreateIntegerMetric(
                purePerfect, hasPrevious ? previousRecord.BestScorePurePerfectCount : 0, breakdownComparable,
                higherIsBetter: true);

            string kool = (judgement?.KoolCount ?? 0).ToString("N0");
            string cool = (judgement?.CoolCount ?? 0).ToString("N0");
            string good = (judgement?.GoodCount ?? 0).ToString("N0");
            string miss = (judgement?.MissCount ?? 0).ToString("N0");
            DaylightMetricDeltaContent koolMetricContent = CreateIntegerMetric(
                judgement?.KoolCount ?? 0, hasPrevious ? previousRecord.BestScoreKoolCount : 0, breakdownComparable,
                higherIsBetter: true);
            // Cool, good and miss use higherIsBetter false, so a lower count than the best score's
            // breakdown shows as an improvement.
            DaylightMetricDeltaContent coolMetricContent = CreateIntegerMetric(
                judgement?.CoolCount ?? 0, hasPrevious ? previousRecord.BestScoreCoolCount : 0, breakdownComparable,
                higherIsBetter: false);
            DaylightMetricDeltaContent goodMetricContent = CreateIntegerMetric(
                judgement?.GoodCount ?? 0, hasPrevious ? previousRecord.BestScoreGoodCount : 0, breakdownComparable,
                higherIsBetter: false);
            DaylightMetricDeltaContent missMetricContent = CreateIntegerMetric(
                judgement?.MissCount ?? 0, hasPrevious ? previousRecord.BestScoreMissCount : 0, breakdownComparable,
                higherIsBetter: false);
            int koolCount = judgement?.KoolCount ?? 0;
            int coolCount = judgement?.CoolCount ?? 0;
            int goodCount = judgement?.GoodCount ?? 0;
            int missCount = judgement?.MissCount ?? 0;
            string fast = (judgement?.FastCount ?? 0).ToString("N0");
            string late = (judgement?.LateCount ?? 0).ToString("N0");
            double averageTimingOffset = judgement?.AverageTimingOffsetMilliseconds ?? 0d;
            // The sign is always shown except at zero: -4.17 gives "-4.2 ms" and 0 gives "0.0 ms".
            string averageTimingLabel = $"{averageTimingOffset:+0.0;-0.0;0.0} ms";
            string timing = $"{averageTimingOffset:+0.0;-0.0;0.0} ms  //  " +
                $"FAST {judgement?.FastCount ?? 0:N0}  //  LATE {judgement?.LateCount ?? 0:N0}";
            // A null gauge reads "NORMAL 0.0%". The percentage used for the bar is clamped to
            // 0–100, although the text is not.
            string gaugeLine = $"{(gauge == null ? "NORMAL" : GaugeModeText.Format(gauge.Mode))}  " +
                $"{gauge?.Value ?? 0:0.0}%";
            float gaugePercent = Mathf.Clamp((float)(gauge?.Value ?? 0), 0f, 100f);
            // "NOT YET" appears when there is nothing to compare against, including a first play
            // that did count.
            string personalBestTitle = newPersonalBest ? "NEW PERSONAL BEST"
                : comparisonAvailable ? "PERSONAL BEST" : "PERSONAL BEST  //  NOT YET";
            string bestScore = personalBestKnown
                ? personalBestScoreDisplay.ToString("N0")
                : "—";
            // With no comparison, a counted play shows "FIRST". An uncounted play, such as a
            // failed save or auto play, shows a dash.
            string bestScoreDelta = comparisonAvailable ? $"{scoreDelta:+#,0;-#,0;0}"
                : recordValidated ? "FIRST" : "—";
            string bestAccuracy = personalBestKnown
                ? $"{personalBestAccuracyDisplay:0.00}%"
                : "—";
            string bestAccuracyDelta = comparisonAvailable ? $"{accuracyDelta:+0.00;-0.00;0.00}%"
                : recordValidated ? "FIRST" : "—";
            // All rating fields show a dash unless the rating update is eligible.
            string bestRating = ratingUpdate.Eligible ? ratingUpdate.Current.Value.ToString("0.000") : "—";
            string ratingDelta = ratingUpdate.Eligible
                ? ratingUpdate.Delta.ToString("+0.000;-0.000;0.000")
                : "—";
            string previousRating = ratingUpdate.Eligible
                ? ratingUpdate.Previous.Value.ToString("0.000")
                : "—";
            string currentRating = ratingUpdate.Eligible
                ? ratingUpdate.Current.Value.ToString("0.000")
                : "—";
            // The key mode defaults to five keys without scratch. Score, accuracy, combo and pure
            // are multiplied by the count-up progress, so a 900,000 score at progress 0.5 shows
            // "450,000". The metric contents carry the full values. The timing window falls back
            // to 150 ms when judgement is null, the perfect window is fixed at 22 ms, and the
            // action selection is normalized over two entries.
            return new ResultsSessionScreenModel(
                played,
                ChartKeyMode.FormatLabel(metadata?.KeyCount ?? 5, metadata?.HasScratch ?? false),
                string.IsNullOrWhiteSpace(player) ? "PLAYER" : player.Trim(),
                stateLabel,
                ProjectQuintPresentation.PerformanceRank(accuracy, score),
                metadata?.Title ?? "UNKNOWN CHART",
                metadata?.Artist ?? string.Empty,
                difficulty,
                $"{BpmDisplayFormatter.Format(metadata?.InitialTempo ?? 0, metadata?.MinimumTempo ?? 0, metadata?.MaximumTempo ?? 0)}  //  NOTES {(chart?.Notes.Count ?? 0):N0}",
                Mathf.RoundToInt(score * reveal).ToString("N0"),
                hasPrevious ? $"BEST {previousRecord.BestScore:N0}" : recordValidated ? "FIRST RECORD" : string.Empty,
                $"{accuracy * reveal:0.00}%",
                Mathf.RoundToInt(maxCombo * reveal).ToString("N0"),
                Mathf.RoundToInt((judgement?.PurePerfectCount ?? 0) * reveal).ToString("N0"),
                ratingUpdate.Eligible ? ratingUpdate.PlayRating.ToString("0.000") : "—",
                scoreMetricContent,
                accuracyMetricContent,
                comboMetricContent,
                pureMetricContent,
                kool,
                cool,
                good,
                miss,
                koolMetricContent,
                coolMetricContent,
                goodMetricContent,
                missMetricContent,
                koolCount,
                coolCount,
                goodCount,
                missCount,
                fast,
                late,
                averageTimingLabel,
                timing,
                gaugeLine,
                gaugePercent,
                personalBestTitle,
                bestScore,
                bestScoreDelta,
                bestAccuracy,
                bestAccuracyDelta,
                bestRating,
                ratingDelta,
                previousRating,
                currentRating,
                recordStatus,
                profileStatus,
                ratingStatus,
                recordSaveError?.Trim() ?? string.Empty,
                judgement?.TimingHistogram ?? Array.Empty<int>(),
                judgement?.TimingWindowSeconds * 1000d ?? 150d,
                22d,
                thumbnail,
                SessionScreensPresenter.NormalizeSelection(selectedAction, 2),
                ProjectQuintPresentation.CalculateResultRevealProgress(elapsedSeconds));
        }

        /// <summary>
        /// Builds one metric cell. With comparison off, the tone is Hidden and the delta text is
        /// empty. Otherwise the delta is value minus previous and its sign is judged by
        /// higherIsBetter. For example, value 3 and previous 5 with higherIsBetter false give delta
        /// -2, shown as "-2" with the Improvement tone. A zero delta is Neutral with no text.
        /// </summary>
        private static DaylightMetricDeltaContent CreateIntegerMetric(
            int value,
            int previous,
            bool comparisonEnabled,
            bool higherIsBetter,
            bool appendNewBest = false)
        {
            if (!comparisonEnabled)
                return new DaylightMetricDeltaContent(value.ToString("N0"), string.Empty, DaylightMetricDeltaTone.Hidden);

            int delta = value - previous;
            bool improved = higherIsBetter ? delta > 0 : delta < 0;
            DaylightMetricDeltaTone tone = delta == 0
                ? DaylightMetricDeltaTone.Neutral
                : improved ? DaylightMetricDeltaTone.Improvement : DaylightMetricDeltaTone.Regression;
            string deltaText = delta == 0 ? string.Empty : delta.ToString("+#,0;-#,0;0");
            if (appendNewBest && improved)
                deltaText += "  NEW BEST";
            return new DaylightMetricDeltaContent(value.ToString("N0"), deltaText, tone);
        }

        /// <summary>
        /// Same rule as the integer version, but any difference within 1e-6 counts as unchanged, so
        /// float noise reads as Neutral. The delta format is built from the given format. For
        /// example, 98.50 against 97.25 with "0.00" and "%" gives "+1.25%".
        /// </summary>
        private static DaylightMetricDeltaContent CreateDoubleMetric(
            double value,
            double previous,
            bool comparisonEnabled,
            bool higherIsBetter,
            string format,
            string suffix)
        {
            if (!comparisonEnabled)
                return new DaylightMetricDeltaContent(
                    value.ToString(format) + suffix,
                    string.Empty,
                    DaylightMetricDeltaTone.Hidden);

            double delta = value - previous;
            const double Epsilon = 0.000001d;
            bool improved = higherIsBetter ? delta > Epsilon : delta < -Epsilon;
            bool stable = Math.Abs(delta) <= Epsilon;
            DaylightMetricDeltaTone tone = stable
                ? DaylightMetricDeltaTone.Neutral
                : improved
                    ? DaylightMetricDeltaTone.Improvement
                    : DaylightMetricDeltaTone.Regression;
            string deltaText = stable
                ? string.Empty
                : delta.ToString("+" + format + ";-" + format + ";0") + suffix;
            return new DaylightMetricDeltaContent(
                value.ToString(format) + suffix,
                deltaText,
                tone);
        }
    }

    /// <summary>
    /// Aggregate results for a finished course: totals across its stages, gauge, trophy and
    /// certification outcome.
    /// </summary>
    internal readonly struct CourseResultsSessionScreenModel
    {
        private CourseResultsSessionScreenModel(string provider, string state, string course, string stages,
            string score, string accuracy, string exScore, string exRate, string breakPoint,
            string maxCombo,
            string gauge, string trophy, string certification,
            string judgements, int selectedAction)
        {
            Provider = provider; State = state; Course = course; Stages = stages;
            Score = score; Accuracy = accuracy; ExScore = exScore; ExRate = exRate; BreakPoint = breakPoint;
            MaxCombo = maxCombo;
            Gauge = gauge; Trophy = trophy; Certification = certification;
            Judgements = judgements; SelectedAction = selectedAction;
        }
        public string Provider { get; }
        public string State { get; }
        public string Course { get; }
        public string Stages { get; }
        public string Score { get; }
        public string Accuracy { get; }
        public string ExScore { get; }
        public string ExRate { get; }
        public string BreakPoint { get; }
        public string MaxCombo { get; }
        public string Gauge { get; }
        public string Trophy { get; }
        public string Certification { get; }
        public string Judgements { get; }
        public int SelectedAction { get; }
        /// <summary>
        /// The provider defaults to "BMSTABLE" and is upper-cased. Underscores in the course name
        /// become spaces. The score is zero-padded to seven digits, so 12345 gives "0012345". The
        /// miss rate defaults to 100 when progress is null, and the gauge text is clamped to 0–100.
        /// A null trophy reads "NO TROPHY" on a pass and "FAILED" otherwise.
        /// </summary>
        public static CourseResultsSessionScreenModel Create(AeryCourseDefinition course, CourseProgress progress,
            double gaugeValue, bool passed, AeryCourseTrophy trophy, bool certificationBadgeEarned,
            int selectedAction) =>
            new CourseResultsSessionScreenModel(
                string.IsNullOrWhiteSpace(course?.ProviderDisplayName) ? "BMSTABLE" : course.ProviderDisplayName.Trim().ToUpperInvariant(),
                passed ? "COURSE CLEAR" : "COURSE FAILED",
                string.IsNullOrWhiteSpace(course?.DisplayName) ? "UNKNOWN COURSE" : course.DisplayName.Replace('_', ' '),
                $"{progress?.StagesPlayed ?? 0}/{course?.StageCount ?? 0} STAGES",
                (progress?.Score ?? 0).ToString("0000000"), $"{progress?.AccuracyPercent ?? 0:0.00}%",
                (progress?.ExScore ?? 0).ToString("N0"),
                $"{progress?.ExScoreRate ?? 0:0.00}%",
                $"{progress?.BreakPointCount ?? 0:N0}  /  {progress?.MissRate ?? 100:0.00}%",
                (progress?.MaxCombo ?? 0).ToString("N0"),
                $"CLASS  {Math.Max(0, Math.Min(100, gaugeValue)):0.0}%",
                trophy == null ? (passed ? "NO TROPHY" : "FAILED") : $"{trophy.DisplayName} TROPHY",
                certificationBadgeEarned ? "NEW CERTIFICATION BADGE EARNED" : "CERTIFICATION UNCHANGED",
                $"KOOL {progress?.KoolCount ?? 0:N0}  //  " +
                $"COOL {progress?.CoolCount ?? 0:N0}  //  " +
                $"GOOD {progress?.GoodCount ?? 0:N0}  //  " +
                $"MISS {progress?.MissCount ?? 0:N0}  //  " +
                $"FAST {progress?.FastCount ?? 0:N0}  //  " +
                $"LATE {progress?.LateCount ?? 0:N0}",
                SessionScreensPresenter.NormalizeSelection(selectedAction, 2));
    }
}
