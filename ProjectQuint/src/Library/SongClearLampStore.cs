using ProjectQuint.Core.Gauge;
using ProjectQuint.Persistence;

namespace ProjectQuint.Library
{
    /// <summary>
    /// Reads a chart's stored clear lamp and works out the lamp a finished play earns.
    /// </summary>
    internal static class SongClearLampStore
    {
        public static SongClearLamp Load(SongLibraryEntry entry)
        {
            return SongRecordRepository.Shared.LoadClearLamp(entry);
        }

        /// <summary>
        /// The lamp for a play that reached the end of the chart. Missing the clear on the normal
        /// gauge gives NormalFailed and on any other gauge Failed; a clear with auto scratch gives
        /// AutoScratchClear whatever the gauge; otherwise the gauge names the lamp, and the hard and
        /// class gauges both give HardClear.
        /// </summary>
        public static SongClearLamp Resolve(GaugeMode mode, bool cleared, bool autoScratch)
        {
            if (!cleared)
            {
                return mode == GaugeMode.Normal ? SongClearLamp.NormalFailed : SongClearLamp.Failed;
            }

            if (autoScratch)
            {
                return SongClearLamp.AutoScratchClear;
            }

            switch (mode)
            {
                case GaugeMode.Hard:
                case GaugeMode.Class:
                    return SongClearLamp.HardClear;
                case GaugeMode.ExHard:
                    return SongClearLamp.ExHardClear;
                default:
                    return SongClearLamp.NormalClear;
            }
        }
    }
}
