/*
 * Holds the rating and level-progress rules and the value types that report their results.
 * RatingRules reads a chart constant from difficulty text, scales it by an accuracy curve into a
 * play rating, and averages each chart's best rating over 30 fixed slots. ProfileLevelRules
 * defines a quadratic XP curve. ProfileProgressSnapshot derives level and in-level progress from
 * total XP through that curve. The two update types pair the states from before and after a play.
 */
using System; 
using System.Collections.Generic; 
using System.Linq; 
using System.Globalization; 
 
namespace ProjectQuint.Core.Progression 
{ 
    public readonly struct RatingUpdate 
    { 
        public RatingUpdate(bool eligible, double playRating, RatingSummary previous, RatingSummary current) 
        { 
            Eligible = eligible; 
            // A negative play rating is stored as 0. Delta still comes straight from the two
            // summaries and can be negative.
            PlayRating = Math.Max(0, playRating); 
            Previous = previous; 
            Current = current; 
        } 
        public bool Eligible { get; } 
        public double PlayRating { get; } 
        public RatingSummary Previous { get; } 
        public RatingSummary Current { get; } 
        public double Delta { get { return Current.Value - Previous.Value; } } 
    } 
 
    public readonly struct ProfileProgressSnapshot 
    { 
        public ProfileProgressSnapshot(string displayName, long totalXp, int validPlayCount, 
            double activePlaySeconds, string lastRatingProviderId, string lastRatingProviderDisplayName, 
            int lastRatingKeyCount, bool lastRatingHasScratch) 
        { 
            // Inputs are normalised here: a blank name becomes PLAYER, and negative XP, counts and
            // seconds become 0. A blank provider display name falls back to the trimmed id.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "PLAYER" : displayName; 
            TotalXp = Math.Max(0, totalXp); 
            // The level fields are derived from TotalXp, not passed in. For 100 XP, level 2 starts
            // at 70 and level 3 at 180, so XpIntoLevel is 30 of 110 and LevelProgress is about
            // 0.27.
            Level = ProfileLevelRules.LevelForTotalXp(TotalXp); 
            LevelStartXp = ProfileLevelRules.TotalXpForLevel(Level); 
            NextLevelXp = ProfileLevelRules.TotalXpForLevel(Level + 1); 
            ValidPlayCount = Math.Max(0, validPlayCount); 
            ActivePlaySeconds = Math.Max(0, activePlaySeconds); 
            LastRatingProviderId = (lastRatingProviderId ?? string.Empty).Trim(); 
            LastRatingProviderDisplayName = string.IsNullOrWhiteSpace(lastRatingProviderDisplayName) 
                ? LastRatingProviderId : lastRatingProviderDisplayName.Trim(); 
            LastRatingKeyCount = Math.Max(0, lastRatingKeyCount); 
            LastRatingHasScratch = lastRatingHasScratch; 
        } 
        public string DisplayName { get; } 
        public long TotalXp { get; } 
        public int Level { get; } 
        public long LevelStartXp { get; } 
        public long NextLevelXp { get; } 
        public int ValidPlayCount { get; } 
        public double ActivePlaySeconds { get; } 
        public string LastRatingProviderId { get; } 
        public string LastRatingProviderDisplayName { get; } 
        public int LastRatingKeyCount { get; } 
        public bool LastRatingHasScratch { get; } 
        public long XpIntoLevel { get { return TotalXp - LevelStartXp; } } 
        /// <summary>
        /// Kept at 1 or more so that LevelProgress never divides by zero.
        /// </summary>
        public long XpForLevel { get { return Math.Max(1, NextLevelXp - LevelStartXp); } } 
        public double LevelProgress { get { return Math.Max(0, Math.Min(1, (double)XpIntoLevel / XpForLevel)); } } 
    } 
 
    public readonly struct ProfileProgressUpdate 
    { 
        public ProfileProgressUpdate(bool applied, int xpAwarded, ProfileProgressSnapshot previous, 
            ProfileProgressSnapshot current, bool firstPlay, bool firstNormalClear, bool firstHardClear, 
            bool firstFullCombo, bool firstAllPure) 
        { 
            Applied = applied; 
            XpAwarded = Math.Max(0, xpAwarded); 
            Previous = previous; 
            Current = current; 
            FirstPlay = firstPlay; 
            FirstNormalClear = firstNormalClear; 
            FirstHardClear = firstHardClear; 
            FirstFullCombo = firstFullCombo; 
            FirstAllPure = firstAllPure; 
        } 
        public bool Applied { get; } 
        public int XpAwarded { get; } 
        public ProfileProgressSnapshot Previous { get; } 
        public ProfileProgressSnapshot Current { get; } 
        public bool FirstPlay { get; } 
        public bool FirstNormalClear { get; } 
        public bool FirstHardClear { get; } 
        public bool FirstFullCombo { get; } 
        public bool FirstAllPure { get; } 
        public bool LeveledUp { get { return Current.Level > Previous.Level; } } 
    } 
 
