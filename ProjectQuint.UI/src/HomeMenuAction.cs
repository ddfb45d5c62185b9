/*
 * Home menu choices, numbered from 0, with None set apart at -1.
 */
namespace ProjectQuint.UI
{
    public enum HomeMenuAction
    {
        None = -1,
        Play = 0,
        Options = 1,
        Quit = 2,
        Profile = 3
    }

}
