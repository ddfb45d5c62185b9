/*
 * Turns one frame of input into changes on a LibraryState plus a LibraryControllerResult that
 * carries a command, a changed flag and a companion index. The input comes either from a result
 * reported by the library UI or from the raw keyboard. HandleKeyboard works in priority order.
 * Open companion, sort or level-filter panels come first and take all input, then panel and number
 * shortcuts and function keys, then search focus, then Shift level-filter cycling and list
 * movement with key repeat. Requests to focus or release the search field are stored as flags that
 * the caller reads once through the Consume methods after handling input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Library;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ProjectQuint.Features.Library
{
    /// <summary>
    /// Keeps only the two search request flags and the repeat timer. All library data lives in
    /// State, which is the caller's own object when one is passed to the constructor.
    /// </summary>
    internal sealed class LibraryController
    {
        /// <summary>
        /// These values are compared with ReadNumberShortcut, which returns 0 to 9 for a digit or
        /// numpad key and -1 for none. Companion is 0, so it matches only the zero key and never
        /// the -1 sentinel.
        /// </summary>
        internal const int SortShortcutNumber = 7;
        internal const int FilterShortcutNumber = 8;
        internal const int FavoriteShortcutNumber = 9;
        internal const int CompanionShortcutNumber = 0;

        /// <summary>
        /// Set by RequestSearchFocus and cleared by ConsumeFocusSearchRequest or by any path that
        /// drops focus. The release flag is its counterpart, read through
        /// ConsumeReleaseSearchFocusRequest.
        /// </summary>
        private bool _focusSearchRequested;
        private bool _releaseSearchFocusRequested;
        /// <summary>
        /// Reset whenever input leaves the song list, so a held arrow key starts with a fresh delay
        /// instead of a stale timer.
        /// </summary>
        private readonly SelectionKeyRepeat _selectionKeyRepeat = new SelectionKeyRepeat();

        public LibraryController(LibraryState state = null) => State = state ?? new LibraryState();

        public LibraryState State { get; }

        /// <summary>
        /// Also clears both request flags, so a focus or release requested before the reset is not
        /// applied afterwards.
        /// </summary>
        public void Reset()
        {
            State.Reset();
            _focusSearchRequested = false;
            _releaseSearchFocusRequested = false;
            _selectionKeyRepeat.Reset();
        }

        public void ReplaceSongs(IEnumerable<SongLibraryEntry> songs)
        {
            State.ReplaceSongs(songs);
            _focusSearchRequested = false;
            _releaseSearchFocusRequested = false;
            _selectionKeyRepeat.Reset();
        }

        public void RestoreViewState(
            IReadOnlyCollection<string> selectedLevelFilters,
            SongSortMode sortMode,
            bool favoritesOnly,
            string selectedChartMd5)
        {
            State.RestoreViewState(selectedLevelFilters, sortMode, favoritesOnly, selectedChartMd5);
            _focusSearchRequested = false;
            // Unlike Reset and ReplaceSongs, this asks the view to drop search focus after the
            // saved view is restored.
            _releaseSearchFocusRequested = true;
            _selectionKeyRepeat.Reset();
        }

        public void RefreshCatalogMetadata() => State.RefreshCatalogMetadata();

        /// <summary>
        /// Applies every change the UI reported and ORs each setter's bool result into
        /// queryChanged. It then picks one command. Later checks overwrite earlier ones, so the
        /// last match wins: companion selection beats toggle favorite, which beats back, quick
        /// options, profile, options, ranking, courses and play. For example, Play and Back in the
        /// same result give BackToHome.
        /// </summary>
        public LibraryControllerResult HandleUi(LibraryUiResult result, bool allowPlay)
        {
            var queryChanged = false;
            // Focus is applied before the query so State sees the current focus when the text is
            // set.
            State.SetSearchFocused(result.SearchFocused);
            queryChanged |= State.SetSearchQuery(result.SearchQuery);
            if (result.ToggleCompanionPanel)
                State.ToggleCompanionPanel(3);
            if (result.ToggleLevelFilterPanel)
                State.ToggleLevelFilterPanel();
            if (result.ToggleSortPanel)
                State.ToggleSortPanel();
            if (result.ClearLevelFilters)
                queryChanged |= State.ClearLevelFilters();
            if (!string.IsNullOrWhiteSpace(result.ToggleLevelFilter))
                queryChanged |= State.ToggleLevelFilter(result.ToggleLevelFilter);
            if (result.CycleSort)
            {
                State.CycleSort();
                // Cycling sort always counts as a change, whatever the result of CycleSort.
                queryChanged = true;
            }
            if (result.SortModeSelection.HasValue)
                queryChanged |= State.SetSortMode(result.SortModeSelection.Value);
            if (result.ToggleFavoritesFilter)
                queryChanged |= State.ToggleFavoritesOnly();
            // A negative index means the UI reported no selection this frame.
            if (result.SelectedIndex >= 0)
                queryChanged |= State.SetSelectedIndex(result.SelectedIndex);

            var command = LibraryCommand.None;
            // Play needs allowPlay and at least one visible song. It becomes the random variant
            // when State reports a random selection.
            if (result.Play && allowPlay && State.VisibleSongs.Count > 0)
                command = State.IsRandomSelection ? LibraryCommand.PlayRandomSong : LibraryCommand.PlaySelectedSong;
            if (result.OpenCourses) command = LibraryCommand.OpenCourses;
            if (result.OpenRanking) command = LibraryCommand.OpenRanking;
            if (result.OpenOptions) command = LibraryCommand.OpenOptions;
            if (result.OpenProfile) command = LibraryCommand.OpenProfile;
            if (result.OpenQuickOptions) command = LibraryCommand.OpenQuickOptions;
            if (result.Back) command = LibraryCommand.BackToHome;
            if (result.ToggleFavorite && State.SelectedSong != null) command = LibraryCommand.ToggleFavorite;
            // The cursor is moved before the selection is committed, and the panel is closed. The
            // chosen index is returned, or -1 when the UI chose none.
            if (result.CompanionSelection.HasValue)
            {
                State.SetCompanionCursor(result.CompanionSelection.Value, 3);
                State.SetCompanionSelection(result.CompanionSelection.Value, 3);
                State.CloseCompanionPanel();
                command = LibraryCommand.SelectCompanion;
            }
            return new LibraryControllerResult(command, queryChanged, result.CompanionSelection ?? -1);
        }

        /// <summary>
        /// Each branch below returns, so only the first matching group of keys acts in a frame.
        /// </summary>
        public LibraryControllerResult HandleKeyboard(Keyboard keyboard)
        {
            if (keyboard == null)
                return default;

            // Digits are ignored while search is focused, so typed numbers go to the search text
            // and trigger no shortcut.
            var numberShortcut = State.SearchFocused ? -1 : ReadNumberShortcut(keyboard);
            // With the companion panel open, only panel keys work. Escape or 0 closes it, 1 to 3
            // jump to entries 0 to 2, and left/up or right/down step by one among the 3 entries.
            if (State.CompanionPanelOpen)
            {
                _selectionKeyRepeat.Reset();
                if (keyboard.escapeKey.wasPressedThisFrame || numberShortcut == CompanionShortcutNumber)
                {
                    State.CloseCompanionPanel();
                    return default;
                }
                if (numberShortcut >= 1 && numberShortcut <= 3)
                    State.SetCompanionCursor(numberShortcut - 1, 3);
                else if (keyboard.leftArrowKey.wasPressedThisFrame || keyboard.upArrowKey.wasPressedThisFrame)
                    State.MoveCompanionCursor(-1, 3);
                else if (keyboard.rightArrowKey.wasPressedThisFrame || keyboard.downArrowKey.wasPressedThisFrame)
                    State.MoveCompanionCursor(1, 3);

                // Enter commits the cursor. This runs after the digit and arrow handling above, so
                // pressing 2 and Enter in one frame selects entry 1.
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                {
                    var selected = State.CompanionCursorIndex;
                    State.SetCompanionSelection(selected, 3);
                    State.CloseCompanionPanel();
                    return new LibraryControllerResult(LibraryCommand.SelectCompanion, false, selected);
                }
                return default;
            }

            // The sort panel moves a two-axis cursor. Because of the && short-circuit,
            // ApplySortAtCursor runs only when Enter is pressed, and changed reports its result.
            if (State.SortPanelOpen)
            {
                _selectionKeyRepeat.Reset();
                if (keyboard.escapeKey.wasPressedThisFrame || numberShortcut == SortShortcutNumber)
                {
                    State.CloseSortPanel();
                    return default;
                }
                if (keyboard.leftArrowKey.wasPressedThisFrame)
                    State.MoveSortCursor(-1, 0);
                else if (keyboard.rightArrowKey.wasPressedThisFrame)
                    State.MoveSortCursor(1, 0);
                else if (keyboard.upArrowKey.wasPressedThisFrame)
                    State.MoveSortCursor(0, -1);
                else if (keyboard.downArrowKey.wasPressedThisFrame)
                    State.MoveSortCursor(0, 1);
                var changed = (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) && State.ApplySortAtCursor();
                return new LibraryControllerResult(LibraryCommand.None, changed, -1);
            }

            // The level-filter panel moves its cursor along two axes, passing 5 as the third
            // argument. Enter toggles the filter only when no arrow was pressed in the same frame,
            // because this is an else-if chain.
            if (State.LevelFilterPanelOpen)
            {
                _selectionKeyRepeat.Reset();
                if (keyboard.escapeKey.wasPressedThisFrame || numberShortcut == FilterShortcutNumber)
                {
                    State.CloseLevelFilterPanel();
                    return default;
                }
                var changed = false;
                if (keyboard.leftArrowKey.wasPressedThisFrame)
                    State.MoveLevelFilterCursor(-1, 0, 5);
                else if (keyboard.rightArrowKey.wasPressedThisFrame)
                    State.MoveLevelFilterCursor(1, 0, 5);
                else if (keyboard.upArrowKey.wasPressedThisFrame)
                    State.MoveLevelFilterCursor(0, -1, 5);
                else if (keyboard.downArrowKey.wasPressedThisFrame)
                    State.MoveLevelFilterCursor(0, 1, 5);
                else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                    changed = State.ToggleLevelFilterAtCursor();
                return new LibraryControllerResult(LibraryCommand.None, changed, -1);
            }

            // With no panel open, 7, 8 and 0 open their panels.
            if (numberShortcut == SortShortcutNumber)
            {
                _selectionKeyRepeat.Reset();
                State.ToggleSortPanel();
                return default;
            }
            if (numberShortcut == FilterShortcutNumber)
            {
                _selectionKeyRepeat.Reset();
                State.ToggleLevelFilterPanel();
                return default;
            }
            if (numberShortcut == CompanionShortcutNumber)
            {
                _selectionKeyRepeat.Reset();
                State.ToggleCompanionPanel(3);
                return default;
            }
            // If focus is refused, control falls through. While search is focused numberShortcut
            // is -1, so only F4 reaches this check, and it falls through too.
            if ((numberShortcut == 1 || keyboard.f4Key.wasPressedThisFrame) && RequestSearchFocus())
                return default;
            // Escape and F5 are checked before any search-focus guard, so they act even while the
            // search field is focused.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(LibraryCommand.BackToHome, false, -1);
            }
            if (keyboard.f5Key.wasPressedThisFrame)
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(LibraryCommand.ReloadLibrary, false, -1);
            }
            // Function-key shortcuts are guarded by !SearchFocused. This stops F8 to F12 from
            // firing while the user types.
            if (!State.SearchFocused && (ResolveNumberShortcutCommand(numberShortcut) == LibraryCommand.OpenRanking || keyboard.f8Key.wasPressedThisFrame))
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(LibraryCommand.OpenRanking, false, -1);
            }
            // Key 3 or F9 toggles the favorites-only filter. The changed flag is whatever
            // ToggleFavoritesOnly returns.
            if (!State.SearchFocused && (numberShortcut == 3 || keyboard.f9Key.wasPressedThisFrame))
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(LibraryCommand.None, State.ToggleFavoritesOnly(), -1);
            }
            if (!State.SearchFocused && (ResolveNumberShortcutCommand(numberShortcut) == LibraryCommand.OpenOptions || keyboard.f10Key.wasPressedThisFrame))
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(LibraryCommand.OpenOptions, false, -1);
            }
            if (!State.SearchFocused && (ResolveNumberShortcutCommand(numberShortcut) == LibraryCommand.OpenProfile || keyboard.f11Key.wasPressedThisFrame))
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(LibraryCommand.OpenProfile, false, -1);
            }
            if (!State.SearchFocused && (ResolveNumberShortcutCommand(numberShortcut) == LibraryCommand.OpenCourses || keyboard.f12Key.wasPressedThisFrame))
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(LibraryCommand.OpenCourses, false, -1);
            }
            // Space also asks the view to release search focus before quick options open.
            if (!State.SearchFocused && keyboard.spaceKey.wasPressedThisFrame)
            {
                _selectionKeyRepeat.Reset();
                _releaseSearchFocusRequested = true;
                return new LibraryControllerResult(LibraryCommand.OpenQuickOptions, false, -1);
            }

            var enterPressed = keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame;
            // Enter is resolved once here. It is used to release search focus now, or to play
            // after the selection has moved below.
            var enterAction = ResolveEnterAction(State.SearchFocused, State.VisibleSongs.Count > 0, enterPressed);
            if (enterAction == LibraryEnterAction.ReleaseSearchFocus)
            {
                _selectionKeyRepeat.Reset();
                _focusSearchRequested = false;
                State.SetSearchFocused(false);
                _releaseSearchFocusRequested = true;
                return default;
            }
            // While search is focused, arrows, Shift and page keys are left to the text field.
            if (State.SearchFocused)
            {
                _selectionKeyRepeat.Reset();
                return default;
            }

            // Only one Shift key pressed this frame counts: left gives -1 and right gives +1.
            var levelFilterDelta = ResolveLevelFilterDelta(keyboard.leftShiftKey.wasPressedThisFrame, keyboard.rightShiftKey.wasPressedThisFrame);
            if (levelFilterDelta != 0)
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(LibraryCommand.None, OverrideLevelFilterByShift(levelFilterDelta), -1);
            }
            // With an empty list, neither selection movement nor the favorite shortcut has
            // anything to act on.
            if (State.VisibleSongs.Count == 0)
            {
                _selectionKeyRepeat.Reset();
                return default;
            }
            if (numberShortcut == FavoriteShortcutNumber)
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(LibraryCommand.ToggleFavorite, false, -1);
            }

            var selectionChanged = false;
            // Combines the up and down keys into a -1, 0 or +1 direction for the repeat timer.
            var repeatDirection = ResolveVerticalSelectionDirection(
                upHeld: keyboard.upArrowKey.isPressed,
                downHeld: keyboard.downArrowKey.isPressed,
                upPressedThisFrame: keyboard.upArrowKey.wasPressedThisFrame,
                downPressedThisFrame: keyboard.downArrowKey.wasPressedThisFrame);
            // Uses the unscaled realtime clock, so repeat speed does not depend on Time.timeScale.
            var selectionDelta = _selectionKeyRepeat.Update(
                repeatDirection,
                keyboard.upArrowKey.wasPressedThisFrame || keyboard.downArrowKey.wasPressedThisFrame,
                Time.realtimeSinceStartupAsDouble);
            if (selectionDelta != 0)
                selectionChanged |= State.MoveSelection(selectionDelta);
            // Page keys step by 10 and add to any arrow movement in the same frame.
            if (keyboard.pageDownKey.wasPressedThisFrame)
                selectionChanged |= State.MoveSelection(10);
            if (keyboard.pageUpKey.wasPressedThisFrame)
                selectionChanged |= State.MoveSelection(-10);
            // Play is checked after the moves, so Enter pressed with an arrow in the same frame
            // plays the newly selected song.
            if (enterAction == LibraryEnterAction.PlaySelectedSong)
            {
                _selectionKeyRepeat.Reset();
                return new LibraryControllerResult(State.IsRandomSelection ? LibraryCommand.PlayRandomSong : LibraryCommand.PlaySelectedSong, selectionChanged, -1);
            }
            return new LibraryControllerResult(LibraryCommand.None, selectionChanged, -1);
        }

        /// <summary>
        /// Only keys 2, 4, 5 and 6 map to screens here. The other digits are handled directly in
        /// HandleKeyboard.
        /// </summary>
        internal static LibraryCommand ResolveNumberShortcutCommand(int number)
            => number switch
            {
                2 => LibraryCommand.OpenRanking,
                4 => LibraryCommand.OpenOptions,
                5 => LibraryCommand.OpenProfile,
                6 => LibraryCommand.OpenCourses,
                _ => LibraryCommand.None,
            };

        /// <summary>
        /// Checks keys from 1 to 9 and then 0, so when several digits are pressed in one frame, the
        /// earliest in that order wins.
        /// </summary>
        private static int ReadNumberShortcut(Keyboard keyboard)
        {
            if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame) return 1;
            if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame) return 2;
            if (keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame) return 3;
            if (keyboard.digit4Key.wasPressedThisFrame || keyboard.numpad4Key.wasPressedThisFrame) return 4;
            if (keyboard.digit5Key.wasPressedThisFrame || keyboard.numpad5Key.wasPressedThisFrame) return 5;
            if (keyboard.digit6Key.wasPressedThisFrame || keyboard.numpad6Key.wasPressedThisFrame) return 6;
            if (keyboard.digit7Key.wasPressedThisFrame || keyboard.numpad7Key.wasPressedThisFrame) return 7;
            if (keyboard.digit8Key.wasPressedThisFrame || keyboard.numpad8Key.wasPressedThisFrame) return 8;
            if (keyboard.digit9Key.wasPressedThisFrame || keyboard.numpad9Key.wasPressedThisFrame) return 9;
            if (keyboard.digit0Key.wasPressedThisFrame || keyboard.numpad0Key.wasPressedThisFrame) return 0;
            return -1;
        }

        /// <summary>
        /// A key pressed this frame beats a held key. For example, holding up and pressing down
        /// gives +1. Both or neither pressed, or both or neither held, gives 0.
        /// </summary>
        internal static int ResolveVerticalSelectionDirection(
            bool upHeld,
            bool downHeld,
            bool upPressedThisFrame,
            bool downPressedThisFrame)
        {
            if (upPressedThisFrame != downPressedThisFrame)
                return downPressedThisFrame ? 1 : -1;
            if (upHeld == downHeld)
                return 0;
            return downHeld ? 1 : -1;
        }

        /// <summary>
        /// Returns true at most once per request and clears the flag.
        /// </summary>
        public bool ConsumeReleaseSearchFocusRequest()
        {
            if (!_releaseSearchFocusRequested)
                return false;
            _releaseSearchFocusRequested = false;
            return true;
        }

        public bool ConsumeFocusSearchRequest()
        {
            if (!_focusSearchRequested)
                return false;
            _focusSearchRequested = false;
            return true;
        }

        /// <summary>
        /// Refused while search is already focused or any panel is open. It clears a pending
        /// release so that release cannot cancel the new focus.
        /// </summary>
        internal bool RequestSearchFocus()
        {
            if (State.SearchFocused || State.LevelFilterPanelOpen || State.SortPanelOpen || State.CompanionPanelOpen)
                return false;
            _selectionKeyRepeat.Reset();
            _releaseSearchFocusRequested = false;
            _focusSearchRequested = true;
            State.SetSearchFocused(true);
            return true;
        }

        /// <summary>
        /// Drops focus in State at once and flags the view to release its field.
        /// </summary>
        public void ClearSearchFocus()
        {
            _focusSearchRequested = false;
            State.SetSearchFocused(false);
            _releaseSearchFocusRequested = true;
        }

        /// <summary>
        /// The resolved filter may be empty when no concrete level exists. It is still passed to
        /// OverrideLevelFilter.
        /// </summary>
        public bool OverrideLevelFilterByShift(int delta)
        {
            var filter = ResolveShiftLevelFilter(State.LevelFilters, State.SelectedLevelFilters, State.SelectedSong?.DifficultyLabel, delta);
            return State.OverrideLevelFilter(filter);
        }

        /// <summary>
        /// No Enter gives None. With search focused, Enter releases focus. Otherwise it plays, but
        /// only when songs are visible.
        /// </summary>
        internal static LibraryEnterAction ResolveEnterAction(bool searchFocused, bool hasSongs, bool enterPressed)
        {
            if (!enterPressed)
                return LibraryEnterAction.None;
            if (searchFocused)
                return LibraryEnterAction.ReleaseSearchFocus;
            return !hasSongs ? LibraryEnterAction.None : LibraryEnterAction.PlaySelectedSong;
        }

        internal static int ResolveLevelFilterDelta(bool leftShiftPressed, bool rightShiftPressed)
        {
            if (leftShiftPressed == rightShiftPressed)
                return 0;
            return leftShiftPressed ? -1 : 1;
        }

        /// <summary>
        /// Finds the level one step from the current one, wrapping at the ends. The two named
        /// pseudo-entries and blank entries are skipped. The start is the single selected filter,
        /// otherwise the selected song's level, otherwise among several selected filters the lowest
        /// index when moving forward and the highest when moving back. Example: levels [A,B,C] with
        /// {C} selected and delta +1 gives A. With no start found, forward gives the first level
        /// and back gives the last.
        /// </summary>
        internal static string ResolveShiftLevelFilter(
            IReadOnlyList<string> levelFilters,
            IReadOnlyCollection<string> selectedLevelFilters,
            string currentSongLevel,
            int delta)
        {
            if (levelFilters == null || levelFilters.Count == 0 || delta == 0)
                return string.Empty;

            var concreteLevels = new List<string>();
            foreach (var level in levelFilters)
            {
                if (!string.IsNullOrWhiteSpace(level)
                    && !string.Equals(level, "ALL CHARTS", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(level, "UNRANKED", StringComparison.OrdinalIgnoreCase))
                {
                    concreteLevels.Add(level);
                }
            }
            if (concreteLevels.Count == 0)
                return string.Empty;

            string current = null;
            if (selectedLevelFilters != null && selectedLevelFilters.Count == 1)
            {
                foreach (var level in selectedLevelFilters)
                    current = level;
            }
            if (IndexOfLevel(concreteLevels, current) < 0)
                current = currentSongLevel;
            if (IndexOfLevel(concreteLevels, current) < 0 && selectedLevelFilters != null && selectedLevelFilters.Count > 0)
            {
                // If no selected filter matches, bestIndex keeps its MaxValue or MinValue
                // sentinel, and the range check below rejects both.
                var bestIndex = delta > 0 ? int.MaxValue : int.MinValue;
                foreach (var level in selectedLevelFilters)
                {
                    var index = IndexOfLevel(concreteLevels, level);
                    if (index >= 0)
                        bestIndex = delta > 0 ? Math.Min(bestIndex, index) : Math.Max(bestIndex, index);
                }
                if (bestIndex >= 0 && bestIndex < concreteLevels.Count)
                    current = concreteLevels[bestIndex];
            }

            var currentIndex = IndexOfLevel(concreteLevels, current);
            if (currentIndex < 0)
                return delta > 0 ? concreteLevels[0] : concreteLevels[concreteLevels.Count - 1];

            // C# % keeps the sign of the dividend. For example, index 0 with delta -1 gives -1 % 3
            // = -1, which the next step corrects to 2.
            var nextIndex = (currentIndex + (delta > 0 ? 1 : -1)) % concreteLevels.Count;
            if (nextIndex < 0)
                nextIndex += concreteLevels.Count;
            return concreteLevels[nextIndex];
        }

        /// <summary>
        /// Case-insensitive lookup. A null or blank target is treated as not found.
        /// </summary>
        private static int IndexOfLevel(IReadOnlyList<string> levels, string target)
        {
            if (string.IsNullOrWhiteSpace(target))
                return -1;
            for (var i = 0; i < levels.Count; i++)
            {
                if (string.Equals(levels[i], target, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The first press moves one step at once. After a 0.3 s delay, a held key moves one step
        /// every 0.055 s, and steps that fell due during a long frame are returned together.
        /// </summary>
        internal sealed class SelectionKeyRepeat
        {
            internal const double InitialDelaySeconds = 0.300;
            internal const double RepeatIntervalSeconds = 0.055;
            private const int MaximumRepeatsPerFrame = 8;

            private int _direction;
            private double _nextRepeatTime;

            public int Update(int direction, bool pressedThisFrame, double now)
            {
                // Only the sign is kept, so callers can pass any magnitude.
                direction = Math.Sign(direction);
                if (direction == 0)
                {
                    Reset();
                    return 0;
                }

                // A new press or a change of direction restarts the initial delay and moves one
                // step immediately.
                if (pressedThisFrame || direction != _direction)
                {
                    _direction = direction;
                    _nextRepeatTime = now + InitialDelaySeconds;
                    return direction;
                }

                if (now < _nextRepeatTime)
                    return 0;

                // Counts the repeats due since the last update. For example, with the next repeat
                // due at 1.000 and now at 1.120, floor(0.12/0.055) = 2 gives 3 steps (at 1.000,
                // 1.055 and 1.110), and the next repeat becomes 1.165.
                var repetitions = 1 + (int)Math.Floor((now - _nextRepeatTime) / RepeatIntervalSeconds);
                // The time advances only by the capped count, so after a long stall the backlog is
                // paid out at most 8 steps per frame until the timer catches up.
                repetitions = Math.Min(repetitions, MaximumRepeatsPerFrame);
                _nextRepeatTime += repetitions * RepeatIntervalSeconds;
                return direction * repetitions;
            }

            /// <summary>
            /// Direction 0 makes the next held direction count as a new press.
            /// </summary>
            public void Reset()
            {
                _direction = 0;
                _nextRepeatTime = 0;
            }
        }
    }
}
