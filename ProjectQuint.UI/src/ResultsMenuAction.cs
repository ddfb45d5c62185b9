/*
 * Results menu choices, numbered from 0, with None set apart at -1.
 */
namespace ProjectQuint.UI
{
    public enum ResultsMenuAction
    {
        None = -1,
        Retry = 0,
        ReturnToSelect = 1
    }
}
