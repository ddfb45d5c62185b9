using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ProjectQuint.Core.Charts;
using ProjectQuint.Persistence;

namespace ProjectQuint.Audio
{
    internal readonly struct PremixedSongCacheWriteResult
    {
        public PremixedSongCacheWriteResult(
            bool success,
            PremixedSongCacheEntry entry,
            string status)
        {
            Success = success;
            Entry = entry;
            Status = status ?? string.Empty;
        }
        public bool Success { get; }
        public PremixedSongCacheEntry Entry { get; }
        public string Status { get; }
    }

    /// <summary>
    /// Premixed songs stored on disk as FLAC files named by their content key. The automatic tier
    /// (PersistencePaths.PremixCache) is kept under its maximum size by dropping the least recently
    /// used files; the pinned tier (PersistencePaths.PinnedPremixCache) has no limit and is only
    /// changed by the pinned pack service.
    /// </summary>
    internal sealed class PremixedSongCache
    {
        /// <summary>
        /// 4 GiB, which holds a few hundred songs of 48 kHz stereo.
        /// </summary>
        internal const long DefaultAutomaticMaximumBytes = 4L * 1024L * 1024L * 1024L;
        internal const string FileExtension = ".flac";
        /// <summary>
        /// Part of every key, so files from another mixer or encoder revision are never read back.
        /// </summary>
        private const string KeyFormatVersion = "projectquint-premix-v1";

        private readonly string _automaticRoot;
        private readonly string _pinnedRoot;
        private readonly object _gate = new object();

        public static PremixedSongCache Shared { get; } = new PremixedSongCache();

        /// <summary>
        /// Null roots follow PersistencePaths at each call, so the folders move with the data root.
        /// </summary>
        public PremixedSongCache(
            string automaticRoot = null,
            string pinnedRoot = null,
            long automaticMaximumBytes = DefaultAutomaticMaximumBytes)
        {
            if (automaticMaximumBytes <= 0L)
                throw new ArgumentOutOfRangeException(nameof(automaticMaximumBytes));
            _automaticRoot = automaticRoot;
            _pinnedRoot = pinnedRoot;
            AutomaticMaximumBytes = automaticMaximumBytes;
        }

        public long AutomaticMaximumBytes { get; }
        internal string AutomaticRoot => _automaticRoot ?? PersistencePaths.PremixCache;
        internal string PinnedRoot => _pinnedRoot ?? PersistencePaths.PinnedPremixCache;

        /// <summary>
        /// SHA-256 over the output rate, the chart length, every scheduled sound (time and id) and
        /// the bytes of each sound file they use. Lanes and titles are left out, so lane options
        /// and library overrides share one premix.
        /// </summary>
        public string BuildKey(PlayableChart chart, int sampleRate, CancellationToken cancellationToken)
        {
            if (chart == null) throw new ArgumentNullException(nameof(chart));
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            cancellationToken.ThrowIfCancellationRequested();

            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                AppendText(hash, KeyFormatVersion);
                AppendText(hash, sampleRate.ToString(CultureInfo.InvariantCulture));
                AppendText(hash, SmoothAudioMixer.OutputChannels.ToString(CultureInfo.InvariantCulture));
                AppendText(hash, chart.Duration.ToString("R", CultureInfo.InvariantCulture));

                List<ScheduledAudioEvent> timeline = AudioPlaybackTimeline.Build(chart, false);
                var soundIds = new SortedSet<string>(StringComparer.Ordinal);
                for (int index = 0; index < timeline.Count; index++)
                {
                    if ((index & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                    ScheduledAudioEvent item = timeline[index];
                    soundIds.Add(item.SoundId);
                }
                // Events are hashed in a fixed order, because Sort leaves equal times in any order.
                foreach (ScheduledAudioEvent item in timeline
                             .OrderBy(value => value.Time)
                             .ThenBy(value => value.SoundId, StringComparer.Ordinal))
                {
                    AppendText(hash, item.Time.ToString("R", CultureInfo.InvariantCulture));
                    AppendText(hash, item.SoundId);
                }

                byte[] buffer = new byte[81920];
                foreach (string soundId in soundIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    AppendText(hash, "sound");
                    AppendText(hash, soundId);
                    string path = string.Empty;
                    if (chart.AudioResources.TryGetValue(soundId, out string declaredPath))
                        path = AudioAssetStore.ResolveReferencedAudioPath(chart.Metadata.SourcePath, declaredPath);
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        AppendText(hash, "missing");
                        continue;
                    }
                    AppendText(hash, Path.GetExtension(path).ToLowerInvariant());
                    AppendText(hash, HashFile(path, buffer, cancellationToken));
                }
                return ToHex(hash.GetHashAndReset());
            }
        }

