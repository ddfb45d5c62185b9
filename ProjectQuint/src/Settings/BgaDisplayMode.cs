/*
 * Lists the BGA display modes Full, Cinema and Off; Full is zero.
 */
namespace ProjectQuint.Settings
{
    public enum BgaDisplayMode
    {
        Full,
        Cinema,
        Off
    }
}
