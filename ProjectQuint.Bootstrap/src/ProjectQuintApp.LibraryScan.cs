/*
 * Builds the song library for the active pack and then refreshes its difficulty data online.
 * ScanLibraryCoroutine picks the active pack and loads its difficulty table and course data from
 * local sources, through the AERY loaders or the generic BMS table loaders. It then runs
 * SongLibraryScanner on a worker task, updating the status text every frame. The returned songs
 * get catalog matches, search terms, favorites, lamps, best records and course links before they
 * go to the library controller. Last it starts an online refresh coroutine. Every coroutine here
 * shares _libraryScanRunning, _libraryReady and _libraryScanGeneration, which keep a single scan
 * running and let later refreshes drop their results once a newer scan has begun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProjectQuint.Audio;
using Unity.Profiling;
using UnityEngine;
using ProjectQuint.Features.Flow;
using ProjectQuint.Features.Gameplay;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using ProjectQuint.UI;

namespace ProjectQuint.Bootstrap {
    public sealed partial class ProjectQuintApp : MonoBehaviour {
        /// <summary>
        /// Holds one label per lane, sized to GameSettings.MaximumKeyCount so it can hold the
        /// widest key layout.
        /// </summary>
        private readonly string[] _laneKeyLabels = new string[GameSettings.MaximumKeyCount];
        private readonly GameplayNoteWindow _gameplayNoteWindow = new GameplayNoteWindow();
        private readonly GameplayFramePacingMonitor _framePacingMonitor = new GameplayFramePacingMonitor();
        private readonly UnityFrameTimingMonitor _unityFrameTimingMonitor = new UnityFrameTimingMonitor();
        private readonly GameplayWorkloadMonitor _workloadMonitor = new GameplayWorkloadMonitor();
        private readonly HighRateInputMonitor _inputMonitor = new HighRateInputMonitor();
        private readonly DirectionalKeyRepeat _optionsValueKeyRepeat = new DirectionalKeyRepeat(0.28, 0.0125, 16);
        /// <summary>
        /// Holds thirteen entries that use each index from 0 to 12 exactly once, so it only
        /// reorders the options. Index 12 is shown second and index 1 is moved to just after index
        /// 5.
        /// </summary>
        private static readonly int[] QuickOptionsVisualOrder = {
            0,
            12,
            2,
            3,
            4,
            5,
            1,
            6,
            7,
            8,
            9,
            10,
            11
        };
        private static readonly int[] PackKeyModeChoices = { 0, 4, 5, 6, 7 };
        /// <summary>
        /// Each ProfilerMarker names a sample in the Unity Profiler. Being static readonly, each
        /// marker is created once for the type, not once per app instance.
        /// </summary>
        private static readonly ProfilerMarker GameplayUpdateMarker = new ProfilerMarker("ProjectQuint.Gameplay.Update");
        private static readonly ProfilerMarker JudgementUpdateMarker = new ProfilerMarker("ProjectQuint.Gameplay.Judgement");
        private static readonly ProfilerMarker BgaUpdateMarker = new ProfilerMarker("ProjectQuint.Gameplay.BGA");
        private static readonly ProfilerMarker GameplayRenderMarker = new ProfilerMarker("ProjectQuint.Gameplay.Render");

        private string _inputPollingStatus = string.Empty;
        private SongAudioBackendKind _audioBackendKind = SongAudioBackendKind.FmodCore;
        private string _audioSyncCalibrationError = string.Empty;
        private string _audioBackendInitializationError = string.Empty;
        private string _audioDspStatus = string.Empty;
        private string _premixCacheStatus = string.Empty;
        private string _pinnedPackCacheStatus = "ESTIMATE DISK SPACE AND TIME BEFORE APPROVAL";
        private IReadOnlyList<PinnedPackCacheStatus> _packCacheStatuses = Array.Empty<PinnedPackCacheStatus>();
        private IReadOnlyList<PackCacheUiEntry> _packCacheUiEntries = Array.Empty<PackCacheUiEntry>();
        private string _pendingPackKeyModeId = string.Empty;
        private string _pendingPackRemovalId = string.Empty;
        private string _pendingPackRemovalName = string.Empty;
        private string _tableSetupPackId = string.Empty;
        private string _tableUrlDraft = string.Empty;
        private string _tableSetupStatus = string.Empty;
        private string _profileImageStatus = string.Empty;
        private string _profileTransferStatus = "PROFILE ARCHIVE READY";
        private string _updateStatus = "NOT CHECKED";
        private IReadOnlyList<ProjectQuint.Core.Progression.RatingSummary> _ratingContexts = Array.Empty<ProjectQuint.Core.Progression.RatingSummary>();
        private IReadOnlyList<SongLibraryEntry> _profileRatingThumbnailSongs = Array.Empty<SongLibraryEntry>();
        private long _profileRatingThumbnailSourceSignature = long.MinValue;
        private ProjectQuint.Core.Progression.ProfileCollectionSnapshot _profileCollection = ProjectQuint.Core.Progression.ProfileCollectionSnapshot.Empty;
        private ProjectQuint.Core.Progression.ProfileCourseSnapshot _profileCourses = ProjectQuint.Core.Progression.ProfileCourseSnapshot.Empty;
        /// <summary>
        /// Holds three selection slots, one int each.
        /// </summary>
        private readonly int[] _profileCollectionSelections = new int[3];
        private string _libraryRoot = string.Empty;
        private string _libraryLoadError = string.Empty;
        private SearchAliasIndex _searchAliases = SearchAliasIndex.Empty;
        private string _thumbnailChartPath = string.Empty;
        /// <summary>
        /// Starts at the rate GameSettings gives for FrameLimitMode.Unlimited.
        /// </summary>
        private int _effectiveTargetFrameRate = GameSettings.TargetFrameRate(FrameLimitMode.Unlimited);
        /// <summary>
        /// NaN compares unequal to every double, itself included, so no refresh rate counts as
        /// already applied until a real one is stored.
        /// </summary>
        private double _appliedDisplayRefreshRate = double.NaN;

        private AppMode _optionsReturnMode = AppMode.Library;

        /// <summary>
        /// Readies the active pack's library: the scan below loads its difficulty table and course
        /// data, indexes the charts and starts the online table refresh. With openWhenReady the
        /// library screen opens once the charts are indexed.
        /// </summary>
        private IEnumerator InitializeLibrary(bool openWhenReady)
        {
            yield return ScanLibraryCoroutine(openWhenReady);
        }

        /// <summary>
        /// Only one scan runs at a time. A call made while a scan runs only records the open
        /// request and shows the Scanning screen, and the running scan acts on that request when it
        /// ends. Every run ends in one of these cases: no pack (pack select), missing source,
        /// cancelled, faulted, zero charts, or success.
        /// </summary>
        private IEnumerator ScanLibraryCoroutine(bool openLibraryWhenReady)
        {
            // ORing keeps an earlier request: a call with true followed by one with false still
            // opens the library when the scan finishes.
            _openLibraryWhenScanCompletes |= openLibraryWhenReady;
            if (_libraryScanRunning)
            {
                if (openLibraryWhenReady)
                {
                    _mode = AppMode.Scanning;
                }
                yield break;
            }

            // The running flag is set before the first yield, so any call in a later frame takes
            // the early exit above.
            _libraryScanRunning = true;
            _libraryReady = false;
            _libraryLoadError = string.Empty;
            if (openLibraryWhenReady)
            {
                _mode = AppMode.Scanning;
            }
            // Clears the controller, the thumbnail and the scanner before anything loads, so no
            // screen keeps showing the previous pack's charts during the scan.
            _libraryController.Reset();
            ClearLibraryThumbnail();
            _scanner = null;
            // Bumping the generation here makes any RefreshAeryIntegration or
            // RefreshDifficultyTable still in flight from an earlier scan drop its results
            // when it resumes.
            int generation = ++_libraryScanGeneration;
            // When the registry is null the pack is null too, and the scan falls through to pack
            // selection.
            _activePack = _packRegistry?.ActivePack;
            _activeDifficultyTable = ResolvePackDifficultyTable(_activePack);
            if (_activePack == null)
            {
                _libraryScanRunning = false;
                _openLibraryWhenScanCompletes = false;
                _status = "NO BMS PACK SELECTED";
                _mode = AppMode.PackSelect;
                yield break;
            }

            _libraryRoot = _activePack.ContentRoot;
            _status = $"Opening {_activePack.DisplayName}...";
            if (!_activePack.IsAvailable)
            {
                FailLibraryScan(
                    "BMS PACK SOURCE MISSING",
                    "The registered pack folder is unavailable:\n" + _libraryRoot +
                    "\n\nReturn to pack selection and add the pack again.");
                yield break;
            }

            // The table's header URL alone decides between the AERY loaders and the generic BMS
            // table loaders. A null table gives a null URL here.
            bool aeryTable = IsAeryTable(_activeDifficultyTable?.HeaderUrl);
            // With no difficulty table, both cache paths stay empty.
            string tableCachePath = _activeDifficultyTable == null
                ? string.Empty
                : _difficultyTableRegistry.DataCachePathFor(_activeDifficultyTable);
            string headerCachePath = _activeDifficultyTable == null
                ? string.Empty
                : _difficultyTableRegistry.HeaderCachePathFor(_activeDifficultyTable);
            // Missing bundled resources come back as null and are passed on as empty strings. The
            // same texts are reused later by the online AERY refresh.
            TextAsset bundledData = Resources.Load<TextAsset>("ProjectQuint/Data/AeryData");
            TextAsset bundledHeader = Resources.Load<TextAsset>("ProjectQuint/Data/AeryHeader");
            ExternalDataOrigin tableOrigin;
            string tableLoadStatus;
            string courseLoadStatus;
            if (aeryTable)
            {
                // LoadLocal receives both the cache path and the bundled JSON text, and the result
                // reports which origin it used.
                ExternalDataResult<AeryTableIndex> tableLoad = AeryTableIndex.LoadLocal(
                    tableCachePath,
                    bundledData != null ? bundledData.text : string.Empty);
                _aeryCatalog = tableLoad.Data;
                _activeCatalog = _aeryCatalog;
                tableOrigin = tableLoad.Origin;
                tableLoadStatus = tableLoad.Status;
                ExternalDataResult<AeryCourseIndex> courseLoad = AeryCourseIndex.LoadLocal(
                    headerCachePath,
                    bundledHeader != null ? bundledHeader.text : string.Empty);
                _courseIndex = courseLoad.Data;
                _courseStatus = courseLoad.Status;
                courseLoadStatus = courseLoad.Status;
            }
            else
            {
                // With no table configured, both loads stay null. The catalog is then null, the
                // origin is Unavailable, and the two statuses fall back to fixed text.
                _aeryCatalog = null;
                ExternalDataResult<BmsDifficultyTableIndex> tableLoad =
                    _activeDifficultyTable == null
                        ? null
                        : BmsDifficultyTableIndex.LoadLocal(
                            _activeDifficultyTable.Id,
                            headerCachePath,
                            tableCachePath);
                _activeCatalog = tableLoad?.Data;
                tableOrigin = tableLoad != null ? tableLoad.Origin : ExternalDataOrigin.Unavailable;
                tableLoadStatus = tableLoad != null ? tableLoad.Status : "No difficulty table configured";
                ExternalDataResult<AeryCourseIndex> courseLoad = _activeDifficultyTable == null
                    ? null
                    : AeryCourseIndex.LoadTableLocal(
                        _activeDifficultyTable.Id,
                        tableLoad?.Data?.DisplayName ?? _activeDifficultyTable.DisplayName,
                        headerCachePath);
                _courseIndex = courseLoad?.Data;
                _courseStatus = courseLoad != null
                    ? courseLoad.Status
                    : "NO BMSTABLE COURSE DATA CONFIGURED";
                // The plain load status is kept apart because _courseStatus is rewritten below
                // with course counts added.
                courseLoadStatus = _courseStatus;
            }
            TextAsset source = Resources.Load<TextAsset>("ProjectQuint/Data/SearchAliases");
            _searchAliases = SearchAliasIndex.Load(
                source != null ? source.text : string.Empty,
                ProjectQuint.Persistence.PersistencePaths.SearchAliases);
            // The scanner gets the pack's cache path, an index JSON file under persistentDataPath,
            // the pack id and the key count resolved from the pack and table.
            string cachePath = _packRegistry.CachePathFor(_activePack);
            string indexPath = Path.Combine(
                Application.persistentDataPath, "LibraryIndex", "song-index-v2.json");
            _scanner = new SongLibraryScanner(
                cachePath, indexPath, _activePack.Id,
                ResolvePackScanKeyCount(_activePack, _activeDifficultyTable));
            // The previous token source is cancelled and disposed before it is replaced. The new
            // token goes to both Task.Run and Scan, so cancelling it can stop the task before it
            // starts or while it runs.
            _scanCancellation?.Cancel();
            _scanCancellation?.Dispose();
            _scanCancellation = new CancellationTokenSource();
            CancellationToken token = _scanCancellation.Token;
            // Scan runs on the thread pool so the main thread keeps drawing frames. Each loop pass
            // yields one frame and reads the scanner's hit and miss counters while the worker is
            // still changing them.
            Task<List<SongLibraryEntry>> task = Task.Run(
                () => _scanner.Scan(_libraryRoot, token), token);
            while (!task.IsCompleted)
            {
                _status =
                    $"Scanning {_activePack.DisplayName}" +
                    $"  //  {_activeCatalog?.Count ?? 0:N0} table entries  //  " +
                    $"{_scanner.CacheHits:N0} cached  //  {_scanner.CacheMisses:N0} refreshed";
                yield return null;
            }

            // Goes back to pack selection only if the Scanning screen is still showing. If the
            // user has moved to another screen, that mode is left as it is.
            if (task.IsCanceled)
            {
                _libraryScanRunning = false;
                _libraryReady = false;
                _openLibraryWhenScanCompletes = false;
                _status = "LIBRARY SCAN CANCELLED";
                if (_mode == AppMode.Scanning)
                {
                    _mode = AppMode.PackSelect;
                }
                yield break;
            }

            if (task.IsFaulted)
            {
                // GetBaseException unwraps the task's AggregateException so the real scan error's
                // message is shown.
                FailLibraryScan("LIBRARY SCAN FAILED",
                    task.Exception?.GetBaseException().Message ?? "Unknown scan error");
                yield break;
            }

            List<SongLibraryEntry> songs = task.Result;
            // Apply returns the number of charts matched in the catalog. That number counts as
            // AERY matches only on the AERY path; otherwise the AERY count is zero.
            _catalogMatchedCharts = ChartCatalogAnnotator.Apply(songs, _activeCatalog);
            _aeryMatchedCharts = aeryTable ? _catalogMatchedCharts : 0;
            SongSearchIndexer.Rebuild(songs, _searchAliases);
            _favoriteRepository.Apply(songs);
            // Clear lamps and best records are loaded one song at a time on the main thread, after
            // the scan task has finished.
            foreach (SongLibraryEntry song in songs)
            {
                song.ClearLamp = SongClearLampStore.Load(song);
                song.BestRecord = SongPlayRecordStore.Load(song);
            }
            ProjectQuint.Persistence.SongRecordRepository.Shared.EnrichChartMetadata(
                songs, _activePack?.DisplayName);
            // Gets a chance to finish a pending play-result commit against the freshly indexed
            // songs; a successful recovery is only logged.
            if (_playCommitCoordinator.TryResume(
                songs, out ProjectQuint.Persistence.PlayCommitOutcome resumeOutcome))
            {
                UnityEngine.Debug.Log(
                    "[ProjectQuint Progression] Recovered the pending play result commit.");
            }
            // The profile summary is refreshed once after records are attached and again after
            // courses are resolved against the songs.
            RefreshProfileSummary();
            _courseIndex?.ResolveSongs(songs);
            RefreshProfileSummary();
            // Adds counts to the local course status, for example "<load status>  //  <table>
            // <update>  //  3/10 COURSES READY" when 3 of 10 courses can be played.
            if (_courseIndex != null)
            {
                int readyCourses = _courseIndex.Courses.Count(course => course.IsPlayable);
                _courseStatus =
                    $"{courseLoadStatus}  //  {_courseIndex.TableName} " +
                    $"{_courseIndex.LastUpdate}  //  " +
                    $"{readyCourses}/{_courseIndex.Courses.Count} COURSES READY";
            }
            // An empty result fails the scan only after records and courses have been processed,
            // and the empty list never reaches the controller.
            if (songs.Count == 0)
            {
                FailLibraryScan("NO PLAYABLE CHARTS",
                    "No BMS/BME/BML files were indexed under:\n" + _libraryRoot);
                yield break;
            }

            // The songs are replaced before the view state is restored, so the pack's saved
            // filters, sort mode (stored as an int), favorites flag and last chart MD5 apply to
            // the new list.
            _libraryController.ReplaceSongs(songs);
            _libraryController.RestoreViewState(
                _activePack.SelectedLevelFilters,
                (SongSortMode)_activePack.LibrarySortMode,
                _activePack.LibraryFavoritesOnly,
                _activePack.LastSelectedChartMd5);
            // Falls back to "BMS PLAYLEVEL" as the catalog name when no table catalog is loaded.
            string catalogName = _activeCatalog?.DisplayName ?? "BMS PLAYLEVEL";
            _status =
                $"{_activePack.DisplayName}  //  " +
                $"BMS {songs.Count:N0}  //  " +
                $"{catalogName} {_catalogMatchedCharts:N0} matched ({tableOrigin})  //  " +
                $"{_scanner.CacheHits:N0} cached  //  {_scanner.CacheMisses:N0} refreshed";
            // Ready is set before the refresh coroutines start, because each of them quits after a
            // yield when the library is not ready.
            _libraryReady = true;
            _libraryScanRunning = false;
            RefreshLibraryThumbnail();
            // Switches to the library only if some caller asked for it during this scan. The flag
            // is then cleared for the next scan.
            if (_openLibraryWhenScanCompletes)
            {
                _mode = AppMode.Library;
            }
            _openLibraryWhenScanCompletes = false;
            if (aeryTable)
            {
                // The online refresh receives the generation captured at the start of this scan,
                // along with the same cache paths and bundled texts used for the local load.
                StartCoroutine(RefreshAeryIntegration(
                    generation,
                    tableCachePath,
                    bundledData != null ? bundledData.text : string.Empty,
                    headerCachePath,
                    bundledHeader != null ? bundledHeader.text : string.Empty));
            }
            else if (_activeDifficultyTable != null)
            {
                StartCoroutine(RefreshDifficultyTable(
                    _activePack, _activeDifficultyTable, generation));
            }
            // Logs the chart count, failures, index cache state, table status and match origin,
            // and the number of charts visible in the default view.
            UnityEngine.Debug.Log(
                $"[ProjectQuint] Indexed {songs.Count} charts from {_libraryRoot}. " +
                $"Failed: {_scanner.Failed}. " +
                $"Index cache: {_scanner.CacheStatus}. " +
                $"Difficulty table: {tableLoadStatus}; {_catalogMatchedCharts} matched from {tableOrigin}. " +
                $"Default view: ALL CHARTS " +
                $"({_libraryController.State.VisibleSongs.Count} charts).");
        }

        /// <summary>
        /// Downloads the AERY table and then its courses, one after the other. After each download
        /// it drops the result if a newer scan has started or the library is no longer ready. An
        /// empty or failed table result keeps the locally loaded catalog. A non-empty one
        /// re-annotates every song, rebuilds search terms and refreshes the controller's catalog
        /// metadata.
        /// </summary>
        private IEnumerator RefreshAeryIntegration(
            int scanGeneration,
            string tableCachePath,
            string bundledTableJson,
            string courseCachePath,
            string bundledCourseJson)
        {
            ExternalDataResult<AeryTableIndex> tableResult = null;
            yield return AeryTableIndex.LoadOnline(
                tableCachePath, bundledTableJson,
                result => tableResult = result);
            if (scanGeneration != _libraryScanGeneration || !_libraryReady)
            {
                yield break;
            }
            if (tableResult?.Data != null && tableResult.Data.Count > 0)
            {
                _aeryCatalog = tableResult.Data;
                _activeCatalog = _aeryCatalog;
                _catalogMatchedCharts = ChartCatalogAnnotator.Apply(
                    _libraryController.State.AllSongs, _aeryCatalog);
                _aeryMatchedCharts = _catalogMatchedCharts;
                SongSearchIndexer.Rebuild(_libraryController.State.AllSongs, _searchAliases);
                _libraryController.RefreshCatalogMetadata();
                // The thumbnail is redrawn only while the library or quick-options screen is open.
                if (_mode == AppMode.Library || _mode == AppMode.QuickOptions)
                {
                    RefreshLibraryThumbnail();
                }
            }

            ExternalDataResult<AeryCourseIndex> courseResult = null;
            yield return AeryCourseIndex.LoadOnline(
                courseCachePath, bundledCourseJson,
                result => courseResult = result);
            if (scanGeneration != _libraryScanGeneration || !_libraryReady)
            {
                yield break;
            }
            // Courses are replaced only by a non-empty result. Otherwise the locally loaded index
            // stays, and the counts below come from it, or are 0/0 when there is none.
            if (courseResult?.Data != null && courseResult.Data.Courses.Count > 0)
            {
                _courseIndex = courseResult.Data;
                _courseIndex.ResolveSongs(_libraryController.State.AllSongs);
            }
            int readyCourses = _courseIndex?.Courses.Count(course => course.IsPlayable) ?? 0;
            int totalCourses = _courseIndex?.Courses.Count ?? 0;
            _courseStatus =
                (courseResult?.Status ?? "AERY courses: unavailable") +
                $"  //  {readyCourses}/{totalCourses} COURSES READY";
            // Rewrites the status with AERY figures and no pack name. It reads the scanner through
            // null checks, since a later scan could have cleared the field.
            _status =
                $"BMS {_libraryController.State.AllSongs.Count:N0}  //  " +
                $"AERY {_aeryMatchedCharts:N0} matched ({_aeryCatalog?.Origin ?? ExternalDataOrigin.Unavailable})  //  " +
                $"{_scanner?.CacheHits ?? 0:N0} cached  //  {_scanner?.CacheMisses ?? 0:N0} refreshed";
            UnityEngine.Debug.Log(
                "[ProjectQuint] Optional AERY refresh complete: " +
                $"{_aeryMatchedCharts} chart matches from {tableResult?.Origin ?? ExternalDataOrigin.Unavailable}; " +
                $"{readyCourses}/{totalCourses} courses from {courseResult?.Origin ?? ExternalDataOrigin.Unavailable}.");
        }

        /// <summary>
        /// Does the online refresh for a non-AERY table. Unlike the AERY path, it takes any result
        /// whose Data is non-null, even one with zero entries, and re-annotates all songs with it.
        /// Course data is then loaded under the downloaded table's display name. Both steps drop
        /// their results when the scan generation has changed or the library is not ready.
        /// </summary>
        private IEnumerator RefreshGenericDifficultyTable(
            int scanGeneration,
            BmsDifficultyTableDefinition table,
            BmsPackDefinition sourcePack)
        {
            ExternalDataResult<BmsDifficultyTableIndex> result = null;
            yield return BmsDifficultyTableIndex.LoadOnline(
                table.Id,
                table.HeaderUrl,
                _difficultyTableRegistry.HeaderCachePathFor(table),
                _difficultyTableRegistry.DataCachePathFor(table),
                loaded => result = loaded);
            if (scanGeneration != _libraryScanGeneration || !_libraryReady ||
                result?.Data == null)
            {
                yield break;
            }
            _activeCatalog = result.Data;
            _catalogMatchedCharts = ChartCatalogAnnotator.Apply(
                _libraryController.State.AllSongs, _activeCatalog);
            _libraryController.RefreshCatalogMetadata();

            ExternalDataResult<AeryCourseIndex> courseResult = null;
            yield return AeryCourseIndex.LoadTableOnline(
                table.Id,
                result.Data.DisplayName,
                table.HeaderUrl,
                _difficultyTableRegistry.HeaderCachePathFor(table),
                loaded => courseResult = loaded);
            if (scanGeneration != _libraryScanGeneration || !_libraryReady)
            {
                yield break;
            }
            // As in the AERY refresh, an empty or missing course result keeps the current course
            // index.
            if (courseResult?.Data != null && courseResult.Data.Courses.Count > 0)
            {
                _courseIndex = courseResult.Data;
                _courseIndex.ResolveSongs(_libraryController.State.AllSongs);
            }
            int readyCourses = _courseIndex?.Courses.Count(course => course.IsPlayable) ?? 0;
            _courseStatus =
                (courseResult?.Status ?? "NO BMSTABLE COURSE DATA CONFIGURED") +
                $"  //  {readyCourses}/{_courseIndex?.Courses.Count ?? 0} COURSES READY";
            // The status shows the source pack, the downloaded table's name, the match count and
            // the table load status. The thumbnail is then redrawn whichever screen is open.
            _status =
                $"{sourcePack.DisplayName}  //  {result.Data.DisplayName}  //  " +
                $"{_catalogMatchedCharts:N0} matched  //  {result.Status}";
            RefreshLibraryThumbnail();
        }
    }
}
