/*
 * Two easing choices for Daylight tweens: ease-out cubic or smoothstep.
 */
namespace ProjectQuint.UI
{
    internal enum DaylightTweenEasing
    {
        EaseOutCubic,
        SmoothStep
    }
}