    public static class RatingRules 
    { 
        public const int RulesVersion = 5;
        public const int BestCount = 30;
        public const double HardClearBonus = 0.50; 
        public const double MinimumChartConstant = 0.50; 
 
        /// <summary>
        /// Both arrays must keep the same length and ascending order. AccuracyFactor pairs them by
        /// index as the corners of a piecewise linear curve.
        /// </summary>
        private static readonly double[] AccuracyAnchors = { 0, 80, 90, 95, 97, 98, 99, 99.5, 100 }; 
        private static readonly double[] FactorAnchors = { 
            0, 0.30, 0.60, 0.80, 0.88, 0.93, 0.97, 0.985, 1.00 
        }; 
 
        public static double AccuracyFactor(double accuracyPercent) 
        { 
            // Accuracy is clamped to 0..100, then interpolated inside the first segment whose
            // upper anchor reaches it. For example, 96 sits halfway between 95 (0.80) and 97
            // (0.88), giving 0.84, and 40 gives 0.15.
            double accuracy = Math.Max(0, Math.Min(100, accuracyPercent)); 
            for (int index = 1; index < AccuracyAnchors.Length; index++) 
            { 
                if (accuracy <= AccuracyAnchors[index]) 
                { 
                    double lowerAccuracy = AccuracyAnchors[index - 1]; 
                    double upperAccuracy = AccuracyAnchors[index]; 
                    double ratio = upperAccuracy <= lowerAccuracy 
                        ? 0 : (accuracy - lowerAccuracy) / (upperAccuracy - lowerAccuracy); 
                    return FactorAnchors[index - 1] 
                        + (FactorAnchors[index] - FactorAnchors[index - 1]) * ratio; 
                } 
            } 
            return 1; 
        } 
 
        public static double CalculatePlayRating(double chartConstant, double accuracyPercent, bool hardClear) 
        { 
            // A non-positive constant gives 0 even on a hard clear. A constant of 10 at 96% with a
            // hard clear gives 10 times 0.84 plus 0.5, which is 8.9.
            if (chartConstant <= 0) return 0; 
            return chartConstant * AccuracyFactor(accuracyPercent) + (hardClear ? HardClearBonus : 0); 
        } 
 
        public static RatingSummary CalculateBest30(string providerId, string providerDisplayName, 
            int keyCount, bool hasScratch, IEnumerable<RatingContribution> contributions) 
        { 
            // Only the highest rating per chart id counts, and ids are compared ordinally. Blank
            // ids and non-positive ratings are skipped, and a null sequence counts as empty.
            Dictionary<string, double> bestPerChart = new Dictionary<string, double>(StringComparer.Ordinal); 
            foreach (RatingContribution contribution in contributions ?? Array.Empty<RatingContribution>()) 
            { 
                if (string.IsNullOrWhiteSpace(contribution.ChartId) || contribution.PlayRating <= 0) continue; 
                double existing; 
                if (!bestPerChart.TryGetValue(contribution.ChartId, out existing) 
                    || contribution.PlayRating > existing) 
                { 
                    bestPerChart[contribution.ChartId] = contribution.PlayRating; 
                } 
            } 
 
            double[] selected = bestPerChart.Values
                .OrderByDescending(value => value)
                .Take(BestCount)
                .ToArray();
            double sum = selected.Sum(); 
            // Divides by BestCount rather than by the number selected, so fewer than 30 rated
            // charts pull the rating down. Ten charts at 9.0 give 90 / 30 = 3.0.
            double rating = sum / BestCount; 
            return new RatingSummary(providerId, providerDisplayName, keyCount, hasScratch, 
                rating, selected.Length, null, 0); 
        } 
 
        public static string KeyModeLabel(int keyCount, bool hasScratch) 
        { 
            return Charts.ChartKeyMode.FormatLabel(keyCount, hasScratch); 
        } 
 
