/*
 * Tracks the audio mixer's DSP buffer setup and lets a caller request a new buffer size by
 * profile. AudioDspBufferController reads the device state through an IAudioConfigurationBackend,
 * which by default is the Unity backend that forwards AudioSettings' change event. It keeps that
 * state as an immutable AudioDspConfigurationSnapshot and refreshes it on change events, on
 * request, and after each apply attempt. TryApply returns early when the device already runs the
 * requested size; otherwise a caller-supplied callback must release song resources before the
 * device is reset, and failures are reported through LastError and a false result rather than
 * exceptions.
 */
using System;
using ProjectQuint.Settings;
using UnityEngine;

namespace ProjectQuint.Audio
{
    /// <summary>
    /// One reading of the mixer state alongside what was requested; the constructor clamps
    /// RequestedBufferSamples to at least 1 and the other counts to at least 0.
    /// </summary>
    internal readonly struct AudioDspConfigurationSnapshot
    {
        public AudioDspConfigurationSnapshot(
            AudioDspBufferProfile requestedProfile,
            int requestedBufferSamples,
            int bufferLength,
            int bufferCount,
            int sampleRate)
        {
            RequestedProfile = requestedProfile;
            RequestedBufferSamples = Math.Max(1, requestedBufferSamples);
            BufferLength = Math.Max(0, bufferLength);
            BufferCount = Math.Max(0, bufferCount);
            SampleRate = Math.Max(0, sampleRate);
        }

        public AudioDspBufferProfile RequestedProfile { get; }
        public int RequestedBufferSamples { get; }
        public int BufferLength { get; }
        public int BufferCount { get; }
        public int SampleRate { get; }
        /// <summary>
        /// A zero buffer length, meaning no usable reading, can never match because the request is
        /// clamped to at least 1.
        /// </summary>
        public bool IsExactBufferMatch => BufferLength == RequestedBufferSamples;
        public double EstimatedMixerLatencyMilliseconds =>
            CalculateMixerLatencyMilliseconds(BufferLength, BufferCount, SampleRate);

        public string AppliedLabel
        {
            get
            {
                // Any zero component means the backend gave nothing usable, so no latency figure
                // is shown.
                if (BufferLength <= 0 || BufferCount <= 0 || SampleRate <= 0)
                    return "APPLIED CONFIGURATION UNAVAILABLE";
                return $"APPLIED {BufferLength} x {BufferCount} @ {SampleRate} Hz  //  EST {EstimatedMixerLatencyMilliseconds:0.0} ms";
            }
        }

        /// <summary>
        /// Counts every queued buffer: length × count samples turned into milliseconds. For
        /// example, 256 × 4 at 48000 Hz gives 1024000 / 48000 ≈ 21.3 ms. Non-positive inputs return
        /// 0 instead of dividing by zero.
        /// </summary>
        public static double CalculateMixerLatencyMilliseconds(int bufferLength, int bufferCount, int sampleRate)
        {
            if (bufferLength <= 0 || bufferCount <= 0 || sampleRate <= 0)
                return 0d;
            // The first operand is cast to double before multiplying, so a large length × count
            // cannot overflow int.
            return ((double)bufferLength * bufferCount * 1000d) / sampleRate;
        }
    }

    /// <summary>
    /// Adapter over Unity's static AudioSettings. It subscribes to the global change event in its
    /// constructor, so Dispose must run to detach it.
    /// </summary>
    internal sealed class UnityAudioConfigurationBackend : IAudioConfigurationBackend
    {
        public UnityAudioConfigurationBackend()
        {
            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
        }

        public event Action<bool> ConfigurationChanged;

        public AudioConfiguration GetConfiguration() => AudioSettings.GetConfiguration();

        public void GetDspBufferSize(out int bufferLength, out int bufferCount) =>
            AudioSettings.GetDSPBufferSize(out bufferLength, out bufferCount);

        public bool Reset(AudioConfiguration configuration) => AudioSettings.Reset(configuration);

        public void Dispose()
        {
            AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
        }

        private void OnAudioConfigurationChanged(bool deviceWasChanged)
        {
            ConfigurationChanged?.Invoke(deviceWasChanged);
        }
    }

    internal sealed class AudioDspBufferController : IDisposable
    {
        private readonly IAudioConfigurationBackend _backend;
        /// <summary>
        /// Latched by device-change events and cleared only by ConsumeExternalDeviceChange, so
        /// several changes before a consume collapse into one true result.
        /// </summary>
        private bool _externalDeviceChangePending;
        private bool _disposed;

