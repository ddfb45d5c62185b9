/*
 * Scroll request for the options list: none, reset to top, or ensure selection.
 */
namespace ProjectQuint.UI
{
    internal enum OptionsListScrollAction
    {
        None,
        ResetToTop,
        EnsureSelection,
    }
}
