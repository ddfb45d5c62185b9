/*
 * Lists the frame limit modes; Fps60 is zero and Unlimited is three.
 */
namespace ProjectQuint.Settings
{
    public enum FrameLimitMode
    {
        Fps60,

        Fps144,

        Fps240,

        Unlimited
    }
}
