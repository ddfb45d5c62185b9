/*
 * Describes where a gameplay frame's source coordinates land on screen: a source size, a crop of
 * it and a target rect, joined by one scale factor. CreateOptionsLeftFrame shrinks a full
 * 1920x1080 left-gear layout into a fixed pane. CreateOptionsActualLeftGear crops to the gear at
 * real screen size with no scaling. TransformSourceRect then maps any source rect into target
 * space.
 */
using ProjectQuint.Settings;
using UnityEngine;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Describes whether a gameplay source frame occupies the full presentation frame
    /// or only the gear surface preserved inside a narrower preview pane.
    /// </summary>
    internal readonly struct GameplayPresentationSurface
    {
        internal const float ReferenceWidth = 1920f;
        internal const float ReferenceHeight = 1080f;

        private GameplayPresentationSurface(
            float sourceWidth,
            float sourceHeight,
            Rect sourceCrop,
            Rect targetRect,
            GameplayHudLayout hud,
            bool useReferenceScreenScaling)
        {
            SourceWidth = sourceWidth;
            SourceHeight = sourceHeight;
            SourceCrop = sourceCrop;
            TargetRect = targetRect;
            Hud = hud;
            // The scale comes from height alone and is applied to both axes. For the options
            // frame, 320.625 / 1080 = 0.296875, so 1920 px of width becomes 570.
            Scale = targetRect.height / sourceCrop.height;
            UseReferenceScreenScaling = useReferenceScreenScaling;
        }

        internal float SourceWidth { get; }
        internal float SourceHeight { get; }
        internal Rect SourceCrop { get; }
        internal Rect TargetRect { get; }
        internal GameplayHudLayout Hud { get; }
        internal float Scale { get; }
        internal bool UseReferenceScreenScaling { get; }

        internal static GameplayPresentationSurface CreateOptionsLeftFrame()
        {
            GameplayHudLayout hud = GameplayHudLayout.Calculate(
                ReferenceWidth,
                ReferenceHeight,
                GameplayGearPosition.Left);

            // Keep the gear's 1920 x 1080 coordinate space but scale the preview down.
            Rect sourceCrop = new Rect(0f, 0f, ReferenceWidth, ReferenceHeight);
            // This height keeps the 16:9 aspect inside the 570 px wide pane: 570 * 1080 / 1920 =
            // 320.625.
            float targetHeight = 320.625f;
            return new GameplayPresentationSurface(
                ReferenceWidth,
                ReferenceHeight,
                sourceCrop,
                new Rect(80f, 230f, 570f, targetHeight),
                hud,
                useReferenceScreenScaling: true);
        }

        internal static GameplayPresentationSurface CreateOptionsActualLeftGear(float screenWidth, float screenHeight)
        {
            // The sizes are clamped to at least 1 before the HUD layout is calculated.
            screenWidth = Mathf.Max(1f, screenWidth);
            screenHeight = Mathf.Max(1f, screenHeight);
            GameplayHudLayout hud = GameplayHudLayout.Calculate(
                screenWidth,
                screenHeight,
                GameplayGearPosition.Left);
            // The crop covers the gear plus its 5 px frame on each side, clamped to the screen
            // edges. Crop and target are the same rect, so Scale is 1 and TransformSourceRect
            // returns rects unchanged.
            Rect frame = new Rect(
                Mathf.Max(0f, hud.Gear.x - 5f),
                0f,
                Mathf.Min(screenWidth, hud.Gear.xMax + 5f) - Mathf.Max(0f, hud.Gear.x - 5f),
                screenHeight);
            return new GameplayPresentationSurface(
                screenWidth,
                screenHeight,
                frame,
                frame,
                hud,
                useReferenceScreenScaling: false);
        }

        /// <summary>
        /// Shifts a source rect by the crop origin, scales it and places it at the target origin.
        /// Example with the options frame: source x 960 gives 80 + 960 * 0.296875 = 365.
        /// </summary>
        internal Rect TransformSourceRect(Rect sourceRect)
        {
            return new Rect(
                TargetRect.x + (sourceRect.x - SourceCrop.x) * Scale,
                TargetRect.y + (sourceRect.y - SourceCrop.y) * Scale,
                sourceRect.width * Scale,
                sourceRect.height * Scale);
        }
    }
}
