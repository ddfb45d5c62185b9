/*
 * Computes screen rectangles for the gameplay HUD from the screen size and gear position. The gear
 * column spans the full height, with combo, rate, timing meter, judgement and bottom stats placed
 * inside it. The gauge goes right of the gear when there is room and left otherwise. The judgement
 * counts take a side chosen from the space left.
 */
using UnityEngine;
using ProjectQuint.Settings;

namespace ProjectQuint.UI
{
    internal readonly struct GameplayHudLayout
    {
        private GameplayHudLayout(Rect gear, Rect combo, Rect rate,
            Rect timingMeter, Rect judgement, Rect bottomStats,
            Rect judgementCounts, Rect gaugeGroup,
            float gaugeTrackHeight, bool gaugeOnRight)
        {
            Gear = gear;
            Combo = combo;
            Rate = rate;
            TimingMeter = timingMeter;
            Judgement = judgement;
            BottomStats = bottomStats;
            JudgementCounts = judgementCounts;
            GaugeGroup = gaugeGroup;
            GaugeTrackHeight = gaugeTrackHeight;
            GaugeOnRight = gaugeOnRight;
        }

        public Rect Gear { get; }
        public Rect Combo { get; }
        public Rect Rate { get; }
        public Rect TimingMeter { get; }
        public Rect Judgement { get; }
        public Rect BottomStats { get; }
        public Rect JudgementCounts { get; }
        public Rect GaugeGroup { get; }
        public float GaugeTrackHeight { get; }
        public bool GaugeOnRight { get; }

        public static GameplayHudLayout Calculate(float screenWidth,
            float screenHeight, GameplayGearPosition gearPosition)
        {
            // The gear is 40% of screen height clamped to 340–460, but never wider than 28% of
            // screen width; at 1920×1080 that is min(537.6, 432) = 432.
            float gearWidth = Mathf.Min(screenWidth * 0.28f,
                Mathf.Clamp(screenHeight * 0.40f, 340f, 460f));
            Rect gear = new Rect(ProjectQuintPresentation.CalculateGearX(
                screenWidth, gearWidth, gearPosition), 0f, gearWidth, screenHeight);
            float judgementLineY = ProjectQuintPresentation.CalculateJudgementLineY(screenHeight);
            float comboY = gear.height * 0.43f;
            float gaugeHeight = Mathf.Min(430f, screenHeight * 0.48f);
            // The right side needs 74 px beyond the gear; otherwise the gauge sits 38 px left of
            // the gear.
            bool gaugeOnRight = gear.xMax + 74f <= screenWidth;
            float gaugeX = gaugeOnRight ? gear.xMax + 20f : gear.x - 38f;
            float gaugeCentreY = screenHeight * 0.24f;
            Rect judgementCounts = CalculateJudgementCountsRect(
                screenWidth, screenHeight, gear, gaugeOnRight);
            return new GameplayHudLayout(
                gear,
                new Rect(gear.x + 20f, comboY - 31f, gear.width - 40f, 75f),
                new Rect(gear.x + 34f, comboY - 105f, gear.width - 68f, 52f),
                new Rect(gear.x + 8f, 62f, gear.width - 16f, 160f),
                new Rect(gear.x + 8f, judgementLineY - 174f, gear.width - 16f, 132f),
                new Rect(gear.x + 20f, screenHeight - 42f, gear.width - 40f, 28f),
                judgementCounts,
                new Rect(gaugeX, gaugeCentreY - 48f, 18f, gaugeHeight + 54f),
                gaugeHeight,
                gaugeOnRight);
        }

        private static Rect CalculateJudgementCountsRect(float screenWidth,
            float screenHeight, Rect gear, bool gaugeOnRight)
        {
            // Each side's space keeps 44 px from the gear and 28 px from the screen edge. With the
            // gauge on the right, the counts go left if that side has 360 px, and otherwise to the
            // larger side. With the gauge on the left, they go right if that side has 360 px, and
            // otherwise left.
            float leftSpace = Mathf.Max(0f, gear.x - 44f - 28f);
            float rightSpace = Mathf.Max(0f, screenWidth - gear.xMax - 44f - 28f);
            bool useLeft = gaugeOnRight ? leftSpace >= 360f : rightSpace < 360f;
            if (!useLeft && rightSpace < 360f && leftSpace > rightSpace)
                useLeft = true;
            float availableWidth = useLeft ? leftSpace : rightSpace;
            float width = Mathf.Min(560f, availableWidth);
            // A gear at x 744 and width 432 on a 1920-wide screen leaves 672 px per side. With the
            // gauge on the right, the counts go left, 560 wide at x max(28, 744 − 44 − 560) = 140.
            float x = useLeft
                ? Mathf.Max(28f, gear.x - 44f - width)
                : Mathf.Min(screenWidth - 28f - width, gear.xMax + 44f);
            return new Rect(x, screenHeight - 70f, width, 42f);
        }
    }
}
