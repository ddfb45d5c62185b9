/*
 * Scans a BMS library folder for chart files and builds sorted song entries with metadata, hashes,
 * a thumbnail choice, play duration and feature analysis for each chart. Scan loads a JSON cache
 * keyed by full chart path, reuses an entry when the file's length and write time still match, and
 * otherwise parses, hashes, compiles and analyzes the chart. All processed charts are written back
 * to the cache, then sorted and handed to the search index. Progress counters are updated with
 * Volatile and Interlocked calls so another thread can poll them during a scan. A static helper
 * reads the same cache format to fetch entries by chart identity without scanning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using ProjectQuint.Core.Bms;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Analysis;
using ProjectQuint.Core.Identity;
using UnityEngine;

namespace ProjectQuint.Library
{
    /// <summary>
    /// A scanner is configured once through its constructor, and each Scan call resets the progress
    /// counters, reloads the cache and rewrites it.
    /// </summary>
    public sealed class SongLibraryScanner
    {
        /// <summary>
        /// Matched against Path.GetExtension with a case-insensitive comparer in Scan, so ".BME"
        /// also counts as a chart.
        /// </summary>
        private static readonly string[] ChartExtensions = { ".bms", ".bme", ".bml" };
        /// <summary>
        /// LoadCache accepts documents with versions 1 through this value, but Scan only reuses
        /// entries when the loaded version equals it. An older document is read and reported as
        /// migrating, yet each of its charts is parsed again.
        /// </summary>
        private const int CacheVersion = 6;
        /// <summary>
        /// Stamped on every cache entry. A cached entry with a lower stamp and an empty thumbnail
        /// gets one more thumbnail search on a cache hit.
        /// </summary>
        private const int ThumbnailResolverVersion = 2;
        private static readonly HashSet<string> ThumbnailImageExtensions = new(
            new[] { ".png", ".jpg", ".jpeg", ".bmp" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matched as substrings of a lower-cased file stem, not as whole words. For example,
        /// "notes_bg" is rejected because it contains "note".
        /// </summary>
        private static readonly string[] RejectedFallbackNameParts =
        {
            "poor", "miss", "layer", "sprite", "parts", "font",
            "judge", "combo", "lane", "note"
        };
        /// <summary>
        /// These counters are written with Interlocked or Volatile and read through the Volatile
        /// properties below, so a UI thread can show progress while Scan runs on another thread.
        /// </summary>
        private int _completed;
        private int _failed;
        private int _total;
        private int _cacheHits;
        private int _cacheMisses;
        private readonly string _cachePath;
        private readonly string _legacyCachePath;
        private readonly string _packId;
        /// <summary>
        /// Passed to the parser and stored in the cache document. A cache written with a different
        /// value is discarded by LoadCache.
        /// </summary>
        private readonly int _forcedKeyCount;
        /// <summary>
        /// Set by LoadCache. It stays 0 when no usable cache was read, and then the version check
        /// in Scan turns every chart into a cache miss.
        /// </summary>
        private int _loadedCacheVersion;
        /// <summary>
        /// Holds a short message from the last cache load or save. SaveCache overwrites the load
        /// message only when it actually writes a file.
        /// </summary>
        public string CacheStatus { get; private set; } = string.Empty;
        public SongLibraryScanner(string cachePath = null, string legacyCachePath = null, string packId = null, int forcedKeyCount = 0)
        {
            _cachePath = cachePath;
            _legacyCachePath = legacyCachePath;
            _packId = packId ?? string.Empty;
            _forcedKeyCount = forcedKeyCount;
        }
        public int Completed => Volatile.Read(ref _completed);
        public int Failed => Volatile.Read(ref _failed);
        public int Total => Volatile.Read(ref _total);
        public int CacheHits => Volatile.Read(ref _cacheHits);
        public int CacheMisses => Volatile.Read(ref _cacheMisses);

        /// <summary>
        /// Reads cached entries for a set of chart identities without touching the chart files. It
        /// returns an empty list on any bad argument, a missing file, a version outside 1 through
        /// CacheVersion, a different library root, or any exception. Unlike LoadCache, it does not
        /// compare the forced key count.
        /// </summary>
        internal static IReadOnlyList<SongLibraryEntry> LoadCachedThumbnailEntries(
            string cachePath,
            string libraryRoot,
            string packId,
            IReadOnlyCollection<string> requestedChartIds)
        {
            if (string.IsNullOrWhiteSpace(cachePath) || string.IsNullOrWhiteSpace(libraryRoot) ||
                requestedChartIds == null || requestedChartIds.Count == 0 || !File.Exists(cachePath))
            {
                return Array.Empty<SongLibraryEntry>();
            }

            try
            {
                // JsonUtility.FromJson can return null or a document with default fields for
                // malformed text, which the checks below reject. Exceptions from reading or path
                // handling are caught below.
                var document = JsonUtility.FromJson<SongLibraryCacheDocument>(File.ReadAllText(cachePath));
                if (document == null || document.Version < 1 || document.Version > CacheVersion
                    || !string.Equals(Path.GetFullPath(document.LibraryRoot ?? string.Empty), Path.GetFullPath(libraryRoot),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return Array.Empty<SongLibraryEntry>();
                }

                // The capacity is only a hint: the smaller of the request count and the cache
                // entry count.
                var result = new List<SongLibraryEntry>(Math.Min(requestedChartIds.Count, document.Entries?.Length ?? 0));
                foreach (var entry in document.Entries ?? Array.Empty<SongLibraryCacheEntry>())
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.ChartPath))
                    {
                        continue;
                    }

                    // The MD5 identity is preferred. The SHA-256 identity is used only when the
                    // entry has no MD5 text.
                    string identity = !string.IsNullOrWhiteSpace(entry.Md5)
                        ? ChartId.FromMd5(entry.Md5).Value
                        : ChartId.FromSha256(entry.Sha256).Value;
                    // Membership uses the collection's own Contains, so matching follows whatever
                    // comparer the caller's collection uses.
                    if (string.IsNullOrEmpty(identity) || !requestedChartIds.Contains(identity))
                    {
                        continue;
                    }

                    string path = Path.GetFullPath(entry.ChartPath);
                    result.Add(new SongLibraryEntry
                    {
                        ChartPath = path,
                        PackId = packId ?? string.Empty,
                        ThumbnailFile = entry.ThumbnailFile ?? string.Empty,
                        Metadata = entry.ToMetadata(path)
                    });
                }
                return result;
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning(
                    $"[ProjectQuint Library] Cached profile thumbnail index was ignored: {error.Message}");
                return Array.Empty<SongLibraryEntry>();
            }
        }

        /// <summary>
        /// Returns an entry for every chart that parsed without an exception. Charts that throw are
        /// counted in Failed and left out of both the result and the saved cache, so the next scan
        /// tries them again.
        /// </summary>
        public List<SongLibraryEntry> Scan(string libraryRoot, CancellationToken cancellationToken)
        {
            if (!Directory.Exists(libraryRoot))
            {
                throw new DirectoryNotFoundException($"BMS library not found: {libraryRoot}");
            }

            // Total is not reset here. The enumeration loop below overwrites it as charts are
            // found, and the write after the loop sets it even when no chart is found.
            Volatile.Write(ref _completed, 0);
            Volatile.Write(ref _failed, 0);
            Volatile.Write(ref _cacheHits, 0);
            Volatile.Write(ref _cacheMisses, 0);
            CacheStatus = string.Empty;
            string fullLibraryRoot = Path.GetFullPath(libraryRoot);
            // This must run before the loop, because it also sets _loadedCacheVersion, which the
            // cache-hit test below depends on.
            var cachedEntries = LoadCache(fullLibraryRoot);
            var chartPaths = new List<string>();
            foreach (string path in Directory.EnumerateFiles(fullLibraryRoot, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (ChartExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                {
                    chartPaths.Add(path);
                    // Written on each match so a progress display sees the total grow while the
                    // directory tree is still being walked.
                    Volatile.Write(ref _total, chartPaths.Count);
                }
            }
            Volatile.Write(ref _total, chartPaths.Count);
            var entries = new List<SongLibraryEntry>(chartPaths.Count);
            var cacheEntries = new List<SongLibraryCacheEntry>(chartPaths.Count);

            foreach (string path in chartPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    string fullPath = Path.GetFullPath(path);
                    var file = new FileInfo(fullPath);
                    BmsMetadata metadata;
                    ChartFeatureVector features;
                    string featureAnalysisError;
                    string thumbnailFile;
                    double durationSeconds;
                    bool durationIsEstimated;
                    // A cache hit needs every one of these: the same byte length and UTC write
                    // ticks, both hashes present, the current feature analyzer version, and a
                    // cache document of the current version. Any file edit that changes size or
                    // timestamp forces a full reparse.
                    if (cachedEntries.TryGetValue(fullPath, out var cached)
                        && cached.FileLength == file.Length
                        && cached.LastWriteUtcTicks == file.LastWriteTimeUtc.Ticks
                        && !string.IsNullOrWhiteSpace(cached.Md5)
                        && !string.IsNullOrWhiteSpace(cached.Sha256)
                        && cached.FeatureAnalyzerVersion == ChartFeatureVector.CurrentAnalyzerVersion
                        && _loadedCacheVersion == CacheVersion)
                    {
                metadata = cached.ToMetadata(fullPath);
                thumbnailFile = cached.ThumbnailFile ?? string.Empty;
                // Only entries from an older resolver that found no thumbnail are retried. A
                // thumbnail that was already resolved is kept even if the resolver has changed
                // since.
                if (cached.ThumbnailResolverVersion < ThumbnailResolverVersion && string.IsNullOrWhiteSpace(thumbnailFile))
                {
                    try
                    {
                        // A parse or compile failure here only logs a warning and leaves the
                        // thumbnail empty. It does not count the chart as failed.
                        var parsed = BmsParser.ParseFile(fullPath, minimumNotes: 1, forcedKeyCount: _forcedKeyCount);
                        var compiled = BmsTimelineCompiler.Compile(parsed);
                        thumbnailFile = SelectThumbnailFile(fullPath, metadata, compiled);
                    }
                    catch (Exception error)
                    {
                        Debug.LogWarning(
                            $"[ProjectQuint Library] Thumbnail fallback scan failed for '{fullPath}': {error.Message}");
                    }
                }
                // Cached metadata goes through the same long-note check as a fresh parse. An
                // exception here is caught by the outer catch and counts the chart as failed.
                BmsParser.EnsureSupportedLongNoteNotation(metadata.LnType);
                features = cached.Features;
                featureAnalysisError = cached.FeatureAnalysisError ?? string.Empty;
                durationSeconds = cached.DurationSeconds;
                durationIsEstimated = false;
                // When the cache holds no duration, the analyzed active duration stands in and is
                // flagged as estimated. For example, a stored 0 with ActiveDurationSeconds of 95.2
                // yields 95.2 with DurationIsEstimated set to true.
                if (durationSeconds <= 0d && features != null && features.ActiveDurationSeconds > 0d)
                {
                    durationSeconds = features.ActiveDurationSeconds;
                    durationIsEstimated = true;
                }
                // The calibration version stored inside the feature vector is compared, not the
                // entry's FeatureCalibrationVersion field. Calibration is re-applied to the cached
                // features before they are returned and saved again.
                if (features != null && features.CalibrationVersion != ChartFeatureVector.CurrentCalibrationVersion)
                {
                    ChartFeatureCalibration.Apply(features);
                }
                Interlocked.Increment(ref _cacheHits);
                    }
                    else
                    {
                        // minimumNotes: 1 rejects a chart with no notes; the parse holds the whole
                        // chart, and its timeline is compiled only in the try block below.
                        var parsed = BmsParser.ParseFile(fullPath, minimumNotes: 1, forcedKeyCount: _forcedKeyCount);
                        metadata = parsed.Metadata;
                        // Both hashes are computed from the file's bytes on disk, independent of
                        // the parsed content.
                        var hashes = ComputeHashes(fullPath);
                        metadata.Md5 = hashes.Md5;
                        metadata.Sha256 = hashes.Sha256;
                        // A first thumbnail pass with no compiled chart only tries the declared
                        // StageFile and BackBmp. The compiled chart is used for the fallbacks only
                        // if this finds nothing.
                        thumbnailFile = SelectThumbnailFile(fullPath, metadata, null);
                        features = null;
                        featureAnalysisError = string.Empty;
                        durationSeconds = 0d;
                        durationIsEstimated = false;
                        // A failure in compiling, converting or analyzing is kept as text in
                        // featureAnalysisError rather than failing the chart. The chart is still
                        // listed and cached with null features and a duration of 0.
                        try
                        {
                            var compiled = BmsTimelineCompiler.Compile(parsed);
                            if (string.IsNullOrWhiteSpace(thumbnailFile))
                            {
                                thumbnailFile = SelectThumbnailFile(fullPath, metadata, compiled);
                            }
                            var chart = BmsPlayableChartConverter.Convert(compiled).Chart;
                            durationSeconds = chart.Duration;
                            features = ChartFeatureAnalyzer.Analyze(chart);
                        }
                        catch (Exception error)
                        {
                            featureAnalysisError = error.Message;
                        }
                        Interlocked.Increment(ref _cacheMisses);
                    }
                    // An estimated duration is stored as 0, so later cache hits estimate it again
                    // from the features instead of treating it as measured.
                    cacheEntries.Add(SongLibraryCacheEntry.From(
                        metadata, file, thumbnailFile, features, featureAnalysisError,
                        durationIsEstimated ? 0d : durationSeconds));
                    entries.Add(new SongLibraryEntry
                    {
                        ChartPath = path,
                        PackId = _packId,
                        ThumbnailFile = thumbnailFile,
                        Metadata = CloneMetadata(metadata),
                        DurationSeconds = durationSeconds,
                        DurationIsEstimated = durationIsEstimated,
                        Features = features,
                        FeatureAnalysisError = featureAnalysisError
                    });
                }
                catch
                {
                    Interlocked.Increment(ref _failed);
                }
                finally
                {
                    Interlocked.Increment(ref _completed);
                }
            }

            // A cancellation after the last chart still throws before the cache is written, so a
            // cancelled scan never saves a partial cache.
            cancellationToken.ThrowIfCancellationRequested();
            SaveCache(fullLibraryRoot, cacheEntries);
            // Charts with a positive PlayLevel come first in ascending level order, then those
            // with a level of 0 or below, and ties break on title ignoring case. For example,
            // levels 3, 0 and 1 sort as 1, 3, 0.
            var sortedEntries = entries
                .OrderBy(entry => entry.Metadata.PlayLevel > 0 ? 0 : 1)
                .ThenBy(entry => entry.Metadata.PlayLevel)
                .ThenBy(entry => entry.DisplayTitle, StringComparer.OrdinalIgnoreCase)
                .ToList();
            SongSearchIndexer.Rebuild(sortedEntries);
            return sortedEntries;
        }

        /// <summary>
        /// Returns cached entries keyed by full chart path, ignoring case. The primary cache path
        /// is preferred, and the legacy path is used only when the primary file does not exist. A
        /// rejected or unreadable document yields an empty dictionary.
        /// </summary>
        private Dictionary<string, SongLibraryCacheEntry> LoadCache(string libraryRoot)
        {
            var result = new Dictionary<string, SongLibraryCacheEntry>(StringComparer.OrdinalIgnoreCase);
            _loadedCacheVersion = 0;
            string path = !string.IsNullOrWhiteSpace(_cachePath) && File.Exists(_cachePath)
                ? _cachePath
                : !string.IsNullOrWhiteSpace(_legacyCachePath) && File.Exists(_legacyCachePath)
                ? _legacyCachePath : string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                CacheStatus = "cache not found";
                return result;
            }
            try
            {
                var document = JsonUtility.FromJson<SongLibraryCacheDocument>(File.ReadAllText(path));
                // A document is discarded as a whole if its version is outside 1 through
                // CacheVersion, its stored root differs from this library root, or it was built
                // with a different forced key count.
                if (document == null || document.Version is < 1 or > CacheVersion
                    || !string.Equals(Path.GetFullPath(document.LibraryRoot ?? string.Empty), libraryRoot, StringComparison.OrdinalIgnoreCase)
                    || document.ForcedKeyCount != _forcedKeyCount)
                {
                    CacheStatus = "cache version, library root or key mode changed";
                    return result;
                }
                foreach (var entry in document.Entries ?? Array.Empty<SongLibraryCacheEntry>())
                {
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.ChartPath))
                    {
                        // When two entries resolve to the same full path, the later one wins.
                        result[Path.GetFullPath(entry.ChartPath)] = entry;
                    }
                }
                _loadedCacheVersion = document.Version;
                CacheStatus = document.Version == CacheVersion
                    ? $"loaded {result.Count:N0} cached charts"
                    : $"migrating {result.Count:N0} legacy chart hashes";
            }
            catch (Exception error)
            {
                CacheStatus = $"cache ignored: {error.Message}";
            }
            return result;
        }

        /// <summary>
        /// Does nothing when no primary cache path was given. In that case a legacy cache is read
        /// but never rewritten.
        /// </summary>
        private void SaveCache(string libraryRoot, List<SongLibraryCacheEntry> entries)
        {
            if (string.IsNullOrWhiteSpace(_cachePath))
            {
                return;
            }
            try
            {
                string directory = Path.GetDirectoryName(_cachePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                var document = new SongLibraryCacheDocument
                {
                    Version = CacheVersion,
                    LibraryRoot = libraryRoot,
                    ForcedKeyCount = _forcedKeyCount,
                    Entries = entries.ToArray()
                };
                // The document is first written to a sibling ".tmp" file. If serializing or
                // writing fails, the existing cache file has not been touched yet.
                string temporary = _cachePath + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(document));
                if (File.Exists(_cachePath))
                {
                    File.Delete(_cachePath);
                }
                File.Move(temporary, _cachePath);
                CacheStatus = $"{CacheHits:N0} cached, {CacheMisses:N0} refreshed";
            }
            catch (Exception error)
            {
                CacheStatus = $"cache write failed: {error.Message}";
            }
        }

        /// <summary>
        /// Copies each listed metadata property into a new instance. Values that are references,
        /// such as strings, are shared with the source.
        /// </summary>
        private static BmsMetadata CloneMetadata(BmsMetadata source)
        {
            return new BmsMetadata
            {
                ChartPath = source.ChartPath,
                Title = source.Title,
                Subtitle = source.Subtitle,
                Artist = source.Artist,
                SubArtist = source.SubArtist,
                Genre = source.Genre,
                StageFile = source.StageFile,
                BackBmp = source.BackBmp,
                Md5 = source.Md5,
                Sha256 = source.Sha256,
                InitialBpm = source.InitialBpm,
                MinimumBpm = source.MinimumBpm,
                MaximumBpm = source.MaximumBpm,
                Total = source.Total,
                PlayLevel = source.PlayLevel,
                Difficulty = source.Difficulty,
                Rank = source.Rank,
                LnType = source.LnType,
                LnObj = source.LnObj,
                KeyCount = source.KeyCount,
                HasScratch = source.HasScratch,
                UsedKeyChannelMask = source.UsedKeyChannelMask
            };
        }

        /// <summary>
        /// Returns a chart-relative image path in this order: the declared StageFile, then BackBmp,
        /// then base-layer BGA images by time, then layer BGA images whose names pass the reject
        /// list, then a ranked pick from all BMP definitions, and last a ranked pick from the
        /// chart's own folder. With a null chart, only the two declared files are tried.
        /// </summary>
        internal static string SelectThumbnailFile(
            string chartPath,
            BmsMetadata metadata,
            BmsChart chart)
        {
            // A declared value is returned as written in the chart, not as the resolved path. Only
            // the resolved file's extension is checked.
            foreach (string declared in new[] { metadata?.StageFile, metadata?.BackBmp })
            {
                if (IsResolvableThumbnailImage(chartPath, declared))
                {
                    return declared;
                }
            }

            if (chart?.BgaEvents == null || chart.BmpDefinitions == null)
            {
                return string.Empty;
            }

            foreach (var bga in chart.BgaEvents.Where(item => item.Layer == BmsBgaLayer.Base).OrderBy(item => item.Time))
            {
                if (chart.BmpDefinitions.TryGetValue(bga.ResourceId ?? string.Empty, out string declared)
                    && IsResolvableThumbnailImage(chartPath, declared))
                {
                    return declared;
                }
            }

            // Layer images must pass the name filter, so a layer BGA named like a judge or combo
            // sprite is skipped.
            foreach (var bga in chart.BgaEvents.Where(item => item.Layer == BmsBgaLayer.Layer).OrderBy(item => item.Time))
            {
                if (chart.BmpDefinitions.TryGetValue(bga.ResourceId ?? string.Empty, out string declared)
                    && IsSafeFallbackImage(chartPath, declared))
                {
                    return declared;
                }
            }

            // This set holds resource IDs that appear on the poor layer and on no other layer. For
            // example, an ID used on both the poor and base layers is not poor-only. These images
            // are kept out of both later fallbacks.
            var poorOnlyResources = new HashSet<string>(
                chart.BgaEvents.Where(item => item.Layer == BmsBgaLayer.Poor).Select(item => item.ResourceId ?? string.Empty),
                StringComparer.Ordinal);
            poorOnlyResources.ExceptWith(chart.BgaEvents.Where(item => item.Layer != BmsBgaLayer.Poor)
                .Select(item => item.ResourceId ?? string.Empty));

            // The BMP definitions are ranked through SelectBestFallbackCandidate, which returns
            // empty when no single best name exists.
            string fallback = SelectBestFallbackCandidate(chart.BmpDefinitions
                .Where(item => !poorOnlyResources.Contains(item.Key))
                .Select(item => item.Value)
                .Where(item => IsSafeFallbackImage(chartPath, item)));
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }

            // File names, not IDs, are excluded from the directory fallback, so a poor-only image
            // cannot come back through the folder listing.
            var excluded = new HashSet<string>(
                chart.BmpDefinitions
                    .Where(item => poorOnlyResources.Contains(item.Key))
                    .Select(item => Path.GetFileName(item.Value ?? string.Empty)),
                StringComparer.OrdinalIgnoreCase);
            return SelectDirectoryFallback(chartPath, excluded);
        }

        private static bool IsResolvableThumbnailImage(string chartPath, string declaredPath)
        {
            // The resolver maps the chart-relative name to a file. Its extension must be one of
            // the four accepted image types.
            string resolved = BmsResourceResolver.ResolveImage(chartPath, declaredPath);
            return !string.IsNullOrEmpty(resolved)
                && ThumbnailImageExtensions.Contains(Path.GetExtension(resolved));
        }

        private static bool IsSafeFallbackImage(string chartPath, string declaredPath)
        {
            if (!IsResolvableThumbnailImage(chartPath, declaredPath))
            {
                return false;
            }
            return !HasRejectedFallbackName(Path.GetFileName(declaredPath));
        }

        /// <summary>
        /// Returns a bare file name from the chart's folder, without recursion. Any exception while
        /// listing the folder yields an empty string.
        /// </summary>
        private static string SelectDirectoryFallback(string chartPath, IReadOnlyCollection<string> excludedFileNames)
        {
            try
            {
                string directory = Path.GetDirectoryName(chartPath);
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    return string.Empty;
                }
                return SelectBestFallbackCandidate(Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
                    .Where(path => ThumbnailImageExtensions.Contains(Path.GetExtension(path)))
                    .Where(path => !HasRejectedFallbackName(Path.GetFileName(path)))
                    .Where(path => excludedFileNames == null
                        || !excludedFileNames.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
                    .Select(Path.GetFileName));
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// A single distinct candidate is returned even if its name has no rank. With more than one
        /// candidate, only ranked names compete, and the best rank must be held by exactly one. For
        /// example, "bg.png" and "jacket.jpg" yield "jacket.jpg", while "bg.png" and "back.png" tie
        /// at rank 3 and yield empty.
        /// </summary>
        private static string SelectBestFallbackCandidate(IEnumerable<string> candidates)
        {
            var unique = candidates
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The sort above makes the pick among equal-ranked names stable, but a tie still
            // returns empty at the end.
            if (unique.Length == 1)
            {
                return unique[0];
            }
            var ranked = unique
                .Select(item => new
                {
                    Path = item,
                    Rank = SemanticFallbackRank(Path.GetFileNameWithoutExtension(item))
                })
                .Where(item => item.Rank < int.MaxValue)
                .OrderBy(item => item.Rank)
                .ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (ranked.Length == 0)
            {
                return string.Empty;
            }
            int bestRank = ranked[0].Rank;
            return ranked.Count(item => item.Rank == bestRank) == 1 ? ranked[0].Path : string.Empty;
        }

        /// <summary>
        /// Lower ranks win, and int.MaxValue means no rank. Hyphens, underscores and dots are
        /// turned into spaces, and whole tokens are compared. For example, "Cover_Art" ranks 0, but
        /// "bg01" is unranked. The first matching rule wins, so "title_bg" ranks 2.
        /// </summary>
        private static int SemanticFallbackRank(string fileStem)
        {
            string normalized = (fileStem ?? string.Empty)
                .Replace("-", " ").Replace("_", " ").Replace(".", " ")
                .ToLowerInvariant();
            var parts = normalized.Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(item => item == "jacket" || item == "cover")) return 0;
            if (parts.Any(item => item == "stage" || item == "stagefile")) return 1;
            if (parts.Any(item => item == "title")) return 2;
            if (parts.Any(item => item == "background" || item == "back"
                || item == "bgi" || item == "bg")) return 3;
            if (parts.Any(item => item == "preview" || item == "thumb" || item == "thumbnail")) return 4;
            if (parts.Any(item => item == "banner")) return 5;
            return int.MaxValue;
        }

        private static bool HasRejectedFallbackName(string fileName)
        {
            // Any extension is dropped before the substring test, so only the stem decides.
            string normalized = Path.GetFileNameWithoutExtension(fileName ?? string.Empty).ToLowerInvariant();
            return RejectedFallbackNameParts.Any(normalized.Contains);
        }

        /// <summary>
        /// Both digests are taken from one open stream. The position is reset to 0 between them so
        /// SHA-256 also reads the file from the first byte.
        /// </summary>
        private static ChartHashes ComputeHashes(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var md5 = MD5.Create())
            {
                byte[] md5Hash = md5.ComputeHash(stream);
                stream.Position = 0L;
                using (var sha256 = SHA256.Create())
                {
                    byte[] sha256Hash = sha256.ComputeHash(stream);
                    return new ChartHashes(ToHex(md5Hash), ToHex(sha256Hash));
                }
            }
        }

        private static string ToHex(byte[] bytes)
        {
            // BitConverter produces upper-case pairs joined by hyphens. For example, bytes 0xAB
            // and 0x0F become "AB-0F" and then "ab0f".
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        private readonly struct ChartHashes
        {
            public ChartHashes(string md5, string sha256)
            {
                Md5 = md5;
                Sha256 = sha256;
            }
            public string Md5 { get; }
            public string Sha256 { get; }
        }

        /// <summary>
        /// The JSON root written by SaveCache and read by both cache loaders. It uses public fields
        /// because JsonUtility serializes fields, not properties.
        /// </summary>
        [Serializable]
        private sealed class SongLibraryCacheDocument
        {
            public int Version;
            public string LibraryRoot;
            public int ForcedKeyCount;
            public SongLibraryCacheEntry[] Entries;
        }

        [Serializable]
        private sealed class SongLibraryCacheEntry
        {
            public string ChartPath;
            public long FileLength;
            public long LastWriteUtcTicks;
            public string Title;
            public string Subtitle;
            public string Artist;
            public string SubArtist;
            public string Genre;
            public string StageFile;
            public string BackBmp;
            public string ThumbnailFile;
            public int ThumbnailResolverVersion;
            public string Md5;
            public string Sha256;
            public double InitialBpm;
            public double MinimumBpm;
            public double MaximumBpm;
            public double Total;
            public int PlayLevel;
            public int Difficulty;
            public int Rank;
            public int LnType;
            public string LnObj;
            public int KeyCount;
            public bool HasScratch;
            public int UsedKeyChannelMask;
            public double DurationSeconds;
            public int FeatureAnalyzerVersion;
            public int FeatureCalibrationVersion;
            public ChartFeatureVector Features;
            public string FeatureAnalysisError;

            /// <summary>
            /// Stamps the entry with the current resolver, analyzer and calibration versions, and
            /// clamps a negative duration to 0.
            /// </summary>
            public static SongLibraryCacheEntry From(
                BmsMetadata metadata, FileInfo file, string thumbnailFile,
                ChartFeatureVector features, string featureAnalysisError, double durationSeconds)
            {
                return new SongLibraryCacheEntry
                {
                    ChartPath = file.FullName,
                    FileLength = file.Length,
                    LastWriteUtcTicks = file.LastWriteTimeUtc.Ticks,
                    Title = metadata.Title,
                    Subtitle = metadata.Subtitle,
                    Artist = metadata.Artist,
                    SubArtist = metadata.SubArtist,
                    Genre = metadata.Genre,
                    StageFile = metadata.StageFile,
                    BackBmp = metadata.BackBmp,
                    ThumbnailFile = thumbnailFile ?? string.Empty,
                    ThumbnailResolverVersion = SongLibraryScanner.ThumbnailResolverVersion,
                    Md5 = metadata.Md5,
                    Sha256 = metadata.Sha256,
                    InitialBpm = metadata.InitialBpm,
                    MinimumBpm = metadata.MinimumBpm,
                    MaximumBpm = metadata.MaximumBpm,
                    Total = metadata.Total,
                    PlayLevel = metadata.PlayLevel,
                    Difficulty = metadata.Difficulty,
                    Rank = metadata.Rank,
                    LnType = metadata.LnType,
                    LnObj = metadata.LnObj,
                    KeyCount = metadata.KeyCount,
                    HasScratch = metadata.HasScratch,
                    UsedKeyChannelMask = metadata.UsedKeyChannelMask,
                    DurationSeconds = Math.Max(0d, durationSeconds),
                    FeatureAnalyzerVersion = ChartFeatureVector.CurrentAnalyzerVersion,
                    FeatureCalibrationVersion = ChartFeatureVector.CurrentCalibrationVersion,
                    Features = features,
                    FeatureAnalysisError = featureAnalysisError ?? string.Empty
                };
            }

            /// <summary>
            /// Rebuilds metadata for the given path from the cached fields. A stored key count of 0
            /// or less becomes 5.
            /// </summary>
            public BmsMetadata ToMetadata(string chartPath)
            {
                return new BmsMetadata
                {
                    ChartPath = chartPath,
                    Title = Title,
                    Subtitle = Subtitle,
                    Artist = Artist,
                    SubArtist = SubArtist,
                    Genre = Genre,
                    StageFile = StageFile,
                    BackBmp = BackBmp,
                    Md5 = Md5,
                    Sha256 = Sha256,
                    InitialBpm = InitialBpm,
                    MinimumBpm = MinimumBpm,
                    MaximumBpm = MaximumBpm,
                    Total = Total,
                    PlayLevel = PlayLevel,
                    Difficulty = Difficulty,
                    Rank = Rank,
                    LnType = LnType,
                    LnObj = LnObj,
                    KeyCount = KeyCount <= 0 ? 5 : KeyCount,
                    HasScratch = HasScratch,
                    UsedKeyChannelMask = UsedKeyChannelMask
                };
            }
        }
    }
}
