/*
 * Opacity rises along a smoothstep over 0.30 s and holds at 1 until 1.50 s. It then falls along a
 * smoothstep to 0 at 1.85 s.
 */
using System;

namespace ProjectQuint.Features.Flow
{
    // Deterministic opacity curve for the brand screen. Like the startup
    // attribution timeline, it depends on elapsed time only.
    internal static class TorraVanBrandingTimeline
    {
        public const double FadeInSeconds = 0.30d;
        public const double HoldSeconds = 1.20d;
        public const double FadeOutSeconds = 0.35d;
        /// <summary>
        /// Equals the sum of the three phase lengths (0.30 + 1.20 + 0.35).
        /// </summary>
        public const double DurationSeconds = 1.85d;

        public static bool IsComplete(double elapsedSeconds) =>
            elapsedSeconds >= DurationSeconds;

        /// <summary>
        /// Negative time is treated as 0. Example: 1.675 s gives (0.175 / 0.35) = 0.5, so the
        /// opacity is 0.5.
        /// </summary>
        public static float OpacityAt(double elapsedSeconds)
        {
            double elapsed = Math.Max(0d, elapsedSeconds);
            if (elapsed < FadeInSeconds)
                return SmoothStep((float)(elapsed / FadeInSeconds));

            // Derived from the constants, so changing the fade-in or hold length moves the
            // fade-out with it.
            const double fadeOutStart = FadeInSeconds + HoldSeconds;
            if (elapsed <= fadeOutStart)
                return 1f;
            if (elapsed >= DurationSeconds)
                return 0f;

            return 1f - SmoothStep((float)((elapsed - fadeOutStart) / FadeOutSeconds));
        }

        /// <summary>
        /// Computes 3t² − 2t³ on t clamped to 0..1, so the curve starts and ends with zero slope.
        /// </summary>
        private static float SmoothStep(float value)
        {
            float clamped = Math.Max(0f, Math.Min(1f, value));
            return clamped * clamped * (3f - 2f * clamped);
        }
    }
}
