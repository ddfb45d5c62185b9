/*
 * Routes keyboard input and presenter results for the options screen, the home menu and the pack
 * select screen. Each per-frame update method reads Keyboard.current and tests modal states in a
 * fixed priority order. It handles only the topmost open state and returns, so keys do not leak to
 * controls underneath. The UI result handlers reach the same actions from presenter clicks and
 * share the same fields with the keyboard paths: _rebindLane, _packSelection, the pending ids and
 * the confirmation flags. Pack key-mode changes and pack removal both take two steps: a request
 * stores the pack id and raises a flag, and a later confirm or cancel clears them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using ProjectQuint.Settings;
using ProjectQuint.Features.Settings;
using ProjectQuint.Features.Flow;
using ProjectQuint.Library;
using ProjectQuint.UI;

namespace ProjectQuint.Bootstrap
{
    /// <summary>
    /// Runtime entry point and shell that assembles playable game experiences.
    /// </summary>
    public sealed partial class ProjectQuintApp : MonoBehaviour
    {
        /// <summary>
        /// Checks states from most to least modal: the calibration overlay, the pinned-cache
        /// confirmation, a running cache build, the pack cache manager, a lane rebind, preview
        /// lanes on the Input category, and then the normal category, row and value navigation. A
        /// branch that handles a key returns, so a later branch never sees that frame's input.
        /// </summary>
        private void UpdateOptionsInput()
        {
            Keyboard keyboard = Keyboard.current;
            // With no keyboard device attached there is nothing to read, and every options control
            // stays as it is.
            if (keyboard == null) return;
            // The calibration overlay owns the entire input surface.
            if (_audioSyncCalibration != null || !string.IsNullOrWhiteSpace(_audioSyncCalibrationError))
            {
                // Escape is tested before Enter, so pressing both in one frame closes the overlay
                // instead of starting or applying a run.
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    CloseAudioSyncCalibration();
                    return;
                }

                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                {
                    // Enter has no idle state here. Intro starts a run, Result with an
                    // applicable result applies it, and every other case (running, error, or a
                    // result that cannot be applied) restarts the calibration as a retry.
                    if (_audioSyncCalibration?.Phase == AudioSyncCalibrationPhase.Intro)
                        StartAudioSyncCalibration();
                    else if (_audioSyncCalibration?.Phase == AudioSyncCalibrationPhase.Result &&
                             _audioSyncCalibration.Result.CanApply)
                        ApplyAudioSyncCalibration();
                    else
                        StartAudioSyncCalibration();
                }
                // Never fall through to other controls while a modal is open.
                return;
            }

            if (_pinnedPackCacheConfirmationPending)
            {
                // Enter is tested first here, so pressing Enter and Escape together confirms the
                // cache build rather than cancelling it.
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                    ConfirmPinnedPackCache();
                else if (keyboard.escapeKey.wasPressedThisFrame)
                    CancelPinnedPackCache();
                // Never let other keys leak through while the estimate waits for an
                // explicit confirmation.
                return;
            }

            if (_pinnedPackCacheWorking)
            {
                // While the cache is being built, keep the keyboard quiet.
                if (keyboard.escapeKey.wasPressedThisFrame) CancelPinnedPackCache();
                return;
            }

            if (_packCacheManagerOpen)
            {
                // A missing registry counts as zero packs. The arrow branches need a count above
                // zero, so the cycle helper is never called with an empty range.
                int packCount = _packRegistry?.Packs.Count ?? 0;
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    ClosePackCacheManager();
                    return;
                }

                if (packCount > 0 && keyboard.upArrowKey.wasPressedThisFrame)
                {
                    SetPackCacheSelection(ProjectQuintPresentation.CyclePackCacheSelection(_packCacheSelection, -1, packCount));
                    return;
                }

                if (packCount > 0 && keyboard.downArrowKey.wasPressedThisFrame)
                {
                    SetPackCacheSelection(ProjectQuintPresentation.CyclePackCacheSelection(_packCacheSelection, 1, packCount));
                    return;
                }

                // R works as a second key for the estimate request, next to both Enter keys.
                // Delete and Backspace are only checked when none of these was pressed.
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame || keyboard.rKey.wasPressedThisFrame)
                    RequestPinnedPackCacheEstimate();
                else if (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame)
                    RequestDeleteSelectedPackCache();
                return;
            }

            // A lane index of zero or more means a rebind is waiting for a key, and -1 means no
            // rebind. Every exit path below sets it back to -1.
            if (_rebindLane >= 0)
            {
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    _rebindLane = -1;
                    return;
                }

                // Escape is handled above, so it cannot become a lane binding. Keys are scanned in
                // allKeys order and the first newly pressed assignable key wins. A press of an
                // unassignable key is ignored, and the rebind keeps waiting.
                foreach (KeyControl key in keyboard.allKeys)
                {
                    if (!key.wasPressedThisFrame || !GameSettings.IsAssignableLaneKey(key.keyCode)) continue;
                    AssignInputBinding(_rebindLane, key.keyCode);
                    _rebindLane = -1;
                    return;
                }
                return;
            }

            // On the Input category, any press or release of a lane key in the preview ends the
            // frame. A lane key that is also a digit, Shift or arrow key then does not change
            // category, row or value in that frame.
            if (_optionsCategory == OptionsCategory.Input && HandleOptionsPreviewLaneInput(keyboard)) return;

            int shortcut = PressedOptionsCategoryShortcut(keyboard);
            if (shortcut >= 0)
            {
                // A pending continuous edit is committed before the category changes, so a held
                // value change belongs to the category it started in.
                CommitContinuousOptionsIfNeeded();
                SetOptionsCategory((OptionsCategory)shortcut);
                return;
            }

            // Left Shift steps back and Right Shift steps forward. If both go down in the same
            // frame, Left Shift wins.
            int tabDelta = keyboard.leftShiftKey.wasPressedThisFrame ? -1 : keyboard.rightShiftKey.wasPressedThisFrame ? 1 : 0;
            if (tabDelta != 0)
            {
                CommitContinuousOptionsIfNeeded();
                CycleOptionsCategory(tabDelta);
                return;
            }

            int rowDelta = keyboard.upArrowKey.wasPressedThisFrame ? -1 : keyboard.downArrowKey.wasPressedThisFrame ? 1 : 0;
            if (rowDelta != 0)
            {
                CommitContinuousOptionsIfNeeded();
                // The key-repeat state is reset so that an arrow still held from the previous row
                // does not keep changing the new row's value.
                _optionsValueKeyRepeat.Reset();
                _optionsSelectedRow = ProjectQuintPresentation.CycleOptionsRow(_optionsCategory, _optionsSelectedRow, rowDelta, _optionsInputKeyCount);
                return;
            }

            // Direction comes from held state and not from new presses. Holding both arrows or
            // neither gives 0; holding only Left gives -1.
            bool left = keyboard.leftArrowKey.isPressed;
            bool right = keyboard.rightArrowKey.isPressed;
            int direction = left == right ? 0 : left ? -1 : 1;
            bool arrowInput = keyboard.leftArrowKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame;
            bool continuous = IsSelectedOptionContinuous();
            // Continuous options take their delta from the repeater, which is driven by real time
            // and so ignores Time.timeScale. Discrete options change by one step only in the frame
            // an arrow goes down.
            int valueDelta = continuous
                ? _optionsValueKeyRepeat.Update(direction, arrowInput, Time.realtimeSinceStartupAsDouble)
                : arrowInput
                    ? direction
                    : 0;
            // When a discrete option is selected the repeater is reset, so moving onto a
            // continuous row starts a fresh repeat.
            if (!continuous) _optionsValueKeyRepeat.Reset();
            // Releasing both arrows, or holding both, commits any pending continuous edit.
            if (direction == 0) CommitContinuousOptionsIfNeeded();
            if (valueDelta != 0)
            {
                if (continuous)
                    ChangeSelectedContinuousOption(valueDelta);
                else
                    ChangeSelectedOption(valueDelta);
                return;
            }

            // Enter commits any pending continuous edit first, so the selected action sees the
            // latest value.
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                CommitContinuousOptionsIfNeeded();
                ActivateSelectedOption();
            }
            else if (keyboard.escapeKey.wasPressedThisFrame)
            {
                CommitContinuousOptionsIfNeeded();
                // If a profile import confirmation is pending, Escape only cancels it and the
                // options screen stays open. A second Escape then closes the screen.
                if (_profileImportConfirmationPending)
                {
                    _profileImportConfirmationPending = false;
                    _profileTransferStatus = "PROFILE IMPORT CANCELLED";
                    return;
                }
                _rebindLane = -1;
                CloseOptions();
            }
        }

        /// <summary>
        /// Maps the top-row and numpad digits 1 to 6 onto the six categories. The lowest pressed
        /// digit wins, and -1 means no shortcut key was pressed.
        /// </summary>
        private static int PressedOptionsCategoryShortcut(Keyboard keyboard)
        {
            if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame) return (int)OptionsCategory.Latency;
            if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame) return (int)OptionsCategory.Audio;
            if (keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame) return (int)OptionsCategory.Display;
            if (keyboard.digit4Key.wasPressedThisFrame || keyboard.numpad4Key.wasPressedThisFrame) return (int)OptionsCategory.Gameplay;
            if (keyboard.digit5Key.wasPressedThisFrame || keyboard.numpad5Key.wasPressedThisFrame) return (int)OptionsCategory.Input;
            if (keyboard.digit6Key.wasPressedThisFrame || keyboard.numpad6Key.wasPressedThisFrame) return (int)OptionsCategory.Data;
            return -1;
        }

        /// <summary>
        /// Forwards press and release edges of the profile's lane keys to the preview presenter. It
        /// returns true if any lane produced an edge, and the caller then ends the frame.
        /// </summary>
        private bool HandleOptionsPreviewLaneInput(Keyboard keyboard)
        {
            // Use the editable profile mode, not the ambient app mode.
            Key[] keys = _settings.KeysFor(_optionsInputKeyCount);
            bool consumedInput = false;
            for (int lane = 0; lane < keys.Length; lane++)
            {
                Key key = keys[lane];
                // Lane keys that are not assignable are skipped, and so are keys this keyboard has
                // no control for.
                if (!GameSettings.IsAssignableLaneKey(key)) continue;
                KeyControl control = keyboard[key];
                if (control == null) continue;
                if (control.wasPressedThisFrame)
                {
                    _optionsProfileCoursePresenter?.PressOptionsPreviewLane(lane);
                    consumedInput = true;
                }

                // A key pressed and released within one frame sends both a press and a release, in
                // that order.
                if (!control.wasReleasedThisFrame) continue;
                _optionsProfileCoursePresenter?.ReleaseOptionsPreviewLane(lane);
                consumedInput = true;
            }
            return consumedInput;
        }

        /// <summary>
        /// Only Library is kept as a return mode, and every other caller mode falls back to Home.
        /// The device list and premix cache status are refreshed before the flow enters options, so
        /// the screen opens with current data.
        /// </summary>
        private void OpenOptions(AppMode returnMode)
        {
            _optionsReturnMode = returnMode == AppMode.Library ? AppMode.Library : AppMode.Home;
            RefreshAudioOutputDevices();
            RefreshPremixCacheStatus(null);
            _flow.BeginOptions();
        }

        /// <summary>
        /// Clears the calibration overlay, any pending rebind and any pending import confirmation,
        /// so none of them is still there when options open again. The return mode is then reset to
        /// Home.
        /// </summary>
        private void CloseOptions()
        {
            CloseAudioSyncCalibration();
            _rebindLane = -1;
            _profileImportConfirmationPending = false;
            _mode = _optionsReturnMode;
            _optionsReturnMode = AppMode.Home;
        }

        /// <summary>
        /// Applies every field the presenter set, in this order, so one result can carry several
        /// changes. A negative index or percent and a zero delta mean no change. Speed uses a 0.001
        /// threshold because it is a float.
        /// </summary>
        private void HandleOptionsUi(OptionsUiResult result)
        {
            if (result.SelectedCategory >= 0) SetOptionsCategory((OptionsCategory)result.SelectedCategory);
            if (Mathf.Abs(result.SpeedDelta) > 0.001f) ChangeNoteSpeed(result.SpeedDelta, true);
            if (result.JudgementOffsetDeltaMilliseconds != 0) ChangeJudgementOffset(result.JudgementOffsetDeltaMilliseconds, true);
            if (result.AudioOutputLatencyDeltaMilliseconds != 0) ChangeAudioOutputLatency(result.AudioOutputLatencyDeltaMilliseconds, true);
            if (result.AudioOutputDeviceDelta != 0) CycleAudioOutputDevice(result.AudioOutputDeviceDelta);
            if (result.AudioDspProfileDelta != 0) CycleAudioDspBufferProfile(result.AudioDspProfileDelta);
            // The volume field is an absolute percent and not a delta, so 0 is a real value and
            // only a negative number means no change.
            if (result.MasterVolumePercent >= 0) ChangeMasterVolume(result.MasterVolumePercent, true);
            if (result.ToggleKeySound) ToggleReactiveKeySounds();
            if (result.ClearPremixCache) RequestClearPremixCache();
            if (result.OpenPackCacheManager) OpenPackCacheManager();
            if (result.SelectedPackCacheIndex >= 0) SetPackCacheSelection(result.SelectedPackCacheIndex);
            if (result.BuildSelectedPackCache) RequestPinnedPackCacheEstimate();
            if (result.DeleteSelectedPackCache) RequestDeleteSelectedPackCache();
            if (result.ClosePackCacheManager) ClosePackCacheManager();
            if (result.ConfirmPinnedPackCache) ConfirmPinnedPackCache();
            if (result.CancelPinnedPackCache) CancelPinnedPackCache();
            if (result.InputProfileDelta != 0) CycleInputProfile(result.InputProfileDelta);
            if (result.InputPollingRateDelta != 0) CycleInputPollingRate(result.InputPollingRateDelta);
            if (result.FrameLimitDelta != 0) CycleFrameLimit(result.FrameLimitDelta);
            if (result.ResolutionDelta != 0) CycleDisplayResolution(result.ResolutionDelta);
            if (result.WindowModeDelta != 0) CycleWindowMode(result.WindowModeDelta);
            if (result.ToggleFpsCounter) ToggleFpsCounter();
            if (result.BgaPlaybackModeDelta != 0) CycleBgaPlaybackMode(result.BgaPlaybackModeDelta);
            if (result.BgaDisplayModeDelta != 0) CycleBgaDisplayMode(result.BgaDisplayModeDelta);
            if (result.ToggleVSync) ToggleVSync();
            if (result.BackgroundDimDeltaPercent != 0) ChangeBackgroundDim(result.BackgroundDimDeltaPercent, true);
            if (result.ExportProfile) ExportProfileArchive();
            if (result.ImportProfile) RequestOrImportProfileArchive();
            if (result.CheckForUpdates) RequestUpdateCheck(true);
            if (result.OpenAudioSyncCalibration) OpenAudioSyncCalibration();
            // Start and Retry both call the same method, so a retry is a fresh calibration run.
            if (result.StartAudioSyncCalibration) StartAudioSyncCalibration();
            if (result.RetryAudioSyncCalibration) StartAudioSyncCalibration();
            if (result.ApplyAudioSyncCalibration) ApplyAudioSyncCalibration();
            if (result.CancelAudioSyncCalibration) CloseAudioSyncCalibration();
            // A rebind also moves the selected row to that lane's binding row, so keyboard focus
            // follows the lane the user clicked.
            if (result.RebindLane >= 0)
            {
                _optionsSelectedRow = ProjectQuintPresentation.InputRowForBinding(result.RebindLane, _optionsInputKeyCount);
                _rebindLane = result.RebindLane;
            }
            // Back is handled last, so any other change in the same result is applied before
            // options close.
            if (result.Back)
            {
                _rebindLane = -1;
                _profileImportConfirmationPending = false;
                CloseOptions();
            }
        }

        /// <summary>
        /// Carries out one home menu action. Play prepares the pack select screen with the active
        /// pack highlighted and a status line. Quit saves settings before asking Unity to exit.
        /// </summary>
        private void ActivateHomeAction(HomeMenuAction action)
        {
            switch (action)
            {
                case HomeMenuAction.Play:
                    // The upper bound is the pack count plus one, because the pack select list has
                    // two rows after the packs. With 3 packs the valid rows are 0 to 4.
                    _packSelection = Mathf.Clamp(ResolveActivePackSelection(), 0, (_packRegistry?.Packs.Count ?? 0) + 1);
                    // The N0 format adds digit grouping to the pack count.
                    _status = _packRegistry?.Packs.Count > 0 ? $"{_packRegistry.Packs.Count:N0} BMS PACKS REGISTERED" : "SELECT A FOLDER OR ZIP TO BEGIN";
                    _mode = AppMode.PackSelect;
                    break;
                case HomeMenuAction.Options:
                    OpenOptions(AppMode.Home);
                    break;
                case HomeMenuAction.Quit:
                    PersistSettings();
                    UnityEngine.Application.Quit();
                    break;
                case HomeMenuAction.Profile:
                    OpenProfileModal(0);
                    break;
            }
        }

        private void HandleHomePresenterAction(HomeMenuAction action)
        {
            // A click on Play from the presenter also moves keyboard focus on the home menu back
            // to its first row.
            if (action == HomeMenuAction.Play) _homeSelection = 0;
            ActivateHomeAction(action);
        }

        /// <summary>
        /// Finds the active pack's row by comparing ids without regard to case. It returns 0 when
        /// there is no registry, no active pack or no match, so the first row is used.
        /// </summary>
        private int ResolveActivePackSelection()
        {
            IReadOnlyList<BmsPackDefinition> packs = _packRegistry?.Packs;
            if (packs == null || _activePack == null) return 0;
            for (int i = 0; i < packs.Count; i++)
                if (string.Equals(packs[i].Id, _activePack.Id, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        /// <summary>
        /// A modal key-mode picker takes all input first, then a pending removal confirmation. Only
        /// after both comes normal list navigation and the pack actions.
        /// </summary>
        private void UpdatePackSelectInput()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            if (_packKeyModeModalOpen)
            {
                if (keyboard.escapeKey.wasPressedThisFrame) ClosePackKeyModeModal();
                else if (keyboard.downArrowKey.wasPressedThisFrame) MovePackKeyModeModalSelection(1);
                else if (keyboard.upArrowKey.wasPressedThisFrame) MovePackKeyModeModalSelection(-1);
                else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) ApplySelectedPackKeyMode(PackKeyModeChoices[_packKeyModeModalSelection]);
                return;
            }

            if (_packRemovalConfirmationPending)
            {
                if (keyboard.escapeKey.wasPressedThisFrame) CancelPackRemoval();
                else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) ConfirmPackRemoval();
                return;
            }

            // The list wraps across all packs plus the two extra rows. With 3 packs there are 5
            // rows, and Up from row 0 gives (0 + 5 - 1) % 5 = 4.
            int rowCount = (_packRegistry?.Packs.Count ?? 0) + 2;
            if (keyboard.downArrowKey.wasPressedThisFrame) _packSelection = (_packSelection + 1) % rowCount;
            if (keyboard.upArrowKey.wasPressedThisFrame) _packSelection = (_packSelection + rowCount - 1) % rowCount;
            // Arrow movement has already been applied in this frame. Escape still comes before
            // every other pack action, and Enter is checked last of all.
            if (keyboard.escapeKey.wasPressedThisFrame) _mode = AppMode.Home;
            else if (IsPackDifficultyTableShortcut(
                         keyboard.tKey.wasPressedThisFrame,
                         keyboard.digit5Key.wasPressedThisFrame,
                         keyboard.numpad5Key.wasPressedThisFrame))
                OpenDifficultyTableSetup();
            else if (keyboard.digit6Key.wasPressedThisFrame || keyboard.numpad6Key.wasPressedThisFrame) ApplyRecommendedDifficultyTable();
            else if (keyboard.lKey.wasPressedThisFrame) RelinkSelectedPack();
            else if (keyboard.nKey.wasPressedThisFrame) RenameSelectedPack();
            else if (keyboard.f5Key.wasPressedThisFrame) RescanSelectedPack();
            else if (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame) RequestPackRemoval();
            else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) ActivatePackSelection(_packSelection);
        }

        /// <summary>
        /// Any one of T, the top-row 5 or the numpad 5 opens the difficulty table setup.
        /// </summary>
        internal static bool IsPackDifficultyTableShortcut(bool tableKeyPressed, bool digit5Pressed, bool numpad5Pressed)
        {
            return tableKeyPressed || digit5Pressed || numpad5Pressed;
        }

        /// <summary>
        /// Modal answers are handled first. While the key-mode picker or the removal confirmation
        /// is open, every other field in the result is ignored.
        /// </summary>
        private void HandlePackSelectUi(PackSelectUiResult result)
        {
            if (result.CancelKeyMode) ClosePackKeyModeModal();
            else if (result.KeyModeChoice >= 0) ApplySelectedPackKeyMode(result.KeyModeChoice);
            else if (_packKeyModeModalOpen) return;
            else if (result.CancelRemove) CancelPackRemoval();
            else if (result.ConfirmRemove) ConfirmPackRemoval();
            else if (_packRemovalConfirmationPending) return;
            else
            {
                // The clicked row is stored before the action runs, so the action below applies to
                // the pack that was just clicked.
                if (result.SelectedIndex >= 0) _packSelection = result.SelectedIndex;
                if (result.RequestRemove) RequestPackRemoval();
                else if (result.Relink) RelinkSelectedPack();
                else if (result.Rename) RenameSelectedPack();
                else if (result.Rescan) RescanSelectedPack();
                else if (result.OpenKeyMode) OpenPackKeyModeModal();
                else if (result.Back) _mode = AppMode.Home;
                else if (result.ConfigureTable) OpenDifficultyTableSetup();
                else if (result.UseRecommendedTable) ApplyRecommendedDifficultyTable();
                else if (result.Confirm) ActivatePackSelection(_packSelection);
            }
        }


        /// <summary>
        /// The picker opens only for a registered pack. It stores that pack's id and preselects its
        /// current forced key count. If that count is not one of the choices, index -1 is clamped
        /// to the first choice.
        /// </summary>
        private void OpenPackKeyModeModal()
        {
            BmsPackDefinition pack = SelectedRegisteredPack();
            if (pack == null || _packRegistry == null)
            {
                _status = "SELECT A REGISTERED PACK BEFORE CHANGING KEY MODE";
                return;
            }

            _pendingPackKeyModeId = pack.Id;
            _packKeyModeModalSelection = Math.Max(0, PackKeyModeChoiceIndex(pack.ForcedKeyCount));
            _packKeyModeModalOpen = true;
            _status = $"SELECT KEY MODE  //  {pack.DisplayName}";
        }

        private void ClosePackKeyModeModal()
        {
            _packKeyModeModalOpen = false;
            _pendingPackKeyModeId = string.Empty;
            _status = "KEY MODE CHANGE CANCELLED";
        }
        private void MovePackKeyModeModalSelection(int delta)
        {
            int count = PackKeyModeChoices.Length;
            // The double modulo keeps negative steps in range. With 4 choices, selection 0 and
            // delta -1 it gives ((-1 % 4) + 4) % 4 = 3.
            _packKeyModeModalSelection = ((_packKeyModeModalSelection + delta) % count + count) % count;
        }

        /// <summary>
        /// Every path out of this method closes the picker and clears the pending id, whether it
        /// fails, finds no change, succeeds or throws.
        /// </summary>
        private void ApplySelectedPackKeyMode(int keyCount)
        {
            if (PackKeyModeChoiceIndex(keyCount) < 0 || _packRegistry == null || string.IsNullOrWhiteSpace(_pendingPackKeyModeId))
            {
                _status = "KEY MODE CHANGE FAILED  //  INVALID SELECTION";
                _packKeyModeModalOpen = false;
                _pendingPackKeyModeId = string.Empty;
                return;
            }

            BmsPackDefinition selected = _packRegistry.Find(_pendingPackKeyModeId);
            if (selected == null)
            {
                _status = "KEY MODE CHANGE FAILED  //  PACK NOT FOUND";
                _packKeyModeModalOpen = false;
                _pendingPackKeyModeId = string.Empty;
                return;
            }

            // The flag is true when the pack being changed is the currently active pack. It is
            // compared by id without case, as elsewhere.
            bool activePackChanged = _activePack != null && string.Equals(_activePack.Id, selected.Id, StringComparison.OrdinalIgnoreCase);
            // Choosing the key count the pack already has changes nothing in the registry and
            // skips the library reload.
            if (selected.ForcedKeyCount == keyCount)
            {
                _packKeyModeModalOpen = false;
                _pendingPackKeyModeId = string.Empty;
                _status = $"KEY MODE UNCHANGED  //  {selected.DisplayName}  //  {selected.KeyModeLabel}";
                return;
            }

            try
            {
                BmsPackDefinition updated = _packRegistry.SetForcedKeyCount(selected.Id, keyCount);
                _packKeyModeModalOpen = false;
                _pendingPackKeyModeId = string.Empty;
                _status = $"KEY MODE  //  {updated.DisplayName}  //  {updated.KeyModeLabel}";

                // The old library state is cleared before the active pack is replaced and the
                // library coroutine starts again, so the reload uses the new key mode.
                if (activePackChanged)
                {
                    // Reload the active library with the new key mode.
                    ClearActiveLibraryState();
                    _activePack = updated;
                    StartCoroutine(InitializeLibrary(false));
                }
            }
            catch (Exception error)
            {
                // A failed update still closes the picker. The exception text goes to the status
                // line and the full exception to the Unity log.
                _packKeyModeModalOpen = false;
                _pendingPackKeyModeId = string.Empty;
                _status = $"KEY MODE CHANGE FAILED  //  {error.Message}";
                Debug.LogException(error);
            }
        }
        /// <summary>
        /// Returns the position of the count among the picker choices, or -1 if it is not one of
        /// them. The apply step uses -1 to reject a selection.
        /// </summary>
        internal static int PackKeyModeChoiceIndex(int keyCount)
        {
            for (int i = 0; i < PackKeyModeChoices.Length; i++)
                if (PackKeyModeChoices[i] == keyCount) return i;
            return -1;
        }

        /// <summary>
        /// A forced count from 4 to 7 wins. Otherwise the matching table preset's default is used,
        /// if it is also from 4 to 7, and 0 is returned in every other case. For example, forced 0
        /// with a preset default of 7 gives 7, and forced 9 with no preset gives 0.
        /// </summary>
        internal static int ResolvePackScanKeyCount(BmsPackDefinition pack, BmsDifficultyTableDefinition table)
        {
            // Pin first, then consult the table's default.
            if (pack != null && pack.ForcedKeyCount >= 4 && pack.ForcedKeyCount <= 7)
                return pack.ForcedKeyCount;

            BmsDifficultyTablePreset? preset = BmsDifficultyTableIndex.FindPreset(
                table?.Id, table?.HeaderUrl);
            return preset.HasValue &&
                   preset.Value.DefaultKeyCount >= 4 &&
                   preset.Value.DefaultKeyCount <= 7
                ? preset.Value.DefaultKeyCount
                : 0;
        }

        private void RequestPackRemoval()
        {
            IReadOnlyList<BmsPackDefinition> packs = _packRegistry?.Packs;
            // Only real pack rows can be removed. The two rows after the packs and any stale index
            // leave the state unchanged.
            if (packs == null || _packSelection < 0 || _packSelection >= packs.Count) return;
            BmsPackDefinition pack = packs[_packSelection];
            _pendingPackRemovalId = pack.Id;
            _pendingPackRemovalName = pack.DisplayName;
            _packRemovalConfirmationPending = true;
            _status = $"CONFIRM REMOVE  //  {pack.DisplayName}";
        }

        private void CancelPackRemoval()
        {
            _packRemovalConfirmationPending = false;
            _pendingPackRemovalId = string.Empty;
            _pendingPackRemovalName = string.Empty;
            _status = "PACK REMOVAL CANCELLED";
        }

        /// <summary>
        /// The pack is looked up again by its stored id, because the registry may have changed
        /// while the confirmation was open. If it is gone, the pending removal is cleared and the
        /// status explains why.
        /// </summary>
        private void ConfirmPackRemoval()
        {
            BmsPackDefinition pack = _packRegistry?.Find(_pendingPackRemovalId);
            if (pack == null)
            {
                CancelPackRemoval();
                _status = "PACK IS NO LONGER REGISTERED";
                return;
            }

            // A new removal coroutine is started only if no removal is already running.
            if (!_packRemovalInProgress) StartCoroutine(RemovePack(pack));
        }
    }
}
