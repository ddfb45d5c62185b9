/*
 * Gives the three companions values zero to two; Lumen is the default.
 */
namespace ProjectQuint.Settings
{
    public enum MusicSelectCompanion
    {
        Lumen = 0,
        Pulse = 1,
        Mira = 2,
    }
}
