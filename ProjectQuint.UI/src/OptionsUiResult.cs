/*
 * Mutable value struct that bundles every request the options screen can report at once. It holds
 * the selected category, signed int step fields for devices, profiles, display and playback
 * settings, one absolute volume percent, and a long run of boolean flags for toggles, pack cache
 * management, profile import and export, update checks and audio sync calibration.
 */
namespace ProjectQuint.UI
{
    public struct OptionsUiResult
    {
        public int SelectedCategory;
        public float SpeedDelta;
        /// <summary>
        /// Offsets and latency are whole milliseconds as ints; SpeedDelta is the only float field.
        /// </summary>
        public int JudgementOffsetDeltaMilliseconds;
        public int AudioOutputLatencyDeltaMilliseconds;
        public int AudioOutputDeviceDelta;
        public int AudioDspProfileDelta;
        /// <summary>
        /// An absolute percent, unlike the Delta fields around it.
        /// </summary>
        public int MasterVolumePercent;
        public int RebindLane;
        public int InputProfileDelta;
        public int InputPollingRateDelta;
        public int FrameLimitDelta;
        public int ResolutionDelta;
        public int WindowModeDelta;
        public int BgaPlaybackModeDelta;
        public int BgaDisplayModeDelta;
        public int BackgroundDimDeltaPercent;
        public bool ToggleKeySound;
        public bool ClearPremixCache;
        public bool OpenPackCacheManager;
        /// <summary>
        /// An index, not a flag, kept beside the pack cache build and delete requests.
        /// </summary>
        public int SelectedPackCacheIndex;
        public bool BuildSelectedPackCache;
        public bool DeleteSelectedPackCache;
        public bool ClosePackCacheManager;
        public bool ConfirmPinnedPackCache;
        public bool CancelPinnedPackCache;
        public bool ToggleFpsCounter;
        public bool ToggleVSync;
        public bool ExportProfile;
        public bool ImportProfile;
        public bool CheckForUpdates;
        public bool OpenAudioSyncCalibration;
        public bool StartAudioSyncCalibration;
        public bool RetryAudioSyncCalibration;
        public bool ApplyAudioSyncCalibration;
        public bool CancelAudioSyncCalibration;
        public bool Back;
    }
}
