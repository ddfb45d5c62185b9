/*
 * Describes one output device in a list. Null ids become empty, blank names become "UNKNOWN
 * DEVICE", other names are trimmed, and negative sizes are clamped to zero.
 */
using System;

namespace ProjectQuint.Audio
{
    // Snapshot of one listed output device.
    public readonly struct AudioOutputDeviceInfo
    {
        public AudioOutputDeviceInfo(
            string persistentId,
            string name,
            int sampleRate,
            int channels,
            bool isSystemDefault = false)
        {
            PersistentId = persistentId ?? string.Empty;
            Name = string.IsNullOrWhiteSpace(name) ? "UNKNOWN DEVICE" : name.Trim();
            SampleRate = Math.Max(0, sampleRate);
            Channels = Math.Max(0, channels);
            IsSystemDefault = isSystemDefault;
        }

        public string PersistentId { get; }
        public string Name { get; }
        public int SampleRate { get; }
        public int Channels { get; }
        public bool IsSystemDefault { get; }

        public string DetailLabel
        {
            get
            {
                // The system-default entry always shows this label, whatever its rate.
                if (IsSystemDefault) return "FOLLOW macOS SYSTEM OUTPUT";
                // For example, 48,000 Hz stereo reads "48,000 Hz  //  2 CH", with grouping from
                // the current culture.
                return SampleRate <= 0 ?
                    "DEVICE FORMAT UNAVAILABLE" :
                    $"{SampleRate:N0} Hz  //  {Channels} CH";
            }
        }

        /// <summary>
        /// Built once with an empty id and zero format, so its detail label comes from the
        /// system-default branch.
        /// </summary>
        public static AudioOutputDeviceInfo SystemDefault { get; } =
            new AudioOutputDeviceInfo(string.Empty, "SYSTEM DEFAULT", 0, 0, true);
    }
}
