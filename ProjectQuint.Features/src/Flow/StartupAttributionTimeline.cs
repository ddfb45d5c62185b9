/*
 * Opacity rises along a smoothstep over 0.35 s and stays at 1 until 2.15 s. It then falls along a
 * smoothstep to 0 at 2.6 s.
 */
using System;

namespace ProjectQuint.Features.Flow
{
    // Deterministic opacity curve for the startup attribution screen, computed
    // from elapsed time only.
    internal static class StartupAttributionTimeline
    {
        public const double FadeInSeconds = 0.35d;
        public const double HoldSeconds = 1.8d;
        public const double FadeOutSeconds = 0.45d;
        /// <summary>
        /// Equals FadeInSeconds + HoldSeconds + FadeOutSeconds (0.35 + 1.8 + 0.45).
        /// </summary>
        public const double DurationSeconds = 2.6d;

        public static bool IsComplete(double elapsedSeconds) =>
            elapsedSeconds >= DurationSeconds;

        /// <summary>
        /// Negative time is treated as 0. Example: 2.375 s gives (0.225 / 0.45) = 0.5, which
        /// smoothsteps to 0.5, so the opacity is 0.5.
        /// </summary>
        public static float OpacityAt(double elapsedSeconds)
        {
            double elapsed = Math.Max(0, elapsedSeconds);
            if (elapsed < FadeInSeconds)
                return SmoothStep((float)(elapsed / FadeInSeconds));

            // Fade in for 0.35 s, hold 1.8 s, then fade out for 0.45 s.
            const double fadeOutStart = 2.15d;
            if (elapsed <= fadeOutStart)
                return 1f;
            if (elapsed >= DurationSeconds)
                return 0f;

            return 1f - SmoothStep((float)((elapsed - fadeOutStart) / FadeOutSeconds));
        }

        /// <summary>
        /// Computes 3t² − 2t³ on t clamped to 0..1; for example 0.25 gives 0.15625.
        /// </summary>
        private static float SmoothStep(float value)
        {
            float clamped = Math.Max(0f, Math.Min(1f, value));
            return clamped * clamped * (3f - 2f * clamped);
        }
    }
}
