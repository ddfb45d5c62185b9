/*
 * Manages registered BMS packs: removing, relinking, renaming and re-indexing them, adding them
 * from a folder or a ZIP archive, and assigning difficulty tables to them. Slow work such as
 * unregistering, chart validation, ZIP inspection and extraction runs in `Task.Run`, while a
 * coroutine polls the task once per frame and reports progress through `_flow`. Results are then
 * applied back on the Unity thread. The operations share `_packSelection`, `_activePack`, `_mode`,
 * `_status` and `_packImportCancellation`. A successful registration or import, or a relink or
 * rescan of the active pack, ends by starting `InitializeLibrary(openWhenReady: true)`.
 * Difficulty-table setup is seeded by `OpenDifficultyTableSetup` and then driven by keyboard input
 * or by UI results.
 */
using ProjectQuint.Core;
using ProjectQuint.Features.Flow;
using ProjectQuint.Library;
using ProjectQuint.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace ProjectQuint.Bootstrap
{
    public sealed partial class ProjectQuintApp : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine so the loading screen keeps updating while `Unregister` runs on a
        /// worker thread. Errors from setup, from the task and from applying the result all reach
        /// one catch block, which returns the app to `PackSelect`.
        /// </summary>
        private IEnumerator RemovePack(BmsPackDefinition pack)
        {
            // Name, source kind, selection and active state are captured before unregistering,
            // because the registry entry and list positions change once removal finishes.
            string removedPackName = pack.DisplayName;
            bool removedManagedContent = pack.SourceKind == BmsPackSourceKind.ExtractedZip;
            int removedSelection = _packSelection;
            bool removedActivePack = _activePack != null
                && string.Equals(_activePack.Id, pack.Id, StringComparison.OrdinalIgnoreCase);
            // While this flag is set, `UpdatePackImportInput` ignores Escape; removal is given no
            // cancellation token.
            _packRemovalInProgress = true;
            _packRemovalConfirmationPending = false;
            _flow.BeginLoading(
                "REMOVING BMS PACK",
                removedPackName,
                Time.realtimeSinceStartupAsDouble);
            _mode = AppMode.PackImport;

            Task<bool> removalTask = null;
            Exception removalError = null;
            try
            {
                // When the saved library root is this pack's content folder, it is cleared and
                // persisted before removal, so settings stop naming the removed root.
                if (PathsEqual(_settings.BmsLibraryRoot, pack.ContentRoot))
                {
                    _settings.BmsLibraryRoot = string.Empty;
                    PersistSettings();
                }

                // A false result is turned into a "no longer registered" error below.
                removalTask = Task.Run(() => _packRegistry.Unregister(pack.Id));
            }
            catch (Exception exception)
            {
                removalError = exception;
            }

            // No byte or file counts exist for removal, so the loader gets 0 / 0 and only the
            // stage text changes, depending on whether imported files are being deleted.
            while (removalError == null && removalTask != null && !removalTask.IsCompleted)
            {
                _flow.ReportLoading(
                    removedManagedContent
                        ? "DELETING IMPORTED SONG FILES"
                        : "REMOVING REGISTRATION AND DERIVED INDEX",
                    0,
                    0);
                yield return null;
            }

            if (removalError == null && removalTask != null)
            {
                // A faulted task holds an `AggregateException`; `GetBaseException` unwraps it to
                // the underlying cause for the status message.
                if (removalTask.IsFaulted)
                {
                    removalError = removalTask.Exception?.GetBaseException()
                        ?? new InvalidOperationException("Unknown pack removal error.");
                }
                else if (!removalTask.Result)
                {
                    removalError = new InvalidOperationException(
                        "The selected pack is no longer registered.");
                }
            }

            try
            {
                // Rethrowing the captured error sends every failure through the same catch block
                // that clears the pending-removal fields.
                if (removalError != null) throw removalError;

                // The loaded catalog is dropped only when the removed pack was the active one;
                // another pack's loaded library is left alone.
                if (removedActivePack)
                {
                    ClearActiveLibraryState();
                }

                _activePack = _packRegistry.ActivePack;
                int remaining = _packRegistry.Packs.Count;
                // The list is one shorter after removal. For example, removing index 2 of 3 packs
                // leaves 2 packs, so the selection is clamped to 1. Removing the only pack gives
                // 0.
                _packSelection = remaining == 0
                    ? 0
                    : Mathf.Clamp(removedSelection, 0, remaining - 1);
                _packRemovalConfirmationPending = false;
                _pendingPackRemovalId = string.Empty;
                _pendingPackRemovalName = string.Empty;
                _mode = AppMode.PackSelect;
                // A storage warning from the registry takes priority over the normal message.
                // Otherwise the message says whether imported files were deleted (extracted ZIP)
                // or the external folder was kept.
                _status = !string.IsNullOrWhiteSpace(_packRegistry.LastRemovalWarning)
                    ? "REMOVED WITH STORAGE WARNING  //  " + _packRegistry.LastRemovalWarning
                    : removedManagedContent
                    ? "REMOVED  //  " + removedPackName + "  //  IMPORTED SONG FILES DELETED"
                    : "REMOVED  //  " + removedPackName + "  //  EXTERNAL SOURCE KEPT";
            }
            catch (Exception exception)
            {
                _packRemovalConfirmationPending = false;
                _pendingPackRemovalId = string.Empty;
                _pendingPackRemovalName = string.Empty;
                _status = "PACK REMOVAL FAILED  //  " + exception.Message;
                _mode = AppMode.PackSelect;
                Debug.LogException(exception);
            }
            // Cleared after both the success and the failure path, which re-enables Escape
            // handling in `UpdatePackImportInput`.
            _packRemovalInProgress = false;
        }

        /// <summary>
        /// Cancels any running scan and increments `_libraryScanGeneration`. It then resets every
        /// catalog, index, match counter, song, course and thumbnail field, so that
        /// `InitializeLibrary` starts from nothing.
        /// </summary>
        private void ClearActiveLibraryState()
        {
            _scanCancellation?.Cancel();
            _libraryScanGeneration++;
            _libraryScanRunning = false;
            _openLibraryWhenScanCompletes = false;
            _libraryReady = false;
            _libraryRoot = string.Empty;
            _libraryLoadError = string.Empty;
            _activeCatalog = null;
            _aeryCatalog = null;
            _courseIndex = null;
            _searchAliases = SearchAliasIndex.Empty;
            _aeryMatchedCharts = 0;
            _catalogMatchedCharts = 0;
            ClearLoadedSongState();
            _courseSession.ClearRun();
            _libraryController.Reset();
            ClearLibraryThumbnail();
        }

        /// <summary>
        /// Returns null when there is no registry or `_packSelection` is outside the pack list, for
        /// example when the cursor is on the add-folder or ZIP entries. Callers return early on
        /// null.
        /// </summary>
        private BmsPackDefinition SelectedRegisteredPack()
        {
            IReadOnlyList<BmsPackDefinition> packs = _packRegistry?.Packs;
            if (packs == null || _packSelection < 0 || _packSelection >= packs.Count)
            {
                return null;
            }

            return packs[_packSelection];
        }

        /// <summary>
        /// Lets the user point an existing pack at a new folder. The native folder picker blocks
        /// this frame. An empty result counts as cancellation.
        /// </summary>
        private void RelinkSelectedPack()
        {
            BmsPackDefinition selected = SelectedRegisteredPack();
            if (selected == null) return;

            string selectedPath = NativeBmsPackPicker.ChooseFolder();
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                _status = "PACK RELINK CANCELLED";
                return;
            }

            // The old root is kept so the saved library root can be compared against the path as
            // it was before `RelinkFolder` ran.
            string previousRoot = selected.ContentRoot;
            bool wasActive = _activePack != null
                && string.Equals(_activePack.Id, selected.Id, StringComparison.OrdinalIgnoreCase);
            try
            {
                BmsPackDefinition relinked = _packRegistry.RelinkFolder(selected.Id, selectedPath);
                if (PathsEqual(_settings.BmsLibraryRoot, previousRoot))
                {
                    _settings.BmsLibraryRoot = string.Empty;
                    PersistSettings();
                }
                _activePack = _packRegistry.ActivePack;
                _status = "RELINKED  //  " + relinked.DisplayName + "  //  INDEX INVALIDATED";
                // Only the active pack has a loaded catalog built from the old path, so only that
                // pack is cleared and re-initialised. Other packs pick up the change when they are
                // next activated.
                if (wasActive)
                {
                    ClearActiveLibraryState();
                    StartCoroutine(InitializeLibrary(openWhenReady: true));
                }
            }
            catch (Exception exception)
            {
                _status = "PACK RELINK FAILED  //  " + exception.Message;
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Renames through the native name prompt. A blank or empty name counts as cancellation,
        /// and the library is not reloaded.
        /// </summary>
        private void RenameSelectedPack()
        {
            BmsPackDefinition selected = SelectedRegisteredPack();
            if (selected == null) return;

            string displayName = NativeBmsPackPicker.ChoosePackDisplayName(
                selected.DisplayName);
            if (string.IsNullOrWhiteSpace(displayName))
            {
                _status = "PACK RENAME CANCELLED";
                return;
            }

            try
            {
                BmsPackDefinition renamed = _packRegistry.Rename(selected.Id, displayName);
                // `_activePack` is re-read from the registry after the rename so it matches the
                // registry's current active entry.
                _activePack = _packRegistry.ActivePack;
                _status = "RENAMED  //  " + renamed.DisplayName;
            }
            catch (Exception exception)
            {
                _status = "PACK RENAME FAILED  //  " + exception.Message;
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Clears the stored index for the selected pack. Only when that pack is active is the
        /// library rebuilt at once, with the library view opened when ready.
        /// </summary>
        private void RescanSelectedPack()
        {
            BmsPackDefinition selected = SelectedRegisteredPack();
            if (selected == null) return;

            bool selectedPackWasActive = _activePack != null
                && string.Equals(_activePack.Id, selected.Id, StringComparison.OrdinalIgnoreCase);
            try
            {
                _packRegistry.InvalidateIndex(selected.Id);
                _status = "INDEX CLEARED  //  " + selected.DisplayName;
                if (selectedPackWasActive)
                {
                    ClearActiveLibraryState();
                    StartCoroutine(InitializeLibrary(openWhenReady: true));
                }
            }
            catch (Exception exception)
            {
                _status = "PACK RESCAN FAILED  //  " + exception.Message;
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Compares two paths after `Path.GetFullPath`, using a case-sensitive ordinal comparison.
        /// "C:\Songs" and "c:\songs" therefore differ. A blank input, or a path that `GetFullPath`
        /// rejects, returns false instead of throwing.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            try
            {
                return string.Equals(
                    Path.GetFullPath(left),
                    Path.GetFullPath(right),
                    StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The selection index covers registered packs first, then two action entries. With 3
        /// packs, indices 0–2 activate a pack, 3 adds a folder, and 4 or more imports a ZIP.
        /// </summary>
        private void ActivatePackSelection(int selection)
        {
            IReadOnlyList<BmsPackDefinition> packs = _packRegistry?.Packs;
            int packCount = packs?.Count ?? 0;
            if (selection < packCount)
            {
                BmsPackDefinition pack = packs[selection];
                // A pack whose source is unavailable is not selected. Only the missing root is
                // reported.
                if (!pack.IsAvailable)
                {
                    _status = "SOURCE MISSING  //  " + pack.ContentRoot;
                    return;
                }
                // True when this same pack is already active and its library finished loading. In
                // that case the view is brought to the front without a rebuild.
                bool packAlreadyChecked = _libraryReady
                    && _activePack != null
                    && string.Equals(_activePack.Id, pack.Id, StringComparison.OrdinalIgnoreCase);
                // The registry's selection is updated before `_activePack` so both agree before
                // the library initialiser runs.
                _packRegistry.Select(pack.Id);
                _activePack = pack;
                if (packAlreadyChecked)
                {
                    // Title focus is navigation, not authorization to spend seconds
                    // rebuilding a validated library. Title only colours and foregrounds
                    // the already-built catalog.
                    _mode = AppMode.Library;
                    RefreshLibraryThumbnail();
                    return;
                }
                // Any course run is cleared before the library is re-initialised for this pack.
                _courseSession.ClearRun();
                StartCoroutine(InitializeLibrary(openWhenReady: true));
            }
            else if (selection == packCount) AddPackFolder();
            else StartZipPackImport();
        }

        /// <summary>
        /// The loading screen is shown before the picker coroutine starts, so `_mode` is
        /// `PackImport` while the modal is waiting.
        /// </summary>
        private void AddPackFolder()
        {
            _flow.BeginLoading(
                "ADD BMS PACK", "WAITING FOR FOLDER SELECTION", Time.realtimeSinceStartupAsDouble);
            _mode = AppMode.PackImport;
            StartCoroutine(PickPackFolder());
        }

        private IEnumerator PickPackFolder()
        {
            // Let dismissal/input state settle before blocking the Unity thread inside the
            // native modal picker.
            yield return null;
            // An empty path means either the user cancelled or the picker failed; `LastError`
            // tells the two apart.
            string selectedPath = NativeBmsPackPicker.ChooseFolder();
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                if (!string.IsNullOrWhiteSpace(NativeBmsPackPicker.LastError))
                {
                    SetError("PACK PICKER FAILED", NativeBmsPackPicker.LastError);
                    yield break;
                }
                _status = "FOLDER SELECTION CANCELLED";
                _mode = AppMode.PackSelect;
                yield break;
            }

            // Yielding the nested enumerator makes Unity run the whole registration coroutine
            // before this one ends.
            yield return RegisterPackFolder(selectedPath);
        }

        /// <summary>
        /// Any earlier import token is cancelled and disposed before a new one is made. Escape in
        /// `UpdatePackImportInput` cancels this token during validation.
        /// </summary>
        private IEnumerator RegisterPackFolder(string selectedPath)
        {
            _packImportCancellation?.Cancel();
            _packImportCancellation?.Dispose();
            _packImportCancellation = new CancellationTokenSource();
            CancellationToken token = _packImportCancellation.Token;
            // Trailing separators are trimmed so `GetFileName` returns the folder name. For
            // example, "D:/Packs/Insane/" gives "Insane" rather than an empty string.
            _flow.BeginLoading(
                "VALIDATING BMS PACK",
                Path.GetFileName(selectedPath.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar)),
                Time.realtimeSinceStartupAsDouble);
            _mode = AppMode.PackImport;

            // The token goes both to the scan and to `Task.Run`. A cancel before the task starts
            // leaves the task in the Canceled state.
            Task<bool> validationTask = Task.Run(
                () => BmsLibraryLocator.ContainsChart(selectedPath, token),
                token);
            while (!validationTask.IsCompleted)
            {
                _flow.ReportLoading("SEARCHING FOR BMS / BME / BML CHARTS", 0, 0);
                yield return null;
            }
            // Cancellation is checked before the fault and result checks. Once Escape was pressed,
            // the outcome is reported as cancelled even if the task faulted or finished.
            if (validationTask.IsCanceled || token.IsCancellationRequested)
            {
                _status = "PACK REGISTRATION CANCELLED";
                _mode = AppMode.PackSelect;
                yield break;
            }
            if (validationTask.IsFaulted)
            {
                SetError(
                    "PACK VALIDATION FAILED",
                    validationTask.Exception?.GetBaseException().Message ??
                        "Unknown folder validation error");
                yield break;
            }
            // A false result means the scan found no BMS/BME/BML chart under the folder.
            if (!validationTask.Result)
            {
                SetError(
                    "NO BMS CHARTS FOUND",
                    "The selected folder does not contain BMS/BME/BML charts:\n"
                        + selectedPath);
                yield break;
            }

            try
            {
                BmsPackDefinition pack = _packRegistry.RegisterFolder(
                    selectedPath,
                    forcedKeyCount: 0);
                _activePack = pack;
                _packSelection = ResolveActivePackSelection();
                // Register does not validate or scan by itself. Immediately start the
                // existing active-pack initialiser so a newly valid pack does not require
                // a second manual Title click before its charts become catalogued.
                _status = "REGISTERED  //  " + pack.DisplayName;
                StartCoroutine(InitializeLibrary(openWhenReady: true));
            }
            catch (Exception exception)
            {
                _status = "PACK REGISTRATION FAILED  //  " + exception.Message;
                _mode = AppMode.PackSelect;
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Opens the ZIP picker behind a loading screen, following the same pattern as
        /// `AddPackFolder`.
        /// </summary>
        private void StartZipPackImport()
        {
            _flow.BeginLoading(
                "IMPORT BMS PACK ZIP",
                "WAITING FOR ZIP SELECTION",
                Time.realtimeSinceStartupAsDouble);
            _mode = AppMode.PackImport;
            StartCoroutine(PickPackZip());
        }

        private IEnumerator PickPackZip()
        {
            // Waits one frame before the blocking native picker, as `PickPackFolder` does.
            yield return null;
            string zipPath = NativeBmsPackPicker.ChooseZip();
            if (string.IsNullOrWhiteSpace(zipPath))
            {
                if (!string.IsNullOrWhiteSpace(NativeBmsPackPicker.LastError))
                {
                    SetError("PACK PICKER FAILED", NativeBmsPackPicker.LastError);
                    yield break;
                }
                _status = "ZIP SELECTION CANCELLED";
                _mode = AppMode.PackSelect;
                yield break;
            }
            // The extension check ignores case, so "Pack.ZIP" is accepted and "Pack.rar" is sent
            // back to pack selection.
            if (!string.Equals(Path.GetExtension(zipPath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                _status = "SELECT A .ZIP FILE";
                _mode = AppMode.PackSelect;
                yield break;
            }

            yield return PreflightAndImportPackZip(zipPath);
        }

        /// <summary>
        /// Runs the preflight checks in order: inspect the archive off-thread, refuse an existing
        /// folder that is not a completed extraction, refuse when there is too little free space,
        /// and ask for confirmation. Extraction starts only after all four pass.
        /// </summary>
        private IEnumerator PreflightAndImportPackZip(string zipPath)
        {
            _flow.BeginLoading(
                "INSPECTING BMS PACK ZIP",
                Path.GetFileName(zipPath),
                Time.realtimeSinceStartupAsDouble);
            _mode = AppMode.PackImport;

            // Inspection is given no cancellation token, so it runs to completion once started.
            Task<BmsPackImportInspection> inspectionTask = Task.Run(
                () => BmsPackImportService.InspectAdjacentZip(zipPath));
            while (!inspectionTask.IsCompleted)
            {
                _flow.ReportLoading("CALCULATING EXTRACTED SIZE", 0, 0);
                yield return null;
            }
            if (inspectionTask.IsFaulted)
            {
                SetError(
                    "PACK INSPECTION FAILED",
                    inspectionTask.Exception?.GetBaseException().Message ??
                        "Unknown ZIP inspection error");
                yield break;
            }

            BmsPackImportInspection inspection = inspectionTask.Result;
            // An existing destination is allowed only when the service recognises it as a
            // completed extraction. Any other folder at that path stops the import instead of
            // being overwritten.
            if (Directory.Exists(inspection.DestinationPath) &&
                !BmsPackImportService.IsCompletedManagedExtraction(inspection.DestinationPath))
            {
                SetError(
                    "EXTRACTION FOLDER ALREADY EXISTS",
                    "ProjectQuint will not overwrite this folder:\n" +
                        inspection.DestinationPath +
                        "\nRename the ZIP or the existing folder, then try again.");
                yield break;
            }
            if (!inspection.HasEnoughSpace)
            {
                SetError(
                    "NOT ENOUGH STORAGE",
                    "The pack needs " +
                        FormatStorageGigabytes(inspection.ExtractedBytes) +
                        ", but only " +
                        FormatStorageGigabytes(inspection.AvailableBytes) +
                        " is available.\nDestination: " +
                        inspection.DestinationPath);
                yield break;
            }

            // A false result is either a user cancel or a dialog failure, told apart by
            // `LastError` as in the pickers.
            if (!NativeBmsPackPicker.ConfirmZipImport(inspection))
            {
                if (!string.IsNullOrWhiteSpace(NativeBmsPackPicker.LastError))
                {
                    SetError("PACK IMPORT CONFIRMATION FAILED", NativeBmsPackPicker.LastError);
                    yield break;
                }
                _status = "ZIP IMPORT CANCELLED";
                _mode = AppMode.PackSelect;
                yield break;
            }

            yield return ImportPackZip(zipPath);
        }

        /// <summary>
        /// Extracts the archive on a worker thread. The worker writes into a shared
        /// `BmsPackImportProgress`, and this coroutine reads it through `Snapshot()` once per
        /// frame.
        /// </summary>
        private IEnumerator ImportPackZip(string zipPath)
        {
            _packImportCancellation?.Cancel();
            _packImportCancellation?.Dispose();
            _packImportCancellation = new CancellationTokenSource();
            CancellationToken token = _packImportCancellation.Token;
            var progress = new BmsPackImportProgress();
            _flow.BeginLoading(
                "IMPORTING BMS PACK",
                Path.GetFileName(zipPath),
                Time.realtimeSinceStartupAsDouble);
            _mode = AppMode.PackImport;

            Task<string> importTask = Task.Run(
                () => BmsPackImportService.ExtractZipBesideArchive(zipPath, progress, token),
                token);
            while (!importTask.IsCompleted)
            {
                BmsPackImportProgressSnapshot snapshot = progress.Snapshot();
                // Bytes are shown in MiB (divided by 1048576). For example, 52428800 of 104857600
                // bytes displays "50.0 / 100.0 MiB". Until a total is known, "READING ARCHIVE" is
                // shown.
                string stage = snapshot.TotalBytes > 0
                    ? $"{snapshot.CompletedBytes / 1048576.0:0.0} / {snapshot.TotalBytes / 1048576.0:0.0} MiB"
                    : "READING ARCHIVE";
                _flow.ReportLoading(
                    $"{stage}  //  {snapshot.CurrentEntry}",
                    snapshot.CompletedFiles,
                    snapshot.TotalFiles);
                yield return null;
            }
            // As in folder validation, a cancel request wins over a fault, so an aborted
            // extraction reports cancellation.
            if (importTask.IsCanceled || token.IsCancellationRequested)
            {
                _status = "ZIP IMPORT CANCELLED";
                _mode = AppMode.PackSelect;
                yield break;
            }
            if (importTask.IsFaulted)
            {
                SetError(
                    "PACK IMPORT FAILED",
                    importTask.Exception?.GetBaseException().Message ??
                        "Unknown ZIP import error");
                yield break;
            }

            try
            {
                // The task result is the extraction folder returned by the service. It is
                // registered together with the source ZIP path.
                BmsPackDefinition pack = _packRegistry.RegisterExtractedZip(
                    zipPath,
                    importTask.Result);
                _activePack = pack;
                _packSelection = ResolveActivePackSelection();
                // Automatic pack discovery follows valid import/registration, then opens
                // the first complete PACK MUSIC catalogue without another Title click.
                _status = "IMPORTED  //  " + pack.DisplayName;
                StartCoroutine(InitializeLibrary(openWhenReady: true));
            }
            catch (Exception exception)
            {
                SetError("PACK REGISTRATION FAILED", exception.Message);
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Uses decimal gigabytes (10^9 bytes), with negative input clamped to zero. For example,
        /// 2500000000 gives "2.5 GB" and -5 gives "0.0 GB".
        /// </summary>
        private static string FormatStorageGigabytes(long bytes)
        {
            return $"{Math.Max(0L, bytes) / 1000000000.0:0.0} GB";
        }

        /// <summary>
        /// Escape cancels whichever import token is current. The status text changes even when no
        /// token exists. Nothing happens while a removal is running.
        /// </summary>
        private void UpdatePackImportInput()
        {
            if (_packRemovalInProgress)
            {
                return;
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame)
            {
                return;
            }
            _packImportCancellation?.Cancel();
            _status = "CANCELLING ZIP IMPORT...";
        }

        /// <summary>
        /// Chooses the pack under the cursor, or else the active pack. It then puts the cursor on
        /// that pack's assigned table (index 0 when none matches), fills the URL draft from it and
        /// clears all URL focus flags before entering setup mode.
        /// </summary>
        private void OpenDifficultyTableSetup()
        {
            if (_difficultyTableRegistry == null) return;
            IReadOnlyList<BmsPackDefinition> packs = _packRegistry?.Packs;
            BmsPackDefinition pack =
                (packs != null && _packSelection >= 0 && _packSelection < packs.Count)
                ? packs[_packSelection]
                : _activePack ?? _packRegistry?.ActivePack;
            if (pack == null)
            {
                _status = "SELECT A REGISTERED PACK BEFORE ASSIGNING A TABLE";
                return;
            }
            _tableSetupPackId = pack.Id;
            _tableSetupSelection = ResolveTableSelection(pack.DifficultyTableId);
            BmsDifficultyTableDefinition selected = ResolveSelectedDifficultyTable();
            _tableUrlDraft = selected?.HeaderUrl ?? string.Empty;
            _tableSetupStatus =
                pack.DisplayName
                + "  //  UP / DOWN SELECT  //  ENTER ASSIGN  //  1–6 PRESET";
            _tableUrlFocusRequested = false;
            _tableUrlReleaseRequested = false;
            _tableUrlFocused = false;
            _mode = AppMode.DifficultyTableSetup;
        }

        /// <summary>
        /// Prefers the pack recorded when setup opened, and falls back to the active pack when that
        /// id is no longer found.
        /// </summary>
        private BmsPackDefinition ResolveDifficultyTableSetupPack()
        {
            return _packRegistry?.Find(_tableSetupPackId)
                ?? _activePack
                ?? _packRegistry?.ActivePack;
        }

        private BmsDifficultyTableDefinition ResolvePackDifficultyTable(BmsPackDefinition pack)
        {
            return pack != null && _difficultyTableRegistry != null
                ? _difficultyTableRegistry.Find(pack.DifficultyTableId)
                : null;
        }

        /// <summary>
        /// Assigns the table recommended for the selected pack. A table already registered under
        /// the preset's id is reused; otherwise the preset's header URL is registered first. No
        /// recommendation leaves the assignment unchanged.
        /// </summary>
        private void ApplyRecommendedDifficultyTable()
        {
            if (_difficultyTableRegistry == null || _packRegistry == null) return;
            BmsPackDefinition selected = SelectedRegisteredPack();
            if (selected == null)
            {
                _status = "SELECT A REGISTERED PACK BEFORE ASSIGNING A TABLE";
                return;
            }
            BmsDifficultyTablePreset? recommendation =
                ProjectQuint.UI.PackMusicScreenPresenter.RecommendedDifficultyTableForPack(selected);
            if (recommendation == null)
            {
                _status = "NO SINGLE TABLE RECOMMENDATION  //  PRESS 5 TO CHOOSE";
                return;
            }
            BmsDifficultyTablePreset preset = recommendation.Value;
            BmsDifficultyTableDefinition table =
                _difficultyTableRegistry.Find(preset.Id)
                ?? _difficultyTableRegistry.Register(
                    preset.HeaderUrl,
                    displayName: null,
                    codeName: null);
            _packRegistry.AssignDifficultyTable(selected.Id, table.Id);
            _tableSetupPackId = selected.Id;
            _tableSetupSelection = ResolveTableSelection(table.Id);
            OnPackDifficultyTableChanged(
                selected,
                selected.DisplayName + "  //  " + table.DisplayName + " ASSIGNED",
                returnToPackSelect: true);
        }

        /// <summary>
        /// Linear search with case-insensitive ids. Both "not found" and an empty table list return
        /// 0.
        /// </summary>
        private int ResolveTableSelection(string tableId)
        {
            IReadOnlyList<BmsDifficultyTableDefinition> tables = _difficultyTableRegistry?.Tables;
            if (tables == null || tables.Count == 0) return 0;
            for (int index = 0; index < tables.Count; index++)
            {
                if (string.Equals(tables[index].Id, tableId, StringComparison.OrdinalIgnoreCase))
                    return index;
            }
            return 0;
        }

        /// <summary>
        /// Also writes the clamped value back into `_tableSetupSelection`. For example, 7 with 4
        /// tables becomes 3.
        /// </summary>
        private BmsDifficultyTableDefinition ResolveSelectedDifficultyTable()
        {
            IReadOnlyList<BmsDifficultyTableDefinition> tables = _difficultyTableRegistry?.Tables;
            if (tables == null || tables.Count == 0) return null;
            _tableSetupSelection = Mathf.Clamp(_tableSetupSelection, 0, tables.Count - 1);
            return tables[_tableSetupSelection];
        }

        /// <summary>
        /// The if/else chain handles one key per frame, in priority order. While the URL field has
        /// focus, only Enter (apply) and Escape (stop editing) are read, so typed characters do not
        /// trigger shortcuts.
        /// </summary>
        private void UpdateDifficultyTableSetupInput()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;

            if (_tableUrlFocused)
            {
                if (keyboard.enterKey.wasPressedThisFrame
                    || keyboard.numpadEnterKey.wasPressedThisFrame)
                {
                    // Asks the UI to release the text field and clears focus at once, so next
                    // frame's keys go back to the shortcut handlers.
                    _tableUrlReleaseRequested = true;
                    _tableUrlFocused = false;
                    ApplyDifficultyTableUrl();
                }
                else if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    _tableUrlReleaseRequested = true;
                    _tableUrlFocused = false;
                    _tableSetupStatus = "CUSTOM URL EDITING ENDED";
                }
                return;
            }

            int tableCount = _difficultyTableRegistry?.Tables.Count ?? 0;
            if (keyboard.downArrowKey.wasPressedThisFrame && tableCount > 0)
            {
                _tableSetupSelection = MoveDifficultyTableSelection(
                    _tableSetupSelection,
                    tableCount,
                    1);
                BmsDifficultyTableDefinition selected = ResolveSelectedDifficultyTable();
                _tableUrlDraft = selected?.HeaderUrl ?? string.Empty;
                _tableSetupStatus = "SELECTED  //  " + (selected?.DisplayName ?? "TABLE") + "  //  ENTER TO ASSIGN";
                return;
            }
            if (keyboard.upArrowKey.wasPressedThisFrame && tableCount > 0)
            {
                _tableSetupSelection = MoveDifficultyTableSelection(
                    _tableSetupSelection,
                    tableCount,
                    -1);
                BmsDifficultyTableDefinition selected = ResolveSelectedDifficultyTable();
                _tableUrlDraft = selected?.HeaderUrl ?? string.Empty;
                _tableSetupStatus = "SELECTED  //  " + (selected?.DisplayName ?? "TABLE") + "  //  ENTER TO ASSIGN";
                return;
            }

            // Keys 1–6 map to preset indices 0–5, and -1 means no digit was pressed. The bounds
            // check ignores digits beyond the preset count. A preset only fills the draft URL;
            // Enter applies it.
            int presetIndex =
                keyboard.digit1Key.wasPressedThisFrame ? 0 :
                keyboard.digit2Key.wasPressedThisFrame ? 1 :
                keyboard.digit3Key.wasPressedThisFrame ? 2 :
                keyboard.digit4Key.wasPressedThisFrame ? 3 :
                keyboard.digit5Key.wasPressedThisFrame ? 4 :
                keyboard.digit6Key.wasPressedThisFrame ? 5 : -1;
            if (presetIndex >= 0
                && presetIndex < BmsDifficultyTableIndex.Presets.Length)
            {
                _tableUrlDraft = BmsDifficultyTableIndex.Presets[presetIndex].HeaderUrl;
                _tableSetupStatus = "SELECTED  //  "
                    + BmsDifficultyTableIndex.Presets[presetIndex].DisplayName
                    + "  //  ENTER TO APPLY";
            }
            else if (keyboard.cKey.wasPressedThisFrame)
            {
                // Asks the UI to focus the URL text field, and marks it focused so the next frame
                // takes the text-editing branch.
                _tableUrlFocusRequested = true;
                _tableUrlFocused = true;
                _tableSetupStatus = "PASTE A HEADER JSON OR BMSTABLE PAGE URL, THEN PRESS ENTER";
            }
            else if (keyboard.deleteKey.wasPressedThisFrame
                || keyboard.backspaceKey.wasPressedThisFrame)
            {
                RemoveSelectedDifficultyTable();
            }
            else if (keyboard.enterKey.wasPressedThisFrame
                || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                ApplyDifficultyTableUrl();
            }
            else if (keyboard.escapeKey.wasPressedThisFrame)
            {
                _mode = AppMode.PackSelect;
            }
        }

        /// <summary>
        /// Moves the selection with wrap-around. With count 4, current 0 and delta -1, `(-1) % 4`
        /// is -1, which is corrected to 3. With current 3 and delta +1, the result is 0. A count of
        /// zero or less returns 0.
        /// </summary>
        internal static int MoveDifficultyTableSelection(int current, int count, int delta)
        {
            if (count <= 0) return 0;
            int value = (current + delta) % count;
            return value < 0 ? value + count : value;
        }

        /// <summary>
        /// Applies one frame's result from the on-screen table UI. A list selection replaces the
        /// draft with that table's URL, then a chosen preset can overwrite it. After that, Clear
        /// takes priority over Save, and Save over Back.
        /// </summary>
        private void HandleDifficultyTableUi(ProjectQuint.UI.DifficultyTableUiResult result)
        {
            _tableUrlDraft = result.Url ?? string.Empty;
            _tableUrlFocused = result.UrlFocused;
            // Out-of-range indices, including -1 for "nothing clicked", leave the selection
            // unchanged.
            if (result.SelectedIndex >= 0 && result.SelectedIndex < (_difficultyTableRegistry?.Tables.Count ?? 0))
            {
                _tableSetupSelection = result.SelectedIndex;
                BmsDifficultyTableDefinition selected = ResolveSelectedDifficultyTable();
                _tableUrlDraft = selected?.HeaderUrl ?? string.Empty;
                _tableSetupStatus = "SELECTED  //  " + (selected?.DisplayName ?? "TABLE") + "  //  ASSIGN TO PACK";
            }
            if (result.PresetIndex >= 0 && result.PresetIndex < BmsDifficultyTableIndex.Presets.Length)
            {
                _tableUrlDraft = BmsDifficultyTableIndex.Presets[result.PresetIndex].HeaderUrl;
                _tableSetupStatus =
                    "SELECTED  //  "
                    + BmsDifficultyTableIndex.Presets[result.PresetIndex].DisplayName
                    + "  //  APPLY TO SAVE";
            }
            if (result.Clear)
            {
                ClearDifficultyTableAssignment();
            }
            else if (result.Save)
            {
                ApplyDifficultyTableUrl();
            }
            else if (result.Back)
            {
                _mode = AppMode.PackSelect;
            }
        }
    }
}
