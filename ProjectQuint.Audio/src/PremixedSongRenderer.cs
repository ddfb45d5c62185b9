/*
 * Renders a chart's keysounds offline into one stereo float mix. Prepare runs as a Unity coroutine
 * and hands key hashing, cache reads, mixing, finalizing and cache writes to thread-pool tasks,
 * polling each one once per frame. The finished mix is held either as an in-memory AudioClip or as
 * a cache stream entry. A stream cache hit skips decoding entirely. Otherwise each sound is
 * decoded in ordinal id order and mixed into an accumulator, then the result is finalized and
 * stored. TakeClip and TakeStreamEntry pass the output to the caller, while Fail, Clear and
 * Dispose destroy or forget it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProjectQuint.Core.Charts;
using UnityEngine;

namespace ProjectQuint.Audio
{
    /// <summary>Owns the offline mix and its optional AudioClip adapter.</summary>
    internal sealed class PremixedSongRenderer : IDisposable
    {
        /// <summary>
        /// Builds the content key, reads cached entries and writes new ones.
        /// </summary>
        private readonly PremixedSongCache _cache;
        /// <summary>
        /// Set only for stream output, from a cache hit or a successful write. The default value is
        /// the "no stream" marker, which IsValid reports as false.
        /// </summary>
        private PremixedSongCacheEntry _streamEntry;

        public PremixedSongState State { get; private set; }
        public AudioClip Clip { get; private set; }
        /// <summary>
        /// A Ready state alone is not enough here. Once TakeClip or TakeStreamEntry hands the
        /// output away, State stays Ready but IsReady turns false.
        /// </summary>
        public bool IsReady
        {
            get { return State == PremixedSongState.Ready && (Clip != null || _streamEntry.IsValid); }
        }

        public bool CacheHit { get; private set; }
        /// <summary>
        /// Set only by Fail. A null or blank message is replaced with a generic one.
        /// </summary>
        public string Error { get; private set; } = string.Empty;
        /// <summary>
        /// Holds "KEY FAILED", "READ FAILED", or the status string returned by the cache read or
        /// write.
        /// </summary>
        public string CacheStatus { get; private set; } = string.Empty;
        /// <summary>
        /// Counts decoded clip memory only. It is zero for stream output or after the clip has been
        /// taken.
        /// </summary>
        public long EstimatedPcmBytes
        {
            get
            {
                return Clip != null
                    ? AudioAssetStore.CalculateDecodedPcmBytes(Clip.samples, Clip.channels)
                    : 0L;
            }
        }
        public long StreamFileBytes { get { return _streamEntry.EncodedBytes; } }
        internal bool HasStreamFile { get { return _streamEntry.IsValid; } }

        /// <summary>
        /// A null cache falls back to the shared instance.
        /// </summary>
        public PremixedSongRenderer(PremixedSongCache cache = null)
        {
            _cache = cache ?? PremixedSongCache.Shared;
        }

        /// <summary>
        /// Transfers ownership of the clip: once the reference is cleared, ClearOutput and Dispose
        /// no longer destroy it, and destroying it becomes the caller's job.
        /// </summary>
        internal AudioClip TakeClip()
        {
            ThrowIfDisposed();
            AudioClip clip = Clip;
            Clip = null;
            return clip;
        }

        /// <summary>
        /// Transfers the stream entry to the caller and leaves the default, invalid entry behind,
        /// so IsReady becomes false.
        /// </summary>
        internal PremixedSongCacheEntry TakeStreamEntry()
        {
            ThrowIfDisposed();
            PremixedSongCacheEntry entry = _streamEntry;
            _streamEntry = default(PremixedSongCacheEntry);
            return entry;
        }

        /// <summary>
        /// The method is an iterator, so nothing here runs, including the null checks, until the
        /// caller starts enumerating it. Progress reports (step, total, message) with total equal
        /// to the number of distinct sounds plus one; the extra step covers finalizing and caching.
        /// An outputSampleRateOverride of zero or less falls back to
        /// AudioSettings.outputSampleRate. It ends in Ready, Failed or Cancelled.
        /// </summary>
        public IEnumerator Prepare(PlayableChart chart, AudioAssetStore assets,
            Action<int, int, string> progress, Func<bool> cancellationRequested = null,
            PremixedSongOutput output = PremixedSongOutput.UnityAudioClip,
            int outputSampleRateOverride = 0,
            PremixedSongCacheTier cacheTier = PremixedSongCacheTier.Automatic)
        {
            if (chart == null)
            {
                throw new ArgumentNullException("chart");
            }
            if (assets == null)
            {
                throw new ArgumentNullException("assets");
            }

            ThrowIfDisposed();
            // Destroys any clip from an earlier run before anything else, so a failed or cancelled
            // run never leaves stale output behind.
            ClearOutput();
            Error = string.Empty;
            CacheHit = false;
            CacheStatus = string.Empty;
            State = PremixedSongState.Preparing;

            // Grouping events by sound id lets each sound be decoded once, with all of its events
            // mixed in a single pass.
            List<ScheduledAudioEvent> timeline = AudioPlaybackTimeline.Build(chart, reactiveKeySoundsEnabled: false);
            Dictionary<string, IReadOnlyList<ScheduledAudioEvent>> eventsBySound =
                timeline.GroupBy(item => item.SoundId, StringComparer.Ordinal)
                    .ToDictionary(
                        group => group.Key,
                        group => (IReadOnlyList<ScheduledAudioEvent>)group.ToList(),
                        StringComparer.Ordinal);
            // Ordinal sorting fixes the decode and mix order regardless of dictionary order, so
            // progress indices are repeatable from run to run.
            List<string> orderedSoundIds = eventsBySound.Keys
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToList();

            // For example, an override of 44100 is used as given, while 0 or -1 uses the backend's
            // output rate.
            int sampleRate = outputSampleRateOverride <= 0
                ? AudioSettings.outputSampleRate
                : outputSampleRateOverride;
            if (sampleRate <= 0)
            {
                Fail("The selected audio backend reported an invalid output sample rate.");
                yield break;
            }

            // A single token source is shared by every background task. The caller's polled
            // cancellationRequested callback is turned into cancellation.Cancel() on the next
            // frame, and a cancelled task moves State to Cancelled.
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            {
                string cacheKey = string.Empty;
                if (progress != null)
                {
                    progress(0, orderedSoundIds.Count + 1, "Fingerprinting smooth playback content");
                }
                // The key is computed off the main thread. The loop yields once per frame until
                // the task finishes.
                Task<string> keyTask = Task.Run(
                    () => _cache.BuildKey(chart, sampleRate, cancellation.Token),
                    cancellation.Token);
                while (!keyTask.IsCompleted)
                {
                    if (IsCancelled(cancellationRequested)) { cancellation.Cancel(); }
                    yield return null;
                }
                if (keyTask.IsCanceled)
                {
                    State = PremixedSongState.Cancelled;
                    yield break;
                }
                // A failed key is not fatal. cacheKey stays empty, which skips both the cache read
                // and the write; stream output then fails later, because it requires a key.
                if (keyTask.IsFaulted)
                {
                    CacheStatus = "KEY FAILED";
                    Debug.LogWarning("[ProjectQuint Audio] Premix cache key failed: " +
                        (keyTask.Exception == null ? null : keyTask.Exception.GetBaseException().Message));
                }
                else
                {
                    cacheKey = keyTask.Result;
                }

                // Only stream output tries to read the cache. Clip output always renders from
                // source, though it may still write the result to the cache.
                if (output == PremixedSongOutput.FmodStreamFile && !string.IsNullOrEmpty(cacheKey))
                {
                    if (progress != null)
                    {
                        progress(0, orderedSoundIds.Count + 1, "Checking smooth playback cache");
                    }
                    Task<PremixedSongCacheReadResult> readTask = Task.Run(
                        () => _cache.TryRead(cacheKey, sampleRate, cancellation.Token),
                        cancellation.Token);
                    while (!readTask.IsCompleted)
                    {
                        if (IsCancelled(cancellationRequested)) { cancellation.Cancel(); }
                        yield return null;
                    }
                    if (readTask.IsCanceled)
                    {
                        State = PremixedSongState.Cancelled;
                        yield break;
                    }
                    if (!readTask.IsFaulted)
                    {
                        PremixedSongCacheReadResult read = readTask.Result;
                        CacheStatus = read.Status;
                        // On a hit the cached entry becomes the output and all decoding is
                        // skipped. The frame yields around GC.Collect keep the collection apart
                        // from the frames that did the cache work.
                        if (read.Hit)
                        {
                            _streamEntry = read.Entry;
                            CacheHit = true;
                            State = PremixedSongState.Ready;
                            if (progress != null)
                            {
                                progress(orderedSoundIds.Count + 1, orderedSoundIds.Count + 1,
                                    "Smooth playback cache hit");
                            }
                            yield return null;
                            GC.Collect();
                            yield return null;
                            yield break;
                        }
                        // A plain MISS is expected. Any other status is logged before falling back
                        // to rendering.
                        if (!string.Equals(read.Status, "MISS", StringComparison.Ordinal))
                        {
                            Debug.LogWarning("[ProjectQuint Audio] Premix cache " +
                                read.Status + "; rendering source audio again.");
                        }
                    }
                    else
                    {
                        // A failed read is logged and treated like a miss, so rendering continues.
                        CacheStatus = "READ FAILED";
                        Debug.LogWarning("[ProjectQuint Audio] Premix cache read failed: " +
                            (readTask.Exception == null ? null : readTask.Exception.GetBaseException().Message));
                    }
                    readTask = null;
                }

                SmoothAudioMixAccumulator accumulator;
                try
                {
                    // The mix buffer is sized from the sample rate and the chart duration. Any
                    // exception from this allocation becomes a Fail rather than escaping the
                    // coroutine.
                    accumulator = new SmoothAudioMixAccumulator(sampleRate, chart.Duration);
                }
                catch (Exception error)
                {
                    Fail("Could not allocate the smooth playback mix: " + error.Message);
                    yield break;
                }

                // Lets the check after the loop tell a chart with nothing playable apart from one
                // that mixed at least one sound.
                int mixedSoundCount = 0;
                for (int index = 0; index < orderedSoundIds.Count; index++)
                {
                    // Checked before each sound so cancellation takes effect between decodes
                    // without waiting for the whole loop.
                    if (IsCancelled(cancellationRequested))
                    {
                        State = PremixedSongState.Cancelled;
                        yield break;
                    }

                    string soundId = orderedSoundIds[index];
                    if (progress != null)
                    {
                        progress(index, orderedSoundIds.Count + 1,
                            "Decoding and mixing " + soundId);
                    }
                    // Used if the loader never calls back, so that case is handled as a decode
                    // failure.
                    AudioResourceLoadResult loadResult =
                        new AudioResourceLoadResult(AudioResourceLoadStatus.DecodeFailed, null,
                            "Keysound " + soundId + " did not return a load result.");
                    // Yields until the loader finishes. The callback stores its result in
                    // loadResult.
                    yield return assets.LoadTransientClip(chart, soundId,
                        result => loadResult = result,
                        cancellationRequested);

                    // Any clip that did load is released before leaving, so a cancelled run does
                    // not keep it alive.
                    if (loadResult.Status == AudioResourceLoadStatus.Cancelled
                        || IsCancelled(cancellationRequested))
                    {
                        AudioAssetStore.ReleaseTransientClip(loadResult.Clip);
                        State = PremixedSongState.Cancelled;
                        yield break;
                    }
                    // A missing or undecodable sound is recorded and skipped. The run only fails
                    // if every sound fails, as checked after the loop.
                    if (loadResult.Status != AudioResourceLoadStatus.Loaded || loadResult.Clip == null)
                    {
                        assets.RecordTransientOutcome(soundId,
                            loadResult.Status, loadResult.Detail);
                        continue;
                    }

                    PcmAudioData pcm = null;
                    AudioResourceLoadStatus pcmStatus;
                    string pcmDetail;
                    // Extracts PCM within the store's decoded-memory budget. Going over the budget
                    // (TooLarge) aborts the whole mix, while other failures only skip this sound.
                    if (!AudioAssetStore.TryReadClipPcm(loadResult.Clip, soundId,
                        assets.DecodedPcmBudgetBytes, out pcm,
                        out pcmStatus, out pcmDetail))
                    {
                        AudioAssetStore.ReleaseTransientClip(loadResult.Clip);
                        if (pcmStatus == AudioResourceLoadStatus.TooLarge)
                        {
                            Fail(pcmDetail);
                            yield break;
                        }
                        assets.RecordTransientOutcome(soundId, pcmStatus, pcmDetail);
                        continue;
                    }
                    // The transient clip is released before mixing starts, so only its PCM copy
                    // stays alive while the worker runs.
                    AudioAssetStore.ReleaseTransientClip(loadResult.Clip);

                    IReadOnlyList<ScheduledAudioEvent> soundEvents = eventsBySound[soundId];
                    // soundEvents and pcm are captured by the lambda, so the worker mixes this
                    // sound's data even after the loop moves on.
                    Task mixTask = Task.Run(
                        () => accumulator.Mix(soundEvents, pcm, cancellation.Token),
                        cancellation.Token);
                    while (!mixTask.IsCompleted)
                    {
                        if (IsCancelled(cancellationRequested))
                        {
                            cancellation.Cancel();
                        }
                        yield return null;
                    }
                    // Dropping the reference lets this sound's PCM be collected before the next
                    // sound is decoded.
                    pcm = null;
                    if (mixTask.IsCanceled)
                    {
                        State = PremixedSongState.Cancelled;
                        yield break;
                    }
                    if (mixTask.IsFaulted)
                    {
                        Fail(mixTask.Exception == null
                            ? "Unknown incremental mix failure."
                            : mixTask.Exception.GetBaseException().Message);
                        yield break;
                    }
                    mixedSoundCount++;
                    yield return null;
                }

                // For example, if all three sound ids are missing, mixedSoundCount is 0 and
                // MissingClipCount is above 0, so the run fails. A chart with no sounds at all
                // goes on to produce a silent mix.
                if (orderedSoundIds.Count > 0 && mixedSoundCount == 0 &&
                    assets.MissingClipCount + assets.DecodeFailedClipCount > 0)
                {
                    Fail("No playable keysounds could be mixed " +
                         string.Format("({0} missing, ", assets.MissingClipCount) +
                         string.Format("{0} decode failed).",
                            assets.DecodeFailedClipCount));
                    yield break;
                }

                if (progress != null)
                {
                    progress(orderedSoundIds.Count, orderedSoundIds.Count + 1,
                        "Finalizing smooth playback track");
                }
                // Complete turns the accumulated mix into the final interleaved buffer on a worker
                // thread.
                Task<SmoothAudioMixResult> finalizeTask = Task.Run(
                    () => accumulator.Complete(cancellation.Token),
                    cancellation.Token);
                while (!finalizeTask.IsCompleted)
                {
                    if (IsCancelled(cancellationRequested)) { cancellation.Cancel(); }
                    yield return null;
                }
                if (finalizeTask.IsCanceled)
                {
                    State = PremixedSongState.Cancelled;
                    yield break;
                }
                if (finalizeTask.IsFaulted)
                {
                    Fail(finalizeTask.Exception == null
                        ? "Unknown offline mix failure."
                        : finalizeTask.Exception.GetBaseException().Message);
                    yield break;
                }

                SmoothAudioMixResult mix = finalizeTask.Result;
                // Clip output builds the AudioClip before the cache write. If that fails,
                // TryCreateUnityOutput has already called Fail.
                if (output == PremixedSongOutput.UnityAudioClip &&
                    !TryCreateUnityOutput(chart, mix))
                {
                    yield break;
                }
                // The cache is written for either output kind whenever a key exists. For clip
                // output, a failed write is only logged.
                if (!string.IsNullOrEmpty(cacheKey))
                {
                    if (progress != null)
                    {
                        progress(orderedSoundIds.Count, orderedSoundIds.Count + 1,
                            "Encoding smooth playback FLAC cache");
                    }
                    Task<PremixedSongCacheWriteResult> writeTask = Task.Run(
                        () => _cache.Write(cacheKey, mix, cacheTier, cancellation.Token),
                        cancellation.Token);
                    while (!writeTask.IsCompleted)
                    {
                        if (IsCancelled(cancellationRequested))
                        {
                            cancellation.Cancel();
                        }
                        yield return null;
                    }
                    // Cancelling during the write also discards a clip that was already built, so
                    // Cancelled never comes with usable output.
                    if (writeTask.IsCanceled)
                    {
                        ClearOutput();
                        State = PremixedSongState.Cancelled;
                        yield break;
                    }
                    // A faulted write becomes a failed result whose status starts with "STORE
                    // FAILED", which the logging check below matches.
                    PremixedSongCacheWriteResult write = writeTask.IsFaulted
                        ? new PremixedSongCacheWriteResult(false, default(PremixedSongCacheEntry),
                            "STORE FAILED // " +
                            (writeTask.Exception == null
                                ? null
                                : writeTask.Exception.GetBaseException().Message))
                        : writeTask.Result;
                    CacheStatus = write.Status;
                    // Stream output plays from the written file, so it needs a successful write
                    // with a valid entry.
                    if (output == PremixedSongOutput.FmodStreamFile)
                    {
                        PremixedSongCacheEntry entry = write.Entry;
                        if (!write.Success || !entry.IsValid)
                        {
                            Fail(CacheStatus);
                            yield break;
                        }
                        _streamEntry = write.Entry;
                    }
                    // Only reached for a non-fatal store failure, which happens with clip output;
                    // stream output has already failed above.
                    if (CacheStatus.StartsWith("STORE FAILED", StringComparison.Ordinal))
                    {
                        Debug.LogWarning("[ProjectQuint Audio] Premix cache " + CacheStatus);
                    }
                    writeTask = null;
                }
                else if (output == PremixedSongOutput.FmodStreamFile)
                {
                    Fail("Could not build a content key for the FMOD FLAC stream.");
                    yield break;
                }

                State = PremixedSongState.Ready;
                if (progress != null)
                {
                    progress(orderedSoundIds.Count + 1, orderedSoundIds.Count + 1,
                        "Smooth playback ready");
                }

                // Clears references to the large mix buffers and the timeline so GC.Collect can
                // reclaim them. The frame yields keep the collection apart from surrounding work.
                mix = default(SmoothAudioMixResult);
                finalizeTask = null;
                accumulator = null;
                eventsBySound.Clear();
                eventsBySound = null;
                timeline = null;
                yield return null;
                GC.Collect();
                yield return null;
            }
        }

        /// <summary>
        /// Returns the renderer to Empty and destroys any clip it still holds. It throws once the
        /// renderer is disposed.
        /// </summary>
        public void Clear()
        {
            ThrowIfDisposed();
            ClearOutput();
            Error = string.Empty;
            CacheHit = false;
            CacheStatus = string.Empty;
            State = PremixedSongState.Empty;
        }

        /// <summary>
        /// Calling Dispose again has no effect. The clip is destroyed here unless it has already
        /// been taken.
        /// </summary>
        public void Dispose()
        {
            if (State == PremixedSongState.Disposed)
            {
                return;
            }
            ClearOutput();
            State = PremixedSongState.Disposed;
        }

        /// <summary>
        /// Discards partial output so a Failed state never comes with a clip or stream entry.
        /// </summary>
        private void Fail(string error)
        {
            ClearOutput();
            Error = string.IsNullOrWhiteSpace(error)
                ? "Offline audio mix failed." : error;
            State = PremixedSongState.Failed;
        }

        /// <summary>
        /// An empty mix is rejected before any clip is created. The clip is created with streaming
        /// off, so its data is held in memory. If SetData fails, the partly built clip is
        /// destroyed.
        /// </summary>
        private bool TryCreateUnityOutput(PlayableChart chart, SmoothAudioMixResult mix)
        {
            if (mix.Samples == null || mix.Samples.Length == 0 || mix.FrameCount <= 0)
            {
                Fail("Offline audio mix produced no PCM samples.");
                return false;
            }
            AudioClip clip = AudioClip.Create(
                "ProjectQuint Smooth Mix - " + chart.Metadata.Title,
                mix.FrameCount,
                mix.Channels,
                mix.SampleRate,
                false);
            if (clip == null || !clip.SetData(mix.Samples, 0))
            {
                DestroyUnityObject(clip);
                Fail("Unity could not create the smooth playback AudioClip.");
                return false;
            }
            Clip = clip;
            return true;
        }

        /// <summary>
        /// Destroys the held clip and resets the stream entry to its invalid default.
        /// </summary>
        private void ClearOutput()
        {
            DestroyUnityObject(Clip);
            Clip = null;
            _streamEntry = default(PremixedSongCacheEntry);
        }

        private void ThrowIfDisposed()
        {
            if (State == PremixedSongState.Disposed)
            {
                throw new ObjectDisposedException("PremixedSongRenderer");
            }
        }

        /// <summary>
        /// A null callback means cancellation is never requested.
        /// </summary>
        private static bool IsCancelled(Func<bool> cancellationRequested)
        {
            return cancellationRequested != null && cancellationRequested();
        }

        /// <summary>
        /// Outside play mode the code uses DestroyImmediate instead of Destroy, because Destroy is
        /// not allowed in edit mode.
        /// </summary>
        private static void DestroyUnityObject(UnityEngine.Object target)
        {
            if (target == null) { return; }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(target);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(target);
            }
        }
    }

    /// <summary>Immutable interleaved float PCM view.</summary>
    internal sealed class PcmAudioData
    {
        /// <summary>
        /// Checks that the samples split evenly into frames. For example, 10 samples with 2
        /// channels gives 5 frames, while 9 samples with 2 channels throws.
        /// </summary>
        public PcmAudioData(float[] samples, int channels, int sampleRate)
        {
            Samples = samples ?? throw new ArgumentNullException("samples");
            if (channels <= 0) { throw new ArgumentOutOfRangeException("channels"); }
            if (sampleRate <= 0) { throw new ArgumentOutOfRangeException("sampleRate"); }
            if (samples.Length % channels != 0)
            {
                throw new ArgumentException(
                    "The PCM sample count must be divisible by its channel count.",
                    "samples");
            }
            Channels = channels;
            SampleRate = sampleRate;
        }

        public float[] Samples { get; }
        public int Channels { get; }
        public int SampleRate { get; }
        public int FrameCount { get { return Samples.Length / Channels; } }
    }

    /// <summary>
    /// A finished mix, always interleaved stereo. FrameCount is Samples.Length / 2, so 96000 floats
    /// make 48000 frames, which is one second at 48000 Hz. SampleRate is not validated here.
    /// </summary>
    internal readonly struct SmoothAudioMixResult
    {
        public SmoothAudioMixResult(float[] samples, int sampleRate)
        {
            Samples = samples ?? throw new ArgumentNullException("samples");
            SampleRate = sampleRate;
        }

        public float[] Samples { get; }
        public int Channels { get { return 2; } }
        public int FrameCount { get { return Samples.Length / Channels; } }
        public int SampleRate { get; }
    }
}
