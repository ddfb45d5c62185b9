/*
 * Sub-screens of pack and music selection, with None first at 0.
 */
namespace ProjectQuint.UI
{
    public enum PackMusicScreen
    {
        None,
        PackSelect,
        DifficultyTableSetup,
        Scanning,
        Library,
    }
}
