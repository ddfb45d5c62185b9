/*
 * Collects pure presentation math and labels used by the UI: panel and logo rectangles derived
 * from screen size, time-based fade, scale and ease curves, rank and label text, and wrap-around
 * index cycling for option menus. Every method is static and reads only its arguments and
 * constants, so results depend only on inputs and calls can happen in any order. The input option
 * rows and the binding indices are mapped in both directions by a matched pair of functions. The
 * three small structs at the end carry finished view data with null strings replaced by empty
 * ones.
 */
using System;
using ProjectQuint.Features.Flow;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using UnityEngine;

namespace ProjectQuint.UI
{
    public static class ProjectQuintPresentation
    {
        public const float DefaultNoteSpeed = 4.3f;
        public const int QuickOptionRowCount = 13;
        public const int OptionsCategoryCount = 6;
        public const string DisplayFontResourcePath = "ProjectQuint/Fonts/Rajdhani-Bold";
        public const string MultilingualFontResourcePath = "ProjectQuint/Fonts/Pretendard-SemiBold";
        public const string FmodLogoResourcePath = "ProjectQuint/Branding/FMODLogoWhite";
        public const string FmodCreditLine = "Audio Engine: FMOD by Firelight Technologies Pty Ltd.";
        public const string TorraVanMarkResourcePath = "ProjectQuint/Branding/TorraVanMark";
        public const string TorraVanWordmark = "TEAM ELVEVEX";

        /// <summary>
        /// Each effect lasts for a fixed time in seconds. When an age falls outside the window [0,
        /// duration), the matching curve returns its resting value.
        /// </summary>
        private const double HitFlashDurationSeconds = 0.24;
        private const double JudgementEffectDurationSeconds = 0.42;
        private const double ComboPulseDurationSeconds = 0.24;
        private const double ComboBreakDurationSeconds = 0.34;
        private const double TimingMarkerDurationSeconds = 2.4;
        private const double TimingLabelFlashDurationSeconds = 0.34;
        private const float JudgementLineHeightRatio = 0.88f;
        /// <summary>
        /// The early colour has the same components as the non-Rose skin accent.
        /// </summary>
        private static readonly Color FastEarlyTimingColor = new Color(0.28f, 0.68f, 1.0f, 1f);
        private static readonly Color LateSlowTimingColor = new Color(1.0f, 0.24f, 0.34f, 1f);
        public static readonly Color ScratchNoteColor = new Color(0.96f, 0.12f, 0.18f, 1f);
        public static readonly Color AutoScratchNoteColor = new Color(0.48f, 0.84f, 0.5f, 1f);

        public static Color SkinAccentColor(GameplaySkin skin) =>
            skin == GameplaySkin.Rose
                ? new Color(1f, 0.30f, 0.52f, 1f)
                : new Color(0.28f, 0.68f, 1f, 1f);

        public static Color TimingDirectionColor(bool isEarly)
        {
            return isEarly ? FastEarlyTimingColor : LateSlowTimingColor;
        }
        public static Color BrokenLongNoteColor => new Color(0.52f, 0.54f, 0.58f, 1f);
        /// <summary>
        /// Inputs are floored (width and height at 1, ratio at 0.01) so the division never uses
        /// zero. Width is the smaller of 72% of the screen width and the clamped height cap, and
        /// height follows from the aspect ratio. For 1920x1080 at ratio 2, the cap is 604.8, so
        /// width is 604.8, height 302.4, centred at x 657.6, y 313.2, with its centre 43% down the
        /// screen.
        /// </summary>
        public static Rect CalculateStartupLogoRect(float screenWidth, float screenHeight, float aspectRatio)
        {
            var safeWidth = Mathf.Max(1f, screenWidth);
            var safeHeight = Mathf.Max(1f, screenHeight);
            var safeRatio = Mathf.Max(0.01f, aspectRatio);
            var maximumHeight = Mathf.Clamp(safeHeight * 0.56f, 360f, 1120f);
            var width = Mathf.Min(
                safeWidth * 0.72f,
                maximumHeight);
            var height = width / safeRatio;
            var centerY = safeHeight * 0.43f;
            return new Rect(
                (safeWidth - width) * 0.5f,
                centerY - (height * 0.5f),
                width,
                height);
        }

