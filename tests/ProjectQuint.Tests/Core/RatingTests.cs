/*
 * Checks RatingRules directly: how single plays become a thirty-slot best rating, and which
 * difficulty texts parse as chart constants.
 */
using ProjectQuint.Core.Progression;
using Xunit;

namespace ProjectQuint.Tests.Core
{
    public class RatingTests
    {
        [Fact]
        public void Best30RatingKeepsEachChartsBestPlay()
        {
            // Two plays of md5:a leave only the better one. The zero-constant chart and the blank
            // id add nothing to the value or to the filled slots.
            var records = new[]
            {
                new RatingContribution("md5:a", RatingRules.CalculatePlayRating(12.0, 90.0, hardClear: false)),
                new RatingContribution("md5:a", RatingRules.CalculatePlayRating(12.0, 99.5, hardClear: true)),
                new RatingContribution("md5:b", RatingRules.CalculatePlayRating(10.0, 98.5, hardClear: false)),
                new RatingContribution("md5:c", RatingRules.CalculatePlayRating(0.0, 100.0, hardClear: true)),
                new RatingContribution(" ", 5.0),
            };

            var summary = RatingRules.CalculateBest30("insane", "Insane", 7, true, records);

            // 12 * 0.985 + 0.5 hard-clear bonus, plus 10 * 0.95, over thirty slots.
            Assert.Equal((12.32 + 9.5) / 30.0, summary.Value, 9);
            Assert.Equal(2, summary.FilledSlots);
            // The label is built from the display name and key arguments passed in, not from the
            // records.
            Assert.Equal("INSANE 1+7K RATING", summary.ContextLabel);
        }

        /// <summary>
        /// Going by the rows, a trailing plus adds half a level and an LV prefix is accepted. Zero
        /// reads as 0.5. Text with other words, or a negative number, fails and leaves the constant
        /// at zero.
        /// </summary>
        [Theory]
        [InlineData("12+", true, 12.5)]
        [InlineData("LV 11.5", true, 11.5)]
        [InlineData("0", true, 0.5)]
        [InlineData("GIMMICK 12", false, 0.0)]
        [InlineData("-3", false, 0.0)]
        public void ChartConstantIsReadFromDifficultyText(string text, bool parsed, double expected)
        {
            Assert.Equal(parsed, RatingRules.TryParseChartConstant(text, out double constant));
            Assert.Equal(expected, constant, 9);
        }
    }
}
