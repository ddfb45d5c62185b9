/*
 * Pairs a wave container status with a detail message, turning a null detail into an empty string.
 */
namespace ProjectQuint.Audio
{
    internal readonly struct WaveContainerInspection
    {
        public WaveContainerInspection(WaveContainerStatus status, string detail)
        {
            Status = status;
            Detail = detail ?? string.Empty;
        }

        public WaveContainerStatus Status { get; }
        public string Detail { get; }
    }
}
