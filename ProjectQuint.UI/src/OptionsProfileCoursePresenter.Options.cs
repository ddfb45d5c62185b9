/*
 * Builds and refreshes the options screen with its category tabs, rows, pack cache manager and
 * calibration overlay. BuildOptions creates one tab per category and looks up the fixed elements.
 * Most buttons go through OnOptionsClick, which starts from an empty result, applies one edit and
 * sends it to _optionsResultRequested. UpdateOptions redraws the screen from its arguments each
 * time. It also stores the category, key count and volume that later row clicks are read against.
 * A row click goes through RequestOptionRow to TryCreateOptionRowResult, which maps the row to a
 * request. The row order drawn in UpdateOptions, the requests in TryCreateOptionRowResult and the
 * arrows in IsSteppedOptionRow have to agree row for row, or a click would change a different
 * setting than the one shown.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Core.Progression;
using ProjectQuint.Features.Flow;
using ProjectQuint.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// The options screen: category tabs, the rows of the selected category with their values,
    /// rebinding, the pack cache manager, the audio sync calibration view and the gear preview.
    /// </summary>
    public sealed partial class OptionsProfileCoursePresenter
    {
        /// <summary>
        /// Filled in category order by BuildOptions, so a button's index equals its category's
        /// value.
        /// </summary>
        private readonly List<Button> _optionsCategoryButtons = new List<Button>();
        /// <summary>
        /// Reused rows, grown and shrunk from the end by SyncOptionRows to the current category's
        /// row count.
        /// </summary>
        private readonly List<OptionRow> _optionRows = new List<OptionRow>();
        private readonly List<ListRow> _packCacheRows = new List<ListRow>();
        private PlayerCapsuleView _optionsProfileCapsule;
        private VisualElement _optionsMain;
        private VisualElement _optionsRows;
        private Label _optionsStatus;
        private VisualElement _optionsRebind;
        private Label _optionsRebindLabel;
        private VisualElement _packCacheManager;
        private VisualElement _packCacheList;
        private Label _packCacheStatus;
        private Button _packCacheBuild;
        private Button _packCacheDelete;
        private Button _packCacheConfirm;
        private Button _packCacheCancel;
        private Button _packCacheClose;
        private VisualElement _calibration;
        private Label _calibrationPhase;
        private Label _calibrationDevice;
        private Label _calibrationProgress;
        private Label _calibrationResult;
        private Label _calibrationError;
        private Button _calibrationStart;
        private Button _calibrationRetry;
        private Button _calibrationApply;

        // What a click is read against: the state of the last UpdateOptions.
        private OptionsCategory _optionsCategory;
        /// <summary>
        /// Used by row clicks before the first UpdateOptions; replaced by the normalized key count
        /// on each update.
        /// </summary>
        private int _optionsInputKeyCount = 5;
        /// <summary>
        /// The volume row sends an absolute percent, so a click needs the last drawn volume as its
        /// base.
        /// </summary>
        private int _optionsMasterVolumePercent;

        private void BuildOptions()
        {
            _optionsProfileCapsule = PlayerCapsuleView.Create(Require<VisualElement>(_optionsRoot, "options-player-capsule-host"), _multilingualFont, _displayFont);
            VisualElement categories = Require<VisualElement>(_optionsRoot, "options-categories");
            // The copy in category gives each lambda its own value; capturing the shared loop
            // variable would make every tab send the final count.
            for (int index = 0; index < ProjectQuintPresentation.OptionsCategoryCount; index++)
            {
                int category = index;
                Button button = CreateButton(
                    "options-category-" + index,
                    ProjectQuintPresentation.OptionsCategoryLabel((OptionsCategory)index),
                    () =>
                    {
                        OptionsUiResult result = EmptyOptionsResult();
                        result.SelectedCategory = category;
                        _optionsResultRequested(result);
                    });
                button.AddToClassList(DaylightPrismFontPolicy.DisplayClassName);
                categories.Add(button);
                _optionsCategoryButtons.Add(button);
            }

            _optionsMain = Require<VisualElement>(_optionsRoot, "options-main");
            _optionsRows = Require<VisualElement>(_optionsRoot, "options-rows");
            _optionsStatus = Require<Label>(_optionsRoot, "options-status");
            _optionsRebind = Require<VisualElement>(_optionsRoot, "options-rebind");
            _optionsRebindLabel = Require<Label>(_optionsRoot, "options-rebind-label");
            // The back button is not stored, as nothing ever hides it.
            OnOptionsClick(Require<Button>(_optionsRoot, "options-back"), (ref OptionsUiResult result) => result.Back = true);

            _packCacheManager = Require<VisualElement>(_optionsRoot, "pack-cache-manager");
            _packCacheList = Require<VisualElement>(_optionsRoot, "pack-cache-list");
            _packCacheStatus = Require<Label>(_optionsRoot, "pack-cache-status");
            _packCacheBuild = OnOptionsClick(Require<Button>(_optionsRoot, "pack-cache-build"), (ref OptionsUiResult result) => result.BuildSelectedPackCache = true);
            _packCacheDelete = OnOptionsClick(Require<Button>(_optionsRoot, "pack-cache-delete"), (ref OptionsUiResult result) => result.DeleteSelectedPackCache = true);
            _packCacheConfirm = OnOptionsClick(Require<Button>(_optionsRoot, "pack-cache-confirm"), (ref OptionsUiResult result) => result.ConfirmPinnedPackCache = true);
            _packCacheCancel = OnOptionsClick(Require<Button>(_optionsRoot, "pack-cache-cancel"), (ref OptionsUiResult result) => result.CancelPinnedPackCache = true);
            _packCacheClose = OnOptionsClick(Require<Button>(_optionsRoot, "pack-cache-close"), (ref OptionsUiResult result) => result.ClosePackCacheManager = true);

            _calibration = Require<VisualElement>(_optionsRoot, "audio-sync-calibration");
            _calibrationPhase = Require<Label>(_optionsRoot, "calibration-phase");
            _calibrationDevice = Require<Label>(_optionsRoot, "calibration-device");
            _calibrationProgress = Require<Label>(_optionsRoot, "calibration-progress");
            _calibrationResult = Require<Label>(_optionsRoot, "calibration-result");
            _calibrationError = Require<Label>(_optionsRoot, "calibration-error");
            _calibrationStart = OnOptionsClick(Require<Button>(_optionsRoot, "calibration-start"), (ref OptionsUiResult result) => result.StartAudioSyncCalibration = true);
            _calibrationRetry = OnOptionsClick(Require<Button>(_optionsRoot, "calibration-retry"), (ref OptionsUiResult result) => result.RetryAudioSyncCalibration = true);
            _calibrationApply = OnOptionsClick(Require<Button>(_optionsRoot, "calibration-apply"), (ref OptionsUiResult result) => result.ApplyAudioSyncCalibration = true);
            OnOptionsClick(Require<Button>(_optionsRoot, "calibration-cancel"), (ref OptionsUiResult result) => result.CancelAudioSyncCalibration = true);
        }

        /// <summary>
        /// The edit receives the caller's local result by reference, so whatever it sets is in the
        /// result that is then sent.
        /// </summary>
        private delegate void OptionsResultEdit(ref OptionsUiResult result);

        /// <summary>
        /// Returns the button so callers can keep it for showing and hiding.
        /// </summary>
        private Button OnOptionsClick(Button button, OptionsResultEdit edit)
        {
            button.clicked += () =>
            {
                // A fresh result per click, so no flag from an earlier click is sent again.
                OptionsUiResult result = EmptyOptionsResult();
                edit(ref result);
                _optionsResultRequested(result);
            };
            return button;
        }

        public void UpdateOptions(
            float noteSpeed,
            int judgementOffsetMilliseconds,
            int audioOutputLatencyMilliseconds,
            int masterVolumePercent,
            bool reactiveKeySoundsEnabled,
            AudioDspBufferProfile audioDspBufferProfile,
            string audioOutputDeviceName,
            string audioOutputDeviceDetail,
            string audioOutputAppliedLabel,
            string audioDspStatus,
            bool audioSystemResetting,
            string premixCacheStatus,
            bool premixCacheClearing,
            string pinnedPackCacheStatus,
            bool pinnedPackCacheConfirmationPending,
            bool pinnedPackCacheWorking,
            bool packCacheManagerOpen,
            IReadOnlyList<PackCacheUiEntry> packCacheEntries,
            int packCacheSelection,
            FrameLimitMode frameLimitMode,
            DisplayResolutionMode displayResolutionMode,
            WindowMode windowMode,
            bool showFpsCounter,
            BgaPlaybackMode bgaPlaybackMode,
            BgaDisplayMode bgaDisplayMode,
            bool vSyncEnabled,
            int backgroundDimPercent,
            GameplaySkin gameplaySkin,
            GameplayNoteSkin noteSkin,
            LongNoteVisualStyle longNoteStyle,
            bool laneSeparatorsEnabled,
            OptionsCategory category,
            int selectedRow,
            int inputKeyCount,
            InputPollingRate inputPollingRate,
            string inputPollingStatus,
            IReadOnlyList<string> laneKeyLabels,
            string centerAuxKeyLabel,
            string scratchKeyLabel,
            int rebindLane,
            string profileTransferStatus,
            string updateStatus,
            bool profileImportConfirmationPending,
            ProfileProgressSnapshot profile,
            AudioSyncCalibrationViewState calibration)
        {
            // The category passes through CycleOptionsCategory with a zero step, and the key count
            // through NormalizeInputKeyCount, before either is stored or used below.
            _optionsCategory = ProjectQuintPresentation.CycleOptionsCategory(category, 0);
            _optionsInputKeyCount = GameSettings.NormalizeInputKeyCount(inputKeyCount);
            _optionsMasterVolumePercent = masterVolumePercent;
            _optionsProfileCapsule.Update(profile);

            for (int index = 0; index < _optionsCategoryButtons.Count; index++)
            {
                // The highlighted tab is the one whose index equals the stored category.
                _optionsCategoryButtons[index].EnableInClassList(SelectedClassName, index == (int)_optionsCategory);
            }

            // The row count depends on the key count as well, since the Input page has one row per
            // binding.
            int rowCount = ProjectQuintPresentation.OptionsCategoryRowCount(_optionsCategory, _optionsInputKeyCount);
            SyncOptionRows(rowCount);
            for (int row = 0; row < rowCount; row++)
            {
                string label;
                string value;
                string detail = string.Empty;
                switch (_optionsCategory)
                {
                    case OptionsCategory.Gameplay:
                        // Gameplay draws two rows: row 0 is speed, any other row is the offset.
                        label = row == 0 ? "NOTE SPEED" : "JUDGEMENT OFFSET";
                        // The offset is signed: 5 reads "+5 MS", -3 reads "-3 MS", 0 reads "0 MS".
                        value = row == 0 ? noteSpeed.ToString("0.0") : FormatMilliseconds(judgementOffsetMilliseconds, true);
                        break;
                    case OptionsCategory.Input:
                        // A negative binding marks the key profile row rather than a key.
                        int binding = ProjectQuintPresentation.InputBindingForRow(row, _optionsInputKeyCount);
                        if (binding < 0)
                        {
                            label = "KEY PROFILE";
                            value = _optionsInputKeyCount + " KEYS";
                            detail = "PRESS A LANE KEY TO TRY IT ON THE PREVIEW";
                            break;
                        }

                        // Lane bindings are shown from 1, so binding 0 reads "LANE 1".
                        label = binding == GameSettings.ScratchBindingIndex ? "SCRATCH" : binding == GameSettings.CenterAuxBindingIndex ? "CENTER AUX" : "LANE " + (binding + 1);
                        // The row waiting for a key shows the prompt in place of its label; a lane
                        // missing from laneKeyLabels shows an empty value.
                        value = rebindLane == binding
                            ? "PRESS A KEY"
                            : binding == GameSettings.ScratchBindingIndex
                                ? scratchKeyLabel
                                : binding == GameSettings.CenterAuxBindingIndex
                                    ? centerAuxKeyLabel
                                    : laneKeyLabels != null && binding < laneKeyLabels.Count ? laneKeyLabels[binding] : string.Empty;
                        break;
                    // Latency draws three settings, and every row after them is the calibration
                    // entry.
                    case OptionsCategory.Latency:
                        switch (row)
                        {
                            case 0:
                                label = "INPUT POLLING";
                                value = GameSettings.InputPollingRateHz(inputPollingRate) + " Hz";
                                detail = inputPollingStatus;
                                break;
                            case 1:
                                label = "DSP BUFFER";
                                value = GameSettings.AudioDspBufferProfileLabel(audioDspBufferProfile);
                                detail = audioDspStatus;
                                break;
                            case 2:
                                label = "OUTPUT LATENCY";
                                value = FormatMilliseconds(audioOutputLatencyMilliseconds, false);
                                detail = audioOutputAppliedLabel;
                                break;
                            default:
                                label = "AUDIO SYNC CALIBRATION";
                                value = "OPEN";
                                break;
                        }

                        break;
                    // DSP buffer and output latency are drawn here too, with the same values as on
                    // the Latency page. TryCreateOptionRowResult sends the same requests for them
                    // on both pages.
                    case OptionsCategory.Audio:
                        switch (row)
                        {
                            case 0:
                                label = "MASTER VOLUME";
                                value = masterVolumePercent + "%";
                                break;
                            case 1:
                                label = "KEY SOUNDS";
                                value = OnOff(reactiveKeySoundsEnabled);
                                break;
                            case 2:
                                label = "OUTPUT DEVICE";
                                value = audioOutputDeviceName;
                                detail = JoinDetail(audioOutputDeviceDetail, audioOutputAppliedLabel);
                                break;
                            case 3:
                                label = "DSP BUFFER";
                                value = GameSettings.AudioDspBufferProfileLabel(audioDspBufferProfile);
                                detail = audioDspStatus;
                                break;
                            case 4:
                                label = "OUTPUT LATENCY";
                                value = FormatMilliseconds(audioOutputLatencyMilliseconds, false);
                                detail = audioOutputAppliedLabel;
                                break;
                            case 5:
                                label = "PREMIX CACHE";
                                value = premixCacheClearing ? "CLEARING..." : "CLEAR";
                                detail = premixCacheStatus;
                                break;
                            default:
                                label = "PACK CACHE";
                                value = "MANAGE";
                                detail = pinnedPackCacheStatus;
                                break;
                        }

                        break;
                    case OptionsCategory.Display:
                        switch (row)
                        {
                            case 0:
                                label = "FRAME LIMIT";
                                value = ProjectQuintPresentation.FrameLimitLabel(frameLimitMode);
                                break;
                            case 1:
                                label = "VSYNC";
                                value = OnOff(vSyncEnabled);
                                break;
                            case 2:
                                label = "RESOLUTION";
                                value = ProjectQuintPresentation.ResolutionLabel(displayResolutionMode);
                                break;
                            case 3:
                                label = "WINDOW MODE";
                                value = ProjectQuintPresentation.WindowModeLabel(windowMode);
                                break;
                            case 4:
                                label = "FPS COUNTER";
                                value = OnOff(showFpsCounter);
                                break;
                            case 5:
                                label = "BGA PLAYBACK";
                                value = ProjectQuintPresentation.BgaPlaybackLabel(bgaPlaybackMode);
                                break;
                            case 6:
                                label = "BGA DISPLAY";
                                // Any display mode other than Cinema reads FULL.
                                value = bgaDisplayMode == BgaDisplayMode.Cinema ? "CINEMA" : "FULL";
                                break;
                            default:
                                label = "BACKGROUND DIM";
                                value = backgroundDimPercent + "%";
                                break;
                        }

                        break;
                    // Any other category draws the data rows.
                    default:
                        switch (row)
                        {
                            case 0:
                                label = "EXPORT PROFILE";
                                value = "EXPORT";
                                detail = profileTransferStatus;
                                break;
                            case 1:
                                label = "IMPORT PROFILE";
                                // Import takes two presses; the host's pending flag turns the
                                // value into the confirm prompt.
                                value = profileImportConfirmationPending ? "PRESS AGAIN TO CONFIRM" : "IMPORT";
                                detail = profileTransferStatus;
                                break;
                            default:
                                label = "CHECK FOR UPDATES";
                                value = "CHECK";
                                detail = updateStatus;
                                break;
                        }

                        break;
                }

                OptionRow optionRow = _optionRows[row];
                SetText(optionRow.Label, label);
                SetText(optionRow.Value, value);
                SetText(optionRow.Detail, detail);
                // An empty detail is hidden so the row takes no status line.
                SetShown(optionRow.Detail, !string.IsNullOrEmpty(detail));
                // Arrows appear only on rows whose value steps; toggles and actions rely on the
                // row click.
                bool stepped = IsSteppedOptionRow(_optionsCategory, row, _optionsInputKeyCount);
                SetShown(optionRow.Decrease, stepped);
                SetShown(optionRow.Increase, stepped);
                // selectedRow is compared as given, so a value outside the rows highlights none.
                optionRow.Root.EnableInClassList(SelectedClassName, row == selectedRow);
            }

            SetText(_optionsStatus, audioSystemResetting ? "AUDIO SYSTEM RESETTING..." : string.Empty);
            SetShown(_optionsStatus, audioSystemResetting);
            // The rebind banner shows only on the Input page while a binding waits for a key; it
            // names the same target as the row label.
            bool rebinding = _optionsCategory == OptionsCategory.Input && rebindLane >= 0;
            SetShown(_optionsRebind, rebinding);
            if (rebinding)
            {
                string target = rebindLane == GameSettings.ScratchBindingIndex ? "SCRATCH" : rebindLane == GameSettings.CenterAuxBindingIndex ? "CENTER AUX" : "LANE " + (rebindLane + 1);
                SetText(_optionsRebindLabel, "PRESS A KEY FOR " + target + "  //  ESC CANCEL");
            }

            // Both overlays are updated on every call; each hides itself and returns early when
            // closed.
            UpdatePackCacheManager(packCacheManagerOpen, packCacheEntries, packCacheSelection, pinnedPackCacheStatus, pinnedPackCacheConfirmationPending, pinnedPackCacheWorking);
            UpdateCalibration(calibration);
            // The rows stay out of reach while the pack cache manager or the calibration is open,
            // as the keyboard input is.
            bool overlayOpen = packCacheManagerOpen || calibration.Visible;
            SetShown(_optionsMain, !overlayOpen);

            // The gear preview plays on the pages whose settings it shows: speed and offset, and
            // the key profile whose lanes the host forwards.
            bool preview = _optionsVisible && !overlayOpen &&
                (_optionsCategory == OptionsCategory.Gameplay || _optionsCategory == OptionsCategory.Input);
            // The preview is hidden on other pages and behind overlays, and is only fed settings
            // while shown.
            _gearPreview.SetVisible(preview);
            if (preview)
            {
                _gearPreview.Update(_optionsInputKeyCount, noteSpeed, gameplaySkin, noteSkin, longNoteStyle, laneSeparatorsEnabled, judgementOffsetMilliseconds);
            }
        }

        /// <summary>
        /// Lane presses from the host are passed to the gear preview so keys can be tried on it.
        /// </summary>
        public void PressOptionsPreviewLane(int lane)
        {
            _gearPreview.PressLane(lane);
        }

        public void ReleaseOptionsPreviewLane(int lane)
        {
            _gearPreview.ReleaseLane(lane);
        }

        /// <summary>
        /// Draws the pack cache manager; while closed it only hides the panel and leaves its old
        /// rows in place.
        /// </summary>
        private void UpdatePackCacheManager(
            bool open,
            IReadOnlyList<PackCacheUiEntry> entries,
            int selection,
            string status,
            bool confirmationPending,
            bool working)
        {
            SetShown(_packCacheManager, open);
            if (!open)
            {
                return;
            }

            // Null entries are drawn as an empty list.
            int count = entries?.Count ?? 0;
            SyncRows(_packCacheList, _packCacheRows, count, "pack-cache-entry-", index =>
            {
                OptionsUiResult result = EmptyOptionsResult();
                result.SelectedPackCacheIndex = index;
                _optionsResultRequested(result);
            });
            for (int index = 0; index < count; index++)
            {
                PackCacheUiEntry entry = entries[index];
                // A row reads, e.g., "PackA  //  PINNED  //  120 OBJECTS, 8 SHARED, 0 MISSING  //
                // ..." followed by the sizes and, if known, the creation label.
                SetText(_packCacheRows[index].Text,
                    entry.PackName + (entry.Pinned ? "  //  PINNED" : string.Empty) +
                    "  //  " + entry.ObjectCount + " OBJECTS, " + entry.SharedObjectCount + " SHARED, " + entry.MissingObjectCount + " MISSING" +
                    "  //  " + entry.ReferencedSize + " (" + entry.ExclusiveSize + " EXCLUSIVE)" +
                    (string.IsNullOrEmpty(entry.CreatedLabel) ? string.Empty : "  //  " + entry.CreatedLabel));
                _packCacheRows[index].Root.EnableInClassList(SelectedClassName, index == selection);
            }

            SetText(_packCacheStatus, status);
            // Idle shows build and delete (only with entries) and close. A pending confirmation
            // shows confirm and cancel. Work in progress shows only cancel.
            bool idle = !confirmationPending && !working;
            SetShown(_packCacheBuild, idle && count > 0);
            SetShown(_packCacheDelete, idle && count > 0);
            SetShown(_packCacheClose, idle);
            SetShown(_packCacheConfirm, confirmationPending);
            SetShown(_packCacheCancel, confirmationPending || working);
        }

        /// <summary>
        /// Draws the calibration overlay; while hidden it only hides the panel.
        /// </summary>
        private void UpdateCalibration(AudioSyncCalibrationViewState calibration)
        {
            SetShown(_calibration, calibration.Visible);
            if (!calibration.Visible)
            {
                return;
            }

            AudioSyncCalibrationViewPhase phase = calibration.Phase;
            // Any phase not listed, including Error, reads "CALIBRATION FAILED".
            SetText(_calibrationPhase, phase switch
            {
                AudioSyncCalibrationViewPhase.Intro => "AUDIO SYNC CALIBRATION",
                AudioSyncCalibrationViewPhase.Practice => "PRACTICE  //  TAP WITH THE CLICK",
                AudioSyncCalibrationViewPhase.Measuring => "MEASURING  //  TAP WITH THE CLICK",
                AudioSyncCalibrationViewPhase.Result => "CALIBRATION RESULT",
                _ => "CALIBRATION FAILED"
            });
            // JoinDetail drops a blank device name, so the line can read just "CURRENT 20 MS".
            SetText(_calibrationDevice, JoinDetail(calibration.DeviceName, "CURRENT " + FormatMilliseconds(calibration.CurrentLatencyMilliseconds, false)));
            bool running = phase == AudioSyncCalibrationViewPhase.Practice || phase == AudioSyncCalibrationViewPhase.Measuring;
            SetText(_calibrationProgress, calibration.Progress + " / " + calibration.ProgressTotal);
            // Progress shows only during Practice and Measuring.
            SetShown(_calibrationProgress, running);
            bool result = phase == AudioSyncCalibrationViewPhase.Result;
            // The result text is set on every call but shown only in the Result phase; the
            // keysound advisory adds a second line.
            SetText(_calibrationResult,
                JoinDetail("RECOMMENDED " + FormatMilliseconds(calibration.RecommendedLatencyMilliseconds, false), calibration.Stability) +
                (calibration.KeysoundDelayAdvisory ? "\nHIGH OUTPUT LATENCY: KEY SOUNDS MAY FEEL DELAYED" : string.Empty));
            SetShown(_calibrationResult, result);
            SetText(_calibrationError, calibration.Error);
            SetShown(_calibrationError, !string.IsNullOrEmpty(calibration.Error));
            // Start appears only in Intro, Apply only on a result that can be applied, and Retry
            // after a result or an error.
            SetShown(_calibrationStart, phase == AudioSyncCalibrationViewPhase.Intro);
            SetShown(_calibrationApply, result && calibration.CanApply);
            SetShown(_calibrationRetry, result || phase == AudioSyncCalibrationViewPhase.Error);
        }

        /// <summary>
        /// Adds rows at the end and removes them from the end, so existing rows keep their index.
        /// </summary>
        private void SyncOptionRows(int count)
        {
            while (_optionRows.Count < count)
            {
                // The index is fixed at creation and matches the row's position. The click is read
                // against _optionsCategory at click time, so a reused row acts for whatever page
                // is shown.
                int index = _optionRows.Count;
                var row = new OptionRow(index);
                // A click on the row does what Enter does on it; the arrows step its value down
                // and up.
                row.Root.AddManipulator(new Clickable(() => RequestOptionRow(index, 1)));
                row.Decrease.clicked += () => RequestOptionRow(index, -1);
                row.Increase.clicked += () => RequestOptionRow(index, 1);
                _optionsRows.Add(row.Root);
                // New rows get the font policy as they are added.
                DaylightPrismFontPolicy.Apply(row.Root, _multilingualFont, _displayFont);
                _optionRows.Add(row);
            }

            while (_optionRows.Count > count)
            {
                // The last row leaves the visual tree before it leaves the list.
                _optionsRows.Remove(_optionRows[_optionRows.Count - 1].Root);
                _optionRows.RemoveAt(_optionRows.Count - 1);
            }
        }

        /// <summary>
        /// Clicks that map to no request send nothing.
        /// </summary>
        private void RequestOptionRow(int row, int direction)
        {
            if (TryCreateOptionRowResult(_optionsCategory, row, direction, _optionsInputKeyCount, _optionsMasterVolumePercent, out OptionsUiResult result))
            {
                _optionsResultRequested(result);
            }
        }

        /// <summary>
        /// The result a click on a row asks for, row for row as the host's keyboard handling
        /// changes the selected option: toggles and actions ignore the direction, stepped values
        /// move one step that way, and a key row starts rebinding its lane.
        /// </summary>
        internal static bool TryCreateOptionRowResult(
            OptionsCategory category,
            int row,
            int direction,
            int inputKeyCount,
            int masterVolumePercent,
            out OptionsUiResult result)
        {
            result = EmptyOptionsResult();
            // Only the sign of direction counts: any negative value steps down, zero or positive
            // steps up. This is why a plain row click, sent as 1, acts as a step up.
            int step = direction < 0 ? -1 : 1;
            switch (category)
            {
                case OptionsCategory.Gameplay:
                    // Speed moves 0.1 per step, the offset 1 ms per step.
                    if (row == 0) result.SpeedDelta = step * 0.1f;
                    else if (row == 1) result.JudgementOffsetDeltaMilliseconds = step;
                    else return false;
                    return true;
                case OptionsCategory.Input:
                    int binding = ProjectQuintPresentation.InputBindingForRow(row, inputKeyCount);
                    // Row 0 steps the key profile; any other row with a binding starts rebinding
                    // that binding.
                    if (row == 0) result.InputProfileDelta = step;
                    else if (binding >= 0) result.RebindLane = binding;
                    else return false;
                    return true;
                case OptionsCategory.Latency:
                    switch (row)
                    {
                        case 0: result.InputPollingRateDelta = step; return true;
                        case 1: result.AudioDspProfileDelta = step; return true;
                        case 2: result.AudioOutputLatencyDeltaMilliseconds = step; return true;
                        case 3: result.OpenAudioSyncCalibration = true; return true;
                    }

                    return false;
                case OptionsCategory.Audio:
                    switch (row)
                    {
                        // Volume is sent as a clamped absolute value: 57 down gives 56, 100 up
                        // stays 100, 0 down stays 0.
                        case 0: result.MasterVolumePercent = Mathf.Clamp(masterVolumePercent + step, 0, 100); return true;
                        case 1: result.ToggleKeySound = true; return true;
                        case 2: result.AudioOutputDeviceDelta = step; return true;
                        case 3: result.AudioDspProfileDelta = step; return true;
                        case 4: result.AudioOutputLatencyDeltaMilliseconds = step; return true;
                        case 5: result.ClearPremixCache = true; return true;
                        case 6: result.OpenPackCacheManager = true; return true;
                    }

                    return false;
                case OptionsCategory.Display:
                    switch (row)
                    {
                        case 0: result.FrameLimitDelta = step; return true;
                        case 1: result.ToggleVSync = true; return true;
                        case 2: result.ResolutionDelta = step; return true;
                        case 3: result.WindowModeDelta = step; return true;
                        case 4: result.ToggleFpsCounter = true; return true;
                        case 5: result.BgaPlaybackModeDelta = step; return true;
                        case 6: result.BgaDisplayModeDelta = step; return true;
                        // The background dim moves 5 percent per step.
                        case 7: result.BackgroundDimDeltaPercent = step * 5; return true;
                    }

                    return false;
                case OptionsCategory.Data:
                    switch (row)
                    {
                        case 0: result.ExportProfile = true; return true;
                        case 1: result.ImportProfile = true; return true;
                        case 2: result.CheckForUpdates = true; return true;
                    }

                    return false;
            }

            // A category not handled above yields no request.
            return false;
        }

        /// <summary>
        /// Rows whose value steps down or up show the two arrows; toggles, actions and key rows do
        /// not.
        /// </summary>
        private static bool IsSteppedOptionRow(OptionsCategory category, int row, int inputKeyCount)
        {
            // Gameplay rows all step. On Latency only the first three step, not calibration. On
            // Audio only volume, device, DSP buffer and latency step. On Display every row steps
            // except the VSync and FPS toggles.
            return category switch
            {
                OptionsCategory.Gameplay => true,
                OptionsCategory.Input => row == 0,
                OptionsCategory.Latency => row <= 2,
                OptionsCategory.Audio => row == 0 || row == 2 || row == 3 || row == 4,
                OptionsCategory.Display => row != 1 && row != 4,
                _ => false
            };
        }

        private static string FormatMilliseconds(int milliseconds, bool signed)
        {
            // Only positive signed values get a "+": (5, true) gives "+5 MS" and (5, false) gives
            // "5 MS".
            return (signed && milliseconds > 0 ? "+" : string.Empty) + milliseconds + " MS";
        }

        private static string OnOff(bool value)
        {
            return value ? "ON" : "OFF";
        }

        /// <summary>
        /// A blank part is dropped: ("", "B") gives "B" and ("A", "B") gives "A  //  B". If the
        /// first is blank, the second is returned as is, or empty when null.
        /// </summary>
        private static string JoinDetail(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first)) return second ?? string.Empty;
            if (string.IsNullOrWhiteSpace(second)) return first;
            return first + "  //  " + second;
        }

        /// <summary>
        /// One options row: its name, the value with step arrows either side, and a status line.
        /// </summary>
        private sealed class OptionRow
        {
            /// <summary>
            /// The labels ignore picking so a click on them reaches the row's own click handler.
            /// The arrow buttons are created with no action; SyncOptionRows attaches their
            /// handlers. Children are added in display order: name, "&lt;", value, "&gt;", detail.
            /// </summary>
            public OptionRow(int index)
            {
                Root = new VisualElement { name = "options-row-" + index };
                Root.AddToClassList("pq-options-row");
                Label = new Label { name = "options-row-label-" + index, pickingMode = PickingMode.Ignore };
                Label.AddToClassList(DaylightPrismFontPolicy.DisplayClassName);
                Decrease = CreateButton("options-row-decrease-" + index, "<", null);
                Value = new Label { name = "options-row-value-" + index, pickingMode = PickingMode.Ignore };
                Increase = CreateButton("options-row-increase-" + index, ">", null);
                Detail = new Label { name = "options-row-detail-" + index, pickingMode = PickingMode.Ignore };
                Root.Add(Label);
                Root.Add(Decrease);
                Root.Add(Value);
                Root.Add(Increase);
                Root.Add(Detail);
            }

            public VisualElement Root { get; }
            public Label Label { get; }
            public Button Decrease { get; }
            public Label Value { get; }
            public Button Increase { get; }
            public Label Detail { get; }
        }
    }
}
