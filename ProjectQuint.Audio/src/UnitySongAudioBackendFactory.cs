/*
 * Supplies Unity's built-in audio as a song backend. The clock reads Unity's DSP time and output
 * rate. The factory reports the current DSP buffer settings and builds a BmsAudioSystem bound to
 * that clock.
 */
using UnityEngine;

namespace ProjectQuint.Audio
{
    public sealed class UnityDspAudioClock : IAudioClock
    {
        /// <summary>
        /// The private constructor leaves this single instance as the only one, so every backend
        /// the factory creates shares the same clock.
        /// </summary>
        public static UnityDspAudioClock Shared { get; } = new UnityDspAudioClock();
        private UnityDspAudioClock() { }

        public string ClockId => "UNITY_DSP";
        public double CurrentTime => AudioSettings.dspTime;
        public int OutputSampleRate => AudioSettings.outputSampleRate;
    }

    public sealed class UnitySongAudioBackendFactory : ISongAudioBackendFactory
    {
        public string BackendId => "UNITY_AUDIO";
        public IAudioClock Clock => UnityDspAudioClock.Shared;

        public AudioOutputConfigurationSnapshot OutputConfiguration
        {
            get
            {
                // Reads the buffer settings on each access, so the snapshot reflects whatever
                // Unity has applied at that moment.
                AudioSettings.GetDSPBufferSize(out int bufferLength, out int bufferCount);
                return new AudioOutputConfigurationSnapshot(
                    BackendId,
                    "UNITY AUDIO",
                    "SYSTEM DEFAULT",
                    bufferLength,
                    bufferCount,
                    AudioSettings.outputSampleRate);
            }
        }

        public ISongAudioBackend Create(GameObject resourceOwner)
            => new BmsAudioSystem(resourceOwner, Clock);
    }

}
