/*
 * Holds the output settings a play session actually opened, with null strings stored as empty and
 * negative sizes clamped to zero. It derives a latency estimate and a one-line label from them,
 * and a zero buffer length, buffer count or sample rate turns both into their unavailable forms.
 */
using System;

namespace ProjectQuint.Audio
{
    // Immutable user-facing account of the output actually opened by a play session.
    public readonly struct AudioOutputConfigurationSnapshot
    {
        public AudioOutputConfigurationSnapshot(
            string backendId,
            string outputType,
            string deviceName,
            int bufferLength,
            int bufferCount,
            int sampleRate,
            string devicePersistentId = "")
        {
            BackendId = backendId ?? string.Empty;
            OutputType = outputType ?? string.Empty;
            DeviceName = deviceName ?? string.Empty;
            DevicePersistentId = devicePersistentId ?? string.Empty;
            BufferLength = Math.Max(0, bufferLength);
            BufferCount = Math.Max(0, bufferCount);
            SampleRate = Math.Max(0, sampleRate);
        }

        public string BackendId { get; }
        public string OutputType { get; }
        public string DeviceName { get; }
        public string DevicePersistentId { get; }
        public int BufferLength { get; }
        public int BufferCount { get; }
        public int SampleRate { get; }

        /// <summary>
        /// Latency is the whole DSP queue, length × count × 1000 / rate; 256 × 4 buffers at 48,000
        /// Hz gives about 21.3 ms, and 0 is returned when any field is zero.
        /// </summary>
        public double EstimatedMixerLatencyMilliseconds
        {
            get
            {
                if (BufferLength <= 0 || BufferCount <= 0 || SampleRate <= 0) return 0d;
                return (double)BufferLength * BufferCount * 1000d / SampleRate;
            }
        }

        public string AppliedLabel
        {
            get
            {
                // Any zero field means the output could not report its settings, so only the
                // backend id is shown.
                if (BufferLength <= 0 || BufferCount <= 0 || SampleRate <= 0)
                    return $"{BackendId}  //  APPLIED CONFIGURATION UNAVAILABLE";
                return $"{BackendId}  //  {OutputType}  //  {DeviceName}  //  " +
                       $"{BufferLength} x {BufferCount} @ {SampleRate} Hz  //  " +
                       $"EST {EstimatedMixerLatencyMilliseconds:0.0} ms";
            }
        }
    }
}
