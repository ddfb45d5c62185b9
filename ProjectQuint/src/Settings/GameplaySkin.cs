/*
 * Gives the two gameplay skins fixed values: IceBlue is zero, Rose is one.
 */
namespace ProjectQuint.Settings
{
    public enum GameplaySkin
    {
        IceBlue = 0,
        Rose = 1
    }
}
