/*
 * Runs the app's per-frame loop and a standalone profiling mode. RunStandaloneProfile is a
 * coroutine that waits for startup to finish, indexes one chart on a worker task and plays it
 * under temporary display and gauge settings. It then exits with an exit code, restoring the
 * settings it replaced before it quits. Update reads the current _mode and routes this frame's
 * input to one handler, which may change _mode. LateUpdate, which Unity calls after every Update,
 * turns the resulting mode and shared fields into presenter visibility and view data. The
 * presenter helpers and the home input handler all read and write the same instance fields that
 * the rest of the partial class uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using ProjectQuint.Audio;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Progression;
using ProjectQuint.Core.Charts;
using ProjectQuint.Features.Gameplay;
using ProjectQuint.Features.Flow;
using ProjectQuint.Features.Library;
using ProjectQuint.Features.Results;
using ProjectQuint.Features.Settings;
using ProjectQuint.Infrastructure;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using ProjectQuint.UI;

namespace ProjectQuint.Bootstrap
{
    using Application = UnityEngine.Application;

    public sealed partial class ProjectQuintApp : MonoBehaviour
    {
        /// <summary>
        /// Coroutine for automated profiling. Each failure path logs an error and quits with its
        /// own nonzero exit code, and a completed run quits with 0. It drives the normal LoadSong
        /// path, so gameplay behaves as it does in regular play.
        /// </summary>
        private IEnumerator RunStandaloneProfile(
            StandaloneProfileOptions options)
        {
            // Waits one frame at a time while the startup attribution or the initial scan is still
            // in progress, so the profile run does not overlap them.
            while (
                _mode == AppMode.StartupAttribution ||
                _mode == AppMode.Scanning
            )
                yield return null;

            string chartPath;
            try
            {
                // GetFullPath resolves a relative path against the process working directory. It
                // throws on null, empty or malformed input, and the catch turns that into a logged
                // error and an exit.
                chartPath = Path.GetFullPath(options.ChartPath);
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    "[ProjectQuint Profile Automation] Invalid chart path: " +
                    exception.Message);
                Application.Quit(66);
                yield break;
            }

            if (!File.Exists(chartPath))
            {
                Debug.LogError(
                    "[ProjectQuint Profile Automation] Chart not found: " +
                    chartPath);
                Application.Quit(66);
                yield break;
            }

            string chartDirectory = Path.GetDirectoryName(chartPath);
            // Builds a scanner separate from the library's own scanner and points it at the
            // chart's directory only, so the chart can be indexed without the user's configured
            // library.
            var scanner = new SongLibraryScanner(
                null,
                null,
                "standalone-profile",
                0);
            // Task.Run moves the scan off the main thread. The loop below polls IsCompleted once
            // per frame, so frames keep rendering during the scan instead of blocking.
            Task<List<SongLibraryEntry>> scanTask =
                Task.Run(() =>
                    scanner.Scan(
                        chartDirectory,
                        CancellationToken.None));
            while (!scanTask.IsCompleted)
                yield return null;
            // A faulted task wraps the scan's exception in an AggregateException. GetBaseException
            // retrieves the inner error for the log message.
            if (scanTask.IsFaulted)
            {
                Debug.LogError(
                    "[ProjectQuint Profile Automation] Chart scan failed: " +
                    scanTask.Exception?.GetBaseException().Message);
                Application.Quit(70);
                yield break;
            }

            // The directory can hold several charts, so the results are filtered by full path,
            // compared case-insensitively. For example, if options name "./b.bms" and the folder
            // holds a.bms and b.bms, only the entry whose ChartPath resolves to the same absolute
            // path as b.bms is chosen.
            var entry = scanTask.Result.FirstOrDefault(candidate =>
                string.Equals(
                    Path.GetFullPath(candidate.ChartPath),
                    chartPath,
                    StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                Debug.LogError(
                    "[ProjectQuint Profile Automation] Chart was not indexed: " +
                    chartPath);
                Application.Quit(65);
                yield break;
            }

            // Drops any course run so the chart plays as a single song, and sets Library as the
            // mode LoadSong starts from.
            _courseSession.ClearRun();
            _mode = AppMode.Library;
            // The user's gauge, VSync, BGA and window settings are captured before anything is
            // overridden. Both the failure exit and the success exit write these values back
            // before quitting.
            GaugeMode originalGaugeType = _gaugeType;
            bool originalVSyncEnabled = _vSyncEnabled;
            BgaPlaybackMode originalBgaPlaybackMode = _bgaPlaybackMode;
            WindowMode originalWindowMode = _windowMode;
            // The gauge is always forced to Normal. The other three settings change only when the
            // options carry a value; a null option keeps the user's setting.
            _gaugeType = GaugeMode.Normal;
            if (options.VSyncEnabled.HasValue)
                _vSyncEnabled = options.VSyncEnabled.Value;
            if (options.BgaPlayback.HasValue)
                _bgaPlaybackMode = options.BgaPlayback.Value;
            if (options.WindowMode.HasValue)
                _windowMode = options.WindowMode.Value;
            // Pushes the temporary frame limit and resolution to the engine, then yields one frame
            // before loading starts.
            ApplyFrameLimit();
            ApplyResolution();
            yield return null;

            Debug.Log(
                "[ProjectQuint Profile Automation] Loading '" +
                entry.DisplayTitle +
                $"' for {options.DurationSeconds:0.###} seconds with Normal gauge, " +
                $"VSync {(_vSyncEnabled ? "ON" : "OFF")}, BGA {_bgaPlaybackMode}, " +
                $"window {_windowMode} from {chartPath}");
            // LoadSong is expected to leave the mode at Gameplay. Any other mode means loading failed
            // or was cancelled.
            yield return LoadSong(entry);

            // If LoadSong ends in any mode other than Gameplay, the run cannot be measured. The
            // overrides are undone and the app quits with an error code.
            if (_mode != AppMode.Gameplay)
            {
                _gaugeType = originalGaugeType;
                _vSyncEnabled = originalVSyncEnabled;
                _bgaPlaybackMode = originalBgaPlaybackMode;
                _windowMode = originalWindowMode;
                ApplyFrameLimit();
                ApplyResolution();
                Debug.LogError(
                    "[ProjectQuint Profile Automation] Gameplay did not start; " +
                    $"final mode {_mode}.");
                Application.Quit(70);
                yield break;
            }

            // Real time since startup is used, so the measured span does not depend on
            // Time.timeScale. The loop ends when DurationSeconds elapses or when the mode leaves
            // Gameplay, for example at song end or game over. With DurationSeconds 30, it runs for
            // about 30 real seconds.
            double startedAt = Time.realtimeSinceStartupAsDouble;
            while (
                _mode == AppMode.Gameplay &&
                Time.realtimeSinceStartupAsDouble - startedAt <
                    options.DurationSeconds)
            {
                yield return null;
            }
            // Can be shorter than requested if gameplay ended early. Otherwise it can overshoot by
            // up to one frame, because the check only runs once per frame.
            double actualDuration =
                Time.realtimeSinceStartupAsDouble - startedAt;
            Debug.Log(
                $"[ProjectQuint Profile Automation] Completed {actualDuration:0.000} " +
                $"seconds; song time {_frameSongTime:0.000}s, final mode {_mode}. " +
                "Exiting without saving a play record.");
            // Stops lane input, audio and BGA directly instead of going through the results flow,
            // which is how the run ends without a play record.
            DisableLaneInput();
            _audio?.Stop();
            _bga?.Stop();
            _gaugeType = originalGaugeType;
            _vSyncEnabled = originalVSyncEnabled;
            _bgaPlaybackMode = originalBgaPlaybackMode;
            _windowMode = originalWindowMode;
            ApplyFrameLimit();
            ApplyResolution();
            // Yields one frame after restoring the settings so they are applied before
            // Application.Quit(0).
            yield return null;
            Application.Quit(0);
        }

        /// <summary>
        /// Waits one frame and then applies the resolution again.
        /// </summary>
        private IEnumerator ConfirmStandaloneDisplaySettings()
        {
            yield return null;
            ApplyResolution();
        }

        /// <summary>
        /// The housekeeping calls at the top run every frame whatever the mode: the refresh-rate
        /// check, FPS sampling, audio device changes and update checks.
        /// </summary>
        private void Update()
        {
            ReapplyFrameLimitWhenDisplayRefreshRateChanges();
            UpdateFpsSample();
            HandleExternalAudioConfigurationChange();
            TryStartAutomaticUpdateCheck();
            TryPresentPendingUpdate();
            // While the update notice modal is open, it takes all input and no mode handler runs.
            // The pending library view state is still flushed before returning.
            if (_updateModalOpen)
            {
                UpdateUpdateNoticeInput();
                FlushPendingLibraryViewState(false);
                return;
            }

            // Exactly one handler runs per frame, chosen by the mode at this point. A handler that
            // changes _mode does not cause a second handler to run in the same frame.
            switch (_mode)
            {
                case AppMode.Home:
                    UpdateHomeInput();
                    break;

                case AppMode.PackSelect:
                    UpdatePackSelectInput();
                    break;

                case AppMode.PackImport:
                    UpdatePackImportInput();
                    break;

                case AppMode.DifficultyTableSetup:
                    UpdateDifficultyTableSetupInput();
                    break;

                // Options mode advances audio sync calibration before reading input, so input
                // handling sees the calibration state updated this frame.
                case AppMode.Options:
                    UpdateAudioSyncCalibration();
                    UpdateOptionsInput();
                    break;

                case AppMode.Library:
                    UpdateLibraryInput();
                    break;

                case AppMode.CourseSelect:
                    UpdateCourseSelectInput();
                    break;

                case AppMode.QuickOptions:
                    UpdateQuickOptionsInput();
                    break;

                case AppMode.Loading:
                    UpdateLoadingInput();
                    break;

                case AppMode.Gameplay:
                    UpdateGameplay();
                    break;

                case AppMode.Paused:
                    UpdatePauseInput();
                    break;

                case AppMode.GameOver:
                    UpdateGameOverInput();
                    break;

                case AppMode.Results:
                    UpdateResultsInput();
                    break;

                case AppMode.CourseResults:
                    UpdateCourseResultsInput();
                    break;

                case AppMode.Error:
                    // Error mode has no handler of its own. F5 restarts library initialization as
                    // a coroutine, and Escape returns to Home. The null-conditional plus "== true"
                    // makes both checks false when no keyboard is present.
                    if (Keyboard.current?.f5Key.wasPressedThisFrame == true)
                        StartCoroutine(InitializeLibrary(true));
                    else if (Keyboard.current?.escapeKey.wasPressedThisFrame == true)
                        _mode = AppMode.Home;
                    break;
            }
            // Flushes after the mode handler so that any library view changes made this frame are
            // included.
            FlushPendingLibraryViewState(false);
        }

        /// <summary>
        /// Runs after all Update calls, so every presenter reflects the mode and state produced by
        /// this frame's input.
        /// </summary>
        private void LateUpdate()
        {
            // During StartupAttribution, elapsed time is measured from when that mode was entered.
            // In every other mode it is measured from the branding start time, and the branding
            // presenter decides from the mode what to show.
            double startupElapsedSeconds =
                _mode == AppMode.StartupAttribution
                    ? Time.realtimeSinceStartupAsDouble -
                        _startupAttributionEnteredRealtime
                    : Time.realtimeSinceStartupAsDouble -
                        _torraVanBrandingEnteredRealtime;
            _startupBrandingPresenter?.Update(
                _mode,
                startupElapsedSeconds);

            // The home screen is hidden while the profile modal is open, even in Home mode.
            bool homeVisible =
                _mode == AppMode.Home &&
                !_profileModalOpen;
            _homeScreenPresenter?.SetVisible(homeVisible);
            _updateNoticePresenter?.SetVisible(_updateModalOpen);
            // The update notice gets data only when the modal is open and an update is known.
            // Otherwise it is only shown or hidden.
            if (_updateModalOpen && _availableUpdate != null)
                _updateNoticePresenter?.Update(
                    _availableUpdate.version,
                    _availableUpdate.buildNumber,
                    _updateModalSelection);
            UpdatePackMusicPresentation();

            UpdateOptionsProfileCoursePresentation();

            // These modes share the session screens presenter. The switch below sends only the
            // data the current mode's screen needs.
            bool sessionVisible =
                _mode == AppMode.PackImport ||
                _mode == AppMode.Loading ||
                _mode == AppMode.QuickOptions ||
                _mode == AppMode.Paused ||
                _mode == AppMode.GameOver ||
                _mode == AppMode.Results ||
                _mode == AppMode.CourseResults ||
                _mode == AppMode.Error;
            _sessionScreensPresenter?.SetVisible(sessionVisible);
            if (sessionVisible)
            {
                switch (_mode)
                {
                    case AppMode.PackImport:
                    case AppMode.Loading:
                        // PackImport reuses the loading view. The entry shown falls back from the
                        // loading entry to the playing entry, and elapsed time counts from when
                        // loading was entered.
                        _sessionScreensPresenter.UpdateLoading(
                            _loadingTitle,
                            _loadingDetail,
                            _loadingCurrent,
                            _loadingTotal,
                            Time.realtimeSinceStartupAsDouble -
                                _loadingEnteredRealtime,
                            _loadingEntry ?? _playingEntry,
                            CurrentArtworkTexture);
                        break;

                    case AppMode.QuickOptions:
                        _sessionScreensPresenter.UpdateQuickOptions(
                            _autoPlayEnabled,
                            _autoScratchEnabled,
                            _gearPosition,
                            _noteSpeed,
                            _gaugeType,
                            _gaugeFallbackEnabled,
                            _laneModifier,
                            _gameplaySkin,
                            _noteSkin,
                            _longNoteStyle,
                            _bgaDisplayMode,
                            _laneSeparatorsEnabled,
                            _timingMeterEnabled,
                            _quickOptionsSelectedRow);
                        break;

                    case AppMode.Paused:
                        // The pause screen's duration falls back from the library entry's duration
                        // to the parsed chart's duration, and then to 0 when neither is available.
                        _sessionScreensPresenter.UpdatePause(
                            _pauseSelection,
                            _playingEntry,
                            CurrentArtworkTexture,
                            _frameSongTime,
                            _playingEntry?.DurationSeconds ?? _chart?.Duration ?? 0,
                            _noteSpeed,
                            _audioOutputLatencyMilliseconds);
                        break;

                    case AppMode.GameOver:
                        _sessionScreensPresenter.UpdateGameOver(
                            _gameOverSelection,
                            _gaugeType);
                        break;

                    case AppMode.Results:
                        // Elapsed time on the results screen is clamped at 0 by Math.Max, so the
                        // value passed is never negative. Auto-play and auto-scratch flags count
                        // as false when there is no gameplay session.
                        _sessionScreensPresenter.UpdateResults(
                            _chart,
                            _judgement,
                            _gauge,
                            _songCleared,
                            _gameplaySession?.IsAutoPlay == true,
                            CurrentArtworkTexture,
                            _resultPreviousRecord,
                            _resultSession.ProfileUpdate,
                            _resultSession.RatingUpdate,
                            _resultSession.RecordSaveError,
                            _resultSession.PlayedUtcTicks,
                            _profileSnapshot,
                            _resultsSelection,
                            Math.Max(
                                0,
                                Time.realtimeSinceStartupAsDouble -
                                    _resultEnteredRealtime),
                            _gameplaySession?.IsAutoScratch == true);
                        break;

                    case AppMode.CourseResults:
                        _sessionScreensPresenter.UpdateCourseResults(
                            _activeCourse,
                            _courseProgress,
                            _courseGaugeValue,
                            _coursePassed,
                            _courseTrophy,
                            _courseBadgeEarned,
                            _profileSnapshot,
                            _courseResultSelection);
                        break;

                    case AppMode.Error:
                        _sessionScreensPresenter.UpdateError(
                            _errorTitle,
                            _errorDetail);
                        break;
                }
            }

            // The playfield and HUD stay visible while paused or at game over. The flag passed to
            // UpdateGameplayPresentation is true only in Gameplay mode when the results outro is
            // not running.
            bool gameplayVisible =
                _mode == AppMode.Gameplay ||
                _mode == AppMode.Paused ||
                _mode == AppMode.GameOver;
            _gameplayPlayfieldPresenter?.SetVisible(gameplayVisible);
            _gameplayHudPresenter?.SetVisible(gameplayVisible);
            if (gameplayVisible)
                UpdateGameplayPresentation(
                    _mode == AppMode.Gameplay &&
                    !_resultSession.GameplayOutroActive);
            // The FPS counter is never shown on Home. In other modes, ShouldShowFpsCounter decides
            // from the mode and the user setting.
            _fpsCounterPresenter?.Update(
                _mode != AppMode.Home &&
                    AppFlowController.ShouldShowFpsCounter(_mode, _showFpsCounter),
                _displayedFps);
        }

        /// <summary>
        /// Chooses one pack/music screen from the mode and feeds it the data that screen needs.
        /// Every mode not mapped below sets the screen to None.
        /// </summary>
        private void UpdatePackMusicPresentation()
        {
            if (_packMusicScreenPresenter == null)
                return;

            // QuickOptions keeps the library screen underneath it. Scanning shows the import
            // view.
            PackMusicScreen screen = _mode switch
            {
                AppMode.PackSelect => PackMusicScreen.PackSelect,
                AppMode.DifficultyTableSetup =>
                    PackMusicScreen.DifficultyTableSetup,
                AppMode.Scanning => PackMusicScreen.Scanning,
                AppMode.Library => PackMusicScreen.Library,
                AppMode.QuickOptions => PackMusicScreen.Library,
                _ => PackMusicScreen.None
            };
            _packMusicScreenPresenter.SetScreen(screen);

            switch (screen)
            {
                case PackMusicScreen.PackSelect:
                    // The selected pack is null when there is no registry or when _packSelection
                    // is outside the list. With 3 packs, a selection of 3 or -1 gives null.
                    IReadOnlyList<BmsPackDefinition> packs =
                        _packRegistry?.Packs;
                    BmsPackDefinition selectedPack =
                        packs != null &&
                        _packSelection >= 0 &&
                        _packSelection < packs.Count
                            ? packs[_packSelection]
                            : null;
                    // The active pack id falls back from the session's active pack to the
                    // registry's active pack, and then to an empty string.
                    string statePackId = _activePack?.Id ??
                        _packRegistry?.ActivePack?.Id ?? string.Empty;
                    bool rowIsActivePack =
                        selectedPack != null &&
                        string.Equals(
                            selectedPack.Id,
                            statePackId,
                            StringComparison.OrdinalIgnoreCase);
                    string selectedTableId =
                        selectedPack?.DifficultyTableId ?? string.Empty;
                    // Song, course and matched-chart counts are only known for the pack that is
                    // loaded and ready. For any other row, -1 is passed instead of a count.
                    bool selectedPackReady =
                        rowIsActivePack && _libraryReady;
                    // Marked true only when the loaded catalog comes from the same difficulty
                    // table as the selected row, compared case-insensitively.
                    bool cachedSongsAppliedToRow =
                        selectedPackReady &&
                        _activeCatalog != null &&
                        string.Equals(
                            _activeCatalog.ProviderId,
                            selectedTableId,
                            StringComparison.OrdinalIgnoreCase);
                    _packMusicScreenPresenter.UpdatePackSelect(
                        packs,
                        _difficultyTableRegistry?.Tables,
                        selectedTableId,
                        _packSelection,
                        selectedPackReady
                            ? _libraryController?.State?.AllSongs?.Count ?? 0
                            : -1,
                        selectedPackReady
                            ? _courseIndex?.Courses?.Count ?? 0
                            : -1,
                        selectedPackReady &&
                                !string.IsNullOrWhiteSpace(selectedTableId)
                            ? _catalogMatchedCharts
                            : -1,
                        cachedSongsAppliedToRow,
                        _profileSnapshot,
                        _status,
                        _packKeyModeModalOpen,
                        _packKeyModeModalSelection,
                        _packRemovalConfirmationPending,
                        _pendingPackRemovalName);
                    break;

                case PackMusicScreen.DifficultyTableSetup:
                    // One-shot request: it is cleared right after the presenter releases focus, so
                    // the release happens once per request.
                    if (_tableUrlReleaseRequested)
                    {
                        _packMusicScreenPresenter.ReleaseTableUrlFocus();
                        _tableUrlReleaseRequested = false;
                    }
                    _packMusicScreenPresenter.UpdateDifficultyTableSetup(
                        _difficultyTableRegistry?.Tables,
                        _tableSetupSelection,
                        ResolveDifficultyTableSetupPack()
                            ?.DifficultyTableId,
                        _tableUrlDraft,
                        _tableUrlFocusRequested,
                        _tableSetupStatus);
                    // The focus request was passed to the presenter above, and clearing it here
                    // means it applies for this frame only.
                    _tableUrlFocusRequested = false;
                    break;

                case PackMusicScreen.Library:
                case PackMusicScreen.Scanning:
                    LibraryState state = _libraryController?.State;
                    if (state != null)
                    {
                        // Because of short-circuit evaluation, the focus request is not consumed
                        // while Scanning. It stays pending until the library view is shown in
                        // Library mode.
                        bool focusSearch =
                            _mode == AppMode.Library &&
                            _libraryController.ConsumeFocusSearchRequest();
                        if (_libraryController.
                            ConsumeReleaseSearchFocusRequest())
                        {
                            _packMusicScreenPresenter.ReleaseSearchFocus();
                        }
                        // Copies the companion setting from settings into the library state before
                        // the state's companion fields are passed to the presenter.
                        state.SetCompanionSelection(
                            (int)_settings.MusicSelectCompanion,
                            3);
                        // Scanner progress counts default to 0 when there is no scanner. The
                        // Scanning flag lets the same library view double as the import progress
                        // screen.
                        _packMusicScreenPresenter.UpdateLibrary(
                            state.VisibleSongs,
                            state.SelectedIndex,
                            _libraryRoot,
                            _packRegistry?.ActivePack?.DisplayName ??
                                _activePack?.DisplayName,
                            _status,
                            _scanner?.Completed ?? 0,
                            _scanner?.Total ?? 0,
                            _scanner?.Failed ?? 0,
                            state.AllSongs.Count,
                            _mode == AppMode.Scanning,
                            CurrentArtworkTexture,
                            state.SearchQuery,
                            focusSearch,
                            state.LevelFilters,
                            state.SelectedLevelFilters,
                            state.LevelFilterPanelOpen,
                            state.LevelFilterCursorIndex,
                            state.SortPanelOpen,
                            state.SortCursorIndex,
                            state.SortMode,
                            state.FavoritesOnly,
                            SongLibraryView.SortLabel(state.SortMode),
                            _gearPosition,
                            _noteSpeed,
                            _gaugeType,
                            _laneModifier,
                            _gameplaySkin,
                            _bgaPlaybackMode,
                            _reactiveKeySoundsEnabled,
                            _settings.MusicSelectCompanion,
                            state.CompanionPanelOpen,
                            state.CompanionCursorIndex,
                            _profileSnapshot,
                            state.ViewRevision);
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows or hides the options, profile and course panels on every frame. Only the visible
        /// panels receive data updates.
        /// </summary>
        private void UpdateOptionsProfileCoursePresentation()
        {
            if (_optionsProfileCoursePresenter == null)
                return;

            bool optionsVisible = _mode == AppMode.Options;
            // The profile modal can only be shown over Home or Library. With the flag set in any
            // other mode, it stays hidden.
            bool profileVisible =
                _profileModalOpen &&
                (_mode == AppMode.Home ||
                 _mode == AppMode.Library);
            bool courseVisible = _mode == AppMode.CourseSelect;

            _optionsProfileCoursePresenter.SetOptionsVisible(optionsVisible);
            _optionsProfileCoursePresenter.SetProfileVisible(profileVisible);
            _optionsProfileCoursePresenter.SetCourseVisible(courseVisible);

            if (optionsVisible)
            {
                // Sends the full options view state, including audio device and cache status,
                // display settings, key labels and the calibration view built for this frame.
                _optionsProfileCoursePresenter.UpdateOptions(
                    _noteSpeed,
                    _judgementOffsetMilliseconds,
                    _audioOutputLatencyMilliseconds,
                    _masterVolumePercent,
                    _reactiveKeySoundsEnabled,
                    _audioDspBufferProfile,
                    CurrentAudioOutputDevice.Name,
                    CurrentAudioOutputDevice.DetailLabel,
                    _audioBackendFactory?.OutputConfiguration
                        .AppliedLabel ?? string.Empty,
                    _audioDspStatus,
                    IsAudioSystemResetting,
                    _premixCacheStatus,
                    _premixCacheClearing,
                    _pinnedPackCacheStatus,
                    _pinnedPackCacheConfirmationPending,
                    _pinnedPackCacheWorking,
                    _packCacheManagerOpen,
                    _packCacheUiEntries,
                    _packCacheSelection,
                    _frameLimitMode,
                    _displayResolutionMode,
                    _windowMode,
                    _showFpsCounter,
                    _bgaPlaybackMode,
                    _bgaDisplayMode,
                    _vSyncEnabled,
                    _backgroundDimPercent,
                    _gameplaySkin,
                    _noteSkin,
                    _longNoteStyle,
                    _laneSeparatorsEnabled,
                    _optionsCategory,
                    _optionsSelectedRow,
                    _optionsInputKeyCount,
                    _inputPollingRate,
                    _inputPollingStatus,
                    _laneKeyLabels,
                    GameSettings.FormatLaneKeyLabel(_centerAuxKey),
                    GameSettings.FormatLaneKeyLabel(_settings.ScratchKey),
                    _rebindLane,
                    _profileTransferStatus,
                    _updateStatus,
                    _profileImportConfirmationPending,
                    _profileSnapshot,
                    BuildAudioSyncCalibrationView());
            }

            if (profileVisible)
            {
                // Passes the rating context count together with the current index, so the view has
                // both the selected context and how many exist.
                _optionsProfileCoursePresenter.UpdateProfile(
                    _profileSnapshot,
                    _profileRatingSummary,
                    _profileCollection,
                    _profileCourses,
                    _profileModalTab,
                    _profileRatingContextIndex,
                    _ratingContexts.Count,
                    _profileBadgeSelection,
                    _profileCollectionColumn,
                    _profileCollectionSelections,
                    _profileRatingThumbnailSongs,
                    _profileRatingThumbnailSongsRevision);
            }

            if (courseVisible)
            {
                // Uses EffectiveCourseModifier instead of the lane modifier field, and tolerates a
                // missing course index by passing nulls.
                _optionsProfileCoursePresenter.UpdateCourseSelect(
                    _courseIndex?.Courses,
                    _courseIndex?.ProviderDisplayName,
                    _courseSelectedIndex,
                    EffectiveCourseModifier,
                    _noteSpeed,
                    _courseStatus,
                    _profileSnapshot);
            }
        }

        /// <summary>
        /// True only when the URL is non-blank and contains "/aery/" as a path segment, compared
        /// case-insensitively.
        /// </summary>
        private static bool IsAeryTable(string url)
        {
            return !string.IsNullOrWhiteSpace(url) &&
                url.IndexOf("/aery/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Does nothing without a keyboard. The profile modal handles keys first, and when it
        /// consumes them the menu keys below are ignored for this frame.
        /// </summary>
        private void UpdateHomeInput()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            if (HandleProfileModalKeyboard(keyboard, true))
                return;

            // Home selection is reset to 0 on every frame that reaches this point.
            _homeSelection = 0;

            // Escape is checked before Enter, so if both are pressed in the same frame the Quit
            // action wins and Play is skipped.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                ActivateHomeAction(HomeMenuAction.Quit);
                return;
            }

            // The main Enter key and the numpad Enter key both start the Play action.
            if (keyboard.enterKey.wasPressedThisFrame ||
                keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                ActivateHomeAction(HomeMenuAction.Play);
            }
        }
    }
}
