/*
 * Game over menu choices, numbered from 0, with None set apart at -1.
 */
namespace ProjectQuint.UI
{
    public enum GameOverMenuAction
    {
        None = -1,
        Retry = 0,
        ExitToSelect = 1
    }
}
