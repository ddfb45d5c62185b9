/*
 * Loads a chart's audio, prepares either reactive or premixed playback, and runs it on Unity
 * audio. It coordinates three parts: AudioAssetStore holds the loaded clips, PremixedSongRenderer
 * builds one mixed song clip, and SongAudioPlaybackEngine plays sources against an IAudioClock.
 * Load must finish first: PrepareReactivePlayback, PrepareSmoothPlaybackMix and BeginPlayback each
 * require a held chart and a Ready store, and throw otherwise. Loading again or calling
 * DisposeClips clears all three parts and leaves the object reusable, while Dispose releases them
 * permanently.
 */
using System;
using System.Collections;
using ProjectQuint.Core.Charts;
using UnityEngine;

namespace ProjectQuint.Audio
{
    public sealed class BmsAudioSystem : ProjectQuint.Audio.ISongAudioBackend
    {
        public const string UnityBackendId = "UNITY_AUDIO";

        private readonly ProjectQuint.Audio.AudioAssetStore _assets;
        private readonly ProjectQuint.Audio.PremixedSongRenderer _premix;
        private readonly ProjectQuint.Audio.SongAudioPlaybackEngine _playback;
        private PlayableChart _chart;
        private bool _disposed;

        internal const double SchedulingHorizon = 1.0d;
        internal const double LateEventDropThresholdSeconds = 0.100d;
        internal const int ScheduledSourceHeadroom = 8;

        public BmsAudioSystem(GameObject owner)
            : this(owner, ProjectQuint.Audio.UnityDspAudioClock.Shared)
        {
        }