        public AudioDspBufferController(
            AudioDspBufferProfile requestedProfile,
            IAudioConfigurationBackend backend = null)
        {
            // An undefined profile value falls back to Safe instead of throwing.
            RequestedProfile = Enum.IsDefined(typeof(AudioDspBufferProfile), requestedProfile)
                ? requestedProfile
                : AudioDspBufferProfile.Safe;
            // Dispose disposes whichever backend is held, whether it was supplied by the caller or
            // created here.
            _backend = backend ?? new UnityAudioConfigurationBackend();
            _backend.ConfigurationChanged += OnConfigurationChanged;
            Snapshot = CaptureSnapshot();
        }

        public AudioDspBufferProfile RequestedProfile { get; private set; }
        public AudioDspConfigurationSnapshot Snapshot { get; private set; }
        public bool IsResetting { get; private set; }
        public string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// Maps the profile to a sample count and compares it with a fresh reading. A match only
        /// updates the profile. Otherwise the callback runs, then the device is reset with the new
        /// buffer size. Each exit sets the out snapshot and LastError to match the result.
        /// </summary>
        public bool TryApply(
            AudioDspBufferProfile profile,
            Func<bool> prepareForReset,
            out AudioDspConfigurationSnapshot snapshot)
        {
            ThrowIfDisposed();
            profile = Enum.IsDefined(typeof(AudioDspBufferProfile), profile)
                ? profile
                : AudioDspBufferProfile.Safe;
            int requested = GameSettings.RequestedDspBufferSamples(profile);
            // Reads fresh values so the match check does not rely on a stale snapshot.
            RefreshSnapshot();
            if (Snapshot.BufferLength == requested)
            {
                RequestedProfile = profile;
                // Captured again after RequestedProfile changes, because the snapshot carries the
                // requested profile and sample count even when the device length is unchanged.
                Snapshot = CaptureSnapshot();
                LastError = string.Empty;
                snapshot = Snapshot;
                return true;
            }

            if (prepareForReset == null)
            {
                LastError = "Audio reset preparation callback is missing.";
                snapshot = Snapshot;
                return false;
            }

            // While this flag is set, change events do not refresh the snapshot. Each exit path
            // refreshes it explicitly, and the finally block clears the flag however the method
            // leaves.
            IsResetting = true;
            try
            {
                if (!prepareForReset())
                {
                    LastError = "Audio reset was blocked because song resources are still active.";
                    snapshot = Snapshot;
                    return false;
                }

                AudioConfiguration configuration = _backend.GetConfiguration();
                // Only the buffer size is altered; every other field of the current configuration
                // is passed back as read.
                configuration.dspBufferSize = requested;
                if (!_backend.Reset(configuration))
                {
                    LastError = $"The audio device rejected the {requested}-sample DSP buffer request.";
                    RefreshSnapshot();
                    snapshot = Snapshot;
                    return false;
                }

                // The profile is updated only on success, so after a failure snapshots still
                // compare against the previous request.
                RequestedProfile = profile;
                RefreshSnapshot();
                LastError = string.Empty;
                snapshot = Snapshot;
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions from the callback, GetConfiguration or Reset all become LastError and
                // a false result.
                LastError = $"Audio reset failed: {exception.Message}";
                RefreshSnapshot();
                snapshot = Snapshot;
                return false;
            }
            finally
            {
                IsResetting = false;
            }
        }

        /// <summary>
        /// Reports each latched device change once and refreshes the snapshot only in that case.
        /// </summary>
        public bool ConsumeExternalDeviceChange()
        {
            bool changed = _externalDeviceChangePending;
            _externalDeviceChangePending = false;
            if (changed)
                RefreshSnapshot();
            return changed;
        }

        public void RefreshSnapshot()
        {
            Snapshot = CaptureSnapshot();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _backend.ConfigurationChanged -= OnConfigurationChanged;
            _backend.Dispose();
            _disposed = true;
        }

        /// <summary>
        /// The sample rate comes from the configuration, while length and count come from
        /// GetDspBufferSize. The requested figures follow the current RequestedProfile.
        /// </summary>
        private AudioDspConfigurationSnapshot CaptureSnapshot()
        {
            var configuration = _backend.GetConfiguration();
            _backend.GetDspBufferSize(out int bufferLength, out int bufferCount);
            return new AudioDspConfigurationSnapshot(
                RequestedProfile,
                GameSettings.RequestedDspBufferSamples(RequestedProfile),
                bufferLength,
                bufferCount,
                configuration.sampleRate);
        }

        /// <summary>
        /// The pending flag is latched even during a reset; only the snapshot refresh is deferred
        /// while IsResetting holds.
        /// </summary>
        private void OnConfigurationChanged(bool deviceWasChanged)
        {
            if (deviceWasChanged)
                _externalDeviceChangePending = true;
            if (!IsResetting)
                RefreshSnapshot();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(AudioDspBufferController));
        }
    }
}
