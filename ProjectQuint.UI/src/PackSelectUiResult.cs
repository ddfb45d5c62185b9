/*
 * Mutable value struct for pack select: a selected index, a key mode choice, and boolean requests
 * for confirm, table setup, relink, rename, rescan, key mode and removal.
 */
namespace ProjectQuint.UI
{
    public struct PackSelectUiResult
    {
        public int SelectedIndex;
        public int KeyModeChoice;
        public bool Confirm;
        public bool ConfigureTable;
        public bool UseRecommendedTable;
        public bool Relink;
        public bool Rename;
        public bool Rescan;
        public bool OpenKeyMode;
        public bool CancelKeyMode;
        public bool RequestRemove;
        public bool ConfirmRemove;
        public bool CancelRemove;
        public bool Back;
    }
}
