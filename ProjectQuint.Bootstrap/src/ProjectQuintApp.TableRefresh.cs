/*
 * Refreshes the active pack's difficulty table as a coroutine: it waits for the online index load,
 * drops the result if the library or active pack changed during that wait, then swaps in the new
 * catalog, re-annotates songs and rebuilds the search index. After that it loads the table's
 * courses from the local header cache and writes summary status lines. Apart from the staleness
 * check, each step keeps the previous state when its load yields nothing.
 */
using System;
using System.Collections;
using System.Linq;
using ProjectQuint.Core;
using ProjectQuint.Features.Flow;
using ProjectQuint.Library;
using UnityEngine;

namespace ProjectQuint.Bootstrap;

public sealed partial class ProjectQuintApp : MonoBehaviour
{
    private IEnumerator RefreshDifficultyTable(
        BmsPackDefinition sourcePack,
        BmsDifficultyTableDefinition table,
        int scanGeneration)
    {
        // Only the loader's callback fills this, so the null-conditionals below cover a load that
        // never reports a result.
        ExternalDataResult<BmsDifficultyTableIndex> result = null;
        yield return BmsDifficultyTableIndex.LoadOnline(
            table.Id,
            table.HeaderUrl,
            _difficultyTableRegistry.HeaderCachePathFor(table),
            _difficultyTableRegistry.DataCachePathFor(table),
            loaded => result = loaded);

        // Other work may run while the coroutine is suspended, so the state is rechecked after the
        // yield. For example, a rescan that raises _libraryScanGeneration from 3 to 4 makes a
        // refresh started with 3 exit without touching anything.
        if (scanGeneration != _libraryScanGeneration ||
            !_libraryReady ||
            _activePack == null ||
            !string.Equals(_activePack.Id, sourcePack.Id, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(_activePack.DifficultyTableId, table.Id, StringComparison.OrdinalIgnoreCase))
        {
            yield break;
        }

        // A failed or empty load keeps the previous catalog and match count instead of clearing
        // them.
        if (result?.Data != null && result.Data.Count > 0)
        {
            _activeCatalog = result.Data;
            _difficultyTableRegistry.UpdateDisplayName(table.Id, result.Data.DisplayName);
            _activeDifficultyTable = ResolvePackDifficultyTable(_activePack);
            _catalogMatchedCharts = ChartCatalogAnnotator.Apply(
                _libraryController.State.AllSongs,
                _activeCatalog);
            SongSearchIndexer.Rebuild(_libraryController.State.AllSongs, _searchAliases);
            _libraryController.RefreshCatalogMetadata();
            if (_mode == AppMode.Library || _mode == AppMode.CourseSelect)
            {
                RefreshLibraryThumbnail();
            }
        }

        // Courses are loaded even when the online load failed. The name comes from the fresh index
        // when one exists, otherwise from the registry's table definition.
        ExternalDataResult<AeryCourseIndex> courses = AeryCourseIndex.LoadTableLocal(
            table.Id,
            result?.Data?.DisplayName ?? table.DisplayName,
            _difficultyTableRegistry.HeaderCachePathFor(table));
        // With no course data, the previous _courseIndex stays in place and its counts feed the
        // status below.
        if (courses.Data != null)
        {
            _courseIndex = courses.Data;
            _courseIndex.ResolveSongs(_libraryController.State.AllSongs);
        }

        int playableCourses = _courseIndex == null
            ? 0
            : _courseIndex.Courses.Count(course => course.IsPlayable);
        int totalCourses = _courseIndex?.Courses.Count ?? 0;
        // For example, 3 playable courses out of 5 give "<status>  //  3/5 COURSES READY".
        _courseStatus = $"{courses.Status}  //  {playableCourses}/{totalCourses} COURSES READY";
        _status =
            $"{sourcePack.DisplayName}  //  BMS {_libraryController.State.AllSongs.Count:N0}  //  " +
            $"{(_activeCatalog?.DisplayName ?? "TABLE")} {_catalogMatchedCharts:N0} matched " +
            $"({(result?.Origin ?? default(ExternalDataOrigin))})  //  " +
            $"{(_scanner?.CacheHits ?? 0):N0} cached  //  {(_scanner?.CacheMisses ?? 0):N0} refreshed";
        Debug.Log(
            $"[ProjectQuint] Difficulty table refresh: {result?.Status}; {_catalogMatchedCharts} chart matches; " +
            $"{playableCourses}/{totalCourses} courses from {courses.Origin}.");
    }
}
