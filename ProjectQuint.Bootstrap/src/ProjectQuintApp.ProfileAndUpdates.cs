/*
 * Handles several Options and Home features: pinned pack cache building and deletion, profile
 * archive export and import, the profile photo, update checks, and keyboard handling for the
 * loading, library, profile and course screens. Slow work runs in coroutines that poll each frame.
 * Shared flags such as _pinnedPackCacheWorking, _updateCheckRunning and the confirmation flags
 * stop overlapping operations and keep dialogs from closing. An update goes through four steps: a
 * check is requested, the check coroutine marks an offer as pending, the offer is presented as a
 * modal when a quiet menu is showing, and the modal's input handling closes it. Profile import
 * needs two calls, the first only arming a confirmation.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using ProjectQuint.Audio;
using ProjectQuint.Features.Flow;
using ProjectQuint.Library;
using ProjectQuint.Persistence;
using ProjectQuint.Settings;
using ProjectQuint.UI;
using UnityEngine;

namespace ProjectQuint.Bootstrap
{
    public sealed partial class ProjectQuintApp : MonoBehaviour
    {
        /// <summary>
        /// Starts the plan staged earlier only when a confirmation is pending, a plan exists and no
        /// build is running. Clearing the pending flag before the coroutine starts means a repeated
        /// call cannot launch a second build.
        /// </summary>
        private void ConfirmPinnedPackCache()
        {
            if (!_pinnedPackCacheConfirmationPending || _pendingPinnedPackCachePlan == null || _pinnedPackCacheWorking) return;
            _pinnedPackCacheConfirmationPending = false;
            StartCoroutine(BuildPinnedPackCache(_pendingPinnedPackCachePlan));
        }

        /// <summary>
        /// Setting the working flag first makes the cache manager, deletion and closing refuse
        /// while the service's Build enumerator runs. Any previous token source is cancelled and
        /// disposed before a new one is made, so a leftover source cannot stop this run. With a
        /// comma-grouping culture, progress of Current 1200 and Total 3500 shows as "1,200/3,500
        /// //  " followed by the detail.
        /// </summary>
        private IEnumerator BuildPinnedPackCache(PinnedPackCachePlan plan)
        {
            _pinnedPackCacheWorking = true;
            _pinnedPackCacheCancellation?.Cancel();
            _pinnedPackCacheCancellation?.Dispose();
            _pinnedPackCacheCancellation = new System.Threading.CancellationTokenSource();
            var token = _pinnedPackCacheCancellation.Token;
            // Stays empty unless the service reports a final status; an empty or blank result is
            // shown as the stopped message below.
            string completedStatus = string.Empty;
            yield return _pinnedPackCacheService.Build(
                plan,
                progress => _pinnedPackCacheStatus = $"{progress.Current:N0}/{progress.Total:N0}  //  {progress.Detail}",
                () => token.IsCancellationRequested,
                status => completedStatus = status);
            // The flag and plan are cleared whatever the outcome, so another build needs a freshly
            // prepared plan.
            _pinnedPackCacheWorking = false;
            _pendingPinnedPackCachePlan = null;
            _pinnedPackCacheStatus = string.IsNullOrWhiteSpace(completedStatus)
                ? "PINNED PACK CACHE STOPPED"
                : completedStatus;
            // Pinning changes both the premix cache figures and the per-pack table, so both are
            // refreshed.
            RefreshPremixCacheStatus(null);
            RefreshPackCacheManagerStatuses();
        }

        /// <summary>
        /// Drops a pending confirmation and signals a running build, but only through the token.
        /// The build coroutine itself clears _pinnedPackCacheWorking when Build returns, which is
        /// why a running build shows a cancelling message rather than a cancelled one. The source
        /// is disposed when the next build starts.
        /// </summary>
        private void CancelPinnedPackCache()
        {
            _pinnedPackCacheConfirmationPending = false;
            _pendingPinnedPackCachePlan = null;
            _pinnedPackCacheCancellation?.Cancel();
            _pinnedPackCacheStatus = _pinnedPackCacheWorking
                ? "CANCELLING PINNED PACK CACHE..."
                : "PINNED PACK CACHE CANCELLED";
        }

        /// <summary>
        /// Opens only from Options and never during cache work. The active pack is preselected by
        /// case-insensitive id; if it is not in the registry, the previous selection is kept and
        /// clamped by the refresh.
        /// </summary>
        private void OpenPackCacheManager()
        {
            if (_mode != AppMode.Options || _pinnedPackCacheWorking) return;
            _packCacheManagerOpen = true;
            var packs = _packRegistry?.Packs;
            if (packs is { Count: > 0 } && _activePack != null)
            {
                int selected = packs.ToList().FindIndex(pack =>
                    string.Equals(pack.Id, _activePack.Id, StringComparison.OrdinalIgnoreCase));
                if (selected >= 0) _packCacheSelection = selected;
            }
            RefreshPackCacheManagerStatuses();
        }

        /// <summary>
        /// Stays open while a build runs or awaits confirmation, so that work can still be
        /// confirmed, cancelled or watched.
        /// </summary>
        private void ClosePackCacheManager()
        {
            if (_pinnedPackCacheWorking || _pinnedPackCacheConfirmationPending) return;
            _packCacheManagerOpen = false;
        }

        /// <summary>
        /// Clamps into the registry's range, for example 7 becomes 4 with five packs and -1 becomes
        /// 0; an empty or missing registry gives 0.
        /// </summary>
        private void SetPackCacheSelection(int index)
        {
            int count = _packRegistry?.Packs.Count ?? 0;
            _packCacheSelection = count <= 0 ? 0 : Mathf.Clamp(index, 0, count - 1);
        }

        /// <summary>
        /// Re-clamps the stored index before using it, because the pack list may be shorter than
        /// when it was set. Returns null when there are no packs.
        /// </summary>
        private BmsPackDefinition SelectedPackCacheDefinition()
        {
            var packs = _packRegistry?.Packs;
            if (packs == null || packs.Count == 0) return null;
            _packCacheSelection = Mathf.Clamp(_packCacheSelection, 0, packs.Count - 1);
            return packs[_packCacheSelection];
        }

        /// <summary>
        /// Rebuilds the status list and the UI rows in the same order, so a row index matches both
        /// the status and the pack selection. A status with no pack shows "UNKNOWN PACK", and a
        /// default creation time shows "-".
        /// </summary>
        private void RefreshPackCacheManagerStatuses()
        {
            var packs = _packRegistry?.Packs ?? Array.Empty<BmsPackDefinition>();
            try
            {
                _packCacheStatuses = _pinnedPackCacheService.GetPackStatuses(packs);
                _packCacheUiEntries = _packCacheStatuses
                    .Select(status => new PackCacheUiEntry(
                        status.Pack?.DisplayName ?? "UNKNOWN PACK",
                        status.IsPinned,
                        status.ObjectCount,
                        status.SharedObjectCount,
                        status.MissingObjectCount,
                        PremixedSongCacheSnapshot.FormatBytes(status.ReferencedBytes),
                        PremixedSongCacheSnapshot.FormatBytes(status.ExclusiveBytes),
                        status.CreatedUtc != default
                            ? status.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                            : "-"))
                    .ToArray();
                // Re-clamps the selection against the registry after the rows change.
                SetPackCacheSelection(_packCacheSelection);
            }
            catch (Exception exception)
            {
                // On any failure both arrays are emptied together, so the table and the deletion
                // lookup stay consistent, and the exception text is shown.
                _pinnedPackCacheStatus = "PACK CACHE STATUS FAILED  //  " + exception.Message;
                _packCacheStatuses = Array.Empty<PinnedPackCacheStatus>();
                _packCacheUiEntries = Array.Empty<PackCacheUiEntry>();
            }
        }

        /// <summary>
        /// Deletion needs the manager to be open and idle, and a selected pack whose status row,
        /// matched by case-insensitive id, reports a pinned cache.
        /// </summary>
        private void RequestDeleteSelectedPackCache()
        {
            if (!_packCacheManagerOpen || _pinnedPackCacheWorking) return;
            var pack = SelectedPackCacheDefinition();
            var status = _packCacheStatuses.FirstOrDefault(item => item.Pack != null
                && pack != null
                && string.Equals(item.Pack.Id, pack.Id, StringComparison.OrdinalIgnoreCase));
            if (pack == null || !status.IsPinned)
            {
                _pinnedPackCacheStatus = "SELECTED PACK HAS NO PINNED CACHE";
                return;
            }
            StartCoroutine(DeleteSelectedPackCache(pack));
        }

        /// <summary>
        /// The delete runs on the thread pool while the coroutine yields one frame at a time, so
        /// the UI keeps drawing. A faulted task shows its innermost exception message; otherwise
        /// the service's status text is shown. Both views are refreshed afterwards.
        /// </summary>
        private IEnumerator DeleteSelectedPackCache(BmsPackDefinition pack)
        {
            _pinnedPackCacheWorking = true;
            _pinnedPackCacheStatus = "REMOVING " + pack.DisplayName + " CACHE...";
            var task = Task.Run(() => _pinnedPackCacheService.DeletePackCache(pack.Id));
            while (!task.IsCompleted) yield return null;
            _pinnedPackCacheWorking = false;
            if (task.IsFaulted)
                _pinnedPackCacheStatus = "DELETE FAILED  //  " + task.Exception?.GetBaseException().Message;
            else
                _pinnedPackCacheStatus = task.Result.Status;
            RefreshPremixCacheStatus(null);
            RefreshPackCacheManagerStatuses();
        }

        /// <summary>
        /// Starting an export drops any armed import confirmation. The suggested name embeds the
        /// local time as year, month, day, then hour, minute and second. An empty path from the
        /// picker counts as cancellation.
        /// </summary>
        private void ExportProfileArchive()
        {
            _profileImportConfirmationPending = false;
            string requested = $"ProjectQuint-local-player-{DateTime.Now:yyyyMMdd-HHmmss}" +
                ".pqprofile";
            string destination = NativeProfileArchivePicker.ChooseExportPath(requested);
            if (string.IsNullOrWhiteSpace(destination))
            {
                _profileTransferStatus = "PROFILE EXPORT CANCELLED";
                return;
            }
            var result = _profileArchiveService.Export("local-player", destination);
            _profileTransferStatus = result.Status;
        }

        /// <summary>
        /// The first call only arms the confirmation and warns; the second opens the picker. The
        /// confirmation is used up even if the picker is cancelled, so the next import must confirm
        /// again. Loaded state is reloaded only after a successful import.
        /// </summary>
        private void RequestOrImportProfileArchive()
        {
            if (!_profileImportConfirmationPending)
            {
                _profileImportConfirmationPending = true;
                _profileTransferStatus = "IMPORT REPLACES CURRENT RECORDS  //  CONFIRM ONCE MORE";
                return;
            }
            _profileImportConfirmationPending = false;
            string source = NativeProfileArchivePicker.ChooseImportPath();
            if (string.IsNullOrWhiteSpace(source))
            {
                _profileTransferStatus = "PROFILE IMPORT CANCELLED";
                return;
            }
            var result = _profileArchiveService.Import(source, "local-player");
            _profileTransferStatus = result.Status;
            if (result.Success) ReloadImportedProfileState();
        }

        /// <summary>
        /// Reloads the record, course, progression and favorite stores first, then rewrites
        /// favorites, clear lamps and best records on the song objects already in memory. This lets
        /// the library show imported records without a rescan. Chart metadata and course song links
        /// are re-resolved against the same list.
        /// </summary>
        private void ReloadImportedProfileState()
        {
            SongRecordRepository.Shared.Reload();
            CourseRecordRepository.Shared.Reload();
            _progressionRepository.Reload();
            _favoriteRepository.Reload();
            var songs = _libraryController?.State?.AllSongs;
            if (songs != null)
            {
                _favoriteRepository.Apply(songs);
                foreach (var song in songs)
                {
                    song.ClearLamp = SongClearLampStore.Load(song);
                    song.BestRecord = SongPlayRecordStore.Load(song);
                }
                SongRecordRepository.Shared.EnrichChartMetadata(songs, _activePack?.DisplayName);
                _courseIndex?.ResolveSongs(songs);
            }
            RefreshProfileSummary();
            LoadProfileImage();
        }

        /// <summary>
        /// Clears every label first, so lanes beyond the configured key count stay empty. The loop
        /// is bounded by both arrays: with 7 keys and 8 labels, lane 7 stays cleared.
        /// </summary>
        private void RefreshLaneKeyLabels()
        {
            Array.Clear(_laneKeyLabels, 0, _laneKeyLabels.Length);
            var keys = _settings.KeysFor(_optionsInputKeyCount);
            for (int lane = 0; lane < keys.Length && lane < _laneKeyLabels.Length; lane++)
                _laneKeyLabels[lane] = GameSettings.FormatLaneKeyLabel(keys[lane]);
        }

        /// <summary>
        /// Runs at most once per session: the started flag is set before the editor check and the
        /// throttle, so a skipped check is not retried later. It needs loaded settings and the Home
        /// screen; in the editor it stops silently.
        /// </summary>
        private void TryStartAutomaticUpdateCheck()
        {
            if (_automaticUpdateCheckStarted || _settings == null || _mode != AppMode.Home) return;
            _automaticUpdateCheckStarted = true;
            if (UnityEngine.Application.isEditor) return;
            if (!ProjectQuintUpdateService.ShouldCheckAutomatically(_settings.LastUpdateCheckUtcTicks, DateTime.UtcNow.Ticks))
            {
                _updateStatus = "CHECKED RECENTLY";
                return;
            }
            RequestUpdateCheck(false);
        }

        /// <summary>
        /// While a check runs, no second one starts; a manual request only refreshes the status
        /// text. A manual request also clears the earlier dismissal and any pending offer, so its
        /// result can reopen the modal.
        /// </summary>
        private void RequestUpdateCheck(bool manual)
        {
            if (_updateCheckRunning)
            {
                if (manual) _updateStatus = "CHECKING...";
                return;
            }
            if (manual)
            {
                _updateDismissedThisRun = false;
                _updateOfferPending = false;
            }
            _updateStatus = "CHECKING...";
            StartCoroutine(CheckForUpdates(manual));
        }

        /// <summary>
        /// The check time is stored and saved only on success, so a failed check does not delay the
        /// next automatic one. A failure reads "CHECK FAILED" for manual checks and "NOT CHECKED"
        /// for automatic ones. Whether to offer the update, given the skipped version and the
        /// manual flag, is left to ShouldOffer.
        /// </summary>
        private IEnumerator CheckForUpdates(bool manual)
        {
            _updateCheckRunning = true;
            var result = default(ProjectQuintUpdateCheckResult);
            yield return ProjectQuintUpdateService.Check(value => result = value);
            _updateCheckRunning = false;
            if (!result.Succeeded)
            {
                _updateStatus = manual ? "CHECK FAILED" : "NOT CHECKED";
                Debug.LogWarning("[ProjectQuint Update] " + result.Error);
                yield break;
            }
            _settings.LastUpdateCheckUtcTicks = DateTime.UtcNow.Ticks;
            PersistSettings();
            _availableUpdate = result.Manifest;
            if (!ProjectQuintUpdateService.IsUpdateAvailable(_availableUpdate))
            {
                _updateStatus = "UP TO DATE  //  " + Core.Release.ProjectQuintReleaseVersion.DisplayVersion.ToUpperInvariant();
                yield break;
            }
            _updateStatus = "AVAILABLE  //  " + _availableUpdate.version.ToUpperInvariant();
            if (ProjectQuintUpdateService.ShouldOffer(_availableUpdate, _settings.SkippedUpdateVersion, manual))
                _updateOfferPending = true;
        }

        /// <summary>
        /// Presents the offer only on the Home screen with the profile modal closed, or in Options
        /// with no calibration running or failed, no cache manager open and no import confirmation
        /// armed. Otherwise the pending flag stays set, so a later call can still present it.
        /// </summary>
        private void TryPresentPendingUpdate()
        {
            if (!_updateOfferPending || _updateModalOpen || _updateDismissedThisRun || _availableUpdate == null) return;
            bool startupMenu = _mode == AppMode.Home && !_profileModalOpen;
            bool optionsMenu = _mode == AppMode.Options
                && _audioSyncCalibration == null
                && string.IsNullOrWhiteSpace(_audioSyncCalibrationError)
                && !_packCacheManagerOpen
                && !_profileImportConfirmationPending;
            if (!startupMenu && !optionsMenu) return;
            _updateOfferPending = false;
            _updateModalSelection = 0;
            _updateModalOpen = true;
        }

        /// <summary>
        /// Selection cycles through three entries: adding 2 modulo 3 steps back with wrap (0
        /// becomes 2), and adding 1 steps forward (2 becomes 0). Enter casts the index to the
        /// action, so entry order must match the enum's numeric values. Escape acts as Later and
        /// returns at once, so Enter pressed in the same frame is ignored.
        /// </summary>
        private void UpdateUpdateNoticeInput()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null) return;
            if (keyboard.escapeKey.wasPressedThisFrame) { HandleUpdateNoticeAction(UpdateNoticeAction.Later); return; }
            if (keyboard.leftArrowKey.wasPressedThisFrame || keyboard.upArrowKey.wasPressedThisFrame)
                _updateModalSelection = (_updateModalSelection + 2) % 3;
            else if (keyboard.rightArrowKey.wasPressedThisFrame || keyboard.downArrowKey.wasPressedThisFrame)
                _updateModalSelection = (_updateModalSelection + 1) % 3;
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                HandleUpdateNoticeAction((UpdateNoticeAction)_updateModalSelection);
        }

        /// <summary>
        /// Every action, including any not handled in the switch such as Later, closes the modal
        /// and suppresses offers for the rest of the session. Skip stores the offered version and
        /// saves settings. OpenDownload opens the download page in the system browser.
        /// </summary>
        private void HandleUpdateNoticeAction(UpdateNoticeAction action)
        {
            if (!_updateModalOpen || _availableUpdate == null) return;
            switch (action)
            {
                case UpdateNoticeAction.OpenDownload:
                    UnityEngine.Application.OpenURL("https://downloads.example/download/");
                    break;
                case UpdateNoticeAction.Skip:
                    _settings.SkippedUpdateVersion = _availableUpdate.version;
                    PersistSettings();
                    break;
            }
            _updateDismissedThisRun = true;
            _updateOfferPending = false;
            _updateModalOpen = false;
        }

        private void PersistSettings()
        {
            _settingsRepository.Save(_settings);
        }

        /// <summary>
        /// Marks the library as not ready and keeps the combined message. The error screen appears
        /// only if the player was waiting for the library to open; otherwise the failure is only
        /// logged. Clearing the flag stops a later scan from opening the library unasked.
        /// </summary>
        private void FailLibraryScan(string title, string detail)
        {
            _libraryScanRunning = false;
            _libraryReady = false;
            _libraryLoadError = title + "\n" + detail;
            _status = title;
            if (_openLibraryWhenScanCompletes)
                SetError(title, detail);
            else
                Debug.LogWarning("[ProjectQuint] " + title + ": " + detail);
            _openLibraryWhenScanCompletes = false;
        }

        private void UpdateLoadingInput()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame) return;
            HandleRetainedLoadingCancel();
        }

        /// <summary>
        /// During ZIP import, Escape only signals the import's token and leaves the unwinding to
        /// the import itself. During song loading it returns to course select while a course is
        /// active, and to the library otherwise. Other modes ignore it.
        /// </summary>
        private void HandleRetainedLoadingCancel()
        {
            if (_mode == AppMode.PackImport)
            {
                _packImportCancellation?.Cancel();
                _status = "CANCELLING ZIP IMPORT...";
                return;
            }
            if (_mode != AppMode.Loading) return;
            Debug.Log("[ProjectQuint] Song loading cancelled by player.");
            if (_activeCourse != null) ReturnToCourseSelect();
            else ReturnToLibrary();
        }

        private void HandleRetainedErrorRetry()
        {
            if (_mode == AppMode.Error) StartCoroutine(InitializeLibrary(true));
        }

        /// <summary>
        /// The profile shortcut is allowed only when search has no focus and the level and sort
        /// panels are closed. The library controller gets no keys in a frame the profile modal
        /// consumes.
        /// </summary>
        private void UpdateLibraryInput()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null) return;
            var state = _libraryController.State;
            bool profileOpen = ShouldAllowProfileShortcutInLibrary(
                state.SearchFocused,
                state.LevelFilterPanelOpen,
                state.SortPanelOpen);
            if (HandleProfileModalKeyboard(keyboard, profileOpen)) return;
            HandleLibraryControllerResult(_libraryController.HandleKeyboard(keyboard));
        }

        internal static bool ShouldAllowProfileShortcutInLibrary(
            bool searchFocused,
            bool levelFilterPanelOpen,
            bool sortPanelOpen)
        {
            return !searchFocused && !levelFilterPanelOpen && !sortPanelOpen;
        }

        /// <summary>
        /// Returns true when input was consumed; while the modal is open it is always true, which
        /// blocks library input. The I, Delete and Backspace actions return at once. Tabs cycle
        /// through four: adding 3 modulo 4 steps back (0 becomes 3).
        /// </summary>
        private bool HandleProfileModalKeyboard(UnityEngine.InputSystem.Keyboard keyboard, bool allowOpen)
        {
            if (keyboard == null) return false;
            if (_profileModalOpen)
            {
                if (keyboard.iKey.wasPressedThisFrame)
                {
                    ChangeProfileImage();
                    return true;
                }
                if (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame)
                {
                    ResetProfileImage();
                    return true;
                }
                if (keyboard.leftShiftKey.wasPressedThisFrame) _profileModalTab = (_profileModalTab + 3) % 4;
                if (keyboard.rightShiftKey.wasPressedThisFrame) _profileModalTab = (_profileModalTab + 1) % 4;
                // Rating contexts are only navigable when there is more than one.
                if (_profileModalTab == 1 && _ratingContexts.Count > 1)
                {
                    if (keyboard.upArrowKey.wasPressedThisFrame) ShiftProfileRatingContext(-1);
                    if (keyboard.downArrowKey.wasPressedThisFrame) ShiftProfileRatingContext(1);
                }
                if (_profileModalTab == 2)
                {
                    if (keyboard.leftArrowKey.wasPressedThisFrame) ShiftProfileCollectionColumn(-1);
                    if (keyboard.rightArrowKey.wasPressedThisFrame) ShiftProfileCollectionColumn(1);
                    if (keyboard.upArrowKey.wasPressedThisFrame) ShiftProfileCollectionSelection(-1);
                    if (keyboard.downArrowKey.wasPressedThisFrame) ShiftProfileCollectionSelection(1);
                }
                if (_profileModalTab == 3 && _profileCourses.BadgeCount > 0)
                {
                    if (keyboard.upArrowKey.wasPressedThisFrame) ShiftProfileBadgeSelection(-1);
                    if (keyboard.downArrowKey.wasPressedThisFrame) ShiftProfileBadgeSelection(1);
                    if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                        SetFeaturedProfileBadge(_profileBadgeSelection);
                }
                // On the badge tab with badges, Enter features the selected badge instead of
                // closing the modal; Escape, F8 and F11 close it on any tab.
                bool closeConfirm = _profileModalTab != 3 || _profileCourses.BadgeCount == 0;
                if (keyboard.escapeKey.wasPressedThisFrame || keyboard.f8Key.wasPressedThisFrame
                    || keyboard.f11Key.wasPressedThisFrame
                    || (closeConfirm && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)))
                    _profileModalOpen = false;
                return true;
            }
            // While closed, F11 opens the first tab only when the caller allows it.
            if (!allowOpen || !keyboard.f11Key.wasPressedThisFrame) return false;
            OpenProfileModal(0);
            return true;
        }

        /// <summary>
        /// Refreshes the summary and the thumbnails before showing. The tab is clamped to 0–3, so 5
        /// opens tab 3.
        /// </summary>
        private void OpenProfileModal(int tab)
        {
            RefreshProfileSummary();
            RefreshProfileRatingThumbnailSongs();
            _profileModalTab = Mathf.Clamp(tab, 0, 3);
            _profileModalOpen = true;
        }

        /// <summary>
        /// Applies the pointer UI's result, where negative indices and a zero delta mean no change.
        /// The featured badge uses _profileBadgeSelection, which the same result may have just
        /// updated, rather than the course id string. Close is applied last, so the other changes
        /// still take effect in that frame.
        /// </summary>
        private void HandleProfileModalUi(ProfileModalUiResult profileResult)
        {
            if (profileResult.ChangeProfileImage) ChangeProfileImage();
            if (profileResult.ResetProfileImage) ResetProfileImage();
            if (profileResult.SelectedTab >= 0) _profileModalTab = profileResult.SelectedTab;
            if (profileResult.RatingContextDelta != 0) ShiftProfileRatingContext(profileResult.RatingContextDelta);
            if (profileResult.SelectedBadgeIndex >= 0) _profileBadgeSelection = profileResult.SelectedBadgeIndex;
            if (profileResult.SelectedCollectionColumn >= 0)
                SetProfileCollectionSelection(profileResult.SelectedCollectionColumn, profileResult.SelectedCollectionIndex);
            if (!string.IsNullOrWhiteSpace(profileResult.FeaturedBadgeCourseId))
                SetFeaturedProfileBadge(_profileBadgeSelection);
            if (profileResult.Close) _profileModalOpen = false;
        }

        /// <summary>
        /// There are three outcomes. A loaded texture replaces the current one. A failure with no
        /// error text clears the photo. A real error keeps the current texture and shows the error.
        /// </summary>
        private void LoadProfileImage()
        {
            if (_profileImageStore == null) return;
            if (_profileImageStore.TryLoad(out var texture, out string error))
            {
                ReplaceProfileImage(texture, string.Empty);
                return;
            }
            if (string.IsNullOrWhiteSpace(error))
            {
                ReplaceProfileImage(null, string.Empty);
                return;
            }
            _profileImageStatus = "PHOTO LOAD FAILED  //  " + error;
            ApplyProfileImageToPresenters();
            Debug.LogWarning("[ProjectQuint Profile] " + _profileImageStatus);
        }

        /// <summary>
        /// An empty path with no reported picker error is treated as a silent cancellation. A
        /// failed import keeps the current texture and only shows and logs the status.
        /// </summary>
        private void ChangeProfileImage()
        {
            if (_profileImageStore == null) return;
            string sourcePath = NativeProfileImagePicker.ChooseImagePath();
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                if (!string.IsNullOrWhiteSpace(NativeBmsPackPicker.LastError))
                {
                    _profileImageStatus = "PHOTO PICKER FAILED  //  " + NativeBmsPackPicker.LastError;
                    ApplyProfileImageToPresenters();
                    Debug.LogWarning("[ProjectQuint Profile] " + _profileImageStatus);
                }
                return;
            }
            var result = _profileImageStore.Import(sourcePath);
            if (!result.Success)
            {
                _profileImageStatus = result.Status;
                ApplyProfileImageToPresenters();
                Debug.LogWarning("[ProjectQuint Profile] " + _profileImageStatus);
                return;
            }
            ReplaceProfileImage(result.Texture, result.Status);
        }

        /// <summary>
        /// A successful reset clears the texture. If the store reports a recovery path for the
        /// previous photo, that path is logged.
        /// </summary>
        private void ResetProfileImage()
        {
            if (_profileImageStore == null) return;
            var result = _profileImageStore.Reset();
            if (!result.Success)
            {
                _profileImageStatus = result.Status;
                ApplyProfileImageToPresenters();
                Debug.LogWarning("[ProjectQuint Profile] " + _profileImageStatus);
                return;
            }
            ReplaceProfileImage(null, result.Status);
            if (!string.IsNullOrWhiteSpace(result.RecoveryPath))
                Debug.Log("[ProjectQuint Profile] The previous profile photo was preserved at '" + result.RecoveryPath + "'.");
        }

        /// <summary>
        /// Unity textures are not freed by garbage collection, so the old one is destroyed unless
        /// it is the same object being set again. A null status becomes empty.
        /// </summary>
        private void ReplaceProfileImage(Texture2D texture, string status)
        {
            if (_profileImageTexture != null && _profileImageTexture != texture) Destroy(_profileImageTexture);
            _profileImageTexture = texture;
            _profileImageStatus = status ?? string.Empty;
            ApplyProfileImageToPresenters();
        }

        /// <summary>
        /// Presenters that are null are skipped. Only the options presenter also receives the
        /// status text.
        /// </summary>
        private void ApplyProfileImageToPresenters()
        {
            _packMusicScreenPresenter?.SetProfileImage(_profileImageTexture);
            _optionsProfileCoursePresenter?.SetProfileImage(_profileImageTexture, _profileImageStatus);
            _sessionScreensPresenter?.SetProfileImage(_profileImageTexture);
        }

        /// <summary>
        /// Escape returns to the library directly. Mirror and note speed changes work even with no
        /// courses; moving the selection (one step, or five with Page Up and Page Down) and
        /// starting a course need at least one course.
        /// </summary>
        private void UpdateCourseSelectInput()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null) return;
            if (keyboard.escapeKey.wasPressedThisFrame) { _mode = AppMode.Library; return; }
            var courses = _courseIndex?.Courses;
            if (courses == null) return;
            if (keyboard.mKey.wasPressedThisFrame) ToggleCourseMirror();
            if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame) ChangeNoteSpeed(-0.1f, true);
            if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame) ChangeNoteSpeed(0.1f, true);
            if (courses.Count == 0) return;
            if (keyboard.downArrowKey.wasPressedThisFrame) _courseSession.MoveSelection(1, courses.Count);
            if (keyboard.upArrowKey.wasPressedThisFrame) _courseSession.MoveSelection(-1, courses.Count);
            if (keyboard.pageDownKey.wasPressedThisFrame) _courseSession.MoveSelection(5, courses.Count);
            if (keyboard.pageUpKey.wasPressedThisFrame) _courseSession.MoveSelection(-5, courses.Count);
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) StartSelectedCourse();
        }
    }
}
