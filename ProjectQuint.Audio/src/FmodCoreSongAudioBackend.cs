/*
 * Drives song audio through FMOD Core in one of two modes chosen at load time. In reactive mode it
 * loads every keysound into a native bank and hands scheduling to FmodReactivePlaybackEngine. In
 * sequential smooth mode it renders the song into a FLAC file through PremixedSongRenderer and
 * plays it as one FMOD stream on a single channel. Load must complete before
 * PrepareReactivePlayback, PrepareSmoothPlaybackMix or BeginPlayback, all of which go through
 * EnsureChartReady. The _reactiveLoaded and _activeReactivePlayback flags decide which component
 * each diagnostic property reads. FMOD failures during stream preparation are kept in _fmodError
 * rather than thrown, while load failures are kept in _loadError.
 */
using System;
using System.Collections;
using FMOD;
using ProjectQuint.Core.Charts;

namespace ProjectQuint.Audio
{
    internal sealed class FmodCoreSongAudioBackend : ISongAudioBackend
    {
        /// <summary>
        /// Serves both as the FMOD system wrapper and as the clock exposed through Clock, so
        /// pausing playback also pauses what callers read as time.
        /// </summary>
        private readonly FmodCoreAudioContext _context;
        private readonly PremixedSongRenderer _premix;
        private readonly FmodReactiveSoundBank _reactiveBank;
        private readonly FmodReactivePlaybackEngine _reactivePlayback;
        /// <summary>
        /// Budget for the sequential-mix asset store: the default decoded PCM budget.
        /// </summary>
        private readonly AudioAssetStore _assets = new AudioAssetStore(AudioAssetStore.DefaultDecodedPcmBudgetBytes);
        /// <summary>
        /// Set by Load and cleared by ResetLoadedResources and Dispose. EnsureChartReady requires
        /// it to be non-null.
        /// </summary>
        private PlayableChart _chart;
        /// <summary>
        /// Handle to the premixed FLAC stream. Whether it holds a handle is how smooth mode tells
        /// that PrepareSmoothPlaybackMix has succeeded.
        /// </summary>
        private Sound _sound;
        private Channel _channel;
        /// <summary>
        /// Encoded size of the open premix file. ReleaseSound resets it to zero so it never
        /// describes a stream that has been released.
        /// </summary>
        private long _premixedStreamBytes;
        private bool _paused;
        /// <summary>
        /// True only after a Load run reaches its end without cancellation or a bank error.
        /// </summary>
        private bool _loadCompleted;
        /// <summary>
        /// _reactiveLoaded is set by Load, but _activeReactivePlayback is set only once
        /// BeginPlayback starts the reactive branch. The playback counters therefore switch source
        /// only when playback actually begins.
        /// </summary>
        private bool _reactiveLoaded;
        private bool _activeReactivePlayback;
        private bool _disposed;
        /// <summary>
        /// Limits Update to logging its first exception per load. ResetLoadedResources clears it
        /// again.
        /// </summary>
        private bool _runtimeErrorReported;
        private string _loadError = string.Empty;
        private string _fmodError = string.Empty;
        public FmodCoreSongAudioBackend(
            FmodCoreAudioContext context,
            PremixedSongCache premixCache = null)
        {
            _context = context
                ?? throw new ArgumentNullException(nameof(context));
            _premix = new PremixedSongRenderer(premixCache);
            _reactiveBank = new FmodReactiveSoundBank(_context);
            _reactivePlayback = new FmodReactivePlaybackEngine(_context);
        }
        public string BackendId => "FMOD_CORE";
        public IAudioClock Clock => _context;
        public double StartDspTime { get; private set; }
        /// <summary>
        /// In sequential mode this reports 1 once the premix stream exists, and 0 before
        /// PrepareSmoothPlaybackMix has produced one.
        /// </summary>
        public int LoadedClipCount => _reactiveLoaded
            ? _reactiveBank.LoadedSoundIdCount
            : _sound.hasHandle() ? 1 : 0;
        public int MissingClipCount => _reactiveLoaded
            ? _reactiveBank.MissingSoundCount
            : _assets.MissingClipCount;
        public int DecodeFailedClipCount => _reactiveLoaded
            ? _reactiveBank.DecodeFailedSoundCount
            : _assets.DecodeFailedClipCount;
        public int SilentPlaceholderCount => _reactiveLoaded
            ? _reactiveBank.SilentPlaceholderCount
            : _assets.SilentPlaceholderCount;
        /// <summary>
        /// In smooth mode the single playback channel counts as the one scheduled source.
        /// </summary>
        public int ScheduledSourceCount => _activeReactivePlayback
            ? _reactivePlayback.ActiveVoiceCount
            : _channel.hasHandle() ? 1 : 0;
        public int PendingScheduledEventCount => _activeReactivePlayback
            ? _reactivePlayback.PendingEventCount
            : 0;
        public int DroppedLateEventCount => _activeReactivePlayback
            ? _reactivePlayback.DroppedLateEventCount
            : 0;
        /// <summary>
        /// Update also writes _fmodError when a runtime FMOD call throws, so a playback failure
        /// turns this false even though the stream handle remains.
        /// </summary>
        public bool SmoothMixReady =>
            _sound.hasHandle()
            && string.IsNullOrEmpty(_fmodError);
        /// <summary>
        /// The FMOD-side error takes priority; the renderer's error is shown only when no FMOD
        /// error is set.
        /// </summary>
        public string SmoothMixError =>
            string.IsNullOrWhiteSpace(_fmodError)
                ? _premix.Error
                : _fmodError;
        public bool SmoothMixCacheHit => _premix.CacheHit;
        public string SmoothMixCacheStatus => _premix.CacheStatus;
        public string LoadError => _loadError;
        public long EstimatedDecodedPcmBytes => _reactiveLoaded
            ? _reactiveBank.EstimatedDecodedPcmBytes
            : _assets.EstimatedDecodedPcmBytes;
        /// <summary>
        /// Reported as zero because the premix is played from an encoded file stream. Its size is
        /// tracked instead in EncodedPremixedStreamBytes.
        /// </summary>
        public long EstimatedPremixedPcmBytes => 0L;
        public long EncodedPremixedStreamBytes => _premixedStreamBytes;
        /// <summary>
        /// checked makes an overflow throw OverflowException instead of wrapping to a negative
        /// total.
        /// </summary>
        public long EstimatedTotalPcmBytes =>
            checked(
                EstimatedDecodedPcmBytes
                + EstimatedPremixedPcmBytes);
        /// <summary>
        /// Coroutine that replaces whatever a previous Load left behind. The nested bank Load is
        /// yielded, so the caller's coroutine runner must step into that enumerator before the
        /// error and cancellation checks below can see its result.
        /// </summary>
        public IEnumerator Load(
            PlayableChart chart,
            Action<int, int, string> progress,
            Func<bool> cancellationRequested = null,
            bool reactiveKeySoundsEnabled = true)
        {
            // Because Load is an iterator, this null check and ThrowIfDisposed run only when
            // enumeration starts, not at the moment Load is called.
            if (chart == null)
            {
                throw new ArgumentNullException(nameof(chart));
            }
            ThrowIfDisposed();
            ResetLoadedResources();
            _chart = chart;
            if (reactiveKeySoundsEnabled)
            {
                yield return _reactiveBank.Load(
                    chart,
                    progress,
                    cancellationRequested);
                // Cancellation leaves _loadCompleted false, so any later Prepare or Begin call
                // throws through EnsureChartReady.
                if (cancellationRequested?.Invoke() == true)
                {
                    yield break;
                }
                // The bank's error is copied into _loadError, which EnsureChartReady then uses as
                // its exception message.
                if (!string.IsNullOrWhiteSpace(_reactiveBank.Error))
                {
                    _loadError = _reactiveBank.Error;
                    yield break;
                }
                _reactiveLoaded = true;
                _loadCompleted = true;
                progress?.Invoke(
                    _reactiveBank.LoadedSoundIdCount,
                    _reactiveBank.LoadedSoundIdCount,
                    "FMOD Core native keysound bank ready");
                yield break;
            }
            // The sequential path only readies the asset store here. Rendering and opening the
            // stream are deferred to PrepareSmoothPlaybackMix.
            _assets.PrepareForSequentialMix();
            _loadCompleted = true;
            progress?.Invoke(0, 0, "FMOD Core sequential smooth mix selected");
        }
        /// <summary>
        /// Builds the engine's background event timeline from the loaded chart. It must run before
        /// BeginPlayback(true), because the engine's Begin throws if Prepare has not been called.
        /// </summary>
        public void PrepareReactivePlayback(double leadSeconds = 0.35)
        {
            ThrowIfDisposed();
            EnsureChartReady();
            if (!_reactiveLoaded)
            {
                throw new InvalidOperationException(
                    "FMOD reactive keysounds were not loaded for this song.");
            }
            _reactivePlayback.Prepare(_chart, _reactiveBank);
        }
        public IEnumerator PrepareSmoothPlaybackMix(
            Action<int, int, string> progress,
            Func<bool> cancellationRequested = null)
        {
            ThrowIfDisposed();
            EnsureChartReady();
            // Renders the premix, or finds it in the cache, at the context's output sample rate as
            // a stream file that FMOD can open directly.
            yield return _premix.Prepare(
                _chart,
                _assets,
                progress,
                cancellationRequested,
                PremixedSongOutput.FmodStreamFile,
                _context.OutputSampleRate,
                PremixedSongCacheTier.Automatic);
            // A renderer failure simply ends the coroutine. Its message then surfaces through
            // SmoothMixError, which falls back to _premix.Error.
            if (!_premix.IsReady || cancellationRequested?.Invoke() == true)
            {
                yield break;
            }

            PremixedSongCacheEntry streamEntry = _premix.TakeStreamEntry();
            // IsValid also checks that the file still exists on disk, so a cache entry whose file
            // has been deleted ends up here.
            if (!streamEntry.IsValid)
            {
                _fmodError = "Smooth playback FLAC stream was not produced.";
                yield break;
            }
            if (!TryCreatePremixStream(streamEntry.Path))
            {
                yield break;
            }
            // Polls the non-blocking open: each pass pumps FMOD, reads the open state and buffered
            // percentage, and waits one frame. The loop ends on READY, on ERROR, or on
            // cancellation, which releases the half-opened stream.
            while (true)
            {
                if (cancellationRequested?.Invoke() == true)
                {
                    ReleaseSound();
                    yield break;
                }
                if (!TryUpdatePremixOpenState(
                        out OPENSTATE openState,
                        out uint bufferedPercent))
                {
                    yield break;
                }
                // The buffered percentage is reported on a 0 to 100 scale, which is why the total
                // passed is 100.
                progress?.Invoke(
                    (int)bufferedPercent,
                    100,
                    "Opening FMOD FLAC stream");
                if (openState == OPENSTATE.READY)
                {
                    break;
                }
                if (openState == OPENSTATE.ERROR)
                {
                    ReleaseSound();
                    _fmodError = "FMOD could not open the FLAC premix stream.";
                    yield break;
                }
                yield return null;
            }
            // The size is recorded only after READY, so EncodedPremixedStreamBytes stays at zero
            // for a stream that failed to open.
            _premixedStreamBytes = streamEntry.EncodedBytes;
            progress?.Invoke(100, 100, "FMOD Core FLAC stream ready");
            UnityEngine.Debug.Log(
                "[ProjectQuint Audio] FMOD CREATESTREAM | NONBLOCKING ready: "
                + $"{streamEntry.FrameCount:N0} frames @ "
                + $"{streamEntry.SampleRate:N0} Hz, "
                + $"{streamEntry.EncodedBytes / (1024d * 1024d):0.0} MiB FLAC, "
                + $"cache {_premix.CacheStatus}; "
                + "managed premixed PCM: 0 bytes");
        }
        /// <summary>
        /// On an exception it releases any partial handle and stores the message, so the caller
        /// only needs to end the coroutine.
        /// </summary>
        private bool TryCreatePremixStream(string path)
        {
            try
            {
                _sound = _context.CreateFileStream(path);
                return true;
            }
            catch (Exception exception)
            {
                ReleaseSound();
                _fmodError = exception.Message;
                return false;
            }
        }
        /// <summary>
        /// The out values start as ERROR and 0 so they are defined even if a call throws. It
        /// returns false only on an exception; an ERROR open state still returns true and is
        /// handled by the caller.
        /// </summary>
        private bool TryUpdatePremixOpenState(
            out OPENSTATE state,
            out uint bufferedPercent)
        {
            state = OPENSTATE.ERROR;
            bufferedPercent = 0;
            try
            {
                _context.Update();
                state = _context.GetOpenState(
                    _sound,
                    out bufferedPercent);
                return true;
            }
            catch (Exception exception)
            {
                ReleaseSound();
                _fmodError = exception.Message;
                return false;
            }
        }
        /// <summary>
        /// Both branches stop any existing smooth channel and pump FMOD before scheduling the start
        /// leadSeconds ahead of the context clock. StartDspTime is then expressed in the context's
        /// logical time.
        /// </summary>
        public void BeginPlayback(
            bool reactiveKeySoundsEnabled,
            double leadSeconds = 0.35)
        {
            ThrowIfDisposed();
            EnsureChartReady();
            if (reactiveKeySoundsEnabled)
            {
                if (!_reactiveLoaded)
                {
                    throw new InvalidOperationException(
                        "FMOD reactive keysounds were not loaded for this song.");
                }
                // This stops a smooth-mode channel left from an earlier run, while the premix
                // stream itself stays loaded.
                StopChannel();
                _context.Update();
                _reactivePlayback.Begin(leadSeconds);
                _activeReactivePlayback = true;
                StartDspTime = _reactivePlayback.StartDspTime;
                return;
            }
            if (!_sound.hasHandle())
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(_fmodError)
                        ? "FMOD smooth playback sound is not prepared."
                        : _fmodError);
            }
            StopChannel();
            _context.Update();
            _channel = _context.PlayScheduled(
                _sound,
                leadSeconds,
                out ulong rawStartClock);
            _activeReactivePlayback = false;
            // PlayScheduled reports its start in raw clock units, which are converted here so that
            // StartDspTime matches the clock callers read.
            StartDspTime = _context.LogicalTimeForRawClock(rawStartClock);
        }
        /// <summary>
        /// This is a no-op after disposal. Exceptions are not rethrown; each one overwrites
        /// _fmodError, but only the first one per load is logged.
        /// </summary>
        public void Update()
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                _context.Update();
                if (_activeReactivePlayback)
                {
                    _reactivePlayback.Update();
                }
            }
            catch (Exception exception)
            {
                _fmodError = exception.Message;
                if (_runtimeErrorReported)
                {
                    return;
                }
                _runtimeErrorReported = true;
                UnityEngine.Debug.LogError(
                    "[ProjectQuint Audio] FMOD Core update failed: "
                    + _fmodError);
            }
        }
        /// <summary>
        /// Keysounds triggered while smooth playback is active are ignored.
        /// </summary>
        public void PlayKeySound(string soundId, int lane)
        {
            if (_activeReactivePlayback)
            {
                _reactivePlayback.PlayKeySound(soundId, lane);
            }
        }
        public void SetMasterVolume(float normalizedVolume)
        {
            ThrowIfDisposed();
            _context.SetMasterVolume(normalizedVolume);
        }
        /// <summary>
        /// Repeated calls do nothing. The audio is paused before the context clock, so the engine's
        /// Pause still measures song time against a running clock when deciding which scheduled
        /// voices lie in the future.
        /// </summary>
        public void Pause()
        {
            ThrowIfDisposed();
            if (_paused)
            {
                return;
            }
            if (_activeReactivePlayback)
            {
                _reactivePlayback.Pause();
            }
            else if (_channel.hasHandle())
            {
                FmodCoreAudioContext.Check(
                    _channel.setPaused(true),
                    "pause playback channel");
            }
            _context.PauseClock();
            _paused = true;
        }
        public void Resume()
        {
            ThrowIfDisposed();
            if (!_paused)
            {
                return;
            }
            // The clock resumes before the audio because the engine's Resume immediately
            // reschedules events using the context's current time.
            _context.ResumeClock();
            if (_activeReactivePlayback)
            {
                _reactivePlayback.Resume();
            }
            else if (_channel.hasHandle())
            {
                FmodCoreAudioContext.Check(
                    _channel.setPaused(false),
                    "resume playback channel");
            }
            _paused = false;
        }
        /// <summary>
        /// Leaves loaded sounds and the premix stream in place and only stops playback. A paused
        /// clock is resumed first so that the next BeginPlayback does not start against a frozen
        /// clock.
        /// </summary>
        public void Stop()
        {
            if (_disposed)
            {
                return;
            }
            if (_paused)
            {
                _context.ResumeClock();
                _paused = false;
            }
            _reactivePlayback.StopPlayback();
            _activeReactivePlayback = false;
            StopChannel();
            StartDspTime = 0.0;
        }
        /// <summary>
        /// Playback is stopped before the stream, bank and renderer are released, so no channel is
        /// left pointing at a sound that has been freed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            Stop();
            ReleaseSound();
            _reactivePlayback.Clear();
            _reactiveBank.Dispose();
            _premix.Dispose();
            _assets.Dispose();
            _chart = null;
            _disposed = true;
        }
        /// <summary>
        /// Returns the backend to its state before any Load. Load calls this only after
        /// ThrowIfDisposed, because the bank's Clear throws once the bank has been disposed.
        /// </summary>
        private void ResetLoadedResources()
        {
            Stop();
            ReleaseSound();
            _reactivePlayback.Clear();
            _reactiveBank.Clear();
            _premix.Clear();
            _assets.Clear();
            _chart = null;
            _premixedStreamBytes = 0L;
            _loadError = string.Empty;
            _fmodError = string.Empty;
            _runtimeErrorReported = false;
            _loadCompleted = false;
            _reactiveLoaded = false;
            _activeReactivePlayback = false;
        }
        /// <summary>
        /// Clearing the handle makes hasHandle false, which drops ScheduledSourceCount to zero in
        /// smooth mode. The result of stop is not checked.
        /// </summary>
        private void StopChannel()
        {
            if (!_channel.hasHandle())
            {
                return;
            }
            _channel.stop();
            _channel.clearHandle();
        }
        private void ReleaseSound()
        {
            if (!_sound.hasHandle())
            {
                return;
            }
            _sound.release();
            _sound.clearHandle();
            _premixedStreamBytes = 0L;
        }
        /// <summary>
        /// When Load failed, the stored load error becomes the exception message instead of the
        /// generic text.
        /// </summary>
        private void EnsureChartReady()
        {
            if (_chart == null || !_loadCompleted)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(_loadError)
                        ? "FMOD audio assets are not ready."
                        : _loadError);
            }
        }
        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(FmodCoreSongAudioBackend));
            }
        }
    }
}
