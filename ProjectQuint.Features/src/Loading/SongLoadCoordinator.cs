/*
 * Drives the load of one selected song as a stepped enumerator that reports progress and a final
 * result through callbacks. The chart is parsed and converted on the thread pool, then a
 * PreparedSong is built under a new resource root parented to the owner. Keysounds are loaded, one
 * of two audio playback modes is prepared, and the BGA timeline and stage image are loaded when
 * enabled. Cancellation is polled between stages. On success the PreparedSong is handed to the
 * completion callback. On any earlier exit it is disposed in the finally block.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using ProjectQuint.Audio;
using ProjectQuint.Core.Bms;
using ProjectQuint.Core.Charts;
using ProjectQuint.Infrastructure.Images;
using ProjectQuint.Library;
using ProjectQuint.Video;
using UnityEngine;

namespace ProjectQuint.Features.Loading
{
    /// <summary>
    /// Loads and prepares all chart-owned resources for one selected song. The
    /// coordinator owns the parse task, audio preloading, BGA timeline, resource
    /// root and stage image.
    /// </summary>
    internal sealed class SongLoadCoordinator
    {
        /// <summary>
        /// Its transform becomes the parent of every resource root this coordinator creates.
        /// </summary>
        private readonly GameObject _owner;
        private readonly ISongAudioBackendFactory _audioBackendFactory;

        public SongLoadCoordinator(GameObject owner, ISongAudioBackendFactory audioBackendFactory = null)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _audioBackendFactory = audioBackendFactory ?? new UnitySongAudioBackendFactory();
        }

        /// <summary>
        /// Each stage ends in one of three ways: it reports Failed or Cancelled and stops, it moves
        /// on, or at the very end it reports Success. A null progress or completed callback is
        /// skipped rather than treated as an error.
        /// </summary>
        public IEnumerator Load(
            SongLoadRequest request,
            Action<SongLoadProgress> progress,
            Action<SongLoadResult> completed)
        {
            // A missing request or entry fails at once, before any progress is reported.
            if (request?.Entry == null)
            {
                completed?.Invoke(SongLoadResult.Failed("SONG LOAD FAILED", "No chart was selected."));
                yield break;
            }

            progress?.Invoke(new SongLoadProgress("Parsing BMS timeline", 0, 0));
            // The parse runs off the calling thread, so the loop below can keep yielding each step
            // while it works.
            Task<PreparedChart> parseTask = Task.Run(() =>
                ParseAndTransform(request.Entry, request.LaneModifier, request.LaneRandomSeed));
            // The task is polled once per step, so cancellation is noticed while a long parse is
            // still running.
            while (!parseTask.IsCompleted)
            {
                if (IsCancelled(request))
                {
                    // The abandoned task keeps running. This continuation reads its exception if
                    // it faults, so the fault is not left unobserved.
                    ObserveFaultAfterCancellation(parseTask);
                    completed?.Invoke(SongLoadResult.Cancelled());
                    yield break;
                }
                yield return null;
            }

            // This is checked again after completion because cancellation may arrive during the
            // final wait. It also takes precedence over a parse fault.
            if (IsCancelled(request))
            {
                completed?.Invoke(SongLoadResult.Cancelled());
                yield break;
            }
            if (parseTask.IsFaulted)
            {
                // GetBaseException unwraps the task's AggregateException. The chart path is the
                // fallback detail when there is no exception message.
                completed?.Invoke(SongLoadResult.Failed(
                    "CHART PARSE FAILED",
                    parseTask.Exception?.GetBaseException().Message ?? request.Entry.ChartPath));
                yield break;
            }

            PreparedChart preparedChart = parseTask.Result;
            PlayableChart chart = preparedChart.Chart;
            // Both are declared outside the try so the finally block can release whichever one
            // still owns resources.
            GameObject resourceRoot = null;
            PreparedSong candidate = null;
            try
            {
                resourceRoot = new GameObject("Prepared Song Resources - " + chart.Metadata.Title);
                // Passing false keeps the root's local transform values instead of preserving its
                // world position.
                resourceRoot.transform.SetParent(_owner.transform, false);
                candidate = new PreparedSong(
                    request.Entry,
                    chart,
                    preparedChart.NotesById,
                    preparedChart.LaneMap,
                    _audioBackendFactory.Create(resourceRoot),
                    new BmsBgaSystem(resourceRoot),
                    resourceRoot);
                // From here the candidate owns the root. Clearing the local stops the finally
                // block from destroying it a second time. If construction throws first, the root
                // is still destroyed there.
                resourceRoot = null;

                progress?.Invoke(new SongLoadProgress(
                    $"Loading referenced keysounds  //  {chart.Notes.Count:N0} notes", 0, 0));
                yield return candidate.Audio.Load(
                    chart,
                    (current, total, detail) =>
                    {
                        // Progress updates are dropped once cancellation is requested, but the
                        // load step itself runs until it returns.
                        if (IsCancelled(request)) return;
                        progress?.Invoke(new SongLoadProgress(
                            string.IsNullOrEmpty(detail) ? "Keysounds loaded" : "Loading keysound " + detail,
                            current,
                            total));
                    },
                    () => IsCancelled(request),
                    request.ReactiveKeySoundsEnabled);
                if (IsCancelled(request))
                {
                    completed?.Invoke(SongLoadResult.Cancelled());
                    yield break;
                }
                // Audio load failure is signalled through LoadError rather than an exception.
                if (!string.IsNullOrWhiteSpace(candidate.Audio.LoadError))
                {
                    completed?.Invoke(SongLoadResult.Failed("AUDIO LOAD FAILED", candidate.Audio.LoadError));
                    yield break;
                }

                // The two audio modes are exclusive. With reactive keysounds off, a single
                // pre-mixed track is prepared. Otherwise a pool of keysound sources is prepared.
                if (!request.ReactiveKeySoundsEnabled)
                {
                    progress?.Invoke(new SongLoadProgress("Preparing single-track smooth playback", 0, 0));
                    yield return candidate.Audio.PrepareSmoothPlaybackMix(
                        (current, total, detail) =>
                        {
                            if (!IsCancelled(request))
                                progress?.Invoke(new SongLoadProgress(detail, current, total));
                        },
                        () => IsCancelled(request));
                    if (IsCancelled(request))
                    {
                        completed?.Invoke(SongLoadResult.Cancelled());
                        yield break;
                    }
                    // Success is judged only by SmoothMixReady. A generic message is used when the
                    // mix left no error text.
                    if (!candidate.Audio.SmoothMixReady)
                    {
                        completed?.Invoke(SongLoadResult.Failed(
                            "AUDIO MIX FAILED",
                            string.IsNullOrWhiteSpace(candidate.Audio.SmoothMixError)
                                ? "The single-track smooth playback mix could not be prepared."
                                : candidate.Audio.SmoothMixError));
                        yield break;
                    }
                }
                else
                {
                    progress?.Invoke(new SongLoadProgress("Preparing reactive keysound source pool", 0, 0));
                    string prepareError = null;
                    // Exceptions are turned into an ordinary failure result, so they never escape
                    // the enumerator.
                    try { candidate.Audio.PrepareReactivePlayback(0.35); }
                    catch (Exception ex) { prepareError = ex.Message; }
                    if (!string.IsNullOrWhiteSpace(prepareError))
                    {
                        completed?.Invoke(SongLoadResult.Failed("AUDIO PREPARE FAILED", prepareError));
                        yield break;
                    }
                }

                // Missing, undecodable or placeholder clips are only logged. The load still
                // continues.
                if (candidate.Audio.MissingClipCount > 0 ||
                    candidate.Audio.DecodeFailedClipCount > 0 ||
                    candidate.Audio.SilentPlaceholderCount > 0)
                {
                    Debug.LogWarning(
                        $"[ProjectQuint Audio] Keysound summary for {request.Entry.ChartPath}: " +
                        $"{candidate.Audio.MissingClipCount} missing, " +
                        $"{candidate.Audio.DecodeFailedClipCount} decode failed, " +
                        $"{candidate.Audio.SilentPlaceholderCount} intentional silent placeholders.");
                }

                if (request.BgaEnabled)
                {
                    progress?.Invoke(new SongLoadProgress("Preparing BGA timeline", 0, 0));
                    // BGA progress carries no counts, so current and total are always 0, and empty
                    // details are skipped.
                    yield return candidate.Bga.Load(chart, detail =>
                    {
                        if (!IsCancelled(request) && !string.IsNullOrEmpty(detail))
                            progress?.Invoke(new SongLoadProgress(detail, 0, 0));
                    }, () => IsCancelled(request));
                }
                else
                {
                    // Clearing ensures the candidate carries no BGA events when BGA is disabled.
                    candidate.Bga.Clear();
                    progress?.Invoke(new SongLoadProgress("BGA video disabled", 0, 0));
                }
                if (IsCancelled(request))
                {
                    completed?.Invoke(SongLoadResult.Cancelled());
                    yield break;
                }

                if (request.StageImageEnabled)
                {
                    Texture2D stageTexture = null;
                    // The loaded texture is captured through the closure. It stays null when no
                    // image path resolves.
                    yield return LoadStageTexture(chart, texture => stageTexture = texture, request.CancellationRequested);
                    // The texture is attached even when it is null.
                    candidate.AttachStageTexture(stageTexture);
                }
                else
                {
                    progress?.Invoke(new SongLoadProgress("Background image disabled", 0, 0));
                }
                if (IsCancelled(request))
                {
                    completed?.Invoke(SongLoadResult.Cancelled());
                    yield break;
                }

                completed?.Invoke(SongLoadResult.Success(candidate));
                // The candidate is cleared only when a receiver exists. With no completed
                // callback, the finally block disposes it instead of leaving it unowned.
                if (completed != null) candidate = null;
            }
            finally
            {
                // On a failed or cancelled exit the candidate, and with it the root, is disposed.
                // A root is destroyed directly only if it never reached a candidate.
                candidate?.Dispose();
                DestroyResourceRoot(resourceRoot);
            }
        }

        /// <summary>
        /// Parses and compiles the BMS file, overrides the hashes and any non-blank display title
        /// or artist from the library entry, then converts the chart with the lane modifier and
        /// seed. It also builds a lookup of notes by id. A null entry throws.
        /// </summary>
        internal static PreparedChart ParseAndTransform(SongLibraryEntry entry, LaneModifier laneModifier, int randomSeed)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            BmsChart compiled = BmsTimelineCompiler.Compile(BmsParser.ParseFile(entry.ChartPath, 1, entry.EffectiveKeyCount));
            compiled.Metadata.Md5 = entry.Metadata.Md5;
            compiled.Metadata.Sha256 = entry.Metadata.Sha256;
            if (!string.IsNullOrWhiteSpace(entry.DisplayTitle)) compiled.Metadata.Title = entry.DisplayTitle;
            if (!string.IsNullOrWhiteSpace(entry.DisplayArtist)) compiled.Metadata.Artist = entry.DisplayArtist;

            BmsPlayableChartConversion converted = BmsPlayableChartConverter.Convert(compiled, laneModifier, randomSeed);
            PlayableChart chart = converted.Chart;
            chart.Metadata.DifficultyLabel = entry.DifficultyLabel;
            var notesById = new System.Collections.Generic.Dictionary<int, PlayableNote>(chart.Notes.Count);
            // The indexer is used, so a duplicate note id overwrites the earlier note instead of
            // throwing.
            foreach (PlayableNote note in chart.Notes) notesById[note.Id] = note;
            return new PreparedChart(chart, notesById, converted.LaneMap);
        }

        /// <summary>
        /// True when a newer load has started or loading mode has ended. For example, (3, 4, true)
        /// cancels, while (3, 3, true) continues.
        /// </summary>
        internal static bool ShouldCancel(int loadGeneration, int currentGeneration, bool isLoadingMode)
            => loadGeneration != currentGeneration || !isLoadingMode;

        public string BuildDiagnostics(PreparedSong song, SongLoadRequest request, string gaugeLabel)
        {
            // Returns an empty string instead of a partial summary when any input needed for it is
            // missing.
            if (song?.Chart == null || request == null) return string.Empty;
            PlayableChart chart = song.Chart;
            return $"[ProjectQuint] Playing {chart.Metadata.Title}: {chart.Notes.Count} notes, " +
                $"{chart.BackgroundAudioEvents.Count} BGM events, " +
                $"{ChartKeyMode.FormatLabel(chart.Metadata.KeyCount, chart.Metadata.HasScratch)}, " +
                $"{chart.ScratchObjectCount} scratch objects, " +
                $"{song.Audio.LoadedClipCount} clips loaded, {song.Audio.MissingClipCount} missing, " +
                $"{song.Audio.DecodeFailedClipCount} decode failed, " +
                $"{song.Audio.SilentPlaceholderCount} silent placeholders, " +
                $"audio PCM {FormatMiB(song.Audio.EstimatedDecodedPcmBytes)} decoded + {FormatMiB(song.Audio.EstimatedPremixedPcmBytes)} premix, " +
                $"premix cache {(request.ReactiveKeySoundsEnabled ? "N/A" : song.Audio.SmoothMixCacheStatus)}, " +
                $"BGA events {song.Bga.BaseEventCount}/{song.Bga.LayerEventCount}/{song.Bga.PoorEventCount} base/layer/poor, " +
                $"{song.Bga.StaticImageCount} images and {song.Bga.VideoCount} videos, " +
                $"BGA {request.BgaPlaybackMode.ToString().ToUpperInvariant()}, " +
                $"reactive keysounds {(request.ReactiveKeySoundsEnabled ? "ON" : "OFF")}, " +
                $"audio backend {song.Audio.BackendId}/{song.Audio.Clock.ClockId}, " +
                $"gauge {gaugeLabel}, modifier {request.LaneModifier}, lane map {string.Join("-", song.LaneMap)}.";
        }

        private static IEnumerator LoadStageTexture(PlayableChart chart, Action<Texture2D> completed, Func<bool> cancellationRequested)
        {
            // The stage image is preferred, and the background image is used when the stage image
            // is blank.
            string stage = !string.IsNullOrWhiteSpace(chart.Metadata.StageImage)
                ? chart.Metadata.StageImage : chart.Metadata.BackgroundImage;
            string path = BmsResourceResolver.ResolveImage(chart.Metadata.SourcePath, stage);
            // An unresolved path completes with null straight away instead of calling the image
            // loader.
            if (string.IsNullOrEmpty(path))
            {
                completed?.Invoke(null);
                yield break;
            }
            yield return BmsImageLoader.Load(path, completed, cancellationRequested);
        }

        /// <summary>
        /// A null cancellation delegate means the load is never cancelled.
        /// </summary>
        private static bool IsCancelled(SongLoadRequest request) => request.CancellationRequested?.Invoke() ?? false;
        /// <summary>
        /// 1048576 is 1024 × 1024. For example, 1572864 bytes formats as "1.5 MiB" and 1048576
        /// bytes as "1 MiB".
        /// </summary>
        private static string FormatMiB(long bytes) => $"{bytes / 1048576.0:0.#} MiB";

        private static void DestroyResourceRoot(GameObject resourceRoot)
        {
            if (resourceRoot == null) return;
            // Destroy is deferred and only valid in play mode. Outside play mode, DestroyImmediate
            // removes the object at once.
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(resourceRoot);
            else UnityEngine.Object.DestroyImmediate(resourceRoot);
        }

        private static void ObserveFaultAfterCancellation(Task task)
        {
            // Reading Exception marks the fault as observed, so it is not raised later as an
            // unobserved task exception.
            task.ContinueWith(
                completed => _ = completed.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Immutable bundle carrying the converted chart, its id lookup and the lane map from the
        /// background parse back to the coroutine.
        /// </summary>
        internal sealed class PreparedChart
        {
            public PreparedChart(
                PlayableChart chart,
                System.Collections.Generic.IReadOnlyDictionary<int, PlayableNote> notesById,
                int[] laneMap)
            {
                Chart = chart;
                NotesById = notesById;
                LaneMap = laneMap;
            }

            public PlayableChart Chart { get; }
            public System.Collections.Generic.IReadOnlyDictionary<int, PlayableNote> NotesById { get; }
            public int[] LaneMap { get; }
        }
    }
}