        /// <summary>
        /// Both owner and clock must be non-null; the public constructor supplies the shared Unity
        /// DSP clock.
        /// </summary>
        internal BmsAudioSystem(GameObject owner, ProjectQuint.Audio.IAudioClock clock)
        {
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));
            Clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _assets = new ProjectQuint.Audio.AudioAssetStore(ProjectQuint.Audio.AudioAssetStore.DefaultDecodedPcmBudgetBytes);
            _premix = new ProjectQuint.Audio.PremixedSongRenderer(null);
            _playback = new ProjectQuint.Audio.SongAudioPlaybackEngine(owner, Clock);
        }

        public string BackendId => UnityBackendId;
        public ProjectQuint.Audio.IAudioClock Clock { get; }
        public double StartDspTime => _playback.StartDspTime;
        public int LoadedClipCount => _assets.LoadedClipCount;
        public int MissingClipCount => _assets.MissingClipCount;
        public int DecodeFailedClipCount => _assets.DecodeFailedClipCount;
        public int SilentPlaceholderCount => _assets.SilentPlaceholderCount;
        public int ScheduledSourceCount => _playback.ScheduledSourceCount;
        public int PendingScheduledEventCount => _playback.PendingScheduledEventCount;
        public int DroppedLateEventCount => _playback.DroppedLateEventCount;
        public bool SmoothMixReady => _premix.IsReady;
        public string SmoothMixError => _premix.Error;
        public bool SmoothMixCacheHit => _premix.CacheHit;
        public string SmoothMixCacheStatus => _premix.CacheStatus;
        public string LoadError => _assets.LoadError;
        public long EstimatedDecodedPcmBytes => _assets.EstimatedDecodedPcmBytes;
        public long EstimatedPremixedPcmBytes => _premix.EstimatedPcmBytes;
        /// <summary>
        /// checked makes an overflowing sum throw OverflowException instead of wrapping to a
        /// negative total.
        /// </summary>
        public long EstimatedTotalPcmBytes => checked(EstimatedDecodedPcmBytes + EstimatedPremixedPcmBytes);
        internal ProjectQuint.Audio.AudioAssetStoreState AssetState => _assets.State;
        internal ProjectQuint.Audio.PremixedSongState PremixState => _premix.State;

        /// <summary>
        /// Because this is an iterator, the null-chart and disposal checks run on the first
        /// MoveNext, not when Load is called. With reactive key sounds off, no clips are loaded
        /// here: the store is set up for a sequential mix, and progress reports 0 of 0 once.
        /// </summary>
        public IEnumerator Load(
            PlayableChart chart,
            Action<int, int, string> progress,
            Func<bool> cancellationRequested = null,
            bool reactiveKeySoundsEnabled = true)
        {
            if (chart == null)
                throw new ArgumentNullException(nameof(chart));
            ThrowIfDisposed();

            // Anything from a previous chart is stopped and cleared before the new chart is
            // recorded, even if this load is later cancelled.
            ResetLoadedResources();
            _chart = chart;
            if (!reactiveKeySoundsEnabled)
            {
                _assets.PrepareForSequentialMix();
                progress?.Invoke(0, 0, "Sequential smooth mix selected");
                yield break;
            }

            // When run as a Unity coroutine, the nested enumerator is stepped to completion. The
            // store's resulting state decides whether later prepare and playback calls succeed.
            yield return _assets.Load(chart, progress, cancellationRequested);
        }

        public void PrepareReactivePlayback(double leadSeconds = 0.35)
        {
            ThrowIfDisposed();
            EnsureAssetsReady();
            _playback.PrepareReactivePlayback(_chart, _assets, leadSeconds);
        }

        public IEnumerator PrepareSmoothPlaybackMix(
            Action<int, int, string> progress,
            Func<bool> cancellationRequested = null)
        {
            ThrowIfDisposed();
            EnsureAssetsReady();
            // The mix is requested as a Unity AudioClip with the automatic cache tier. As an
            // iterator, the readiness check runs on the first step.
            yield return _premix.Prepare(
                _chart,
                _assets,
                progress,
                cancellationRequested,
                ProjectQuint.Audio.PremixedSongOutput.UnityAudioClip,
                0,
                ProjectQuint.Audio.PremixedSongCacheTier.Automatic);
        }

        public void BeginPlayback(bool reactiveKeySoundsEnabled, double leadSeconds = 0.35)
        {
            ThrowIfDisposed();
            EnsureAssetsReady();
            // The premixed clip is passed together with the reactive flag; which of them is played
            // is left to the playback engine.
            _playback.BeginPlayback(_chart, _assets, _premix.Clip, reactiveKeySoundsEnabled, leadSeconds);
        }

        public void Update()
        {
            _playback.Update();
        }

        public void PlayKeySound(string soundId, int lane)
        {
            _playback.PlayKeySound(soundId, lane);
        }

        /// <summary>
        /// AudioListener.volume is global, so this scales all Unity audio, with the input clamped
        /// to 0–1.
        /// </summary>
        public void SetMasterVolume(float normalizedVolume)
        {
            AudioListener.volume = Mathf.Clamp01(normalizedVolume);
        }

        public void Pause()
        {
            ThrowIfDisposed();
            // Pause and Resume toggle Unity's global listener pause, which affects all Unity audio
            // rather than only this song.
            AudioListener.pause = true;
        }

        public void Resume()
        {
            ThrowIfDisposed();
            AudioListener.pause = false;
        }

        public void Stop()
        {
            _playback.Stop();
        }

        /// <summary>
        /// Releases loaded data but keeps the object usable for another Load; it does nothing after
        /// Dispose.
        /// </summary>
        public void DisposeClips()
        {
            if (_disposed)
                return;
            ResetLoadedResources();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Playback is stopped before the premix and assets are released.
            _playback.Stop();
            _premix.Dispose();
            _assets.Dispose();
            _playback.Dispose();
            _chart = null;
            _disposed = true;
        }

        internal static string ResolveReferencedAudioPath(string chartPath, string declaredPath)
        {
            return ProjectQuint.Audio.AudioAssetStore.ResolveReferencedAudioPath(chartPath, declaredPath);
        }

        internal static bool ShouldDropLateScheduledEvent(double scheduledDspTime, double currentDspTime)
        {
            return ProjectQuint.Audio.SongAudioPlaybackEngine.ShouldDropLateScheduledEvent(
                scheduledDspTime,
                currentDspTime);
        }

        private void ResetLoadedResources()
        {
            _playback.Stop();
            _premix.Clear();
            _assets.Clear();
            _chart = null;
        }

        /// <summary>
        /// Prefers the store's own load error as the exception message and otherwise reports the
        /// store state.
        /// </summary>
        private void EnsureAssetsReady()
        {
            if (_chart == null || _assets.State != ProjectQuint.Audio.AudioAssetStoreState.Ready)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(_assets.LoadError)
                    ? $"Audio assets are not ready (state: {_assets.State})."
                    : _assets.LoadError);
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(BmsAudioSystem));
        }
    }
}
