/*
 * Phases of the audio sync calibration screen, from intro to result or error.
 */
namespace ProjectQuint.Features.Settings
{
    internal enum AudioSyncCalibrationPhase
    {
        Intro,
        Running,
        Result,
        Error
    }
}
