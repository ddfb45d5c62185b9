/*
 * Decides which completion banners a finished play earns and which text to show. Evaluate derives
 * perfect and full combo from the play's counts and leaves personal-best detection to
 * IsNewPersonalBest; the labels show the strongest banner first and a BEST tag as secondary.
 */
using ProjectQuint.Library;

namespace ProjectQuint.Features.Results
{
    internal readonly struct GameplayCompletionOutcome
    {
        public GameplayCompletionOutcome(
            bool perfect,
            bool fullCombo,
            bool newPersonalBest)
        {
            Perfect = perfect;
            FullCombo = fullCombo;
            NewPersonalBest = newPersonalBest;
        }

        public bool Perfect { get; }

        public bool FullCombo { get; }

        public bool NewPersonalBest { get; }

        public bool HasPresentation =>
            Perfect || FullCombo || NewPersonalBest;

        /// <summary>
        /// Priority is PERFECT, then FULL COMBO, then BEST; empty when nothing was earned.
        /// </summary>
        public string PrimaryLabel =>
            Perfect
                ? "PERFECT"
                : FullCombo
                    ? "FULL COMBO"
                    : NewPersonalBest
                        ? "BEST"
                        : string.Empty;

        /// <summary>
        /// BEST shows here only when another banner outranks it: perfect plus best gives PERFECT
        /// and BEST, best alone gives BEST and an empty secondary.
        /// </summary>
        public string SecondaryLabel =>
            NewPersonalBest && (Perfect || FullCombo) ? "BEST" : string.Empty;

        public static GameplayCompletionOutcome Evaluate(
            SongPlayRecord previousRecord,
            bool cleared,
            bool autoPlay,
            bool saveFailed,
            int score,
            double accuracyPercent,
            int maxCombo,
            int missCount,
            int purePerfectCount,
            int totalScoringUnits)
        {
            // With zero scoring units neither perfect nor full combo is awarded, even though
            // purePerfectCount >= 0 would pass.
            var resultIsValid = totalScoringUnits > 0;
            var perfect = cleared &&
                          resultIsValid &&
                          purePerfectCount >= totalScoringUnits;
            var fullCombo = cleared && resultIsValid && missCount == 0;
            var newPersonalBest = IsNewPersonalBest(
                previousRecord,
                autoPlay,
                saveFailed,
                score,
                accuracyPercent,
                maxCombo);
            return new GameplayCompletionOutcome(
                perfect,
                fullCombo,
                newPersonalBest);
        }

        public static bool IsNewPersonalBest(
            SongPlayRecord previousRecord,
            bool autoPlay,
            bool saveFailed,
            int score,
            double accuracyPercent,
            int maxCombo)
        {
            // Auto play and failed saves never count; without a prior record any other play is a
            // new best.
            if (autoPlay || saveFailed)
                return false;
            if (previousRecord == null || !previousRecord.HasRecord)
                return true;

            // Any one improved metric is enough. The accuracy margin ignores tiny differences:
            // 95.5000005 against a stored 95.5 does not exceed 95.500001, so it is not a new best.
            return score > previousRecord.BestScore ||
                   accuracyPercent > previousRecord.BestAccuracyPercent + 0.000001 ||
                   maxCombo > previousRecord.BestMaxCombo;
        }
    }
}
