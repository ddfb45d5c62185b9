/*
 * Defines the contract a song audio backend presents to the game. A backend loads a chart's sounds
 * as a coroutine with progress reporting and optional cancellation, and prepares either reactive
 * or premixed playback. It then starts, pauses and stops playback, plays key sounds by lane, and
 * exposes load counts, premix cache status, PCM memory estimates and its clock for diagnostics. A
 * factory creates backends bound to a Unity GameObject. The internal enums name premix and
 * asset-store states, per-resource load outcomes, WAV inspection results, cache tiers and premix
 * outputs, and a separate interface abstracts Unity's audio output configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ProjectQuint.Core.Charts;
using UnityEngine;

namespace ProjectQuint.Audio
{
    /// <summary>
    /// Names the selectable backend implementations.
    /// </summary>
    public enum SongAudioBackendKind
    {
        Unity,
        FmodCore
    }

    public interface ISongAudioBackend : IDisposable
    {
        string BackendId { get; }
        IAudioClock Clock { get; }
        double StartDspTime { get; }
        int LoadedClipCount { get; }
        int MissingClipCount { get; }
        int DecodeFailedClipCount { get; }
        int SilentPlaceholderCount { get; }
        int ScheduledSourceCount { get; }
        int PendingScheduledEventCount { get; }
        int DroppedLateEventCount { get; }
        bool SmoothMixReady { get; }
        string SmoothMixError { get; }
        bool SmoothMixCacheHit { get; }
        string SmoothMixCacheStatus { get; }
        string LoadError { get; }
        long EstimatedDecodedPcmBytes { get; }
        long EstimatedPremixedPcmBytes { get; }
        long EstimatedTotalPcmBytes { get; }
        /// <summary>
        /// Returns an enumerator that the caller steps coroutine-style; cancellationRequested may
        /// be null, and reactiveKeySoundsEnabled defaults to true.
        /// </summary>
        IEnumerator Load(
            PlayableChart chart,
            Action<int, int, string> progress,
            Func<bool> cancellationRequested = null,
            bool reactiveKeySoundsEnabled = true);
        void PrepareReactivePlayback(double leadSeconds = 0.35);
        /// <summary>
        /// Also enumerator-based, with the same progress and cancellation callback shapes as Load.
        /// </summary>
        IEnumerator PrepareSmoothPlaybackMix(
            Action<int, int, string> progress,
            Func<bool> cancellationRequested = null);
        /// <summary>
        /// leadSeconds defaults to 0.35, the same default as PrepareReactivePlayback.
        /// </summary>
        void BeginPlayback(bool reactiveKeySoundsEnabled, double leadSeconds = 0.35);
        void Update();
        void PlayKeySound(string soundId, int lane);
        void SetMasterVolume(float normalizedVolume);
        void Pause();
        void Resume();
        void Stop();
    }

    public interface ISongAudioBackendFactory
    {
        string BackendId { get; }
        IAudioClock Clock { get; }
        AudioOutputConfigurationSnapshot OutputConfiguration { get; }
        ISongAudioBackend Create(GameObject resourceOwner);
    }

    internal enum PremixedSongState
    {
        Empty,
        Preparing,
        Ready,
        Cancelled,
        Failed,
        Disposed
    }

    internal enum AudioAssetStoreState
    {
        Empty,
        Loading,
        Ready,
        Cancelled,
        Failed,
        Disposed
    }

    internal enum AudioResourceLoadStatus
    {
        Loaded,
        SilentPlaceholder,
        Missing,
        DecodeFailed,
        TooLarge,
        Cancelled
    }

    /// <summary>
    /// Result kinds of WaveAudioDecoder.InspectContainer: SilentPlaceholder marks a well-formed WAV
    /// whose data chunks are all empty, and Invalid covers every structural failure.
    /// </summary>
    internal enum WaveContainerStatus
    {
        AudioData,
        SilentPlaceholder,
        Invalid
    }

    internal enum PremixedSongCacheTier
    {
        Automatic,
        Pinned
    }

    internal enum PremixedSongOutput
    {
        UnityAudioClip,
        FmodStreamFile
    }

    /// <summary>
    /// Abstracts Unity's audio configuration calls: read the current configuration and DSP buffer
    /// size, apply a new configuration, and be notified through the event when the configuration
    /// changes.
    /// </summary>
    internal interface IAudioConfigurationBackend : IDisposable
    {
        UnityEngine.AudioConfiguration GetConfiguration();
        void GetDspBufferSize(out int bufferLength, out int bufferCount);
        bool Reset(UnityEngine.AudioConfiguration configuration);
        event Action<bool> ConfigurationChanged;
    }
}
