/*
 * Mutable value struct holding a collection column and an index within it.
 */
namespace ProjectQuint.UI
{
    internal struct ProfileCollectionUiResult
    {
        public int SelectedColumn;
        public int SelectedIndex;
    }
}
