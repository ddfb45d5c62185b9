/*
 * Loads the keysounds a chart references into Unity AudioClips that the store owns, keyed by sound
 * id, and counts the missing, failed and silent-placeholder resources it meets. Load is a
 * coroutine. For each referenced id it resolves the declared path against the chart's folder,
 * classifies WAV containers, and decodes Microsoft ADPCM WAVs on a worker task; other files go
 * through UnityWebRequest. It then charges each clip's float PCM size against a byte budget.
 * LoadTransientClip follows the same path for one id but hands the clip to a callback, and
 * RecordTransientOutcome folds the outcome into the counters. Every reset goes through
 * ClearAssets, which destroys owned clips and zeroes the byte estimate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using ProjectQuint.Core.Charts;

namespace ProjectQuint.Audio
{
    internal sealed class AudioAssetStore : IDisposable
    {
        /// <summary>
        /// At 4 bytes per float sample this allows 402,653,184 samples, which is about 76 minutes
        /// of stereo audio at 44.1 kHz.
        /// </summary>
        internal const long DefaultDecodedPcmBudgetBytes = 1_610_612_736L; // 1.5 GiB per selected song.
        /// <summary>
        /// Tried in this order when the library resolver finds nothing, so a .wav beside an .ogg
        /// with the same stem wins.
        /// </summary>
        private static readonly string[] AudioExtensionFallbacks =
        {
            ".wav", ".ogg", ".mp3"
        };

        /// <summary>
        /// Fixed at construction and always positive; Load charges each whole clip against it, and
        /// TryReadPcm uses it as the per-clip cap.
        /// </summary>
        private readonly long _decodedPcmBudgetBytes;
        /// <summary>
        /// Ordinal keys, so ids that differ only by case are distinct sounds.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _clips = new(StringComparer.Ordinal);

        /// <summary>
        /// Set only by Fail; Load, Clear and PrepareForSequentialMix reset it to empty.
        /// </summary>
        public string LoadError { get; private set; } = string.Empty;

        /// <summary>
        /// A zero or negative budget is rejected here, so the remaining-budget test in Load always
        /// works from a positive cap.
        /// </summary>
        public AudioAssetStore(long decodedPcmBudgetBytes = DefaultDecodedPcmBudgetBytes)
        {
            if (decodedPcmBudgetBytes <= 0L)
                throw new ArgumentOutOfRangeException(nameof(decodedPcmBudgetBytes));

            _decodedPcmBudgetBytes = decodedPcmBudgetBytes;
        }

        /// <summary>
        /// Load moves this to Loading, then to Ready, Failed or Cancelled; Clear sets Empty;
        /// Disposed is final and makes the guarded methods throw.
        /// </summary>
        public AudioAssetStoreState State { get; private set; }
        public int LoadedClipCount => _clips.Count;
        public int MissingClipCount { get; private set; }
        public int DecodeFailedClipCount { get; private set; }
        public int SilentPlaceholderCount { get; private set; }
        /// <summary>
        /// Sum of CalculateDecodedPcmBytes over the clips now in the dictionary; ClearAssets sets
        /// it back to zero.
        /// </summary>
        public long EstimatedDecodedPcmBytes { get; private set; }
        public long DecodedPcmBudgetBytes => _decodedPcmBudgetBytes;

        /// <summary>
        /// Must be driven as a coroutine. Progress gets (index, total, soundId) before each id, and
        /// (total, total, empty) only when the load ends Ready. Cancellation is polled between ids
        /// and on every frame spent waiting for a decode.
        /// </summary>
        public IEnumerator Load(
            PlayableChart chart,
            Action<int, int, string> progress,
            Func<bool> cancellationRequested = null)
        {
            if (chart == null) throw new ArgumentNullException(nameof(chart));
            ThrowIfDisposed();

            // Clips from any earlier song are destroyed before the counters reset, so a reload
            // never mixes two songs' sounds.
            ClearAssets();
            State = AudioAssetStoreState.Loading;
            MissingClipCount = 0;
            DecodeFailedClipCount = 0;
            SilentPlaceholderCount = 0;
            LoadError = string.Empty;

            // Cancels before any file is touched, leaving the store empty.
            if (IsCancelled(cancellationRequested))
            {
                State = AudioAssetStoreState.Cancelled;
                yield break;
            }

            // Only decode sounds named by the chart; song packs can be gigabytes on disk.
            // The configured PCM cap aborts loading once the decoded audio outgrows the budget.
            var referencedSoundIds = new HashSet<string>(StringComparer.Ordinal);
            // The set collapses an id used by many notes into one load, and blank ids are skipped.
            foreach (PlayableNote note in chart.Notes)
                if (!string.IsNullOrWhiteSpace(note.SoundId)) referencedSoundIds.Add(note.SoundId);
            foreach (PlayableAudioEvent audioEvent in chart.BackgroundAudioEvents)
                if (!string.IsNullOrWhiteSpace(audioEvent.SoundId)) referencedSoundIds.Add(audioEvent.SoundId);
            foreach (PlayableLaneSoundEvent laneSoundEvent in chart.LaneSoundEvents)
                if (!string.IsNullOrWhiteSpace(laneSoundEvent.SoundId)) referencedSoundIds.Add(laneSoundEvent.SoundId);

            // Ordinal sorting fixes the load order, so progress and the asset named in a budget
            // failure are the same on every run.
            var orderedIds = referencedSoundIds.OrderBy(item => item, StringComparer.Ordinal).ToList();

            for (int index = 0; index < orderedIds.Count; index++)
            {
                // CancelLoad also destroys the clips loaded so far, so a cancelled load keeps
                // nothing.
                if (CancelLoad(cancellationRequested)) yield break;
                string soundId = orderedIds[index];
                progress?.Invoke(index, orderedIds.Count, soundId);

                // An id with no declaration is counted as missing and loading goes on.
                if (!chart.AudioResources.TryGetValue(soundId, out string declaredPath))
                {
                    MissingClipCount++;
                    continue;
                }

                string resolvedPath = ResolveReferencedAudioPath(
                    chart.Metadata.SourcePath, declaredPath);
                if (string.IsNullOrEmpty(resolvedPath))
                {
                    MissingClipCount++;
                    continue;
                }

                // Distinguish real PCM WAVs that happen to be quiet from empty,
                // container-only placeholders used as silent lane triggers in legacy packs.
                if (!TryClassifyWaveResource(resolvedPath, soundId,
                        out AudioResourceLoadStatus resourceStatus, out string resourceError))
                {
                    // A WAV whose container cannot be read is counted and skipped without
                    // attempting a decode.
                    DecodeFailedClipCount++;
                    Debug.LogWarning(
                        $"[ProjectQuint] Skipped keysound {soundId} '{resolvedPath}': {resourceError}");
                    continue;
                }
                // Placeholders are counted but get no clip, so TryGetClip returns false for them.
                if (resourceStatus == AudioResourceLoadStatus.SilentPlaceholder)
                {
                    SilentPlaceholderCount++;
                    continue;
                }

                AudioClip clip = null;
                string loadError = string.Empty;

                // ADPCM WAVs are decoded in managed code on the thread pool, and the coroutine
                // yields one frame per poll so the main thread keeps running.
                if (string.Equals(Path.GetExtension(resolvedPath), ".wav", StringComparison.OrdinalIgnoreCase) &&
                    WaveAudioDecoder.IsMicrosoftAdpcm(resolvedPath))
                {
                    Task<BackgroundWaveDecodeResult> decodeTask = Task.Run(() =>
                        DecodeMicrosoftAdpcm(resolvedPath));
                    while (!decodeTask.IsCompleted)
                    {
                        if (CancelLoad(cancellationRequested))
                        {
                            // The abandoned task may still fault later, so a continuation observes
                            // its exception.
                            ObserveFaultAfterCancellation(decodeTask);
                            yield break;
                        }
                        yield return null;
                    }

                    if (decodeTask.IsFaulted)
                    {
                        // A non-empty error here also blocks the UnityWebRequest attempt below.
                        loadError = decodeTask.Exception?.GetBaseException().Message ??
                                    "WAV decode probe failed.";
                    }
                    else
                    {
                        BackgroundWaveDecodeResult decoded = decodeTask.Result;
                        loadError = decoded.Error;
                        if (decoded.Audio != null)
                            clip = CreateDecodedClip(soundId, decoded.Audio, out loadError);
                    }
                }

                // Reached for every non-ADPCM file, and for an ADPCM decode that returned neither
                // audio nor an error.
                if (clip == null && string.IsNullOrEmpty(loadError))
                {
                    using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                        BuildLocalFileUri(resolvedPath),
                        GetAudioType(resolvedPath));
                    // Turns off streaming and compression so the clip arrives fully decoded, which
                    // is what the budget and GetData in TryReadClipPcm work on.
                    if (request.downloadHandler is DownloadHandlerAudioClip handler)
                    {
                        handler.streamAudio = false;
                        handler.compressed = false;
                    }

                    UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                    while (!operation.isDone)
                    {
                        if (IsCancelled(cancellationRequested))
                        {
                            // The request is aborted before CancelLoad clears the store, and the
                            // using declaration disposes it on the way out.
                            request.Abort();
                            CancelLoad(cancellationRequested);
                            yield break;
                        }
                        yield return null;
                    }

                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        try { clip = DownloadHandlerAudioClip.GetContent(request); }
                        catch (Exception exception) { loadError = exception.Message; }
                    }
                    else
                    {
                        loadError = request.error;
                    }
                }

                // A clip finished after cancellation was requested is not stored, so it is
                // destroyed here.
                if (CancelLoad(cancellationRequested))
                {
                    DestroyUnityObject(clip);
                    yield break;
                }

                if (clip == null)
                {
                    DecodeFailedClipCount++;
                    Debug.LogWarning(
                        $"[ProjectQuint] Skipped keysound {soundId} '{resolvedPath}': {loadError}");
                    continue;
                }

                // For example, 2 s of stereo at 44.1 kHz is 88,200 frames × 2 × 4 = 705,600 bytes.
                long decodedBytes = CalculateDecodedPcmBytes(clip.samples, clip.channels);
                // Compares against the remaining budget instead of adding to the running total,
                // which keeps the test free of overflow; a clip that exactly fills the budget is
                // still accepted.
                if (decodedBytes > _decodedPcmBudgetBytes - EstimatedDecodedPcmBytes)
                {
                    DestroyUnityObject(clip);
                    // One clip over the remaining budget fails the whole load and Fail destroys
                    // every clip already kept.
                    Fail(
                        $"Decoded keysounds exceed the per-song audio budget ({FormatBytes(_decodedPcmBudgetBytes)}). Last asset: {soundId}.");
                    yield break;
                }

                clip.name = "BMS " + soundId;
                _clips[soundId] = clip;
                EstimatedDecodedPcmBytes += decodedBytes;
                // Once the clip is in the dictionary only ClearAssets destroys it; clearing the
                // local marks that hand-over.
                clip = null; // Ownership stays in the store.
            }

            // Failure needs at least one missing or failed id and no loaded clip. A chart whose
            // sounds are all placeholders, or that references none, still ends Ready with zero
            // clips.
            if (orderedIds.Count > 0 && _clips.Count == 0 &&
                MissingClipCount + DecodeFailedClipCount > 0)
            {
                Fail(
                    $"No playable keysounds could be loaded " +
                    $"({MissingClipCount} missing, {DecodeFailedClipCount} decode failed).");
                yield break;
            }

            State = AudioAssetStoreState.Ready;
            progress?.Invoke(orderedIds.Count, orderedIds.Count, string.Empty);
        }

        /// <summary>
        /// Empties the store and marks it Ready without loading anything, so clips can be fetched
        /// one at a time through LoadTransientClip while the reset counters are fed by
        /// RecordTransientOutcome.
        /// </summary>
        internal void PrepareForSequentialMix()
        {
            ThrowIfDisposed();
            ClearAssets();
            MissingClipCount = 0;
            DecodeFailedClipCount = 0;
            SilentPlaceholderCount = 0;
            LoadError = string.Empty;
            State = AudioAssetStoreState.Ready;
        }

        /// <summary>
        /// Invokes the callback once on every path after the null-chart check. A Loaded result
        /// hands the clip to the caller, who releases it with ReleaseTransientClip. This path never
        /// touches the dictionary, the counters or the budget.
        /// </summary>
        internal IEnumerator LoadTransientClip(
            PlayableChart chart,
            string soundId,
            Action<AudioResourceLoadResult> completed,
            Func<bool> cancellationRequested = null)
        {
            if (chart == null) throw new ArgumentNullException(nameof(chart));
            // A null id is looked up as the empty string and reported as undefined when absent.
            if (!chart.AudioResources.TryGetValue(soundId ?? string.Empty, out string declaredPath))
            {
                completed?.Invoke(new AudioResourceLoadResult(
                    AudioResourceLoadStatus.Missing, null, $"Undefined keysound {soundId}."));
                yield break;
            }

            string resolvedPath = ResolveReferencedAudioPath(chart.Metadata.SourcePath, declaredPath);
            if (string.IsNullOrEmpty(resolvedPath))
            {
                completed?.Invoke(new AudioResourceLoadResult(
                    AudioResourceLoadStatus.Missing, null, $"Keysound file not found: {declaredPath}"));
                yield break;
            }

            if (!TryClassifyWaveResource(resolvedPath, soundId,
                    out AudioResourceLoadStatus resourceStatus, out string resourceError))
            {
                completed?.Invoke(new AudioResourceLoadResult(
                    AudioResourceLoadStatus.DecodeFailed, null, resourceError));
                yield break;
            }
            if (resourceStatus == AudioResourceLoadStatus.SilentPlaceholder)
            {
                completed?.Invoke(new AudioResourceLoadResult(
                    AudioResourceLoadStatus.SilentPlaceholder, null, null));
                yield break;
            }

            AudioClip clip = null;
            string loadError = string.Empty;
            if (string.Equals(Path.GetExtension(resolvedPath), ".wav", StringComparison.OrdinalIgnoreCase) &&
                WaveAudioDecoder.IsMicrosoftAdpcm(resolvedPath))
            {
                // Same worker-task ADPCM decode as in Load, but cancellation here reports
                // Cancelled through the callback instead of changing State.
                Task<BackgroundWaveDecodeResult> decodeTask = Task.Run(() => DecodeMicrosoftAdpcm(resolvedPath));
                while (!decodeTask.IsCompleted)
                {
                    if (IsCancelled(cancellationRequested))
                    {
                        ObserveFaultAfterCancellation(decodeTask);
                        completed?.Invoke(new AudioResourceLoadResult(
                            AudioResourceLoadStatus.Cancelled, null, "Audio loading cancelled."));
                        yield break;
                    }
                    yield return null;
                }
                if (decodeTask.IsFaulted)
                    loadError = decodeTask.Exception?.GetBaseException().Message ?? "WAV decode failed.";
                else
                {
                    BackgroundWaveDecodeResult decoded = decodeTask.Result;
                    loadError = decoded.Error;
                    if (decoded.Audio != null)
                        clip = CreateDecodedClip(soundId, decoded.Audio, out loadError);
                }
            }

            if (clip == null && string.IsNullOrEmpty(loadError))
            {
                using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                    BuildLocalFileUri(resolvedPath), GetAudioType(resolvedPath));
                if (request.downloadHandler is DownloadHandlerAudioClip handler)
                {
                    handler.streamAudio = false;
                    handler.compressed = false;
                }
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                while (!operation.isDone)
                {
                    if (IsCancelled(cancellationRequested))
                    {
                        request.Abort();
                        completed?.Invoke(new AudioResourceLoadResult(
                            AudioResourceLoadStatus.Cancelled, null, "Audio loading cancelled."));
                        yield break;
                    }
                    yield return null;
                }
                if (request.result == UnityWebRequest.Result.Success)
                {
                    try { clip = DownloadHandlerAudioClip.GetContent(request); }
                    catch (Exception exception) { loadError = exception.Message; }
                }
                else loadError = request.error;
            }

            // A clip that finished after cancellation is destroyed and reported as Cancelled
            // rather than returned.
            if (IsCancelled(cancellationRequested))
            {
                DestroyUnityObject(clip);
                completed?.Invoke(new AudioResourceLoadResult(
                    AudioResourceLoadStatus.Cancelled, null, "Audio loading cancelled."));
            }
            else if (clip != null)
                completed?.Invoke(new AudioResourceLoadResult(
                    AudioResourceLoadStatus.Loaded, clip, null));
            else
                completed?.Invoke(new AudioResourceLoadResult(
                    AudioResourceLoadStatus.DecodeFailed, null,
                    string.IsNullOrWhiteSpace(loadError) ? $"Keysound {soundId} could not be decoded." : loadError));
        }

        /// <summary>
        /// Missing and DecodeFailed are counted and logged, SilentPlaceholder is counted without a
        /// log, and every other status, such as Loaded, Cancelled or TooLarge, changes nothing.
        /// </summary>
        internal void RecordTransientOutcome(
            string soundId,
            AudioResourceLoadStatus status,
            string detail)
        {
            switch (status)
            {
                case AudioResourceLoadStatus.Missing:
                    MissingClipCount++;
                    break;
                case AudioResourceLoadStatus.DecodeFailed:
                    DecodeFailedClipCount++;
                    break;
                case AudioResourceLoadStatus.SilentPlaceholder:
                    SilentPlaceholderCount++;
                    return;
                default:
                    return;
            }
            Debug.LogWarning(
                $"[ProjectQuint] Skipped keysound {soundId}: {(string.IsNullOrWhiteSpace(detail) ? status.ToString() : detail)}");
        }

        /// <summary>
        /// A null clip returns true with null PCM, meaning no sound rather than a failure.
        /// failureStatus stays DecodeFailed on every false return except the size cap, which
        /// reports TooLarge.
        /// </summary>
        internal static bool TryReadClipPcm(
            AudioClip clip,
            string soundId,
            long decodedPcmBudgetBytes,
            out PcmAudioData pcm,
            out AudioResourceLoadStatus failureStatus,
            out string error)
        {
            pcm = null;
            failureStatus = AudioResourceLoadStatus.DecodeFailed;
            error = string.Empty;
            if (clip == null) return true;

            // Loads the clip's audio data first if Unity has not already done so.
            if (clip.loadState != AudioDataLoadState.Loaded && !clip.LoadAudioData())
            {
                error = $"Could not load PCM data for keysound {soundId}.";
                return false;
            }

            long expectedSampleCount = checked((long)clip.samples * clip.channels);
            if (expectedSampleCount <= 0L)
            {
                error = $"Keysound {soundId} has an invalid PCM size.";
                return false;
            }
            // The float array needs an int length, and each float costs 4 bytes against the
            // budget; at the default budget the cap is 402,653,184 samples.
            if (expectedSampleCount > int.MaxValue || expectedSampleCount > decodedPcmBudgetBytes / 4L)
            {
                failureStatus = AudioResourceLoadStatus.TooLarge;
                error =
                    $"Decoded keysound {soundId} exceeds the per-resource audio budget ({FormatBytes(decodedPcmBudgetBytes)}).";
                return false;
            }

            float[] samples = new float[(int)expectedSampleCount];
            if (!clip.GetData(samples, 0))
            {
                error = $"Keysound {soundId} cannot be decoded to PCM. Re-encode the source audio as WAV or OGG.";
                return false;
            }

            // GetData fills interleaved samples, so channels and frequency travel with the array.
            pcm = new PcmAudioData(samples, clip.channels, clip.frequency);
            failureStatus = AudioResourceLoadStatus.Loaded;
            return true;
        }

        internal static void ReleaseTransientClip(AudioClip clip)
            => DestroyUnityObject(clip);

        /// <summary>
        /// A null id is looked up as empty, and an entry whose clip was destroyed compares equal to
        /// null and reports false.
        /// </summary>
        public bool TryGetClip(string soundId, out AudioClip clip)
            => _clips.TryGetValue(soundId ?? string.Empty, out clip) && clip != null;

        /// <summary>
        /// Builds a new dictionary on each call; lengths are floored at 0.01 s so no stored clip
        /// reports a zero duration.
        /// </summary>
        public Dictionary<string, double> GetClipDurations()
        {
            var result = new Dictionary<string, double>(_clips.Count, StringComparer.Ordinal);
            foreach (KeyValuePair<string, AudioClip> pair in _clips)
            {
                if (pair.Value != null)
                    result[pair.Key] = (double)Math.Max(pair.Value.length, 0.01f);
            }
            return result;
        }

        /// <summary>
        /// An unknown or placeholder id returns true with null PCM, matching the null-clip case of
        /// TryReadClipPcm, and known clips are capped by this store's budget.
        /// </summary>
        public bool TryReadPcm(string soundId, out PcmAudioData pcm, out string error)
        {
            if (!TryGetClip(soundId, out AudioClip clip))
            {
                pcm = null;
                error = string.Empty;
                return true;
            }
            return TryReadClipPcm(
                clip, soundId, _decodedPcmBudgetBytes, out pcm, out _, out error);
        }

        /// <summary>
        /// Unlike PrepareForSequentialMix, this leaves the store Empty rather than Ready.
        /// </summary>
        public void Clear()
        {
            ThrowIfDisposed();
            ClearAssets();
            MissingClipCount = 0;
            DecodeFailedClipCount = 0;
            SilentPlaceholderCount = 0;
            LoadError = string.Empty;
            State = AudioAssetStoreState.Empty;
        }

        /// <summary>
        /// Can be called repeatedly; clips are destroyed but the counters keep their last values.
        /// </summary>
        public void Dispose()
        {
            if (State == AudioAssetStoreState.Disposed) return;
            ClearAssets();
            State = AudioAssetStoreState.Disposed;
        }

        /// <summary>
        /// Bytes are frames × channels × 4 in checked arithmetic; zero frames give 0, and a
        /// non-positive channel count throws.
        /// </summary>
        internal static long CalculateDecodedPcmBytes(int frameCount, int channels)
        {
            if (frameCount < 0) throw new ArgumentOutOfRangeException(nameof(frameCount));
            if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
            return checked((long)frameCount * channels * sizeof(float));
        }

        /// <summary>
        /// Tries the library resolver first. Failing that, it trims spaces and quotes, maps both
        /// slash kinds to the platform separator and roots a relative path at the chart's folder.
        /// It then ignores the declared extension and tries the stem as .wav, .ogg and .mp3. Last,
        /// it scans the folder case-insensitively, so "kick.wav" can match "KICK.OGG" on a
        /// case-sensitive file system.
        /// </summary>
        internal static string ResolveReferencedAudioPath(string chartPath, string declaredPath)
        {
            string exactPath = ProjectQuint.Library.BmsResourceResolver.ResolveAudio(
                chartPath, declaredPath);
            if (!string.IsNullOrEmpty(exactPath)) return exactPath;

            if (string.IsNullOrWhiteSpace(chartPath) || string.IsNullOrWhiteSpace(declaredPath))
                return string.Empty;

            string chartDirectory = Path.GetDirectoryName(chartPath);
            if (string.IsNullOrEmpty(chartDirectory))
                return string.Empty;

            string normalized = declaredPath.Trim().Trim('"')
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar);

            string candidate = Path.IsPathRooted(normalized) ?
                normalized :
                Path.Combine(chartDirectory, normalized);

            string directory = Path.GetDirectoryName(candidate);
            string stem = Path.GetFileNameWithoutExtension(candidate);
            if (string.IsNullOrEmpty(directory) ||
                string.IsNullOrEmpty(stem) ||
                !Directory.Exists(directory))
                return string.Empty;

            foreach (string extension in AudioExtensionFallbacks)
            {
                string exactCandidate = Path.Combine(directory, stem + extension);
                if (File.Exists(exactCandidate)) return exactCandidate;
            }

            // A folder that cannot be listed is treated as not found rather than thrown.
            try
            {
                foreach (string entry in Directory.EnumerateFiles(directory))
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(entry), stem,
                            StringComparison.OrdinalIgnoreCase) &&
                        AudioExtensionFallbacks.Any(extension =>
                            string.Equals(Path.GetExtension(entry), extension,
                                StringComparison.OrdinalIgnoreCase)))
                        return entry;
                }
            }
            catch (IOException)
            {
                return string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return string.Empty;
            }

            return string.Empty;
        }

        internal static string BuildLocalFileUri(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("A local audio path is required.", nameof(filePath));

            string fullPath = Path.GetFullPath(filePath);
            return "file://" + string.Join("/",
                fullPath.Split(new[] { Path.DirectorySeparatorChar },
                        StringSplitOptions.None)
                    .Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// Returns whether cancellation was requested, and when it was, also clears the store and
        /// sets State to Cancelled.
        /// </summary>
        private bool CancelLoad(Func<bool> cancellationRequested)
        {
            if (!IsCancelled(cancellationRequested)) return false;
            ClearAssets();
            State = AudioAssetStoreState.Cancelled;
            return true;
        }

        /// <summary>
        /// Destroys all kept clips so a failed load never leaves a partial set; a null message gets
        /// a generic text.
        /// </summary>
        private void Fail(string error)
        {
            ClearAssets();
            LoadError = error ?? "Audio asset loading failed.";
            State = AudioAssetStoreState.Failed;
        }

        /// <summary>
        /// Touches only the clips and the byte estimate; counters and State are left to the
        /// callers.
        /// </summary>
        private void ClearAssets()
        {
            foreach (AudioClip clip in _clips.Values)
                DestroyUnityObject(clip);
            _clips.Clear();
            EstimatedDecodedPcmBytes = 0L;
        }

        private void ThrowIfDisposed()
        {
            if (State == AudioAssetStoreState.Disposed)
                throw new ObjectDisposedException(nameof(AudioAssetStore));
        }

        /// <summary>
        /// A null delegate means the load can never be cancelled.
        /// </summary>
        private static bool IsCancelled(Func<bool> cancellationRequested)
            => cancellationRequested != null && cancellationRequested();

        /// <summary>
        /// Files that are not .wav pass as Loaded without inspection. WAVs are inspected, and a
        /// container that is neither audio nor placeholder returns false with an error.
        /// </summary>
        internal static bool TryClassifyWaveResource(
            string resolvedPath, string soundId, out AudioResourceLoadStatus status, out string error)
        {
            status = AudioResourceLoadStatus.Loaded;
            error = string.Empty;
            if (!string.Equals(Path.GetExtension(resolvedPath), ".wav",
                    StringComparison.OrdinalIgnoreCase)) return true;

            WaveContainerInspection container = WaveAudioDecoder.InspectContainer(resolvedPath);
            switch (container.Status)
            {
                case WaveContainerStatus.AudioData:
                    return true;
                case WaveContainerStatus.SilentPlaceholder:
                    status = AudioResourceLoadStatus.SilentPlaceholder;
                    return true;
                default:
                    status = AudioResourceLoadStatus.DecodeFailed;
                    error = $"Keysound {soundId} is not a valid WAV container: {container.Detail}";
                    return false;
            }
        }

        /// <summary>
        /// Runs on the thread pool; decoder failures come back as an error value, while a thrown
        /// exception faults the task instead.
        /// </summary>
        private static BackgroundWaveDecodeResult DecodeMicrosoftAdpcm(string path)
        {
            // The CPU decode happens off Unity's main thread.
            bool decoded = WaveAudioDecoder.TryDecodeFile(
                path,
                out DecodedWaveAudio audio,
                out string decodeError);
            return decoded
                ? new BackgroundWaveDecodeResult(audio, string.Empty)
                : new BackgroundWaveDecodeResult(null, decodeError);
        }

        /// <summary>
        /// Builds a non-streaming clip of the decoded size and fills it; if Create or SetData
        /// fails, the clip is destroyed and null is returned with an error.
        /// </summary>
        private static AudioClip CreateDecodedClip(
            string soundId, DecodedWaveAudio decoded, out string error)
        {
            error = string.Empty;
            var clip = AudioClip.Create(
                $"BMS {soundId}",
                decoded.FrameCount,
                decoded.Channels,
                decoded.SampleRate,
                false);
            if (clip != null && clip.SetData(decoded.Samples, 0)) return clip;

            DestroyUnityObject(clip);
            error = "AudioClip.SetData rejected the decoded samples.";
            return null;
        }

        /// <summary>
        /// Any extension other than .ogg or .mp3 is handed to Unity as WAV.
        /// </summary>
        private static AudioType GetAudioType(string path)
        {
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".ogg" => AudioType.OGGVORBIS,
                ".mp3" => AudioType.MPEG,
                _ => AudioType.WAV
            };
        }

        /// <summary>
        /// Carries the worker's result back to the coroutine; Error is never null, so the
        /// empty-string checks in the callers hold.
        /// </summary>
        private readonly struct BackgroundWaveDecodeResult
        {
            public BackgroundWaveDecodeResult(DecodedWaveAudio audio, string error)
            {
                Audio = audio;
                Error = error ?? string.Empty;
            }

            public DecodedWaveAudio Audio { get; }
            public string Error { get; }
        }

        /// <summary>
        /// Reading Exception in a faulted-only continuation marks the abandoned task's exception as
        /// observed.
        /// </summary>
        private static void ObserveFaultAfterCancellation(Task task)
        {
            task.ContinueWith(
                completed => _ = completed.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Skips null and already destroyed objects; play mode uses deferred Destroy and edit mode
        /// needs DestroyImmediate.
        /// </summary>
        private static void DestroyUnityObject(UnityEngine.Object target)
        {
            if (target == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target);
        }

        /// <summary>
        /// For example, 1,610,612,736 bytes formats as "1536 MiB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            double mib = bytes / (1024d * 1024d);
            return $"{mib:0.#} MiB";
        }
    }
}
