/*
 * Holds the song-select screen's state: the full song list, the filtered and sorted visible list,
 * the selection, search text, level filters, sort mode and three option panels, at most one of
 * which is open at a time. Every change to which songs show goes through ApplyView, which rebuilds
 * the visible list with SongLibraryView.Apply, clamps the selection and bumps ViewRevision;
 * SongsRevision moves only when the full list is replaced or reset. Selection indices are offset
 * by one, with index 0 standing for a random-pick entry ahead of the songs. Sorting and metadata
 * or favorite refreshes look up the previously selected chart by path afterwards, so the highlight
 * follows the same song.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Library;
using UnityEngine;

namespace ProjectQuint.Features.Library
{
    internal sealed class LibraryState
    {
        private readonly List<SongLibraryEntry> _allSongs = new List<SongLibraryEntry>();
        private readonly List<SongLibraryEntry> _visibleSongs = new List<SongLibraryEntry>();
        /// <summary>
        /// Compared case-insensitively, so two spellings of a level that differ only in case count
        /// as one selection.
        /// </summary>
        private readonly HashSet<string> _selectedLevelFilters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only the ALL CHARTS entry until songs are loaded; ReplaceSongs and
        /// RefreshCatalogMetadata rebuild it from the song list.
        /// </summary>
        private List<string> _levelFilters = new List<string> { "ALL CHARTS" };

        public IReadOnlyList<SongLibraryEntry> AllSongs => _allSongs;
        public IReadOnlyList<SongLibraryEntry> VisibleSongs => _visibleSongs;
        public IReadOnlyList<string> LevelFilters => _levelFilters;
        public IReadOnlyCollection<string> SelectedLevelFilters => _selectedLevelFilters;
        public int SongsRevision { get; private set; }
        public int ViewRevision { get; private set; }
        /// <summary>
        /// Adds one slot for the random entry at index 0, but only when at least one song is
        /// visible: 3 visible songs give 4 items (0 random, 1..3 songs), and none give 0.
        /// </summary>
        public int DisplayItemCount => _visibleSongs.Count > 0 ? _visibleSongs.Count + 1 : 0;
        public int SelectedIndex { get; private set; }
        public bool LevelFilterPanelOpen { get; private set; }
        public int LevelFilterCursorIndex { get; private set; }
        public bool SortPanelOpen { get; private set; }
        public int SortCursorIndex { get; private set; }
        public bool CompanionPanelOpen { get; private set; }
        public int CompanionCursorIndex { get; private set; }
        public int SelectedCompanionIndex { get; private set; }
        public SongSortMode SortMode { get; private set; }
        public string SearchQuery { get; private set; }
        public bool SearchFocused { get; private set; }
        public bool FavoritesOnly { get; private set; }

        public bool IsRandomSelection => _visibleSongs.Count > 0 && SelectedIndex == 0;

        /// <summary>
        /// Display index i maps to _visibleSongs[i − 1]; index 0, the random entry, or an empty
        /// list yields null.
        /// </summary>
        public SongLibraryEntry SelectedSong => SelectedIndex > 0 && _visibleSongs.Count > 0
            ? _visibleSongs[Mathf.Clamp(SelectedIndex - 1, 0, _visibleSongs.Count - 1)]
            : null;

        public void Reset()
        {
            _allSongs.Clear();
            _visibleSongs.Clear();
            _selectedLevelFilters.Clear();
            _levelFilters = new List<string> { "ALL CHARTS" };
            SelectedIndex = 0;
            LevelFilterPanelOpen = false;
            LevelFilterCursorIndex = 0;
            SortPanelOpen = false;
            SortCursorIndex = 0;
            CompanionPanelOpen = false;
            CompanionCursorIndex = 0;
            SelectedCompanionIndex = 0;
            SortMode = SongSortMode.DifficultyAscending;
            SearchQuery = string.Empty;
            SearchFocused = false;
            FavoritesOnly = false;
            SongsRevision++;
            ViewRevision++;
        }

        /// <summary>
        /// A null sequence leaves the library empty. Filters, sort, search and favorites return to
        /// their defaults and the selection to the random entry, while the companion cursor is
        /// re-synced to the companion choice, which is kept.
        /// </summary>
        public void ReplaceSongs(IEnumerable<SongLibraryEntry> songs)
        {
            _allSongs.Clear();
            if (songs != null)
                _allSongs.AddRange(songs);

            _levelFilters = SongLibraryView.BuildLevelFilters(_allSongs);
            _selectedLevelFilters.Clear();
            LevelFilterPanelOpen = false;
            LevelFilterCursorIndex = 0;
            SortPanelOpen = false;
            SortCursorIndex = 0;
            CompanionPanelOpen = false;
            CompanionCursorIndex = SelectedCompanionIndex;
            SortMode = SongSortMode.DifficultyAscending;
            SearchQuery = string.Empty;
            FavoritesOnly = false;
            SelectedIndex = 0;
            SongsRevision++;
            ApplyView();
        }

        /// <summary>
        /// Must run after the song list is loaded. Saved level filters are kept only if non-blank,
        /// not ALL CHARTS and present in the current filter list, and an undefined sort value falls
        /// back to DifficultyAscending.
        /// </summary>
        public void RestoreViewState(
            IReadOnlyCollection<string> selectedLevelFilters,
            SongSortMode sortMode,
            bool favoritesOnly,
            string selectedChartMd5)
        {
            _selectedLevelFilters.Clear();
            foreach (var level in selectedLevelFilters ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(level)
                    && !string.Equals(level, "ALL CHARTS", StringComparison.OrdinalIgnoreCase)
                    && _levelFilters.Contains(level, StringComparer.OrdinalIgnoreCase))
                    _selectedLevelFilters.Add(level);
            }

            SortMode = Enum.IsDefined(typeof(SongSortMode), sortMode) ? sortMode : SongSortMode.DifficultyAscending;
            FavoritesOnly = favoritesOnly;
            SearchQuery = string.Empty;
            SearchFocused = false;
            LevelFilterPanelOpen = false;
            SortPanelOpen = false;
            CompanionPanelOpen = false;
            SortCursorIndex = (int)SortMode;
            LevelFilterCursorIndex = ResolveInitialLevelFilterCursor(_levelFilters, _selectedLevelFilters);
            SelectedIndex = 0;
            ApplyView();

            // The saved chart is looked up by trimmed, case-insensitive MD5 among the visible
            // songs and selected at its index + 1. If the value is blank or the chart is filtered
            // out, the random entry stays selected.
            var normalizedMd5 = (selectedChartMd5 ?? string.Empty).Trim();
            if (normalizedMd5.Length == 0)
                return;

            var visibleIndex = _visibleSongs.FindIndex(song => string.Equals(
                song?.Metadata?.Md5,
                normalizedMd5,
                StringComparison.OrdinalIgnoreCase));
            if (visibleIndex >= 0)
                SelectedIndex = visibleIndex + 1;
        }

        public void RefreshCatalogMetadata()
        {
            // The selected chart path is read before the rebuild because ApplyView may move or
            // drop that song. Selected levels that no longer exist are removed and the cursor is
            // clamped to the new list. If the path is no longer visible, the index clamped by
            // ApplyView stays.
            var selectedPath = SelectedSong?.ChartPath;
            _levelFilters = SongLibraryView.BuildLevelFilters(_allSongs);
            _selectedLevelFilters.RemoveWhere(level => !_levelFilters.Contains(level, StringComparer.OrdinalIgnoreCase));
            LevelFilterCursorIndex = Mathf.Clamp(LevelFilterCursorIndex, 0, Math.Max(0, _levelFilters.Count - 1));
            ApplyView();
            if (string.IsNullOrWhiteSpace(selectedPath))
                return;

            var visibleIndex = _visibleSongs.FindIndex(song => string.Equals(
                song.ChartPath,
                selectedPath,
                StringComparison.OrdinalIgnoreCase));
            if (visibleIndex >= 0)
                SelectedIndex = visibleIndex + 1;
        }

        /// <summary>
        /// Null is treated as empty. Returns false without rebuilding when the text is unchanged
        /// under ordinal comparison.
        /// </summary>
        public bool SetSearchQuery(string query)
        {
            query ??= string.Empty;
            if (string.Equals(SearchQuery, query, StringComparison.Ordinal))
                return false;
            SearchQuery = query;
            ApplyView();
            return true;
        }

        public void SetSearchFocused(bool focused) => SearchFocused = focused;

        /// <summary>
        /// Opening this panel closes the sort and companion panels and puts the cursor on the first
        /// selected level, or on 0 when none is selected; closing it changes nothing else.
        /// </summary>
        public void ToggleLevelFilterPanel()
        {
            LevelFilterPanelOpen = !LevelFilterPanelOpen;
            if (!LevelFilterPanelOpen)
                return;
            SortPanelOpen = false;
            CompanionPanelOpen = false;
            LevelFilterCursorIndex = ResolveInitialLevelFilterCursor(_levelFilters, _selectedLevelFilters);
        }

        public void CloseLevelFilterPanel() => LevelFilterPanelOpen = false;

        public void ToggleSortPanel()
        {
            SortPanelOpen = !SortPanelOpen;
            if (!SortPanelOpen)
                return;
            LevelFilterPanelOpen = false;
            CompanionPanelOpen = false;
            SortCursorIndex = (int)SortMode;
        }

        public void CloseSortPanel() => SortPanelOpen = false;

        /// <summary>
        /// The index wraps into 0..count − 1. The cursor follows the new choice only while the
        /// panel is closed, so the browsing position in an open panel is not moved.
        /// </summary>
        public void SetCompanionSelection(int index, int companionCount = 3)
        {
            SelectedCompanionIndex = NormalizeCompanionIndex(index, companionCount);
            if (!CompanionPanelOpen)
                CompanionCursorIndex = SelectedCompanionIndex;
        }

        public void ToggleCompanionPanel(int companionCount = 3)
        {
            CompanionPanelOpen = !CompanionPanelOpen;
            if (!CompanionPanelOpen)
                return;
            SortPanelOpen = false;
            LevelFilterPanelOpen = false;
            CompanionCursorIndex = NormalizeCompanionIndex(SelectedCompanionIndex, companionCount);
        }

        public void CloseCompanionPanel() => CompanionPanelOpen = false;

        /// <summary>
        /// Moves one step in the direction of delta whatever its size, with wrap: with 3
        /// companions, cursor 2 and delta 5 move to 0.
        /// </summary>
        public bool MoveCompanionCursor(int delta, int companionCount = 3)
        {
            if (delta == 0 || companionCount <= 0)
                return false;
            var next = NormalizeCompanionIndex(CompanionCursorIndex + Math.Sign(delta), companionCount);
            if (next == CompanionCursorIndex)
                return false;
            CompanionCursorIndex = next;
            return true;
        }

        public bool SetCompanionCursor(int index, int companionCount = 3)
        {
            var next = NormalizeCompanionIndex(index, companionCount);
            if (next == CompanionCursorIndex)
                return false;
            CompanionCursorIndex = next;
            return true;
        }

        /// <summary>
        /// A modulo that also wraps negatives: with count 3, −1 becomes 2 and 4 becomes 1. A count
        /// of zero or less is treated as 1, which always yields 0.
        /// </summary>
        private static int NormalizeCompanionIndex(int index, int companionCount)
        {
            companionCount = Math.Max(1, companionCount);
            return ((index % companionCount) + companionCount) % companionCount;
        }

        /// <summary>
        /// The sort options are navigated as a two-column grid over every SongSortMode value,
        /// reusing the level-filter grid logic.
        /// </summary>
        public bool MoveSortCursor(int horizontalDelta, int verticalDelta)
        {
            var count = Enum.GetValues(typeof(SongSortMode)).Length;
            if (count <= 0 || (horizontalDelta == 0 && verticalDelta == 0))
                return false;
            var next = ResolveLevelFilterCursor(SortCursorIndex, count, 2, horizontalDelta, verticalDelta);
            if (next == SortCursorIndex)
                return false;
            SortCursorIndex = next;
            return true;
        }

        /// <summary>
        /// The cursor position doubles as the enum's numeric value. The clamp keeps it below the
        /// value count, and SetSortMode rejects any value that is not defined.
        /// </summary>
        public bool ApplySortAtCursor() => SetSortMode((SongSortMode)Mathf.Clamp(
            SortCursorIndex,
            0,
            Enum.GetValues(typeof(SongSortMode)).Length - 1));

        /// <summary>
        /// Closes the sort panel even when nothing changes. After a real change, the previously
        /// selected chart is found again by path, so re-sorting keeps the same song highlighted at
        /// its new position.
        /// </summary>
        public bool SetSortMode(SongSortMode sortMode)
        {
            SortPanelOpen = false;
            if (!Enum.IsDefined(typeof(SongSortMode), sortMode) || SortMode == sortMode)
                return false;
            var selectedPath = SelectedSong?.ChartPath;
            SortMode = sortMode;
            SortCursorIndex = (int)sortMode;
            ApplyView();
            if (string.IsNullOrWhiteSpace(selectedPath))
                return true;
            var visibleIndex = _visibleSongs.FindIndex(song => string.Equals(
                song.ChartPath,
                selectedPath,
                StringComparison.OrdinalIgnoreCase));
            if (visibleIndex >= 0)
                SelectedIndex = visibleIndex + 1;
            return true;
        }

        public bool MoveLevelFilterCursor(int horizontalDelta, int verticalDelta, int columns = 5)
        {
            var next = ResolveLevelFilterCursor(
                LevelFilterCursorIndex,
                _levelFilters.Count,
                columns,
                horizontalDelta,
                verticalDelta);
            if (next == LevelFilterCursorIndex)
                return false;
            LevelFilterCursorIndex = next;
            return true;
        }

        /// <summary>
        /// The cursor is clamped first in case the filter list shrank. The ALL CHARTS entry clears
        /// every selected level; any other entry toggles itself.
        /// </summary>
        public bool ToggleLevelFilterAtCursor()
        {
            if (_levelFilters.Count == 0)
                return false;
            LevelFilterCursorIndex = Mathf.Clamp(LevelFilterCursorIndex, 0, _levelFilters.Count - 1);
            var level = _levelFilters[LevelFilterCursorIndex];
            return string.Equals(level, "ALL CHARTS", StringComparison.OrdinalIgnoreCase)
                ? ClearLevelFilters()
                : ToggleLevelFilter(level);
        }

        /// <summary>
        /// Returns the first position in list order whose level is selected, not the order in which
        /// levels were picked; returns 0 when nothing matches.
        /// </summary>
        internal static int ResolveInitialLevelFilterCursor(
            IReadOnlyList<string> filters,
            IReadOnlyCollection<string> selectedLevels)
        {
            if (filters == null || filters.Count == 0 || selectedLevels == null || selectedLevels.Count == 0)
                return 0;
            for (var i = 0; i < filters.Count; i++)
            {
                foreach (var level in selectedLevels)
                {
                    if (string.Equals(filters[i], level, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Grid navigation over optionCount items laid out row by row. Horizontal movement wins
        /// when both deltas are set and steps one item, wrapping across rows. Vertical movement
        /// keeps the column and wraps rows, skipping rows too short to have that column: 12 options
        /// in 5 columns make 3 rows, and moving down from 8 tries 13, which does not exist, then
        /// wraps to 3.
        /// </summary>
        internal static int ResolveLevelFilterCursor(
            int current,
            int optionCount,
            int columns,
            int horizontalDelta,
            int verticalDelta)
        {
            if (optionCount <= 0)
                return 0;
            columns = Math.Max(1, columns);
            current = Mathf.Clamp(current, 0, optionCount - 1);
            if (horizontalDelta != 0)
                return (current + Math.Sign(horizontalDelta) + optionCount) % optionCount;
            if (verticalDelta == 0)
                return current;

            var column = current % columns;
            var rows = (optionCount + columns - 1) / columns;
            var row = current / columns;
            for (var attempts = 0; attempts < rows; attempts++)
            {
                row = (row + Math.Sign(verticalDelta) + rows) % rows;
                var candidate = row * columns + column;
                if (candidate < optionCount)
                    return candidate;
            }
            return current;
        }

        /// <summary>
        /// Returns false and skips the rebuild when no level was selected.
        /// </summary>
        public bool ClearLevelFilters()
        {
            if (_selectedLevelFilters.Count == 0)
                return false;
            _selectedLevelFilters.Clear();
            ApplyView();
            return true;
        }

        /// <summary>
        /// HashSet.Add fails for a level that is already selected, which then removes it. The view
        /// is rebuilt either way, and the level is not checked against the filter list.
        /// </summary>
        public bool ToggleLevelFilter(string level)
        {
            if (string.IsNullOrWhiteSpace(level))
                return false;
            if (!_selectedLevelFilters.Add(level))
                _selectedLevelFilters.Remove(level);
            ApplyView();
            return true;
        }

        /// <summary>
        /// Steps to the next numeric sort value and wraps to 0 after the last; with four modes,
        /// value 3 becomes 0.
        /// </summary>
        public void CycleSort()
        {
            SetSortMode((SongSortMode)(((int)SortMode + 1) % Enum.GetValues(typeof(SongSortMode)).Length));
        }

        /// <summary>
        /// Unlike sorting, toggling favorites sends the selection back to the random entry instead
        /// of following the current song.
        /// </summary>
        public bool ToggleFavoritesOnly()
        {
            FavoritesOnly = !FavoritesOnly;
            SelectedIndex = 0;
            ApplyView();
            return true;
        }

        /// <summary>
        /// Rebuilds after favorite flags change and keeps the selected chart by path while it is
        /// still visible.
        /// </summary>
        public void RefreshFavoriteStatus()
        {
            var selectedPath = SelectedSong?.ChartPath;
            ApplyView();
            if (string.IsNullOrWhiteSpace(selectedPath))
                return;

            var visibleIndex = _visibleSongs.FindIndex(song => string.Equals(
                song.ChartPath,
                selectedPath,
                StringComparison.OrdinalIgnoreCase));
            if (visibleIndex >= 0)
                SelectedIndex = visibleIndex + 1;
        }

        /// <summary>
        /// Clamps into 0..DisplayItemCount − 1, so with no visible songs the only result is 0;
        /// returns whether the index changed.
        /// </summary>
        public bool SetSelectedIndex(int index)
        {
            var next = Mathf.Clamp(index, 0, Math.Max(0, DisplayItemCount - 1));
            if (SelectedIndex == next)
                return false;
            SelectedIndex = next;
            return true;
        }

        /// <summary>
        /// Wraps in both directions: with 4 items, index 0 and delta −1 give 3, and index 3 and
        /// delta 1 give 0.
        /// </summary>
        public bool MoveSelection(int delta)
        {
            if (DisplayItemCount == 0 || delta == 0)
                return false;
            var next = ((SelectedIndex + delta) % DisplayItemCount + DisplayItemCount) % DisplayItemCount;
            if (SelectedIndex == next)
                return false;
            SelectedIndex = next;
            return true;
        }

        /// <summary>
        /// Replaces any selected levels with just this one, closes the level and sort panels, and
        /// resets the cursor and selection to 0.
        /// </summary>
        public bool OverrideLevelFilter(string level)
        {
            if (string.IsNullOrWhiteSpace(level))
                return false;
            _selectedLevelFilters.Clear();
            _selectedLevelFilters.Add(level);
            LevelFilterPanelOpen = false;
            SortPanelOpen = false;
            LevelFilterCursorIndex = 0;
            SelectedIndex = 0;
            ApplyView();
            return true;
        }

        /// <summary>
        /// The visible list is rebuilt only here. The selection is clamped afterwards: index 5 with
        /// 2 visible songs becomes 2, the last song. ViewRevision increments on every call, even
        /// when the result is unchanged.
        /// </summary>
        private void ApplyView()
        {
            _visibleSongs.Clear();
            _visibleSongs.AddRange(SongLibraryView.Apply(
                _allSongs,
                SearchQuery,
                _selectedLevelFilters,
                SortMode,
                FavoritesOnly));
            SelectedIndex = Mathf.Clamp(SelectedIndex, 0, Math.Max(0, DisplayItemCount - 1));
            ViewRevision++;
        }
    }
}
