/*
 * Phases of the audio sync calibration view, numbered from Hidden at 0 through Error at 5.
 */
namespace ProjectQuint.UI
{
    public enum AudioSyncCalibrationViewPhase
    {
        Hidden = 0,
        Intro = 1,
        Practice = 2,
        Measuring = 3,
        Result = 4,
        Error = 5,
    }
}
