/*
 * LibraryCommand names the actions the library screen can ask for, and LibraryEnterAction names
 * what Enter does there. LibraryUiResult bundles one pass of library UI output: boolean request
 * flags plus nullable choices.
 */
using ProjectQuint.Library;

namespace ProjectQuint.Features.Library
{
    internal enum LibraryCommand
    {
        None,
        BackToHome,
        ReloadLibrary,
        OpenCourses,
        OpenRanking,
        OpenOptions,
        OpenProfile,
        OpenQuickOptions,
        SelectCompanion,
        PlayRandomSong,
        PlaySelectedSong,
        ToggleFavorite
    }

    internal enum LibraryEnterAction
    {
        None,
        ReleaseSearchFocus,
        PlaySelectedSong
    }

    /// <summary>
    /// A mutable public struct that is copied on assignment, so changes made to a copy do not reach
    /// the original.
    /// </summary>
    public struct LibraryUiResult
    {
        public int SelectedIndex;
        public string SearchQuery;
        public string ToggleLevelFilter;
        public bool ToggleLevelFilterPanel;
        public bool ClearLevelFilters;
        public bool CycleSort;
        public bool ToggleSortPanel;
        /// <summary>
        /// Null means no sort mode was picked in this pass.
        /// </summary>
        public SongSortMode? SortModeSelection;
        public bool ToggleFavorite;
        public bool ToggleFavoritesFilter;
        public bool Play;
        public bool Back;
        public bool OpenCourses;
        public bool OpenRanking;
        public bool OpenOptions;
        public bool OpenProfile;
        public bool OpenQuickOptions;
        public bool ToggleCompanionPanel;
        /// <summary>
        /// Null means no companion was picked in this pass.
        /// </summary>
        public int? CompanionSelection;
        public bool SearchFocused;
    }
}
