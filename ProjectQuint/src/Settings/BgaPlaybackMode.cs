/*
 * Lists the BGA playback modes Full, Static and Black; Full is zero.
 */
namespace ProjectQuint.Settings
{
    public enum BgaPlaybackMode
    {
        Full,
        Static,
        Black
    }
}
