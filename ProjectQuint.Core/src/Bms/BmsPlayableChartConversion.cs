using ProjectQuint.Core.Charts;

namespace ProjectQuint.Core.Bms
{
    /// <summary>
    /// Result of converting a compiled BMS chart: the playable chart and the lane map used, where
    /// LaneMap[sourceLane] is the lane the note was placed on.
    /// </summary>
    public sealed class BmsPlayableChartConversion
    {
        public BmsPlayableChartConversion(PlayableChart chart, int[] laneMap)
        {
            Chart = chart;
            LaneMap = laneMap;
        }

        public PlayableChart Chart { get; }

        public int[] LaneMap { get; }
    }
}