        /// <summary>
        /// Returns a square centred horizontally with its top at 18% of the height. For 1920x1080,
        /// side = min(1075.2, clamp(464.4, 260, 720)) = 464.4, at x 727.8, y 194.4.
        /// </summary>
        public static Rect CalculateTorraVanMarkRect(float screenWidth, float screenHeight)
        {
            var safeWidth = Mathf.Max(1f, screenWidth);
            var safeHeight = Mathf.Max(1f, screenHeight);
            var side = Mathf.Min(safeWidth * 0.56f, Mathf.Clamp(safeHeight * 0.43f, 260f, 720f));
            return new Rect((safeWidth - side) * 0.5f, safeHeight * 0.18f, side, side);
        }

        /// <summary>
        /// Any character above 127, that is outside ASCII, needs the multilingual font. Null or
        /// empty text needs none.
        /// </summary>
        public static bool RequiresMultilingualFont(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            for (var index = 0; index < text.Length; index++)
            {
                if (text[index] > 127)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unknown enum values fall back to the label of a sensible default mode.
        /// </summary>
        public static string FrameLimitLabel(FrameLimitMode mode) => mode switch
        {
            FrameLimitMode.Fps60 => "60 FPS",
            FrameLimitMode.Fps144 => "144 FPS",
            FrameLimitMode.Fps240 => "240 FPS",
            FrameLimitMode.Unlimited => "UNLIMITED",
            _ => "144 FPS"
        };

        public static string BgaPlaybackLabel(BgaPlaybackMode mode) => mode switch
        {
            BgaPlaybackMode.Static => "STATIC",
            BgaPlaybackMode.Black => "BLACK",
            _ => "FULL BGA"
        };

        public static string ResolutionLabel(DisplayResolutionMode mode) => mode switch
        {
            DisplayResolutionMode.Hd => "1280 x 720",
            DisplayResolutionMode.FullHd => "1920 x 1080",
            DisplayResolutionMode.QuadHd => "2560 x 1440",
            DisplayResolutionMode.UltraHd4K => "3840 x 2160",
            _ => "1920 x 1080"
        };
        public static string WindowModeLabel(WindowMode mode) =>
            mode == WindowMode.Windowed ? "WINDOWED" : "FULLSCREEN";

        /// <summary>
        /// Checks thresholds from highest to lowest and returns the first band reached. For
        /// example, 96.5 gives "AA", and anything below 70 gives "D".
        /// </summary>
        public static string LibraryRateRank(double accuracyPercent)
        {
            if (accuracyPercent >= 100.0)
            {
                return "MAX";
            }

            if (accuracyPercent >= 99.0)
            {
                return "S";
            }

            if (accuracyPercent >= 97.0)
            {
                return "AAA";
            }

            if (accuracyPercent >= 95.0)
            {
                return "AA";
            }

            if (accuracyPercent >= 90.0)
            {
                return "A";
            }

            if (accuracyPercent >= 80.0)
            {
                return "B";
            }

            if (accuracyPercent >= 70.0)
            {
                return "C";
            }

            return "D";
        }

        /// <summary>
        /// Only a perfect accuracy (100 or more) gives "MAX". Every other rank comes from the score
        /// alone, with thresholds at 990000, 970000, and so on down; 955000 gives "AA".
        /// </summary>
        public static string PerformanceRank(double accuracyPercent, int score)
        {
            if (accuracyPercent >= 100.0)
            {
                return "MAX";
            }

            if (score >= 990000)
            {
                return "S";
            }

            if (score >= 970000)
            {
                return "AAA";
            }

            if (score >= 950000)
            {
                return "AA";
            }

            if (score >= 900000)
            {
                return "A";
            }

            if (score >= 800000)
            {
                return "B";
            }

            if (score >= 700000)
            {
                return "C";
            }

            return "D";
        }

        /// <summary>
        /// Returns the lower bound of the next band from LibraryRateRank. For example, 96.5 gives
        /// 97. Anything at or above 99, including 100, gives 100.
        /// </summary>
        public static double NextLibraryRateTarget(double accuracyPercent)
        {
            if (accuracyPercent < 70.0)
            {
                return 70.0;
            }

            if (accuracyPercent < 80.0)
            {
                return 80.0;
            }

            if (accuracyPercent < 90.0)
            {
                return 90.0;
            }

            if (accuracyPercent < 95.0)
            {
                return 95.0;
            }

            if (accuracyPercent < 97.0)
            {
                return 97.0;
            }

            if (accuracyPercent < 99.0)
            {
                return 99.0;
            }

            return 100.0;
        }

        /// <summary>
        /// The clamped width and height are capped by the screen minus both margins, so margins win
        /// over the minimum size on small screens. At 800x600, marginX is 36 and width becomes
        /// min(760, 728) = 728. At 1920x1080 the panel is 1180x680 at (370, 200).
        /// </summary>
        public static Rect CalculateHomePanelRect(float screenWidth, float screenHeight)
        {
            var marginX = Mathf.Clamp(screenWidth * 0.045f, 32f, 96f);
            var marginY = Mathf.Clamp(screenHeight * 0.065f, 30f, 76f);
            var width = Mathf.Min(
                Mathf.Clamp(screenWidth * 0.70f, 760f, 1180f),
                Mathf.Max(0f, screenWidth - (marginX * 2f)));
            var height = Mathf.Min(
                Mathf.Clamp(screenHeight * 0.67f, 520f, 680f),
                Mathf.Max(0f, screenHeight - (marginY * 2f)));

            return new Rect(
                (screenWidth - width) * 0.5f,
                (screenHeight - height) * 0.5f,
                width,
                height);
        }

        /// <summary>
        /// Same scheme as the home panel, with a larger minimum and maximum size and a tighter
        /// vertical margin.
        /// </summary>
        public static Rect CalculateOptionsPanelRect(float screenWidth, float screenHeight)
        {
            var marginX = Mathf.Clamp(screenWidth * 0.045f, 32f, 96f);
            var marginY = Mathf.Clamp(screenHeight * 0.055f, 28f, 70f);
            var width = Mathf.Min(
                Mathf.Clamp(screenWidth * 0.72f, 820f, 1180f),
                Mathf.Max(0f, screenWidth - (marginX * 2f)));
            var height = Mathf.Min(
                Mathf.Clamp(screenHeight * 0.72f, 620f, 760f),
                Mathf.Max(0f, screenHeight - (marginY * 2f)));

            return new Rect(
                (screenWidth - width) * 0.5f,
                (screenHeight - height) * 0.5f,
                width,
                height);
        }

        /// <summary>
        /// Same scheme again, with the largest size range, sized for the results screen.
        /// </summary>
        public static Rect CalculateResultsPanelRect(float screenWidth, float screenHeight)
        {
            var marginX = Mathf.Clamp(screenWidth * 0.04f, 40f, 90f);
            var marginY = Mathf.Clamp(screenHeight * 0.045f, 30f, 64f);
            var width = Mathf.Min(
                Mathf.Clamp(screenWidth * 0.82f, 1120f, 1540f),
                Mathf.Max(0f, screenWidth - (marginX * 2f)));
            var height = Mathf.Min(
                Mathf.Clamp(screenHeight * 0.78f, 680f, 850f),
                Mathf.Max(0f, screenHeight - (marginY * 2f)));
            return new Rect(
                (screenWidth - width) * 0.5f,
                (screenHeight - height) * 0.5f,
                width,
                height);
        }

        /// <summary>
        /// SmoothStep eases both ends of the 0.34 s ramp. Negative elapsed time clamps to 0.
        /// </summary>
        public static float CalculateResultRevealProgress(double elapsedSeconds)
        {
            const double duration = 0.34;
            var normalized = Mathf.Clamp01((float)(elapsedSeconds / duration));
            return Mathf.SmoothStep(0f, 1f, normalized);
        }

        /// <summary>
        /// Starts 0.10 s after the reveal and runs for 0.85 s. At 0.525 s the normalised time is
        /// 0.5, and the result is 0.5.
        /// </summary>
        public static float CalculateResultCountUpProgress(double elapsedSeconds)
        {
            const double delay = 0.10;
            const double duration = 0.85;
            var normalized = Mathf.Clamp01((float)((elapsedSeconds - delay) / duration));
            return Mathf.SmoothStep(0f, 1f, normalized);
        }
        public static float CalculateLoadingRevealProgress(double elapsedSeconds)
        {
            const double duration = 0.34;
            var normalized = Mathf.Clamp01((float)(elapsedSeconds / duration));
            return Mathf.SmoothStep(0f, 1f, normalized);
        }
        /// <summary>
        /// Starts 0.12 s in and lasts 0.32 s, finishing at 0.44 s, after the 0.34 s loading reveal.
        /// </summary>
        public static float CalculateLoadingAccentProgress(double elapsedSeconds)
        {
            const double delay = 0.12;
            const double duration = 0.32;
            var normalized = Mathf.Clamp01((float)((elapsedSeconds - delay) / duration));
            return Mathf.SmoothStep(0f, 1f, normalized);
        }

        /// <summary>
        /// Divides 4.0 by the effective travel speed that GameSettings derives from the note speed
        /// setting.
        /// </summary>
        public static double CalculateApproachSeconds(float noteSpeed)
        {
            return 4.0 / GameSettings.EffectiveNoteTravelSpeed(noteSpeed);
        }

        /// <summary>
        /// The line sits at 88% of the screen height, so a height of 1080 gives 950.4.
        /// </summary>
        public static float CalculateJudgementLineY(float screenHeight)
        {
            return screenHeight * JudgementLineHeightRatio;
        }

        /// <summary>
        /// The side positions keep a margin of at least 36 px, or 5.5% of the width if that is
        /// larger. For width 1920 and gear 600, Left gives 105.6, Right gives 1214.4 and centre
        /// gives 660. The final clamp keeps the gear on screen, and gives 0 if the gear is wider
        /// than the screen.
        /// </summary>
        public static float CalculateGearX(
            float screenWidth,
            float gearWidth,
            GameplayGearPosition position)
        {
            var scratchEdgeMargin = Mathf.Max(36f, screenWidth * 0.055f);
            var intendedX = position switch
            {
                GameplayGearPosition.Left => scratchEdgeMargin,
                GameplayGearPosition.Right => screenWidth - scratchEdgeMargin - gearWidth,
                _ => (screenWidth - gearWidth) * 0.5f
            };
            return Mathf.Clamp(intendedX, 0f, Mathf.Max(0f, screenWidth - gearWidth));
        }

        /// <summary>
        /// Both failure lamps share the same red. Every lamp not listed falls back to grey.
        /// </summary>
        public static Color ClearLampColor(SongClearLamp lamp)
        {
            return lamp switch
            {
                SongClearLamp.NormalClear => new Color32(38, 190, 233, 255),
                SongClearLamp.HardClear => new Color32(233, 162, 59, 255),
                SongClearLamp.ExHardClear => new Color32(118, 87, 232, 255),
                SongClearLamp.AutoScratchClear => new Color32(122, 214, 128, 255),
                SongClearLamp.Failed => new Color32(230, 83, 101, 255),
                SongClearLamp.NormalFailed => new Color32(230, 83, 101, 255),
                _ => new Color32(168, 177, 194, 255)
            };
        }

        /// <summary>
        /// Quadratic fade from 1 to 0. At 0.12 s of 0.24 s, (1 - 0.5)² = 0.25.
        /// </summary>
        public static float CalculateHitFlashAlpha(double ageSeconds)
        {
            if (ageSeconds < 0.0 || ageSeconds >= HitFlashDurationSeconds)
            {
                return 0f;
            }

            var normalized = 1f - (float)(ageSeconds / HitFlashDurationSeconds);
            return normalized * normalized;
        }

        public static float CalculateJudgementEffectAlpha(double ageSeconds)
        {
            if (ageSeconds < 0.0 || ageSeconds >= JudgementEffectDurationSeconds)
            {
                return 0f;
            }

            var normalized = 1f - (float)(ageSeconds / JudgementEffectDurationSeconds);
            return normalized * normalized;
        }

        /// <summary>
        /// Without a grade, the non-Miss curve is used.
        /// </summary>
        public static float CalculateJudgementEffectScale(double ageSeconds)
            => CalculateJudgementEffectScale(ageSeconds, JudgementGrade.Kool);

        /// <summary>
        /// Adds a decaying overshoot to a scale of 1. Miss starts at 1.08 and fades faster, while
        /// other grades start at 1.28; at 0.1 s a non-Miss grade gives about 1.069. Outside the
        /// window the scale returns to exactly 1.
        /// </summary>
        public static float CalculateJudgementEffectScale(
            double ageSeconds,
            JudgementGrade grade)
        {
            if (ageSeconds < 0.0 || ageSeconds >= JudgementEffectDurationSeconds)
            {
                return 1f;
            }

            var strength = grade == JudgementGrade.Miss ? 0.08f : 0.28f;
            var rate = grade == JudgementGrade.Miss ? 18f : 14f;
            return 1f + strength * Mathf.Exp(-(float)ageSeconds * rate);
        }

        /// <summary>
        /// Cuts off any part of the note below the judgement line and keeps its top. Returns false
        /// with Rect.zero when the width is not positive or the note lies entirely at or below the
        /// line.
        /// </summary>
        internal static bool TryClipNoteRectAtJudgementLine(
            Rect noteRect,
            float judgementLineY,
            out Rect clippedRect)
        {
            var visibleBottom = Mathf.Min(noteRect.yMax, judgementLineY);
            if (noteRect.width <= 0f || visibleBottom <= noteRect.yMin)
            {
                clippedRect = Rect.zero;
                return false;
            }

            clippedRect = new Rect(
                noteRect.x,
                noteRect.yMin,
                noteRect.width,
                visibleBottom - noteRect.yMin);
            return true;
        }

        internal static float ClipNoteScreenYAtJudgementLine(float screenY, float judgementLineY)
            => Mathf.Min(screenY, judgementLineY);

        /// <summary>
        /// Uses 82% of the lane width, kept between 42 and 70. A 60 px lane gives 49.2.
        /// </summary>
        internal static float CalculateCircleNoteDiameter(float laneWidth)
            => Mathf.Clamp(laneWidth * 0.82f, 42f, 70f);

        public static float CalculateComboPulseStrength(double ageSeconds)
        {
            if (ageSeconds < 0.0 || ageSeconds >= ComboPulseDurationSeconds)
            {
                return 0f;
            }

            var normalized = 1f - (float)(ageSeconds / ComboPulseDurationSeconds);
            return normalized * normalized;
        }

        public static float CalculateComboBreakStrength(double ageSeconds)
        {
            if (ageSeconds < 0.0 || ageSeconds >= ComboBreakDurationSeconds)
            {
                return 0f;
            }

            var normalized = 1f - (float)(ageSeconds / ComboBreakDurationSeconds);
            return normalized * normalized;
        }

        /// <summary>
        /// Lays the row out from the right edge: a record column of 18% of the row width
        /// (160..210), then a detail column of 29% (200..340). Title and second line start 120 px
        /// in and fill the gap, but never narrower than 120. For a 1000-wide row at x 0: record at
        /// 820 with width 166, detail at 530 with width 274, and title width 398.
        /// </summary>
        internal static LibrarySongRowLayout CalculateLibrarySongRowLayout(Rect row)
        {
            var recordWidth = Mathf.Clamp(row.width * 0.18f, 160f, 210f);
            var detailWidth = Mathf.Clamp(row.width * 0.29f, 200f, 340f);
            var record = new Rect(
                row.xMax - recordWidth,
                row.y + 7f,
                recordWidth - 14f,
                28f);
            var detail = new Rect(
                row.xMax - recordWidth - detailWidth,
                row.y + 7f,
                detailWidth - 16f,
                28f);
            var leftBoundary = row.x + 120f;
            var titleWidth = Mathf.Max(120f, detail.x - leftBoundary - 12f);
            return new LibrarySongRowLayout(
                new Rect(leftBoundary, row.y + 3f, titleWidth, 26f),
                new Rect(leftBoundary, row.y + 27f, titleWidth, 15f),
                detail,
                record);
        }

        /// <summary>
        /// Fades linearly from 1 down to a floor of 0.18 over 2.4 s, then jumps to 0. At 1.2 s the
        /// result is 0.59.
        /// </summary>
        public static float CalculateTimingMarkerAlpha(double ageSeconds)
        {
            if (ageSeconds < 0.0 || ageSeconds >= TimingMarkerDurationSeconds)
            {
                return 0f;
            }

            var normalized = 1f - (float)(ageSeconds / TimingMarkerDurationSeconds);
            return Mathf.Lerp(0.18f, 1f, normalized);
        }

        public static float CalculateTimingLabelFlashAlpha(double ageSeconds)
        {
            if (ageSeconds < 0.0 || ageSeconds >= TimingLabelFlashDurationSeconds)
            {
                return 0f;
            }

            var normalized = 1f - (float)(ageSeconds / TimingLabelFlashDurationSeconds);
            return normalized * normalized;
        }

        /// <summary>
        /// The negated comparison also treats NaN as no reading and shows the placeholder.
        /// </summary>
        public static string FpsCounterLabel(float framesPerSecond)
        {
            return !(framesPerSecond > 0.01f)
                ? "FPS  --.-"
                : $"FPS  {framesPerSecond:0.0}";
        }

        /// <summary>
        /// Zero, negative, NaN and infinite durations show "--:--". Rounding to whole seconds uses
        /// Math.Round's default to-even mode, so 59.5 becomes 60 and shows "01:00". Minutes are not
        /// split into hours, so 3725 s gives "62:05". Estimated values get a "~" prefix.
        /// </summary>
        internal static string FormatSongDuration(
            double durationSeconds,
            bool estimated)
        {
            if (durationSeconds <= 0.0
                || double.IsNaN(durationSeconds)
                || double.IsInfinity(durationSeconds))
            {
                return "--:--";
            }

            var rounded = Math.Max(
                0,
                (int)Math.Round(durationSeconds));
            var prefix = estimated ? "~" : string.Empty;
            return $"{prefix}{rounded / 60:00}:{rounded % 60:00}";
        }

        /// <summary>
        /// An undefined current value restarts from 0. The double modulo keeps negative steps in
        /// range: from 0 with a delta of -1, ((-1 % 6) + 6) % 6 = 5.
        /// </summary>
        public static OptionsCategory CycleOptionsCategory(OptionsCategory current, int delta)
        {
            var count = OptionsCategoryCount;
            var normalized = System.Enum.IsDefined(typeof(OptionsCategory), current) ? (int)current : 0;
            return (OptionsCategory)(((normalized + delta) % count + count) % count);
        }

        public static string OptionsCategoryLabel(OptionsCategory category) => category switch
        {
            OptionsCategory.Gameplay => "GAMEPLAY",
            OptionsCategory.Input => "INPUT",
            OptionsCategory.Latency => "LATENCY",
            OptionsCategory.Audio => "AUDIO",
            OptionsCategory.Display => "DISPLAY",
            OptionsCategory.Data => "DATA",
            _ => "GAMEPLAY"
        };

        /// <summary>
        /// The Input count depends on the key count, so callers must pass the same key count here
        /// and to the row and binding mappings.
        /// </summary>
        public static int OptionsCategoryRowCount(
            OptionsCategory category,
            int inputKeyCount = 5) => category switch
        {
            OptionsCategory.Gameplay => 2,
            OptionsCategory.Input => InputOptionsRowCount(inputKeyCount),
            OptionsCategory.Latency => 4,
            OptionsCategory.Audio => 7,
            OptionsCategory.Display => 8,
            OptionsCategory.Data => 3,
            _ => 2
        };

        /// <summary>
        /// An out-of-range current row is reset to 0 before stepping. With 8 Input rows, row 7 plus
        /// 1 wraps to 0.
        /// </summary>
        public static int CycleOptionsRow(
            OptionsCategory category,
            int current,
            int delta,
            int inputKeyCount = 5)
        {
            var rows = OptionsCategoryRowCount(category, inputKeyCount);
            if (current < 0 || current >= rows)
            {
                current = 0;
            }

            return ((current + delta) % rows + rows) % rows;
        }

        /// <summary>
        /// An empty list always yields 0, and the current index is clamped before it wraps.
        /// </summary>
        public static int CyclePackCacheSelection(int current, int delta, int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            current = Mathf.Clamp(current, 0, count - 1);
            return ((current + delta) % count + count) % count;
        }

        /// <summary>
        /// One leading row, one row per key, an extra centre auxiliary row only for 5 keys, and a
        /// final scratch row. For 5 keys this gives 1 + 5 + 1 + 1 = 8.
        /// </summary>
        public static int InputOptionsRowCount(int keyCount)
        {
            keyCount = GameSettings.NormalizeInputKeyCount(keyCount);
            return 1 + keyCount + (keyCount == 5 ? 1 : 0) + 1;
        }

        /// <summary>
        /// Rows 1..keyCount map to bindings 0..keyCount-1. With 5 keys, row 6 is the centre
        /// auxiliary binding and the last row is scratch. Any other row, including row 0, returns
        /// -1.
        /// </summary>
        public static int InputBindingForRow(int row, int keyCount)
        {
            keyCount = GameSettings.NormalizeInputKeyCount(keyCount);
            if (row >= 1 && row <= keyCount)
            {
                return row - 1;
            }

            if (keyCount == 5 && row == keyCount + 1)
            {
                return GameSettings.CenterAuxBindingIndex;
            }

            return row == InputOptionsRowCount(keyCount) - 1
                ? GameSettings.ScratchBindingIndex
                : -1;
        }

        /// <summary>
        /// Inverse of InputBindingForRow. Bindings that have no row fall back to row 0.
        /// </summary>
        public static int InputRowForBinding(int binding, int keyCount)
        {
            keyCount = GameSettings.NormalizeInputKeyCount(keyCount);
            if (binding >= 0 && binding < keyCount)
            {
                return binding + 1;
            }

            if (binding == GameSettings.CenterAuxBindingIndex && keyCount == 5)
            {
                return keyCount + 1;
            }

            return binding == GameSettings.ScratchBindingIndex ? InputOptionsRowCount(keyCount) - 1 : 0;
        }

        /// <summary>
        /// Rows start 58 px below the content top and are separated by 8 px gaps. Each row gets an
        /// equal share of the remaining height, capped at the maximum. For a height of 400, 8 rows
        /// and a cap of 40: (342 - 56) / 8 = 35.75, so row 2 starts 145.5 px down.
        /// </summary>
        internal static Rect CalculateVerticalOptionRow(
            Rect contentRect,
            int rowIndex,
            int rowCount,
            float maximumRowHeight)
        {
            if (rowCount <= 0)
            {
                return Rect.zero;
            }

            rowIndex = Mathf.Clamp(rowIndex, 0, rowCount - 1);
            const float contentYOffset = 58f;
            const float rowGap = 8f;
            var availableHeight = Mathf.Max(0f, contentRect.height - contentYOffset);
            var equalHeight = Mathf.Max(
                0f,
                (availableHeight - rowGap * (rowCount - 1)) / rowCount);
            var rowHeight = Mathf.Min(maximumRowHeight, equalHeight);
            return new Rect(
                contentRect.x,
                contentRect.y + contentYOffset + rowIndex * (rowHeight + rowGap),
                contentRect.width,
                rowHeight);
        }
    }

    /// <summary>
    /// Null strings become empty, so the view can read every text property without checks. Visible
    /// is true in every phase except Hidden.
    /// </summary>
    public readonly struct AudioSyncCalibrationViewState
    {
        public AudioSyncCalibrationViewState(
            AudioSyncCalibrationViewPhase phase,
            string deviceName,
            int currentLatencyMilliseconds,
            int progress,
            int progressTotal,
            int recommendedLatencyMilliseconds,
            string stability,
            bool canApply,
            bool keysoundDelayAdvisory,
            string error = "")
        {
            Phase = phase;
            DeviceName = deviceName ?? string.Empty;
            CurrentLatencyMilliseconds = currentLatencyMilliseconds;
            Progress = progress;
            ProgressTotal = progressTotal;
            RecommendedLatencyMilliseconds = recommendedLatencyMilliseconds;
            Stability = stability ?? string.Empty;
            CanApply = canApply;
            KeysoundDelayAdvisory = keysoundDelayAdvisory;
            Error = error ?? string.Empty;
        }

        public AudioSyncCalibrationViewPhase Phase { get; }
        public string DeviceName { get; }
        public int CurrentLatencyMilliseconds { get; }
        public int Progress { get; }
        public int ProgressTotal { get; }
        public int RecommendedLatencyMilliseconds { get; }
        public string Stability { get; }
        public bool CanApply { get; }
        public bool KeysoundDelayAdvisory { get; }
        public string Error { get; }
        public bool Visible => Phase != AudioSyncCalibrationViewPhase.Hidden;
    }

    /// <summary>
    /// Sizes and the created date arrive already formatted as text. Null strings are stored as
    /// empty.
    /// </summary>
    public readonly struct PackCacheUiEntry
    {
        public PackCacheUiEntry(
            string packName,
            bool pinned,
            int objectCount,
            int sharedObjectCount,
            int missingObjectCount,
            string referencedSize,
            string exclusiveSize,
            string createdLabel)
        {
            PackName = packName ?? string.Empty;
            Pinned = pinned;
            ObjectCount = objectCount;
            SharedObjectCount = sharedObjectCount;
            MissingObjectCount = missingObjectCount;
            ReferencedSize = referencedSize ?? string.Empty;
            ExclusiveSize = exclusiveSize ?? string.Empty;
            CreatedLabel = createdLabel ?? string.Empty;
        }

        public string PackName { get; }
        public bool Pinned { get; }
        public int ObjectCount { get; }
        public int SharedObjectCount { get; }
        public int MissingObjectCount { get; }
        public string ReferencedSize { get; }
        public string ExclusiveSize { get; }
        public string CreatedLabel { get; }
    }

    /// <summary>
    /// Holds the four rectangles computed by CalculateLibrarySongRowLayout, in the order it passes
    /// them.
    /// </summary>
    internal readonly struct LibrarySongRowLayout
    {
        public LibrarySongRowLayout(Rect title, Rect genre, Rect artist, Rect record)
        {
            Title = title;
            Genre = genre;
            Artist = artist;
            Record = record;
        }

        public Rect Title { get; }
        public Rect Genre { get; }
        public Rect Artist { get; }
        public Rect Record { get; }
    }
}
