/*
 * Lists three audio DSP buffer profiles; LowLatency is the zero default value.
 */
namespace ProjectQuint.Settings
{
    public enum AudioDspBufferProfile
    {
        LowLatency,
        Balanced,
        Safe
    }
}
