/*
 * Manages per-pack difficulty-table assignment, library command dispatch, course selection,
 * gameplay option changes, audio sync calibration and DSP buffer profiles, all inside the app's
 * mode-driven UI loop. Most handlers change fields shared across the partial class, such as _mode,
 * _status, _settings and the active pack, catalog and course state, and option changes are saved
 * through PersistSettings right away. Library view state is staged with a save deadline and later
 * flushed, either when the deadline passes or when a command forces it. Calibration runs in order:
 * open a session, start it with keyboard tap bindings, update it each frame, then apply or close
 * it. Applying writes a per-device latency profile keyed by backend id and device id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ProjectQuint.Audio;
using ProjectQuint.Bootstrap;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Course;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Features.Flow;
using ProjectQuint.Features.Library;
using ProjectQuint.Features.Settings;
using ProjectQuint.Infrastructure;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using ProjectQuint.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Object = UnityEngine.Object;

namespace ProjectQuint.Bootstrap
{
    public sealed partial class ProjectQuintApp : MonoBehaviour
    {
        /// <summary>
        /// Assigns the table at the typed URL to the pack chosen for table setup, registering it
        /// first, and sends the user back to pack select once it succeeds.
        /// </summary>
        private void ApplyDifficultyTableUrl()
        {
            // Without both registries the method does nothing, and the setup status text is not
            // updated either.
            if (_difficultyTableRegistry == null || _packRegistry == null)
                return;

            var pack = ResolveDifficultyTableSetupPack();
            if (pack == null)
            {
                _tableSetupStatus = "PACK NOT FOUND  //  RETURN AND SELECT A PACK";
                return;
            }

            // A null draft counts as empty, and trimming means a draft of only spaces clears the
            // current assignment instead of registering anything.
            var url = (_tableUrlDraft ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                ClearDifficultyTableAssignment();
                return;
            }

            // Only absolute HTTPS addresses pass. A plain HTTP address or a relative path sets the
            // error status and leaves the assignment unchanged.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps)
            {
                _tableSetupStatus = "INVALID URL  //  HTTPS IS REQUIRED";
                return;
            }

            var table = _difficultyTableRegistry.Register(url, null, null, false);
            _packRegistry.AssignDifficultyTable(pack.Id, table.Id);
            // Moves the setup list selection onto the table just registered so the UI highlights
            // it.
            _tableSetupSelection = ResolveTableSelection(table.Id);
            OnPackDifficultyTableChanged(
                pack,
                pack.DisplayName + "  //  " + table.DisplayName + " ASSIGNED");
        }

        /// <summary>
        /// Clears the setup pack's table by assigning the empty id. Like an assignment, it
        /// invalidates the active pack's table state if this is the active pack, and returns to
        /// pack select.
        /// </summary>
        private void ClearDifficultyTableAssignment()
        {
            var pack = ResolveDifficultyTableSetupPack();
            if (pack == null || _packRegistry == null)
                return;

            _packRegistry.AssignDifficultyTable(pack.Id, string.Empty);
            OnPackDifficultyTableChanged(
                pack,
                pack.DisplayName + "  //  TABLE ASSIGNMENT CLEARED");
        }

        /// <summary>
        /// Deletes the selected table from the registry, clears every pack assignment that points
        /// to it, and moves the selection and URL draft onto whatever table is left at the clamped
        /// index.
        /// </summary>
        private void RemoveSelectedDifficultyTable()
        {
            var table = ResolveSelectedDifficultyTable();
            if (table == null)
                return;

            // The name and the active-pack check are taken before any removal, so the status text
            // and the invalidation decision both reflect the table as it was.
            var displayName = table.DisplayName;
            var affectsActivePack = _activePack != null && string.Equals(
                _activePack.DifficultyTableId,
                table.Id,
                StringComparison.OrdinalIgnoreCase);
            // With no pack registry the cleared count is reported as 0.
            var clearedAssignments = _packRegistry?.ClearDifficultyTableAssignments(table.Id) ?? 0;
            _difficultyTableRegistry.Remove(table.Id);
            // Keeps the selection inside the shortened list. For example, with four tables and
            // index 3 selected, removing one leaves three and the index clamps to 2. An empty or
            // missing registry gives an upper bound of 0.
            _tableSetupSelection = Mathf.Clamp(
                _tableSetupSelection,
                0,
                Math.Max(0, (_difficultyTableRegistry?.Tables.Count ?? 1) - 1));
            // The draft now shows the newly selected table's header URL, or becomes empty when no
            // tables remain.
            _tableUrlDraft = ResolveSelectedDifficultyTable()?.HeaderUrl ?? string.Empty;

            if (affectsActivePack)
                InvalidateActiveDifficultyTableState();

            _status = "TABLE REMOVED  //  " + displayName;
            _tableSetupStatus = string.Format(
                "REMOVED  //  {0}  //  {1:N0} PACK ASSIGNMENTS CLEARED",
                displayName,
                clearedAssignments);
        }

        /// <summary>
        /// Common tail for assignment changes. Pack ids are compared case-insensitively, and state
        /// is invalidated only when the changed pack is the active one.
        /// </summary>
        private void OnPackDifficultyTableChanged(
            BmsPackDefinition targetPack,
            string status,
            bool returnToPackSelect = true)
        {
            if (_activePack != null && targetPack != null &&
                string.Equals(_activePack.Id, targetPack.Id, StringComparison.OrdinalIgnoreCase))
            {
                InvalidateActiveDifficultyTableState();
            }

            _status = status;
            if (returnToPackSelect)
                _mode = AppMode.PackSelect;
        }

        /// <summary>
        /// Re-resolves the active pack's table and drops the catalog, course index and
        /// matched-chart count. Clearing _libraryReady also stops StageActivePackLibraryViewState
        /// from staging until the library is marked ready again.
        /// </summary>
        private void InvalidateActiveDifficultyTableState()
        {
            _activeDifficultyTable = ResolvePackDifficultyTable(_activePack);
            _libraryReady = false;
            _activeCatalog = null;
            _courseIndex = null;
            _catalogMatchedCharts = 0;
        }

        private void HandleLibraryUi(LibraryUiResult result)
        {
            // The controller is told whether the library is the current mode, alongside the raw UI
            // result.
            HandleLibraryControllerResult(_libraryController.HandleUi(result, _mode == AppMode.Library));
        }

        /// <summary>
        /// Applies a controller result: refreshes the thumbnail first if asked, runs the command,
        /// then stages and flushes the pack's library view state.
        /// </summary>
        private void HandleLibraryControllerResult(LibraryControllerResult result)
        {
            if (result.RefreshThumbnail)
                RefreshLibraryThumbnail();

            switch (result.Command)
            {
                case LibraryCommand.BackToHome:
                    _mode = AppMode.PackSelect;
                    break;
                case LibraryCommand.ReloadLibrary:
                    StartCoroutine(InitializeLibrary(openWhenReady: true));
                    break;
                case LibraryCommand.OpenCourses:
                    OpenCourseSelect();
                    break;
                case LibraryCommand.OpenRanking:
                    // The profile modal opens on tab 1 for ranking and on tab 0 for the profile
                    // itself.
                    OpenProfileModal(1);
                    break;
                case LibraryCommand.OpenOptions:
                    OpenOptions(AppMode.Library);
                    break;
                case LibraryCommand.OpenProfile:
                    OpenProfileModal(0);
                    break;
                case LibraryCommand.OpenQuickOptions:
                    _flow.BeginQuickOptions();
                    break;
                case LibraryCommand.SelectCompanion:
                    // A negative selection means no companion was picked. Otherwise the index is
                    // clamped into the enum's value count, which treats the enum as consecutive
                    // values starting at 0.
                    if (result.CompanionSelection >= 0)
                    {
                        _settings.MusicSelectCompanion = (MusicSelectCompanion)Mathf.Clamp(
                            result.CompanionSelection,
                            0,
                            Enum.GetValues(typeof(MusicSelectCompanion)).Length - 1);
                        _settings.Normalize();
                        PersistSettings();
                        _status = "COMPANION  //  " + _settings.MusicSelectCompanion.ToString().ToUpperInvariant();
                    }
                    break;
                case LibraryCommand.PlayRandomSong:
                    StartCoroutine(LoadRandomSong());
                    break;
                case LibraryCommand.PlaySelectedSong:
                    StartCoroutine(LoadSelectedSong());
                    break;
                case LibraryCommand.ToggleFavorite:
                    // The favorite list and the controller's cached favorite flag are updated
                    // together, so the library view matches the repository after the toggle.
                    var selectedSong = _libraryController.State.SelectedSong;
                    if (selectedSong != null)
                    {
                        var isFavorite = _favoriteRepository.Toggle(selectedSong);
                        _libraryController.State.RefreshFavoriteStatus();
                        _status = isFavorite
                            ? "FAVORITE ADDED  //  " + selectedSong.DisplayTitle
                            : "FAVORITE REMOVED  //  " + selectedSong.DisplayTitle;
                        RefreshLibraryThumbnail();
                    }
                    break;
            }

            // View state changes only after a thumbnail refresh or a favorite toggle, so staging
            // is limited to those results.
            if (result.RefreshThumbnail ||
                result.Command == LibraryCommand.ToggleFavorite)
            {
                StageActivePackLibraryViewState();
            }

            // Any real command forces an immediate flush. The save deadline only delays writes for
            // results that carry no command.
            if (result.Command != LibraryCommand.None)
                FlushPendingLibraryViewState(force: true);
        }

        /// <summary>
        /// Stages the active pack's filters, sort, favorites-only flag and selected song hash in
        /// the pack registry, and marks them for a delayed save.
        /// </summary>
        private void StageActivePackLibraryViewState()
        {
            var state = _libraryController?.State;
            // Nothing is staged before the library is ready, so a half-built state is never
            // recorded.
            if (_packRegistry == null || _activePack == null || state == null || !_libraryReady)
                return;

            // With no selected song, or no metadata, the staged hash is the empty string.
            var selectedSongMd5 = state.SelectedSong?.Metadata?.Md5 ?? string.Empty;

            // When StageLibraryViewState returns false, the dirty flag and deadline stay as they
            // were.
            if (!_packRegistry.StageLibraryViewState(
                _activePack.Id,
                state.SelectedLevelFilters,
                state.SortMode,
                state.FavoritesOnly,
                selectedSongMd5))
            {
                return;
            }

            _libraryViewStateDirty = true;
            // Each successful stage pushes the deadline out again, so a burst of changes results
            // in one write after the last change.
            _libraryViewStateSaveDeadline =
                Time.realtimeSinceStartupAsDouble + LibraryViewStateSaveDelaySeconds;
        }

        /// <summary>
        /// Writes staged pack changes to storage. A non-forced call does nothing until the deadline
        /// has passed.
        /// </summary>
        private void FlushPendingLibraryViewState(bool force)
        {
            // The && binds tighter than ||, so the deadline is only checked when force is false. A
            // forced call skips the wait but still needs a dirty flag and a registry.
            if (!_libraryViewStateDirty || _packRegistry == null ||
                !force && Time.realtimeSinceStartupAsDouble < _libraryViewStateSaveDeadline)
            {
                return;
            }

            try
            {
                _packRegistry.FlushStagedChanges();
                _libraryViewStateDirty = false;
            }
            catch (Exception exception)
            {
                // Retaining the dirty flag keeps the view state for a later retry.
                _libraryViewStateSaveDeadline =
                    Time.realtimeSinceStartupAsDouble + LibraryViewStateSaveDelaySeconds;
                // The failure is shown in the status line and logged as a warning, not thrown.
                _status = "LIBRARY VIEW STATE NOT SAVED  //  " + exception.Message;
                Debug.LogWarning("[ProjectQuint Library] Pack view state could not be saved: " +
                    exception);
            }
        }

        /// <summary>
        /// Course at the stored index, clamped into range, so a stale index picks the nearest end
        /// of the list. Returns null when there is no index or the list is empty.
        /// </summary>
        private AeryCourseDefinition SelectedCourse
        {
            get
            {
                var courses = _courseIndex?.Courses;
                if (courses == null || courses.Count == 0)
                    return null;

                return courses[Mathf.Clamp(_courseSelectedIndex, 0, courses.Count - 1)];
            }
        }

        /// <summary>
        /// A course in progress takes precedence over the highlighted one. With neither, mirror
        /// counts as not allowed when the modifier is normalized.
        /// </summary>
        private LaneModifier EffectiveCourseModifier
        {
            get
            {
                var course = _activeCourse ?? SelectedCourse;
                return CourseLaneModifierPolicy.Normalize(
                    _laneModifier,
                    course?.AllowsMirror ?? false);
            }
        }

        /// <summary>
        /// Syncs the course session with the remembered index and the current course count before
        /// switching mode. Search focus is cleared first.
        /// </summary>
        private void OpenCourseSelect()
        {
            _libraryController.ClearSearchFocus();
            var count = _courseIndex?.Courses?.Count ?? 0;
            _courseSession.Select(_courseSelectedIndex, count);
            _courseStatus = ResolveCourseEntryStatus(
                count,
                _courseStatus);
            _mode = AppMode.CourseSelect;
        }

        /// <summary>
        /// With zero or fewer courses the no-courses message always wins. Otherwise any non-blank
        /// existing status is kept, and only a blank one falls back to the controls hint.
        /// </summary>
        internal static string ResolveCourseEntryStatus(
            int courseCount,
            string currentStatus)
        {
            if (courseCount <= 0)
                return "ACTIVE DIFFICULTY TABLE HAS NO COURSES  //  ESC RETURN";

            return string.IsNullOrWhiteSpace(currentStatus)
                ? "UP / DOWN SELECT  //  ENTER START  //  ESC RETURN"
                : currentStatus;
        }

        /// <summary>
        /// Acts on the flags in a fixed order: selection, mirror, speed, start, back. A result that
        /// sets both Play and Back starts the course and then also sets the library mode.
        /// </summary>
        private void HandleCourseSelectUi(CourseSelectUiResult result)
        {
            if (result.SelectedIndex >= 0)
                _courseSession.Select(result.SelectedIndex, _courseIndex?.Courses.Count ?? 0);
            if (result.ToggleMirror)
                ToggleCourseMirror();
            // Deltas within 0.001 of zero are treated as no change, so tiny float values don't
            // cause a save.
            if (Math.Abs(result.SpeedDelta) > 0.001f)
                ChangeNoteSpeed(result.SpeedDelta);
            if (result.Play)
                StartSelectedCourse();
            if (result.Back)
                _mode = AppMode.Library;
        }

        /// <summary>
        /// When mirror is not allowed for the current course, or there is no course, the modifier
        /// is forced Off, saved, and explained in the course status.
        /// </summary>
        private void ToggleCourseMirror()
        {
            var course = _activeCourse ?? SelectedCourse;
            if (course?.AllowsMirror != true)
            {
                _laneModifier = LaneModifier.Off;
                _courseStatus = (course?.DisplayName ?? "COURSE") + ": MIRROR IS NOT ALLOWED";
                PersistSettings();
                return;
            }
            // The flip is based on the normalized value, not the raw field. Any stored modifier
            // that does not normalize to Mirror therefore becomes Mirror.
            _laneModifier = EffectiveCourseModifier == LaneModifier.Mirror
                ? LaneModifier.Off
                : LaneModifier.Mirror;
            PersistSettings();
        }

        /// <summary>
        /// Clamps to the settings range, then rounds to one decimal. For example, 1.0 plus 0.13
        /// gives 1.13, times 10 is 11.3, which rounds to 11, giving 1.1. Callers can pass persist
        /// false to skip saving.
        /// </summary>
        private void ChangeNoteSpeed(float delta, bool persist = true)
        {
            _noteSpeed = Mathf.Round(Mathf.Clamp(
                _noteSpeed + delta,
                GameSettings.MinimumNoteSpeed,
                GameSettings.MaximumNoteSpeed) * 10f) / 10f;
            if (persist)
                PersistSettings();
        }

        /// <summary>
        /// Wraps over three values from 0 to 2. C# % keeps the sign of the dividend, so it is
        /// corrected: from 0 with delta -1, -1 % 3 is -1, plus 3 gives 2.
        /// </summary>
        private void CycleGearPosition(int delta)
        {
            var count = 3;
            var next = ((int)_gearPosition + delta) % count;
            if (next < 0)
                next += count;
            _gearPosition = (GameplayGearPosition)next;
            PersistSettings();
        }

        /// <summary>
        /// Same three-way wrap as the gear position, applied to the lane modifier. Unlike
        /// ToggleCourseMirror, there is no course check here.
        /// </summary>
        private void CycleLaneModifier(int delta)
        {
            var count = 3;
            var next = ((int)_laneModifier + delta) % count;
            if (next < 0)
                next += count;
            _laneModifier = (LaneModifier)next;
            PersistSettings();
        }

        private void CycleGaugeType(int delta)
        {
            _gaugeType = CycleSelectableGaugeType(_gaugeType, delta);
            PersistSettings();
        }

        /// <summary>
        /// Only Normal, Hard and ExHard can be selected. Any other current mode counts as Normal
        /// when cycling.
        /// </summary>
        internal static GaugeMode CycleSelectableGaugeType(GaugeMode current, int delta)
        {
            var selectable = new[] { GaugeMode.Normal, GaugeMode.Hard, GaugeMode.ExHard };
            var index = current switch
            {
                GaugeMode.Hard => 1,
                GaugeMode.ExHard => 2,
                _ => 0
            };
            // Example: ExHard at index 2 with delta +1 gives 3 % 3 = 0, which is Normal. Any other
            // mode with delta -1 starts at 0, goes to -1, is corrected to 2, and becomes ExHard.
            var next = (index + delta) % selectable.Length;
            if (next < 0)
                next += selectable.Length;
            return selectable[next];
        }

        /// <summary>
        /// Two-value wrap using the same sign correction, so any odd delta flips the skin and any
        /// even delta leaves it unchanged. The next three methods work the same way.
        /// </summary>
        private void CycleGameplaySkin(int delta)
        {
            var count = 2;
            var next = ((int)_gameplaySkin + delta) % count;
            if (next < 0)
                next += count;
            _gameplaySkin = (GameplaySkin)next;
            PersistSettings();
        }

        private void CycleNoteSkin(int delta)
        {
            var count = 2;
            var next = ((int)_noteSkin + delta) % count;
            if (next < 0)
                next += count;
            _noteSkin = (GameplayNoteSkin)next;
            PersistSettings();
        }

        private void CycleLongNoteStyle(int delta)
        {
            var count = 2;
            var next = ((int)_longNoteStyle + delta) % count;
            if (next < 0)
                next += count;
            _longNoteStyle = (LongNoteVisualStyle)next;
            PersistSettings();
        }

        private void CycleBgaDisplayMode(int delta)
        {
            var count = 2;
            var next = ((int)_bgaDisplayMode + delta) % count;
            if (next < 0)
                next += count;
            _bgaDisplayMode = (BgaDisplayMode)next;
            PersistSettings();
        }

        /// <summary>
        /// Both toggles save immediately, like the cycle methods.
        /// </summary>
        private void ToggleLaneSeparators()
        {
            _laneSeparatorsEnabled = !_laneSeparatorsEnabled;
            PersistSettings();
        }

        private void ToggleTimingMeter()
        {
            _timingMeterEnabled = !_timingMeterEnabled;
            PersistSettings();
        }

        /// <summary>
        /// Clamped to the GameSettings offset range. A caller can pass persist false to change the
        /// value without saving it.
        /// </summary>
        private void ChangeJudgementOffset(int deltaMilliseconds, bool persist = true)
        {
            _judgementOffsetMilliseconds = Mathf.Clamp(
                _judgementOffsetMilliseconds + deltaMilliseconds,
                GameSettings.MinimumJudgementOffsetMilliseconds,
                GameSettings.MaximumJudgementOffsetMilliseconds);
            if (persist)
                PersistSettings();
        }

        /// <summary>
        /// When saving, the device profile is written with a sample count of 0.
        /// SaveActiveDeviceAudioCalibration then keeps the stored measurement statistics and
        /// timestamp, and updates only the latency.
        /// </summary>
        private void ChangeAudioOutputLatency(int deltaMilliseconds, bool persist = true)
        {
            _audioOutputLatencyMilliseconds = Mathf.Clamp(
                _audioOutputLatencyMilliseconds + deltaMilliseconds,
                GameSettings.MinimumAudioOutputLatencyMilliseconds,
                GameSettings.MaximumAudioOutputLatencyMilliseconds);
            if (persist)
            {
                SaveActiveDeviceAudioCalibration(_audioOutputLatencyMilliseconds, 0, 0f, 0f);
                PersistSettings();
            }
        }

        /// <summary>
        /// Opens a calibration session only from Options and only if none is open. Each attempt
        /// clears the previous error, and any failure is left in _audioSyncCalibrationError for the
        /// view.
        /// </summary>
        private void OpenAudioSyncCalibration()
        {
            if (_mode != AppMode.Options || _audioSyncCalibration != null)
                return;

            _audioSyncCalibrationError = string.Empty;
            if (!(_audioBackendFactory is FmodCoreSongAudioBackendFactory fmodFactory))
            {
                _audioSyncCalibrationError = "AUDIO SYNC REQUIRES THE FMOD CORE AUDIO BACKEND.";
                return;
            }

            try
            {
                // Uses the device the FMOD factory reports as active, or the configured device
                // name when that is blank.
                var deviceName = string.IsNullOrWhiteSpace(fmodFactory.ActiveOutputDeviceName)
                    ? fmodFactory.OutputConfiguration.DeviceName
                    : fmodFactory.ActiveOutputDeviceName;
                // The metronome volume is the master percentage scaled to 0–1, so 80 percent
                // becomes 0.8.
                _audioSyncCalibration = new AudioSyncCalibrationSession(
                    fmodFactory.CreateAudioSyncMetronome(_masterVolumePercent * 0.01f),
                    fmodFactory.Clock,
                    deviceName);
            }
            catch (Exception exception)
            {
                _audioSyncCalibrationError = exception.Message;
                Debug.LogError("[ProjectQuint Audio Sync] Could not open calibration: " + exception.Message);
            }
        }

        /// <summary>
        /// Starts measuring. It opens a session on demand and returns early, keeping that error, if
        /// opening fails.
        /// </summary>
        private void StartAudioSyncCalibration()
        {
            if (_audioSyncCalibration == null)
            {
                OpenAudioSyncCalibration();
                if (_audioSyncCalibration == null)
                    return;
            }

            // Any earlier tap action is released first, so repeated starts don't stack bindings or
            // handlers.
            DisposeAudioSyncTapAction();
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                _audioSyncCalibrationError = "A KEYBOARD IS REQUIRED FOR AUDIO SYNC.";
                return;
            }

            _audioSyncTapAction = new InputAction("Audio Sync Tap", InputActionType.Button);
            var boundNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Binds the lane keys for the current key count, the center auxiliary key only in
            // 5-key layout, and the scratch key, so any play key counts as a tap.
            foreach (var key in _settings.KeysFor(_optionsInputKeyCount))
                AddAudioSyncBinding(keyboard, key, boundNames);
            if (_optionsInputKeyCount == 5)
                AddAudioSyncBinding(keyboard, _centerAuxKey, boundNames);
            AddAudioSyncBinding(keyboard, _settings.ScratchKey, boundNames);
            // The handler is attached before Enable, so the first press after enabling is already
            // recorded.
            _audioSyncTapAction.performed += OnAudioSyncTap;
            _audioSyncTapAction.Enable();
            _audioSyncCalibration.Begin();
            // If Begin does not reach Running, the tap action is released at once so no keys
            // stay bound.
            if (_audioSyncCalibration.Phase != AudioSyncCalibrationPhase.Running)
                DisposeAudioSyncTapAction();
        }

        /// <summary>
        /// Adds one keyboard binding by control name. It skips keys that are not assignable lane
        /// keys and names already bound, so a key used for two roles is bound once.
        /// </summary>
        private void AddAudioSyncBinding(
            Keyboard keyboard,
            Key key,
            ISet<string> boundNames)
        {
            if (!GameSettings.IsAssignableLaneKey(key))
                return;
            var name = keyboard[key].name;
            if (string.IsNullOrWhiteSpace(name) || !boundNames.Add(name))
                return;
            _audioSyncTapAction.AddBinding("<Keyboard>/" + name);
        }

        private void OnAudioSyncTap(InputAction.CallbackContext context)
        {
            // Passes both the event time and the input system's current time. The null check
            // ignores taps that arrive after the session has been closed.
            _audioSyncCalibration?.RecordTap(
                context.time,
                InputState.currentTime);
        }

        /// <summary>
        /// Called each frame while calibration may be open. It pumps the FMOD system before
        /// updating the session, then releases the tap bindings once the phase leaves Running.
        /// </summary>
        private void UpdateAudioSyncCalibration()
        {
            if (_audioSyncCalibration == null)
                return;

            if (_audioBackendFactory is FmodCoreSongAudioBackendFactory fmodFactory)
                fmodFactory.UpdateAudioSystem();
            _audioSyncCalibration.Update();
            if (_audioSyncCalibration.Phase != AudioSyncCalibrationPhase.Running)
                DisposeAudioSyncTapAction();
        }

        /// <summary>
        /// Acts only on a finished result that allows applying. The recommended latency is clamped
        /// to the settings range, stored with its statistics for the active device, saved, logged,
        /// and the session is closed.
        /// </summary>
        private void ApplyAudioSyncCalibration()
        {
            if (_audioSyncCalibration?.Phase != AudioSyncCalibrationPhase.Result ||
                !_audioSyncCalibration.Result.CanApply)
            {
                return;
            }

            var result = _audioSyncCalibration.Result;
            _audioOutputLatencyMilliseconds = Mathf.Clamp(
                result.RecommendedLatencyMilliseconds,
                GameSettings.MinimumAudioOutputLatencyMilliseconds,
                GameSettings.MaximumAudioOutputLatencyMilliseconds);
            SaveActiveDeviceAudioCalibration(
                _audioOutputLatencyMilliseconds,
                result.AcceptedSampleCount,
                (float)result.MedianAbsoluteDeviationMilliseconds,
                (float)result.MedianMilliseconds);
            PersistSettings();
            Debug.Log(
                $"[ProjectQuint Audio Sync] Applied {_audioOutputLatencyMilliseconds} ms to " +
                $"'{ActiveAudioOutputDeviceName}' ({result.AcceptedSampleCount} accepted, " +
                $"MAD {result.MedianAbsoluteDeviationMilliseconds:0.0} ms).");
            CloseAudioSyncCalibration();
        }

        /// <summary>
        /// Releases bindings before disposing the session, so no tap can reach a disposed session.
        /// The error is also cleared, which makes the view fall back to its default state.
        /// </summary>
        private void CloseAudioSyncCalibration()
        {
            DisposeAudioSyncTapAction();
            _audioSyncCalibration?.Dispose();
            _audioSyncCalibration = null;
            _audioSyncCalibrationError = string.Empty;
        }

        private void DisposeAudioSyncTapAction()
        {
            if (_audioSyncTapAction == null)
                return;
            _audioSyncTapAction.performed -= OnAudioSyncTap;
            _audioSyncTapAction.Disable();
            _audioSyncTapAction.Dispose();
            _audioSyncTapAction = null;
        }

        private AudioSyncCalibrationViewState BuildAudioSyncCalibrationView()
        {
            // With no session open, a stored error still produces an Error view so the message
            // stays visible. Without an error the default view state is returned.
            if (_audioSyncCalibration == null)
            {
                return string.IsNullOrWhiteSpace(_audioSyncCalibrationError)
                    ? default
                    : new AudioSyncCalibrationViewState(
                        AudioSyncCalibrationViewPhase.Error,
                        ActiveAudioOutputDeviceName,
                        _audioOutputLatencyMilliseconds,
                        0,
                        0,
                        0,
                        string.Empty,
                        false,
                        false,
                        _audioSyncCalibrationError);
            }

            // Calibration phases map one-to-one onto view phases; any phase outside Intro,
            // Running or Result is shown as Error.
            var phase = _audioSyncCalibration.Phase switch
            {
                AudioSyncCalibrationPhase.Intro => AudioSyncCalibrationViewPhase.Intro,
                AudioSyncCalibrationPhase.Running => AudioSyncCalibrationViewPhase.Measuring,
                AudioSyncCalibrationPhase.Result => AudioSyncCalibrationViewPhase.Result,
                _ => AudioSyncCalibrationViewPhase.Error
            };
            // The progress value is the sum of practice and measurement progress. An OutOfRange
            // stability gets a spaced label, and other values are shown in upper case.
            var result = _audioSyncCalibration.Result;
            return new AudioSyncCalibrationViewState(
                phase,
                _audioSyncCalibration.DeviceName,
                _audioOutputLatencyMilliseconds,
                _audioSyncCalibration.PracticeProgress +
                    _audioSyncCalibration.MeasurementProgress,
                28,
                result.RecommendedLatencyMilliseconds,
                result.Stability == ProjectQuint.Core.Timing.AudioSyncStability.OutOfRange
                    ? "OUT OF RANGE"
                    : result.Stability.ToString().ToUpperInvariant(),
                result.CanApply,
                result.RecommendedLatencyMilliseconds >= 60,
                _audioSyncCalibration.Error);
        }

        /// <summary>
        /// Under FMOD this is the id the backend reports as active. Other backends use the
        /// configured persistent id, and with no factory it is empty, which makes profile restore
        /// and save skip.
        /// </summary>
        private string ActiveAudioOutputDeviceId =>
            _audioBackendFactory is FmodCoreSongAudioBackendFactory fmodFactory
                ? fmodFactory.ActiveOutputDeviceId
                : _audioBackendFactory?.OutputConfiguration.DevicePersistentId
                    ?? string.Empty;

        /// <summary>
        /// Falls back from the FMOD active name, to the configured device name, to "UNKNOWN DEVICE"
        /// when there is no factory.
        /// </summary>
        private string ActiveAudioOutputDeviceName
        {
            get
            {
                if (_audioBackendFactory is FmodCoreSongAudioBackendFactory fmodFactory &&
                    !string.IsNullOrWhiteSpace(fmodFactory.ActiveOutputDeviceName))
                {
                    return fmodFactory.ActiveOutputDeviceName;
                }
                return _audioBackendFactory?.OutputConfiguration.DeviceName ?? "UNKNOWN DEVICE";
            }
        }

        /// <summary>
        /// Loads the latency for the current backend and device from the first matching profile.
        /// Blank ids leave both the latency and the migration flag unchanged.
        /// </summary>
        private void RestoreActiveDeviceAudioCalibration()
        {
            var backendId = _audioBackendFactory?.BackendId ?? string.Empty;
            var deviceId = ActiveAudioOutputDeviceId;
            if (string.IsNullOrWhiteSpace(backendId) || string.IsNullOrWhiteSpace(deviceId))
                return;

            foreach (var profile in _settings.AudioOutputCalibrationProfiles)
            {
                if (profile?.Matches(backendId, deviceId) != true)
                    continue;

                // A profile made by a different calibration algorithm version is not trusted:
                // latency resets to 0, and the profile itself is left as it is.
                if (profile.AlgorithmVersion != AudioOutputCalibrationProfile.CurrentAlgorithmVersion)
                {
                    _audioOutputLatencyMilliseconds = 0;
                    _settings.AudioOutputCalibrationMigrationPending = false;
                    return;
                }

                _audioOutputLatencyMilliseconds = profile.OutputLatencyMilliseconds;
                _settings.AudioOutputCalibrationMigrationPending = false;
                return;
            }

            // With no matching profile and a migration pending, the current in-memory latency is
            // stored as this device's profile, without measurement statistics.
            if (_settings.AudioOutputCalibrationMigrationPending)
            {
                SaveActiveDeviceAudioCalibration(_audioOutputLatencyMilliseconds, 0, 0f, 0f);
                _settings.AudioOutputCalibrationMigrationPending = false;
                return;
            }

            // An unknown device with no pending migration starts at 0 ms.
            _audioOutputLatencyMilliseconds = 0;
        }

        /// <summary>
        /// Updates the first profile that matches the backend and device, or appends a new one. The
        /// result is written back as a new array.
        /// </summary>
        private void SaveActiveDeviceAudioCalibration(
            int latencyMilliseconds,
            int acceptedSampleCount,
            float medianAbsoluteDeviationMilliseconds,
            float medianMilliseconds = 0f)
        {
            var backendId = _audioBackendFactory?.BackendId ?? string.Empty;
            var deviceId = ActiveAudioOutputDeviceId;
            if (string.IsNullOrWhiteSpace(backendId) || string.IsNullOrWhiteSpace(deviceId))
                return;

            var profiles = new List<AudioOutputCalibrationProfile>(
                _settings.AudioOutputCalibrationProfiles ?? Array.Empty<AudioOutputCalibrationProfile>());
            AudioOutputCalibrationProfile profile = null;
            foreach (var existing in profiles)
            {
                if (existing?.Matches(backendId, deviceId) != true)
                    continue;
                profile = existing;
                break;
            }
            if (profile == null)
            {
                profile = new AudioOutputCalibrationProfile();
                profiles.Add(profile);
            }

            // Identity, algorithm version, name and latency are written on every save.
            profile.BackendId = backendId;
            profile.AlgorithmVersion = AudioOutputCalibrationProfile.CurrentAlgorithmVersion;
            profile.DevicePersistentId = deviceId;
            profile.DeviceName = ActiveAudioOutputDeviceName;
            profile.OutputLatencyMilliseconds = latencyMilliseconds;
            // Statistics and the UTC tick timestamp change only when samples were accepted, so a
            // manual latency change keeps the last measured values.
            if (acceptedSampleCount > 0)
            {
                profile.AcceptedSampleCount = acceptedSampleCount;
                profile.MedianMilliseconds = medianMilliseconds;
                profile.MedianAbsoluteDeviationMilliseconds =
                    medianAbsoluteDeviationMilliseconds;
                profile.CalibratedUtcTicks = DateTime.UtcNow.Ticks;
            }
            _settings.AudioOutputCalibrationProfiles = profiles.ToArray();
        }

        /// <summary>
        /// Ignored outside Options and while an audio reset is already running.
        /// </summary>
        private void CycleAudioDspBufferProfile(int delta)
        {
            if (_mode != AppMode.Options || IsAudioSystemResetting)
                return;
            ApplyAudioDspBufferProfile(
                GameSettings.CycleAudioDspBufferProfile(_audioDspBufferProfile, delta),
                startup: false);
        }

        /// <summary>
        /// After startup, an FMOD backend takes the restart path and returns from there. Otherwise
        /// the controller resets audio, calling PrepareForAudioReset first.
        /// </summary>
        private void ApplyAudioDspBufferProfile(
            AudioDspBufferProfile profile,
            bool startup)
        {
            if (_audioDspBufferController == null)
                return;

            if (!startup && _audioBackendKind == SongAudioBackendKind.FmodCore)
            {
                ApplyFmodDspBufferProfile(profile);
                return;
            }

            if (!_audioDspBufferController.TryApply(
                    profile,
                    PrepareForAudioReset,
                    out var snapshot))
            {
                // On failure the stored profile is left unchanged, and the controller's error is
                // shown and logged.
                _audioDspStatus = "RESET FAILED  //  " + _audioDspBufferController.LastError;
                Debug.LogError("[ProjectQuint Audio] " + _audioDspStatus);
                return;
            }

            _audioDspBufferProfile = profile;
            // The status says the profile was applied when the device used the requested buffer.
            // Otherwise it reports the buffer length the device actually used next to the
            // requested sample count.
            _audioDspStatus = snapshot.IsExactBufferMatch
                ? GameSettings.AudioDspBufferProfileLabel(profile) + " APPLIED"
                : string.Format(
                    "DEVICE USED {0} SAMPLES FOR {1} REQUEST",
                    snapshot.BufferLength,
                    snapshot.RequestedBufferSamples);
            // Startup applies the already-saved profile, so it is only saved again when changed
            // later.
            if (!startup)
                PersistSettings();
            Debug.Log("[ProjectQuint Audio] DSP profile " +
                GameSettings.AudioDspBufferProfileLabel(profile) + "; " +
                string.Format(
                    "{0}; exact match {1}.",
                    snapshot.AppliedLabel,
                    snapshot.IsExactBufferMatch));
        }

        /// <summary>
        /// Passed to TryApply as its preparation step. It returns false outside Loading and
        /// Options, and otherwise closes calibration and clears the loaded song before the reset.
        /// </summary>
        private bool PrepareForAudioReset()
        {
            if (_mode != AppMode.Loading && _mode != AppMode.Options)
                return false;
            CloseAudioSyncCalibration();
            ClearLoadedSongState();
            return true;
        }

        private void ApplyFmodDspBufferProfile(AudioDspBufferProfile profile)
        {
            // The FMOD restart reuses the stored output device id and name, and passes
            // deviceSelectionChange as false so only the buffer profile changes.
            RestartFmodCore(
                profile,
                _settings.AudioOutputDeviceId,
                _settings.AudioOutputDeviceName,
                deviceSelectionChange: false);
        }
    }
}
