/*
 * Clear lamp states for a course: not played, failed or cleared.
 */
namespace ProjectQuint.UI
{
    internal enum CourseClearLampState
    {
        NotPlayed = 0,
        Failed = 1,
        Cleared = 2
    }
}
