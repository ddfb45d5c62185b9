/*
 * Converts the analyzer's raw feature values to a 0..200 scale, one value per axis. Apply checks
 * that the raw vector came from the matching analyzer version, normalizes all six axes in place
 * and stamps the calibration version. Normalize scales each axis's six thresholds by key count
 * where needed, and Piecewise maps the raw value linearly between consecutive thresholds.
 */
using System;

namespace ProjectQuint.Core.Analysis
{
    public static class ChartFeatureCalibration
    {
        /// <summary>
        /// Changes and returns the same vector; throws unless AnalyzerVersion is 3.
        /// </summary>
        public static ChartFeatureVector Apply(ChartFeatureVector vector)
        {
            if (vector == null) throw new ArgumentNullException(nameof(vector));
            if (vector.AnalyzerVersion != 3)
                throw new InvalidOperationException("Raw chart features were produced by an incompatible analyzer.");

            vector.Notes = Normalize(ChartFeatureAxis.Notes, vector.KeyCount, vector.NotesRaw);
            vector.Peak = Normalize(ChartFeatureAxis.Peak, vector.KeyCount, vector.PeakRaw);
            vector.Chord = Normalize(ChartFeatureAxis.Chord, vector.KeyCount, vector.ChordRaw);
            vector.Long = Normalize(ChartFeatureAxis.Long, vector.KeyCount, vector.LongRaw);
            vector.SofLan = Normalize(ChartFeatureAxis.SofLan, vector.KeyCount, vector.SofLanRaw);
            vector.Tech = Normalize(ChartFeatureAxis.Tech, vector.KeyCount, vector.TechRaw);
            vector.CalibrationVersion = ChartFeatureVector.CurrentCalibrationVersion;
            return vector;
        }

        public static float Normalize(ChartFeatureAxis axis, int keyCount, double rawValue)
        {
            // Zero, negative, NaN and infinite raw values all map to 0.
            if (!(rawValue > 0d) || double.IsNaN(rawValue) || double.IsInfinity(rawValue)) return 0f;
            keyCount = Math.Max(4, Math.Min(7, keyCount));
            // Three key-count scalers: scale for chord and tech, maxScale for notes, and
            // lanePeakScale for peak. At 5 keys all three are 1; at 7 keys they are 1.4, 9/7 and
            // 1.25.
            double scale = keyCount / 5d;
            double maxScale = keyCount == 4 ? 6d / 7d : keyCount == 6 ? 8d / 7d : keyCount == 7 ? 9d / 7d : 1d;
            double lanePeakScale = 1d + 0.125 * (keyCount - 5);
            double value, max, midA, midB, upperA, upperB;
            switch (axis)
            {
                case ChartFeatureAxis.Notes:
                    (value, max, midA, midB, upperA, upperB) = Scale(300d, 600d, 865d, 1065d, 1260d, 1900d, maxScale);
                    break;
                case ChartFeatureAxis.Peak:
                    (value, max, midA, midB, upperA, upperB) = Scale(9.5d, 17.1d, 23.9d, 29.3d, 34.8d, 48d, lanePeakScale);
                    break;
                case ChartFeatureAxis.Chord:
                    (value, max, midA, midB, upperA, upperB) = Scale(36d, 153d, 317d, 461d, 579d, 1500d, scale);
                    break;
                // The hold and scroll-change thresholds don't depend on key count.
                case ChartFeatureAxis.Long:
                    (value, max, midA, midB, upperA, upperB) = (0.005d, 0.03d, 0.1d, 0.2d, 0.3d, 0.6d);
                    break;
                case ChartFeatureAxis.SofLan:
                    (value, max, midA, midB, upperA, upperB) = (0.15d, 1d, 6d, 15d, 30d, 150d);
                    break;
                // Tech, and any other axis value.
                default:
                    (value, max, midA, midB, upperA, upperB) = Scale(8d, 21d, 36d, 67d, 111d, 200d, scale);
                    break;
            }
            // For example, 5-key Notes at 450 lies between 300 and 600, giving 100/3 + 100/3 ×
            // 150/300 = 50.
            return (float)Piecewise(rawValue, value, max, midA, midB, upperA, upperB);
        }

        static (double, double, double, double, double, double) Scale(
            double value, double max, double midA, double midB, double upperA, double upperB, double scale)
        {
            return (value * scale, max * scale, midA * scale, midB * scale, upperA * scale, upperB * scale);
        }

        /// <summary>
        /// Six ascending thresholds split 0..200 into six equal bands of 100/3 each, and values
        /// past the last threshold cap at 200. Each band divides by the gap between its thresholds,
        /// so they must strictly ascend.
        /// </summary>
        static double Piecewise(double value, double first, double second, double third, double fourth, double fifth, double sixth)
        {
            if (value <= first) return 100d / 3d * value / first;
            if (value <= second) return 100d / 3d + 100d / 3d * (value - first) / (second - first);
            if (value <= third) return 200d / 3d + 100d / 3d * (value - second) / (third - second);
            if (value <= fourth) return 100d + 100d / 3d * (value - third) / (fourth - third);
            if (value <= fifth) return 400d / 3d + 100d / 3d * (value - fourth) / (fifth - fourth);
            if (value <= sixth) return 5d * (100d / 3d) + 100d / 3d * (value - fifth) / (sixth - fifth);
            return 200d;
        }
    }
}
