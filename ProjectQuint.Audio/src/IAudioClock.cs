/*
 * Read-only view of a named audio clock: its current time and output sample rate.
 */
namespace ProjectQuint.Audio
{
    public interface IAudioClock
    {
        string ClockId { get; }
        double CurrentTime { get; }
        int OutputSampleRate { get; }
    }
}
