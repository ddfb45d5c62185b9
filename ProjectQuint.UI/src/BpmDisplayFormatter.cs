/*
 * Turns a chart's three tempo inputs into one header string: a single BPM or a min–max range.
 * Missing or unusable inputs fall back on each other, and a dash is shown when none is usable.
 */
using System.Globalization;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    internal static class BpmDisplayFormatter
    {
        public static string Format(double initialTempo, double minimumTempo, double maximumTempo)
        {
            // Example: Format(150, NaN, 180) keeps 150 as primary, the minimum falls back to it,
            // and the result is "BPM 150–180". With all three inputs at zero or below, nothing is
            // valid and the dash text is returned.
            double primary = IsValid(initialTempo) ? initialTempo : 0d;
            double minimum = IsValid(minimumTempo) ? minimumTempo : primary;
            double maximum = IsValid(maximumTempo) ? maximumTempo : primary;
            if (!IsValid(minimum) && IsValid(maximum))
            {
                minimum = maximum;
            }

            if (!IsValid(maximum) && IsValid(minimum))
            {
                maximum = minimum;
            }

            if (!IsValid(minimum) || !IsValid(maximum))
            {
                return "BPM —";
            }

            if (minimum > maximum)
            {
                double swap = minimum;
                minimum = maximum;
                maximum = swap;
            }

            string minimumText = FormatValue(minimum);
            string maximumText = FormatValue(maximum);
            // Compared as formatted text, so values that match to two decimals, such as 120.001
            // and 120.004, show as one tempo.
            if (!string.Equals(minimumText, maximumText, System.StringComparison.Ordinal))
            {
                return $"BPM {minimumText}–{maximumText}";
            }

            return $"BPM {minimumText}";
        }

        private static bool IsValid(double value)
        {
            return value > 0d &&
                !double.IsNaN(value) &&
                !double.IsInfinity(value);
        }

        private static string FormatValue(double value)
        {
            // Invariant culture keeps the dot separator, and "0.##" drops trailing zeros: 150
            // prints "150" and 128.5 prints "128.5".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
