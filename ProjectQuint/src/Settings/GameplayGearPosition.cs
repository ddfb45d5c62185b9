/*
 * Gives the three gear positions fixed values, running from zero to two.
 */
namespace ProjectQuint.Settings
{
    public enum GameplayGearPosition
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
}
