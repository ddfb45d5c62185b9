/*
 * Five stability states; an unset value defaults to Insufficient, numbered zero.
 */
namespace ProjectQuint.Core.Timing
{
    public enum AudioSyncStability
    {
        Insufficient,
        Good,
        Fair,
        Unstable,
        OutOfRange
    }
}
