/*
 * Mutable value struct for quick options: boolean toggles, int step fields for gear, gauge, lane,
 * skins and display modes, a float speed delta, and Close.
 */
namespace ProjectQuint.UI
{
    public struct QuickOptionsUiResult
    {
        public bool ToggleAutoPlay;
        public bool ToggleAutoScratch;
        public int GearPositionDelta;
        public float SpeedDelta;
        public int GaugeTypeDelta;
        public bool ToggleGaugeFallback;
        public int LaneModifierDelta;
        public int SkinDelta;
        public int NoteSkinDelta;
        public int LongNoteStyleDelta;
        public int BgaDisplayModeDelta;
        public bool ToggleLaneSeparators;
        public bool ToggleTimingMeter;
        public bool Close;
    }
}
