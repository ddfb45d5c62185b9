/*
 * Gives the two note skins fixed values: Bar is zero, Circle is one.
 */
namespace ProjectQuint.Settings
{
    public enum GameplayNoteSkin
    {
        Bar = 0,
        Circle = 1
    }
}
