/*
 * Premixes the charts of a pack into the pinned cache tier and records, per pack, which cache
 * objects it owns. AnalyzeAsync parses every chart on a worker thread and keys it through
 * PremixedSongCache.BuildKey. It keeps one item per distinct key and returns a plan with a size
 * estimate. Build walks that plan as a coroutine, keeping pinned objects, promoting automatic ones
 * and rendering the rest, then calls Finish to write the pack's JSON manifest. The manifests are
 * the shared state: Finish, DeletePackCache and GetPackStatuses each read them under one static
 * lock and count how many packs list a key before deleting or sizing anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ProjectQuint.Core.Bms;
using ProjectQuint.Core.Charts;
using ProjectQuint.Library;
using ProjectQuint.Persistence;

namespace ProjectQuint.Audio
{
    /// <summary>
    /// One premix object a pack needs: the first chart that produces the key stands for every
    /// chart of the pack with the same audio.
    /// </summary>
    internal readonly struct PinnedPackCacheItem
    {
        public PinnedPackCacheItem(string chartPath, int keyCount, string title, string key)
        {
            // Null text becomes an empty string, so the title concatenation in Build and the
            // logging never meet a null.
            ChartPath = chartPath ?? string.Empty;
            KeyCount = keyCount;
            Title = title ?? string.Empty;
            Key = key ?? string.Empty;
        }
        public string ChartPath { get; }
        public int KeyCount { get; }
        public string Title { get; }
        public string Key { get; }
    }

    /// <summary>
    /// While Build runs, Current is the zero-based index of the item being worked on; it equals
    /// Total only in the final report after the loop. Negative inputs are clamped to zero.
    /// </summary>
    internal readonly struct PinnedPackCacheProgress
    {
        public PinnedPackCacheProgress(int current, int total, string detail)
        {
            Current = Math.Max(0, current);
            Total = Math.Max(0, total);
            Detail = detail ?? string.Empty;
        }
        public int Current { get; }
        public int Total { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// The estimate for pinning one pack, shown for confirmation before Build runs it.
    /// </summary>
    internal sealed class PinnedPackCachePlan
    {
        public PinnedPackCachePlan(
            BmsPackDefinition pack,
            int sampleRate,
            IReadOnlyList<PinnedPackCacheItem> items,
            int chartCount,
            int failedChartCount,
            int pinnedObjectCount,
            int promotableObjectCount,
            long estimatedAdditionalBytes,
            long availableBytes)
        {
            Pack = pack ?? throw new ArgumentNullException(nameof(pack));
            SampleRate = sampleRate;
            Items = items ?? Array.Empty<PinnedPackCacheItem>();
            ChartCount = Math.Max(0, chartCount);
            FailedChartCount = Math.Max(0, failedChartCount);
            PinnedObjectCount = Math.Max(0, pinnedObjectCount);
            PromotableObjectCount = Math.Max(0, promotableObjectCount);
            EstimatedAdditionalBytes = Math.Max(0L, estimatedAdditionalBytes);
            // Left unclamped on purpose: ReadAvailableBytes returns 0 when the drive cannot be
            // read, and Summary drops the FREE part for any value not above zero.
            AvailableBytes = availableBytes;
        }
        public BmsPackDefinition Pack { get; }
        public int SampleRate { get; }
        public IReadOnlyList<PinnedPackCacheItem> Items { get; }
        public int ChartCount { get; }
        public int FailedChartCount { get; }
        public int ObjectCount => Items.Count;
        public int PinnedObjectCount { get; }
        public int PromotableObjectCount { get; }
        /// <summary>
        /// Objects that are neither already pinned nor movable from the automatic tier. For
        /// example, 10 objects with 3 pinned and 2 promotable leave 5 to render; the result never
        /// goes below zero.
        /// </summary>
        public int RenderObjectCount => Math.Max(0, ObjectCount - PinnedObjectCount - PromotableObjectCount);
        public long EstimatedAdditionalBytes { get; }
        /// <summary>
        /// Free space on the cache's drive; zero or less when it could not be read.
        /// </summary>
        public long AvailableBytes { get; }
        /// <summary>
        /// The UNREADABLE and FREE parts appear only when there are failed charts or a known free
        /// space.
        /// </summary>
        public string Summary =>
            $"{Pack.DisplayName}  //  {ChartCount:N0} CHARTS  //  {ObjectCount:N0} OBJECTS" +
            $"  //  {PinnedObjectCount:N0} PINNED  //  {RenderObjectCount:N0} TO RENDER" +
            (FailedChartCount > 0 ? $"  //  {FailedChartCount:N0} UNREADABLE" : string.Empty) +
            $"  //  EST +{PremixedSongCacheSnapshot.FormatBytes(EstimatedAdditionalBytes)}" +
            (AvailableBytes > 0 ? $"  //  FREE {PremixedSongCacheSnapshot.FormatBytes(AvailableBytes)}" : string.Empty);
    }

    /// <summary>
    /// Built by GetPackStatuses; a pack without a readable manifest gets IsPinned false, a default
    /// date and zeros everywhere.
    /// </summary>
    internal readonly struct PinnedPackCacheStatus
    {
        public PinnedPackCacheStatus(
            BmsPackDefinition pack,
            bool isPinned,
            DateTime createdUtc,
            int objectCount,
            int missingObjectCount,
            int sharedObjectCount,
            long referencedBytes,
            long exclusiveBytes)
        {
            Pack = pack;
            IsPinned = isPinned;
            CreatedUtc = createdUtc;
            ObjectCount = objectCount;
            MissingObjectCount = missingObjectCount;
            SharedObjectCount = sharedObjectCount;
            ReferencedBytes = referencedBytes;
            ExclusiveBytes = exclusiveBytes;
        }
        public BmsPackDefinition Pack { get; }
        public bool IsPinned { get; }
        public DateTime CreatedUtc { get; }
        public int ObjectCount { get; }
        public int MissingObjectCount { get; }
        /// <summary>
        /// Objects that another pinned pack also lists; they stay on disk while either pack does.
        /// </summary>
        public int SharedObjectCount { get; }
        /// <summary>
        /// Sum of the stored sizes of the pack's distinct keys that exist in the pinned tier,
        /// shared objects included; missing objects add nothing.
        /// </summary>
        public long ReferencedBytes { get; }
        /// <summary>
        /// Bytes that deleting this pack's cache would free.
        /// </summary>
        public long ExclusiveBytes { get; }
    }

    internal readonly struct PinnedPackCacheDeleteResult
    {
        public PinnedPackCacheDeleteResult(int deletedObjectCount, string status)
        {
            DeletedObjectCount = deletedObjectCount;
            Status = status ?? string.Empty;
        }
        public int DeletedObjectCount { get; }
        public string Status { get; }
    }

    /// <summary>
    /// Premixes every chart of a pack into the pinned tier of the premix cache. Each pinned pack
    /// has a manifest listing its objects under PersistencePaths.PinnedPremixManifestRoot; an
    /// object listed by several packs is stored once and removed only with the last of them.
    /// </summary>
    internal sealed class PinnedPackPremixCacheService
    {
        /// <summary>
        /// FLAC of a mixed song usually takes well under three quarters of its 16-bit PCM size.
        /// </summary>
        private const double EstimatedFlacRatio = 0.7d;
        /// <summary>
        /// Static, so every instance of the service takes the same lock around its manifest reads
        /// and writes, not just instances sharing a cache.
        /// </summary>
        private static readonly object ManifestGate = new object();
        private readonly PremixedSongCache _cache;
        private readonly string _manifestRoot;

        public PinnedPackPremixCacheService(PremixedSongCache cache = null, string manifestRoot = null)
        {
            _cache = cache ?? PremixedSongCache.Shared;
            // Kept possibly null, so ManifestRoot resolves PersistencePaths on each use instead of
            // once here.
            _manifestRoot = manifestRoot;
        }

        internal string ManifestRoot => _manifestRoot ?? PersistencePaths.PinnedPremixManifestRoot;

        /// <summary>
        /// Reads every chart of the pack off the main thread, keys its premix, and estimates the
        /// disk space the objects not yet stored will take.
        /// </summary>
        public Task<PinnedPackCachePlan> AnalyzeAsync(
            BmsPackDefinition pack,
            IReadOnlyList<SongLibraryEntry> entries,
            int targetSampleRate,
            CancellationToken cancellationToken)
        {
            if (pack == null) throw new ArgumentNullException(nameof(pack));
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            if (targetSampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(targetSampleRate));
            // Arguments are checked on the caller's thread before the work moves to the pool. A
            // token cancelled during Analyze ends the task as cancelled through the
            // OperationCanceledException it rethrows.
            return Task.Run(() => Analyze(pack, entries, targetSampleRate, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Coroutine. Objects already pinned are kept, automatic ones are moved over, the rest are
        /// rendered. The manifest is written at the end, also after a cancel, so objects built so
        /// far stay owned by the pack. completed receives the status line.
        /// </summary>
        public IEnumerator Build(
            PinnedPackCachePlan plan,
            Action<PinnedPackCacheProgress> progress,
            Func<bool> cancellationRequested,
            Action<string> completed)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // Items are already one per distinct key, so each object is handled at most once per
            // build.
            int total = plan.Items.Count;
            var builtKeys = new List<string>();
            int failed = 0;
            bool cancelled = false;
            using (var assets = new AudioAssetStore())
            using (var renderer = new PremixedSongRenderer(_cache))
            {
                for (int index = 0; index < total; index++)
                {
                    // Cancellation is checked before each item; an item already rendering is
                    // stopped only through the token passed to the renderer.
                    if (cancellationRequested != null && cancellationRequested())
                    {
                        cancelled = true;
                        break;
                    }
                    PinnedPackCacheItem item = plan.Items[index];
                    progress?.Invoke(new PinnedPackCacheProgress(index, total, item.Title));
                    // An object already in the pinned tier, or one that TryPromoteToPinned moves
                    // over from the automatic tier, counts as built with no rendering. Promotion
                    // returns false when the automatic file is absent or does not read as FLAC,
                    // and the item then falls through to a render.
                    if (_cache.Contains(item.Key, PremixedSongCacheTier.Pinned) || _cache.TryPromoteToPinned(item.Key))
                    {
                        builtKeys.Add(item.Key);
                        continue;
                    }

                    // Parsing runs on the thread pool while the coroutine yields every frame until
                    // it ends. An exception from LoadChart surfaces as IsFaulted instead of being
                    // thrown here.
                    Task<PlayableChart> parseTask = Task.Run(() => LoadChart(item.ChartPath, item.KeyCount));
                    while (!parseTask.IsCompleted) yield return null;
                    // A chart that no longer parses counts as failed, and its key is not recorded.
                    if (parseTask.IsFaulted)
                    {
                        failed++;
                        UnityEngine.Debug.LogWarning("[ProjectQuint Audio] Pinned premix skipped '" + item.ChartPath +
                            "': " + parseTask.Exception?.GetBaseException().Message);
                        continue;
                    }

                    assets.PrepareForSequentialMix();
                    string title = item.Title;
                    // The nested coroutine renders the chart into the pinned tier at the plan's
                    // sample rate. Its own progress is reported under the same item index, with
                    // the renderer's detail appended to the title, for example "TITLE  //
                    // detail".
                    yield return renderer.Prepare(
                        parseTask.Result,
                        assets,
                        (current, count, detail) => progress?.Invoke(
                            new PinnedPackCacheProgress(index, total, title + "  //  " + detail)),
                        cancellationRequested,
                        PremixedSongOutput.FmodStreamFile,
                        plan.SampleRate,
                        PremixedSongCacheTier.Pinned);
                    if (renderer.State == PremixedSongState.Cancelled)
                    {
                        cancelled = true;
                        break;
                    }
                    // Any renderer outcome that is neither cancelled nor ready counts as a
                    // failure, and the loop moves on to the next item.
                    if (!renderer.IsReady)
                    {
                        failed++;
                        UnityEngine.Debug.LogWarning("[ProjectQuint Audio] Pinned premix failed for '" +
                            item.ChartPath + "': " + renderer.Error);
                        continue;
                    }
                    // PathFor names a cache file "<key>.flac", so the file name without its
                    // extension is the key itself.
                    PremixedSongCacheEntry entry = renderer.TakeStreamEntry();
                    // The renderer keys the chart again, so a chart edited since the estimate is
                    // recorded under its new key.
                    builtKeys.Add(Path.GetFileNameWithoutExtension(entry.Path));
                    renderer.Clear();
                }
            }

            // The manifest work does file I/O under the lock, so it runs off the main thread. It
            // also runs after a cancel or break, so the objects built so far are recorded.
            Task<string> finishTask = Task.Run(() => Finish(plan, builtKeys, failed, cancelled));
            while (!finishTask.IsCompleted) yield return null;
            // A final report of total of total marks the end, whatever the outcome.
            progress?.Invoke(new PinnedPackCacheProgress(total, total, string.Empty));
            // An exception thrown inside Finish becomes a failure line instead of escaping the
            // coroutine.
            completed?.Invoke(finishTask.IsFaulted
                ? "PINNED PACK CACHE FAILED  //  " + finishTask.Exception?.GetBaseException().Message
                : finishTask.Result);
        }

        /// <summary>
        /// Removes the pack's manifest and every object that no other pinned pack lists.
        /// </summary>
        public PinnedPackCacheDeleteResult DeletePackCache(string packId)
        {
            lock (ManifestGate)
            {
                Dictionary<string, PinnedPackManifest> manifests = ReadManifests(out bool allRead);
                // A blank id, or a pack without a manifest, deletes nothing and reports zero
                // objects.
                if (string.IsNullOrWhiteSpace(packId) ||
                    !manifests.TryGetValue(ManifestFileFor(packId), out PinnedPackManifest manifest))
                {
                    return new PinnedPackCacheDeleteResult(0, "SELECTED PACK HAS NO PINNED CACHE");
                }
                // The pack's manifest is deleted from disk and dropped from the dictionary first,
                // so stillListed holds only the keys of the other packs.
                File.Delete(ManifestFileFor(packId));
                manifests.Remove(ManifestFileFor(packId));
                var stillListed = new HashSet<string>(manifests.Values.SelectMany(item => item.Keys), StringComparer.Ordinal);
                int deleted = 0;
                long freed = 0L;
                // Distinct keeps a key listed twice in the same manifest from being handled twice.
                foreach (string key in manifest.Keys.Distinct(StringComparer.Ordinal))
                {
                    if (stillListed.Contains(key)) continue;
                    long bytes = _cache.GetStoredBytes(key, PremixedSongCacheTier.Pinned);
                    // GetStoredBytes returns -1 for a missing file. A missing object is neither
                    // counted nor freed, and freed adds the size measured before the delete.
                    if (bytes >= 0L && _cache.DeletePinned(key))
                    {
                        deleted++;
                        freed += bytes;
                    }
                }
                return new PinnedPackCacheDeleteResult(deleted,
                    $"PINNED CACHE REMOVED  //  {manifest.DisplayName}  //  {deleted:N0} OBJECTS  //  " +
                    $"{PremixedSongCacheSnapshot.FormatBytes(freed)} FREED");
            }
        }

        /// <summary>
        /// One status per pack, in the order given; packs without a manifest read as not pinned.
        /// </summary>
        public IReadOnlyList<PinnedPackCacheStatus> GetPackStatuses(IReadOnlyList<BmsPackDefinition> packs)
        {
            if (packs == null) throw new ArgumentNullException(nameof(packs));
            lock (ManifestGate)
            {
                // Counts in how many manifests each key appears; Distinct means one manifest
                // listing a key twice still counts once. A key in packs A and B gets 2 and is
                // shared for both.
                Dictionary<string, PinnedPackManifest> manifests = ReadManifests(out _);
                var listingCount = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (PinnedPackManifest manifest in manifests.Values)
                {
                    foreach (string key in manifest.Keys.Distinct(StringComparer.Ordinal))
                        listingCount[key] = listingCount.TryGetValue(key, out int count) ? count + 1 : 1;
                }

                var result = new List<PinnedPackCacheStatus>(packs.Count);
                foreach (BmsPackDefinition pack in packs)
                {
                    if (pack == null || string.IsNullOrWhiteSpace(pack.Id) ||
                        !manifests.TryGetValue(ManifestFileFor(pack.Id), out PinnedPackManifest manifest))
                    {
                        result.Add(new PinnedPackCacheStatus(pack, false, default(DateTime), 0, 0, 0, 0L, 0L));
                        continue;
                    }
                    int objects = 0;
                    int missing = 0;
                    int shared = 0;
                    long referenced = 0L;
                    long exclusive = 0L;
                    foreach (string key in manifest.Keys.Distinct(StringComparer.Ordinal))
                    {
                        objects++;
                        // Example: keys X (100 MB, also in another pack), Y (50 MB, only here) and
                        // Z (missing, only here) give 3 objects, 1 missing, 1 shared, 150 MB
                        // referenced and 50 MB exclusive.
                        bool isShared = listingCount.TryGetValue(key, out int count) && count > 1;
                        if (isShared) shared++;
                        long bytes = _cache.GetStoredBytes(key, PremixedSongCacheTier.Pinned);
                        if (bytes < 0L)
                        {
                            missing++;
                            continue;
                        }
                        referenced += bytes;
                        if (!isShared) exclusive += bytes;
                    }
                    // The ticks stored by Finish come from DateTime.UtcNow, so they are rebuilt as
                    // UTC.
                    result.Add(new PinnedPackCacheStatus(pack, true,
                        new DateTime(manifest.CreatedUtcTicks, DateTimeKind.Utc),
                        objects, missing, shared, referenced, exclusive));
                }
                return result;
            }
        }

        private PinnedPackCachePlan Analyze(
            BmsPackDefinition pack,
            IReadOnlyList<SongLibraryEntry> entries,
            int sampleRate,
            CancellationToken cancellationToken)
        {
            var items = new List<PinnedPackCacheItem>();
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            int charts = 0;
            int failed = 0;
            int pinned = 0;
            int promotable = 0;
            long additional = 0L;
            // Null entries are skipped and not counted; every other entry counts as a chart,
            // including those that share a key with an earlier one.
            foreach (SongLibraryEntry entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (entry == null) continue;
                charts++;
                PlayableChart chart;
                string key;
                try
                {
                    // Parsing or keying can throw for a single chart; that chart is counted as
                    // failed and the rest of the pack is still analyzed.
                    chart = LoadChart(entry.ChartPath, entry.EffectiveKeyCount);
                    key = _cache.BuildKey(chart, sampleRate, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // A cancel is rethrown rather than counted as a failed chart, so it aborts the
                    // whole analysis.
                    throw;
                }
                catch (Exception error)
                {
                    failed++;
                    UnityEngine.Debug.LogWarning("[ProjectQuint Audio] Pinned premix estimate skipped '" +
                        entry.ChartPath + "': " + error.Message);
                    continue;
                }
                // Charts with the same audio share one object, which is counted once.
                if (!seenKeys.Add(key)) continue;
                // The library's display title wins; the chart's own metadata title is the
                // fallback.
                string title = string.IsNullOrWhiteSpace(entry.DisplayTitle) ? chart.Metadata.Title : entry.DisplayTitle;
                items.Add(new PinnedPackCacheItem(entry.ChartPath, entry.EffectiveKeyCount, title, key));
                // Already-pinned objects add nothing. Automatic ones are moved rather than
                // rendered, so they add nothing to the estimate either. Only objects stored in
                // neither tier are estimated from the chart duration.
                if (_cache.Contains(key, PremixedSongCacheTier.Pinned))
                {
                    pinned++;
                }
                else if (_cache.Contains(key, PremixedSongCacheTier.Automatic))
                {
                    promotable++;
                }
                else
                {
                    additional += EstimateObjectBytes(chart.Duration, sampleRate);
                }
            }
            return new PinnedPackCachePlan(pack, sampleRate, items, charts, failed, pinned, promotable, additional,
                ReadAvailableBytes(_cache.PinnedRoot));
        }

        private string Finish(PinnedPackCachePlan plan, List<string> builtKeys, int failed, bool cancelled)
        {
            lock (ManifestGate)
            {
                string manifestPath = ManifestFileFor(plan.Pack.Id);
                PinnedPackManifest previous = TryReadManifest(manifestPath);
                // Duplicate keys can appear when a promoted or re-keyed object matches another
                // item, so the list is made distinct before it is stored.
                var keys = new List<string>(builtKeys.Distinct(StringComparer.Ordinal));
                // A cancelled build keeps what the pack listed before; a finished one replaces it.
                if (cancelled && previous != null)
                    keys = previous.Keys.Concat(keys).Distinct(StringComparer.Ordinal).ToList();
                // A manifest is written only when at least one key remains.
                if (keys.Count > 0)
                {
                    var manifest = new PinnedPackManifest
                    {
                        PackId = plan.Pack.Id,
                        DisplayName = plan.Pack.DisplayName,
                        CreatedUtcTicks = DateTime.UtcNow.Ticks,
                        SampleRate = plan.SampleRate,
                        Keys = keys
                    };
                    WriteManifest(manifestPath, manifest);
                }
                // Only a completed build prunes the pinned tier. Objects dropped from the pack's
                // previous manifest, and listed by no other pack, are removed here.
                if (!cancelled) DeleteUnlistedObjects();

                // For example, "PACK  //  12 OBJECTS  //  2 FAILED"; the FAILED part appears only
                // when a chart failed.
                string counts = $"{plan.Pack.DisplayName}  //  {keys.Count:N0} OBJECTS" +
                    (failed > 0 ? $"  //  {failed:N0} FAILED" : string.Empty);
                return cancelled
                    ? "PINNED PACK CACHE CANCELLED  //  " + counts
                    : "PINNED PACK CACHE READY  //  " + counts;
            }
        }

        /// <summary>
        /// Pinned objects that no manifest lists any more are deleted, but only when every manifest
        /// could be read, so an unreadable manifest never costs its pack its objects.
        /// </summary>
        private void DeleteUnlistedObjects()
        {
            // Called from Finish while ManifestGate is held, so no manifest changes between this
            // read and the deletes.
            Dictionary<string, PinnedPackManifest> manifests = ReadManifests(out bool allRead);
            if (!allRead) return;
            var listed = new HashSet<string>(manifests.Values.SelectMany(item => item.Keys), StringComparer.Ordinal);
            // ListPinnedKeys returns only file names that are valid keys, so other files in the
            // pinned folder are never touched.
            foreach (string key in _cache.ListPinnedKeys())
            {
                if (!listed.Contains(key)) _cache.DeletePinned(key);
            }
        }

        /// <summary>
        /// The chart is read as the song loader reads it, without a lane option; lanes do not
        /// change the premix.
        /// </summary>
        private static PlayableChart LoadChart(string chartPath, int keyCount)
        {
            // Exceptions from parsing or conversion propagate to the caller. Analyze counts them
            // as a failed chart, and Build sees them as a faulted task.
            BmsChart compiled = BmsTimelineCompiler.Compile(BmsParser.ParseFile(chartPath, 1, keyCount));
            return BmsPlayableChartConverter.Convert(compiled, LaneModifier.Off, 0).Chart;
        }

        private static long EstimateObjectBytes(double durationSeconds, int sampleRate)
        {
            // Frames are rounded up and kept at one or more, and a negative duration counts as
            // zero. For example, 120 s at 48000 Hz gives 5,760,000 frames; with 2 channels and
            // 2-byte samples that is 23,040,000 PCM bytes, so the estimate is 16,128,000.
            double frames = Math.Max(1.0d, Math.Ceiling(Math.Max(0.0d, durationSeconds) * sampleRate));
            return (long)Math.Ceiling(frames * SmoothAudioMixer.OutputChannels * sizeof(short) * EstimatedFlacRatio);
        }

        private static long ReadAvailableBytes(string path)
        {
            try
            {
                // The pinned root may not exist before the first build, so the path is walked up
                // to its nearest existing ancestor before the drive is queried.
                string existing = Path.GetFullPath(path);
                while (!string.IsNullOrEmpty(existing) && !Directory.Exists(existing))
                    existing = Path.GetDirectoryName(existing);
                if (string.IsNullOrEmpty(existing)) return 0L;
                return new DriveInfo(existing).AvailableFreeSpace;
            }
            catch (Exception)
            {
                // Any failure reads as 0, which the plan treats as unknown free space.
                return 0L;
            }
        }

        /// <summary>
        /// Manifests keyed by file path; pack ids are compared without case, as the pack list does.
        /// </summary>
        private Dictionary<string, PinnedPackManifest> ReadManifests(out bool allRead)
        {
            allRead = true;
            var result = new Dictionary<string, PinnedPackManifest>(StringComparer.Ordinal);
            string root = ManifestRoot;
            // With no manifest folder, the result is empty and allRead stays true.
            if (!Directory.Exists(root)) return result;
            foreach (string path in Directory.EnumerateFiles(root, "*.json"))
            {
                PinnedPackManifest manifest = TryReadManifest(path);
                // An unreadable manifest is left out of the result but clears allRead.
                // DeleteUnlistedObjects checks that flag before deleting anything.
                if (manifest == null)
                {
                    allRead = false;
                    continue;
                }
                result[path] = manifest;
            }
            return result;
        }

        private static PinnedPackManifest TryReadManifest(string path)
        {
            try
            {
                // Returns null for a missing file, invalid JSON, a blank PackId, or an I/O or
                // access error. A manifest whose Keys is null gets an empty list instead.
                if (!File.Exists(path)) return null;
                PinnedPackManifest manifest = JsonSerializer.Deserialize<PinnedPackManifest>(File.ReadAllText(path));
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.PackId)) return null;
                manifest.Keys = manifest.Keys ?? new List<string>();
                return manifest;
            }
            catch (JsonException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static void WriteManifest(string path, PinnedPackManifest manifest)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The JSON is written to a uniquely named file beside the target and then moved over
            // it with overwrite. Readers see either the old manifest or the complete new one.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(manifest,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, path, true);
        }

        /// <summary>
        /// Letters, digits, '-' and '_' of the lower-cased id are kept and anything else is written
        /// as its code in hex, so an id can never reach outside the manifest folder.
        /// </summary>
        private string ManifestFileFor(string packId)
        {
            // Example: " My Pack!" is trimmed and lowered to "my pack!" and becomes
            // "my~0020pack~0021.json". Because '~' is escaped too, distinct lowered ids never map
            // to the same file, while ids differing only in case share one.
            var builder = new StringBuilder();
            foreach (char character in (packId ?? string.Empty).Trim().ToLowerInvariant())
            {
                if ((character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') ||
                    character == '-' || character == '_')
                    builder.Append(character);
                else
                    builder.Append('~').Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
            }
            return Path.Combine(ManifestRoot, builder + ".json");
        }

        /// <summary>
        /// The JSON shape of a manifest file; Keys holds premix cache keys, and CreatedUtcTicks is
        /// read back as a UTC time.
        /// </summary>
        private sealed class PinnedPackManifest
        {
            public string PackId { get; set; } = string.Empty;
            public string DisplayName { get; set; } = string.Empty;
            public long CreatedUtcTicks { get; set; }
            public int SampleRate { get; set; }
            public List<string> Keys { get; set; } = new List<string>();
        }
    }
}
