/*
 * Builds song audio backends that share one FMOD Core context created with the factory, and
 * exposes that context's clock, output configuration and device details. The public constructor
 * uses real output with an optional preferred device; the internal one can select FMOD's
 * non-realtime no-sound output with no device preference. Disposing the factory disposes the
 * shared context, after which Create and RefreshOutputDevices throw.
 */
using System;
using UnityEngine;

namespace ProjectQuint.Audio
{
    /// <summary>
    /// Creates FMOD Core song audio backends. The factory owns the shared
    /// FMOD context.
    /// </summary>
    public sealed class FmodCoreSongAudioBackendFactory :
        ISongAudioBackendFactory,
        IDisposable
    {
        public const string FmodBackendId = "FMOD_CORE";

        private readonly FmodCoreAudioContext _context;
        private bool _disposed;

        /// <param name="dspBufferLength">
        /// FMOD DSP buffer length in samples; zero keeps the FMOD default.
        /// </param>
        public FmodCoreSongAudioBackendFactory(
            uint dspBufferLength = 0,
            string preferredOutputDeviceId = "")
            : this(dspBufferLength, false, preferredOutputDeviceId)
        {
        }

        /// <summary>
        /// Allows no-sound non-realtime output and always passes an empty device preference.
        /// </summary>
        internal FmodCoreSongAudioBackendFactory(uint dspBufferLength, bool noSoundNrt)
        {
            _context = new FmodCoreAudioContext(dspBufferLength, noSoundNrt, "");
        }

        private FmodCoreSongAudioBackendFactory(
            uint dspBufferLength,
            bool noSoundNrt,
            string preferredOutputDeviceId)
        {
            _context = new FmodCoreAudioContext(
                dspBufferLength, noSoundNrt, preferredOutputDeviceId);
        }

        public string BackendId => FmodBackendId;
        /// <summary>
        /// The context itself is the clock, so CurrentTime reflects pauses made through the
        /// context.
        /// </summary>
        public IAudioClock Clock => _context;
        public AudioOutputConfigurationSnapshot OutputConfiguration =>
            _context.OutputConfiguration;
        public System.Collections.Generic.IReadOnlyList<AudioOutputDeviceInfo>
            OutputDevices => _context.OutputDevices;
        public string SelectedOutputDeviceId => _context.SelectedOutputDeviceId;
        public string ActiveOutputDeviceId => _context.ActiveOutputDeviceId;
        public string ActiveOutputDeviceName => _context.ActiveOutputDeviceName;
        public bool DeviceSelectionFallback => _context.DeviceSelectionFallback;

        internal FmodAudioSyncMetronome CreateAudioSyncMetronome(float volume)
        {
            return new FmodAudioSyncMetronome(_context, volume);
        }

        /// <summary>
        /// Needs calling regularly so FMOD is pumped and device or underrun events are logged; it
        /// has no disposed check of its own.
        /// </summary>
        internal void UpdateAudioSystem()
        {
            _context.Update();
        }

        public void RefreshOutputDevices()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FmodCoreSongAudioBackendFactory));
            _context.RefreshOutputDevices();
        }

        /// <summary>
        /// resourceOwner is only checked for null and is not passed on; every backend receives the
        /// same shared context.
        /// </summary>
        public ISongAudioBackend Create(GameObject resourceOwner)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FmodCoreSongAudioBackendFactory));
            if (resourceOwner == null)
                throw new ArgumentNullException(nameof(resourceOwner));

            return new FmodCoreSongAudioBackend(_context, null);
        }

        /// <summary>
        /// Idempotent; backends created earlier still hold the shared context, which is disposed
        /// here.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _context.Dispose();
        }
    }
}