        /// <summary>
        /// Looks in the pinned tier first, then in the automatic one. Status is "MISS" when neither
        /// holds the key; any other status without a hit names why a stored file was not used.
        /// </summary>
        public PremixedSongCacheReadResult TryRead(string key, int sampleRate, CancellationToken cancellationToken)
        {
            ValidateKey(key);
            cancellationToken.ThrowIfCancellationRequested();
            foreach (PremixedSongCacheTier tier in new[] { PremixedSongCacheTier.Pinned, PremixedSongCacheTier.Automatic })
            {
                string path = PathFor(key, tier);
                if (!File.Exists(path)) continue;
                if (!PremixedSongFlacCodec.TryReadInfo(path, out PremixedSongFlacInfo info, out string error))
                {
                    // An unreadable automatic file is dropped so it is written again; a pinned one
                    // is left for its pack's status to report.
                    if (tier == PremixedSongCacheTier.Automatic) TryDelete(path);
                    return new PremixedSongCacheReadResult(false, default(PremixedSongCacheEntry),
                        "CORRUPT " + TierLabel(tier) + " // " + error);
                }
                if (info.SampleRate != sampleRate || info.Channels != SmoothAudioMixer.OutputChannels)
                {
                    return new PremixedSongCacheReadResult(false, default(PremixedSongCacheEntry),
                        string.Format(CultureInfo.InvariantCulture, "FORMAT MISMATCH {0} // {1} Hz x {2}",
                            TierLabel(tier), info.SampleRate, info.Channels));
                }
                // The write time doubles as the last use, which is what the automatic limit drops by.
                if (tier == PremixedSongCacheTier.Automatic) Touch(path);
                long bytes = new FileInfo(path).Length;
                var entry = new PremixedSongCacheEntry(path, info.SampleRate, info.Channels, info.FrameCount,
                    bytes, tier);
                return new PremixedSongCacheReadResult(true, entry, "HIT " + TierLabel(tier));
            }
            return new PremixedSongCacheReadResult(false, default(PremixedSongCacheEntry), "MISS");
        }

