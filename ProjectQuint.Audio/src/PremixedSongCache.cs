/*
 * Value types describing a premixed song file in the cache and the overall state of the cache.
 * PremixedSongCacheEntry points at an encoded file together with its audio format, and IsValid
 * checks both those fields and that the file still exists. The snapshot totals the automatic and
 * pinned tiers and formats them into a display label. The read result pairs a hit flag with an
 * entry and a status text.
 */
using System;
using System.IO;
using UnityEngine;

namespace ProjectQuint.Audio
{
    internal readonly struct PremixedSongCacheEntry
    {
        public PremixedSongCacheEntry(
            string path,
            int sampleRate,
            int channels,
            long frameCount,
            long encodedBytes,
            PremixedSongCacheTier tier)
        {
            // A null path becomes empty, so such an entry is never valid.
            Path = path ?? string.Empty;
            SampleRate = sampleRate;
            Channels = channels;
            FrameCount = frameCount;
            // A negative byte count is clamped to zero.
            EncodedBytes = Math.Max(0L, encodedBytes);
            Tier = tier;
        }
        public string Path { get; }
        public int SampleRate { get; }
        public int Channels { get; }
        public long FrameCount { get; }
        public long EncodedBytes { get; }
        public PremixedSongCacheTier Tier { get; }
        /// <summary>
        /// Each read of this property checks the filesystem, so a file deleted after the entry was
        /// made turns it invalid.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(Path)
            && File.Exists(Path)
            && SampleRate > 0
            && Channels > 0
            && FrameCount > 0L;
    }
    internal readonly struct PremixedSongCacheSnapshot
    {
        public PremixedSongCacheSnapshot(
            int automaticEntryCount,
            long automaticBytes,
            long automaticMaximumBytes,
            int pinnedEntryCount,
            long pinnedBytes)
        {
            AutomaticEntryCount = Math.Max(0, automaticEntryCount);
            AutomaticBytes = Math.Max(0L, automaticBytes);
            // Only the automatic tier has a limit. Pinned bytes are outside it, so TotalBytes can
            // exceed MaximumBytes.
            AutomaticMaximumBytes = Math.Max(
                1L,
                automaticMaximumBytes);
            PinnedEntryCount = Math.Max(0, pinnedEntryCount);
            PinnedBytes = Math.Max(0L, pinnedBytes);
        }
        public int AutomaticEntryCount { get; }
        public long AutomaticBytes { get; }
        public long AutomaticMaximumBytes { get; }
        public int PinnedEntryCount { get; }
        public long PinnedBytes { get; }
        public int EntryCount =>
            AutomaticEntryCount + PinnedEntryCount;
        public long TotalBytes => AutomaticBytes + PinnedBytes;
        public long MaximumBytes => AutomaticMaximumBytes;
        /// <summary>
        /// Example: "AUTO 3  250.0 MiB / 2.00 GiB  //  PINNED 1  40.0 MiB" for three automatic
        /// entries using 250 MiB of a 2 GiB limit and one pinned 40 MiB entry.
        /// </summary>
        public string Label =>
            "AUTO "
            + $"{AutomaticEntryCount:N0}  "
            + $"{FormatBytes(AutomaticBytes)} / "
            + $"{FormatBytes(AutomaticMaximumBytes)}"
            + $"  //  PINNED {PinnedEntryCount:N0}  "
            + FormatBytes(PinnedBytes);
        /// <summary>
        /// Below 1 GiB the value is shown in MiB with one decimal, and from 1 GiB up in GiB with
        /// two decimals; for example, 1536 MiB shows as "1.50 GiB".
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            if (bytes < 1024L * 1024L * 1024L)
            {
                double mib = bytes / (1024.0 * 1024.0);
                return mib.ToString("0.0")
                    + " MiB";
            }
            double gib = bytes / (1024.0 * 1024.0 * 1024.0);
            return gib.ToString("0.00")
                + " GiB";
        }
    }
    internal readonly struct PremixedSongCacheReadResult
    {
        public PremixedSongCacheReadResult(
            bool hit,
            PremixedSongCacheEntry entry,
            string status)
        {
            Hit = hit;
            Entry = entry;
            // A null status becomes empty, so callers can display it without a null check.
            Status = status ?? string.Empty;
        }
        public bool Hit { get; }
        public PremixedSongCacheEntry Entry { get; }
        public string Status { get; }
    }
}
