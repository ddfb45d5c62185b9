/*
 * Turns a gauge mode into uppercase display text, spelling ExHard with a space.
 */
using ProjectQuint.Core.Gauge;

namespace ProjectQuint.UI
{
    internal static class GaugeModeText
    {
        public static string Format(GaugeMode mode)
        {
            if (mode == GaugeMode.ExHard)
            {
                return "EX HARD";
            }

            // Every other mode shows its enum name in uppercase.
            return mode.ToString().ToUpperInvariant();
        }
    }
}
