/*
 * Pause menu choices, numbered from 0, with None set apart at -1.
 */
namespace ProjectQuint.UI
{
    public enum PauseMenuAction
    {
        None = -1,
        Resume = 0,
        Retry = 1,
        ExitToSelect = 2
    }
}