        /// <summary>
        /// Encodes the mix to a temporary file and moves it into place, so a cancelled or failed
        /// write never leaves a partial entry under the key.
        /// </summary>
        public PremixedSongCacheWriteResult Write(
            string key,
            SmoothAudioMixResult mix,
            PremixedSongCacheTier tier,
            CancellationToken cancellationToken)
        {
            ValidateKey(key);
            if (mix.Samples == null || mix.FrameCount <= 0)
                return new PremixedSongCacheWriteResult(false, default(PremixedSongCacheEntry),
                    "STORE FAILED // the mix holds no samples");
            cancellationToken.ThrowIfCancellationRequested();

            string root = RootFor(tier);
            Directory.CreateDirectory(root);
            string path = PathFor(key, tier);
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite,
                           FileShare.None))
                {
                    PremixedSongFlacCodec.Write(stream, mix.Samples, mix.Channels, mix.SampleRate,
                        cancellationToken);
                }
                cancellationToken.ThrowIfCancellationRequested();
                lock (_gate)
                {
                    File.Move(temporaryPath, path, true);
                }
            }
            catch
            {
                TryDelete(temporaryPath);
                throw;
            }

            long bytes = new FileInfo(path).Length;
            var entry = new PremixedSongCacheEntry(path, mix.SampleRate, mix.Channels, mix.FrameCount, bytes, tier);
            string status = "STORED " + TierLabel(tier) + " // " + PremixedSongCacheSnapshot.FormatBytes(bytes);
            if (tier == PremixedSongCacheTier.Automatic)
            {
                int evicted = TrimAutomatic(path);
                if (evicted > 0)
                    status += string.Format(CultureInfo.InvariantCulture, " // EVICTED {0}", evicted);
            }
            return new PremixedSongCacheWriteResult(true, entry, status);
        }

        /// <summary>
        /// Deletes every automatic entry; the pinned tier is kept.
        /// </summary>
        public void Clear()
        {
            lock (_gate)
            {
                string root = AutomaticRoot;
                if (!Directory.Exists(root)) return;
                foreach (string file in Directory.EnumerateFiles(root))
                    File.Delete(file);
            }
        }

        public PremixedSongCacheSnapshot GetSnapshot()
        {
            lock (_gate)
            {
                List<FileInfo> automatic = ListEntries(AutomaticRoot);
                List<FileInfo> pinned = ListEntries(PinnedRoot);
                return new PremixedSongCacheSnapshot(
                    automatic.Count,
                    automatic.Sum(file => file.Length),
                    AutomaticMaximumBytes,
                    pinned.Count,
                    pinned.Sum(file => file.Length));
            }
        }

        internal bool Contains(string key, PremixedSongCacheTier tier)
        {
            return File.Exists(PathFor(key, tier));
        }

        /// <summary>
        /// Size of the stored file in the given tier, or -1 when it is absent.
        /// </summary>
        internal long GetStoredBytes(string key, PremixedSongCacheTier tier)
        {
            var file = new FileInfo(PathFor(key, tier));
            return file.Exists ? file.Length : -1L;
        }

        /// <summary>
        /// Moves an automatic entry into the pinned tier, so pinning a song already played costs no
        /// new render and no second copy.
        /// </summary>
        internal bool TryPromoteToPinned(string key)
        {
            ValidateKey(key);
            lock (_gate)
            {
                string source = PathFor(key, PremixedSongCacheTier.Automatic);
                if (!File.Exists(source)) return false;
                if (!PremixedSongFlacCodec.TryReadInfo(source, out _, out _)) return false;
                Directory.CreateDirectory(PinnedRoot);
                File.Move(source, PathFor(key, PremixedSongCacheTier.Pinned), true);
                return true;
            }
        }

        internal bool DeletePinned(string key)
        {
            ValidateKey(key);
            lock (_gate)
            {
                string path = PathFor(key, PremixedSongCacheTier.Pinned);
                if (!File.Exists(path)) return false;
                File.Delete(path);
                return true;
            }
        }

        internal IReadOnlyList<string> ListPinnedKeys()
        {
            lock (_gate)
            {
                return ListEntries(PinnedRoot)
                    .Select(file => Path.GetFileNameWithoutExtension(file.Name))
                    .ToList();
            }
        }

        internal string PathFor(string key, PremixedSongCacheTier tier)
        {
            return Path.Combine(RootFor(tier), key + FileExtension);
        }

        private string RootFor(PremixedSongCacheTier tier)
        {
            return tier == PremixedSongCacheTier.Pinned ? PinnedRoot : AutomaticRoot;
        }

        /// <summary>
        /// Drops the least recently used automatic files until the tier fits its maximum. The file
        /// just written is kept even when it alone is larger, because the caller is about to play it.
        /// </summary>
        private int TrimAutomatic(string keepPath)
        {
            lock (_gate)
            {
                List<FileInfo> files = ListEntries(AutomaticRoot);
                long total = files.Sum(file => file.Length);
                int evicted = 0;
                foreach (FileInfo file in files.OrderBy(item => item.LastWriteTimeUtc))
                {
                    if (total <= AutomaticMaximumBytes) break;
                    if (string.Equals(file.FullName, Path.GetFullPath(keepPath), StringComparison.Ordinal)) continue;
                    if (!TryDelete(file.FullName)) continue;
                    total -= file.Length;
                    evicted++;
                }
                return evicted;
            }
        }

        private static List<FileInfo> ListEntries(string root)
        {
            var result = new List<FileInfo>();
            if (!Directory.Exists(root)) return result;
            foreach (string path in Directory.EnumerateFiles(root, "*" + FileExtension))
            {
                var file = new FileInfo(path);
                if (file.Exists && IsKey(Path.GetFileNameWithoutExtension(file.Name)))
                    result.Add(file);
            }
            return result;
        }

        private static void ValidateKey(string key)
        {
            if (!IsKey(key))
                throw new ArgumentException("A premix cache key is 64 lowercase hexadecimal digits.", nameof(key));
        }

        private static bool IsKey(string key)
        {
            if (key == null || key.Length != 64) return false;
            foreach (char character in key)
            {
                if (!(character >= '0' && character <= '9') && !(character >= 'a' && character <= 'f'))
                    return false;
            }
            return true;
        }

        private static string TierLabel(PremixedSongCacheTier tier)
        {
            return tier == PremixedSongCacheTier.Pinned ? "PINNED" : "AUTO";
        }

        private static void Touch(string path)
        {
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static bool TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static string HashFile(string path, byte[] buffer, CancellationToken cancellationToken)
        {
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    hash.AppendData(buffer, 0, read);
                }
                return ToHex(hash.GetHashAndReset());
            }
        }

        private static void AppendText(IncrementalHash hash, string value)
        {
            // Each value ends with a zero byte, so neighbouring values cannot run together.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            hash.AppendData(bytes);
            hash.AppendData(new byte[] { 0 });
        }

        private static string ToHex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
                builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }
    }
}