        public static bool TryResolveChartConstant(string difficultyValue, string difficultyLabel, out double chartConstant) 
        { 
            // A non-blank value is used even if it fails to parse. The label is read only when the
            // value is blank.
            if (!string.IsNullOrWhiteSpace(difficultyValue)) 
                return TryParseChartConstant(difficultyValue, out chartConstant); 
            return TryParseChartConstant(difficultyLabel, out chartConstant); 
        } 
 
        public static bool TryParseChartConstant(string difficultyText, out double chartConstant) 
        { 
            chartConstant = 0; 
            string text = (difficultyText ?? string.Empty).Trim(); 
            if (text.Length == 0) return false; 
            string upper = text.ToUpperInvariant(); 
            // Any text containing one of these words, in any letter case, is treated as unrated.
            if (upper.Contains("GIMMICK") || upper.Contains("SPECIAL") 
                || upper.Contains("DUMMY") || upper.Contains("OLD")) 
            { 
                return false;
            } 
            int end = text.Length; 
            bool hasPlus = false; 
            // A trailing plus is noted and removed, along with any whitespace before it, so "12 +"
            // reads the same as "12+".
            if (end > 0 && text[end - 1] == '+') 
            { 
                hasPlus = true; 
                end--; 
                while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--; 
            } 
            int start = end; 
            bool hasDot = false, hasDigit = false; 
            // Scans backwards over digits and at most one decimal point, so only the number at the
            // end of the text is read, as in "Lv 12".
            while (start > 0) 
            { 
                char current = text[start - 1]; 
                if (char.IsDigit(current)) { hasDigit = true; start--; continue; } 
                if (current == '.' && !hasDot) { hasDot = true; start--; continue; } 
                break; 
            } 
            if (!hasDigit) return false; 
            // A minus sign or a second point just before the number rejects the text, so "-3" and
            // "1.2.3" are both unrated.
            if (start > 0 && (text[start - 1] == '-' || text[start - 1] == '.')) return false; 
            string numeric = text.Substring(start, end - start); 
            if (!double.TryParse(numeric, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out chartConstant) 
                || chartConstant < 0 || double.IsNaN(chartConstant) || double.IsInfinity(chartConstant)) 
            { 
                chartConstant = 0; 
                return false; 
            } 
            // A parsed zero is raised to the 0.5 minimum instead of being rejected.
            if (chartConstant <= 0) chartConstant = MinimumChartConstant; 
            // A plus adds half a level only to whole numbers. "12+" becomes 12.5, while "13.5+"
            // stays 13.5.
            if (hasPlus && Math.Abs(chartConstant - Math.Round(chartConstant)) < 0.000001) 
                chartConstant += 0.5; 
            return true; 
        } 
    } 
 
    public static class ProfileLevelRules 
    { 
        public const int XpRulesVersion = 1; 
        public static long TotalXpForLevel(int level) 
        { 
            // With n = level - 1, the total XP is 20n² + 50n, so levels 1, 2 and 3 start at 0, 70
            // and 180. Levels below 1 count as level 1.
            long n = Math.Max(1, level) - 1L; 
            return 20L * n * n + 50L * n; 
        } 
        public static int NextLevelXp(int level) 
        { 
            // Equals TotalXpForLevel(level + 1) minus TotalXpForLevel(level), which works out to
            // 40 times level plus 30. Checked arithmetic throws on overflow.
            return checked(40 * Math.Max(1, level) + 30); 
        } 
        public static int LevelForTotalXp(long totalXp) 
        { 
            // First doubles high until its threshold exceeds the XP, with a cap near a million. It
            // then binary-searches while keeping TotalXpForLevel(low) at or below the XP. For 100
            // XP, doubling stops at high 4 (threshold 330), and the search narrows to level 2.
            long remaining = Math.Max(0, totalXp); 
            int low = 1; 
            int high = 2; 
            while (TotalXpForLevel(high) <= remaining && high < 1000000) high *= 2; 
            while (low + 1 < high) 
            { 
                int middle = low + (high - low) / 2; 
                if (TotalXpForLevel(middle) <= remaining) low = middle; 
                else high = middle; 
            } 
            return low; 
        } 
        public static int CalculateBaseXp(double activePlaySeconds, int judgedUnits) 
        { 
            // Starts at 20, adds 4 per full 10 seconds and 2 per full 100 judged units, then
            // clamps to 20..100. For example, 125 seconds and 850 units give 20 + 48 + 16 = 84.
            int value = 20 
                + (int)Math.Floor(Math.Max(0, activePlaySeconds) / 10.0) * 4 
                + (Math.Max(0, judgedUnits) / 100) * 2;
            return Math.Max(20, Math.Min(100, value)); 
        } 
    } 
} 
