// Stands in for part of the Unity engine: Screen, QualitySettings and Random. There is no display: the
// window size and modes that the game sets are kept and read back.
using System;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0d : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString()
        {
            return width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
        }
    }

    public static class Screen
    {
        private static int _width = 1920;
        private static int _height = 1080;

        public static int width => _width;

        public static int height => _height;

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        // The display the stand-in reports: 1920 x 1080 at 60 Hz.
        public static Resolution currentResolution => new Resolution
        {
            width = 1920,
            height = 1080,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 }
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            _width = Math.Max(1, width);
            _height = Math.Max(1, height);
            fullScreenMode = fullscreenMode;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        // An int from min (inclusive) to max (exclusive); min when the range is empty.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            lock (Source)
            {
                return Source.Next(minInclusive, maxExclusive);
            }
        }
    }
}
