/*
 * Loads every sound referenced by a chart's notes, background events and lane sound events into
 * FMOD samples ahead of reactive playback. Load is a coroutine that collects the distinct sound
 * IDs and walks them in ordinal order. It resolves each ID through the chart's resource table and
 * AudioAssetStore, and records missing, undecodable and silent-placeholder resources in counters
 * instead of failing. IDs that resolve to the same full path share one sample through the path
 * map, and total decoded size is capped by a per-song budget. Afterwards, TryGet is the lookup
 * used for playback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD;
using ProjectQuint.Core.Charts;

namespace ProjectQuint.Audio
{
    internal readonly struct FmodReactiveSoundAsset
    {
        public FmodReactiveSoundAsset(
            Sound sound,
            long decodedPcmBytes,
            double durationSeconds)
        {
            Sound = sound;
            DecodedPcmBytes = decodedPcmBytes;
            // A zero or negative duration is raised to 10 ms.
            DurationSeconds = Math.Max(0.01, durationSeconds);
        }
        public Sound Sound { get; }
        public long DecodedPcmBytes { get; }
        public double DurationSeconds { get; }
    }
    internal sealed class FmodReactiveSoundBank : IDisposable
    {
        /// <summary>
        /// 1536 MiB, that is 1.5 GiB of decoded PCM per song.
        /// </summary>
        private const long AudioBudgetBytes = 1536L * 1024L * 1024L;
        private readonly FmodCoreAudioContext _context;
        /// <summary>
        /// IDs match case-sensitively, while paths match ignoring case. Two IDs whose paths differ
        /// only in letter case therefore share one sample.
        /// </summary>
        private readonly Dictionary<string, FmodReactiveSoundAsset> _soundsById =
            new Dictionary<string, FmodReactiveSoundAsset>(StringComparer.Ordinal);
        private readonly Dictionary<string, FmodReactiveSoundAsset> _soundsByPath =
            new Dictionary<string, FmodReactiveSoundAsset>(StringComparer.OrdinalIgnoreCase);
        private bool _disposed;
        public string Error { get; private set; } = string.Empty;
        public FmodReactiveSoundBank(FmodCoreAudioContext context)
        {
            _context = context
                ?? throw new ArgumentNullException(nameof(context));
        }
        public int LoadedSoundIdCount => _soundsById.Count;
        public int MissingSoundCount { get; private set; }
        public int DecodeFailedSoundCount { get; private set; }
        public int SilentPlaceholderCount { get; private set; }
        public long EstimatedDecodedPcmBytes { get; private set; }
        /// <summary>
        /// Set only at the end of a successful Load; Clear and ReleaseSounds reset it.
        /// </summary>
        public bool IsReady { get; private set; }
        /// <summary>
        /// As an iterator, the null check and ThrowIfDisposed run only when enumeration starts. The
        /// ID set ignores blank IDs and repeats across the three event lists.
        /// </summary>
        public IEnumerator Load(
            PlayableChart chart,
            Action<int, int, string> progress,
            Func<bool> cancellationRequested = null)
        {
            if (chart == null)
            {
                throw new ArgumentNullException(nameof(chart));
            }
            ThrowIfDisposed();
            Clear();
            var uniqueSoundIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (PlayableNote note in chart.Notes)
            {
                if (!string.IsNullOrWhiteSpace(note.SoundId))
                {
                    uniqueSoundIds.Add(note.SoundId);
                }
            }
            foreach (PlayableAudioEvent audioEvent
                     in chart.BackgroundAudioEvents)
            {
                if (!string.IsNullOrWhiteSpace(audioEvent.SoundId))
                {
                    uniqueSoundIds.Add(audioEvent.SoundId);
                }
            }
            foreach (PlayableLaneSoundEvent laneSoundEvent
                     in chart.LaneSoundEvents)
            {
                if (!string.IsNullOrWhiteSpace(laneSoundEvent.SoundId))
                {
                    uniqueSoundIds.Add(laneSoundEvent.SoundId);
                }
            }
            // Sorting fixes the load order and progress sequence no matter how the hash set orders
            // its entries.
            var orderedIds = uniqueSoundIds
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToList();
            for (int index = 0; index < orderedIds.Count; index++)
            {
                if (cancellationRequested?.Invoke() == true)
                {
                    ReleaseSounds();
                    yield break;
                }
                string soundId = orderedIds[index];
                progress?.Invoke(index, orderedIds.Count, soundId);
                // An ID with no resource entry, or whose path cannot be resolved, counts as
                // missing and does not stop the load.
                if (!chart.AudioResources.TryGetValue(
                        soundId,
                        out string resource))
                {
                    MissingSoundCount++;
                    continue;
                }
                string resolved = AudioAssetStore.ResolveReferencedAudioPath(
                    chart.Metadata.SourcePath,
                    resource);
                if (string.IsNullOrWhiteSpace(resolved))
                {
                    MissingSoundCount++;
                    continue;
                }
                // Normalizing to a full path lets relative references to the same file match the
                // same path-map entry.
                resolved = System.IO.Path.GetFullPath(resolved);
                if (!AudioAssetStore.TryClassifyWaveResource(
                        resolved,
                        soundId,
                        out AudioResourceLoadStatus status,
                        out string failureReason))
                {
                    DecodeFailedSoundCount++;
                    UnityEngine.Debug.LogWarning(
                        "[ProjectQuint Audio] FMOD skipped keysound "
                        + $"{soundId} '{resolved}': {failureReason}");
                    continue;
                }
                // Silent placeholders are counted but get no sample, so TryGet returns false for
                // them.
                if (status == AudioResourceLoadStatus.SilentPlaceholder)
                {
                    SilentPlaceholderCount++;
                    continue;
                }
                // A reused sample is mapped under the new ID without being added to
                // EstimatedDecodedPcmBytes a second time.
                if (_soundsByPath.TryGetValue(
                        resolved,
                        out FmodReactiveSoundAsset existingAsset))
                {
                    _soundsById[soundId] = existingAsset;
                    continue;
                }
                Sound sound = default;
                try
                {
                    sound = _context.CreateFileSample(
                        resolved,
                        out long decodedBytes,
                        out double durationSeconds);
                    // Written as a subtraction so the comparison cannot overflow. Example: with
                    // 1500 MiB used and a 40 MiB sample, 40 is greater than 36, so the sample is
                    // released, the whole bank is freed and Load ends with Error set.
                    if (decodedBytes > AudioBudgetBytes
                            - EstimatedDecodedPcmBytes)
                    {
                        sound.release();
                        sound.clearHandle();
                        Error =
                            "Decoded FMOD keysounds exceed the per-song audio budget ("
                            + FormatBytes(AudioBudgetBytes)
                            + "). Last asset: " + soundId + ".";
                        ReleaseSounds();
                        yield break;
                    }
                    var asset = new FmodReactiveSoundAsset(
                        sound,
                        decodedBytes,
                        durationSeconds);
                    _soundsByPath[resolved] = asset;
                    _soundsById[soundId] = asset;
                    EstimatedDecodedPcmBytes = checked(
                        EstimatedDecodedPcmBytes + decodedBytes);
                }
                catch (Exception exception)
                {
                    // Any decode or open exception counts as a decode failure for this ID only,
                    // and loading continues with the next ID.
                    if (sound.hasHandle())
                    {
                        sound.release();
                    }
                    DecodeFailedSoundCount++;
                    UnityEngine.Debug.LogWarning(
                        "[ProjectQuint Audio] FMOD skipped keysound "
                        + $"{soundId} '{resolved}': {exception.Message}");
                }
                // Pumps FMOD and waits a frame after each attempt to create a sample. IDs skipped
                // earlier do not wait.
                _context.Update();
                yield return null;
            }
            if (cancellationRequested?.Invoke() == true)
            {
                ReleaseSounds();
                yield break;
            }
            // Load fails only when there were IDs, none of them loaded, and at least one was
            // missing or failed to decode. A chart with no IDs, or only silent placeholders, still
            // becomes ready.
            if (orderedIds.Count > 0
                && _soundsById.Count == 0
                && MissingSoundCount + DecodeFailedSoundCount > 0)
            {
                Error =
                    "No playable FMOD keysounds could be loaded "
                    + $"({MissingSoundCount} missing, "
                    + $"{DecodeFailedSoundCount} decode failed).";
                ReleaseSounds();
                yield break;
            }
            IsReady = true;
            progress?.Invoke(orderedIds.Count, orderedIds.Count, string.Empty);
        }
        /// <summary>
        /// A null ID is looked up as the empty string. An entry whose handle has been cleared
        /// reports false.
        /// </summary>
        public bool TryGet(
            string soundId,
            out FmodReactiveSoundAsset asset)
        {
            if (_soundsById.TryGetValue(soundId ?? string.Empty, out asset))
            {
                return asset.Sound.hasHandle();
            }
            return false;
        }
        /// <summary>
        /// Unlike Dispose, this throws once the bank has been disposed.
        /// </summary>
        public void Clear()
        {
            ThrowIfDisposed();
            ReleaseSounds();
            MissingSoundCount = 0;
            DecodeFailedSoundCount = 0;
            SilentPlaceholderCount = 0;
            EstimatedDecodedPcmBytes = 0L;
            Error = string.Empty;
            IsReady = false;
        }
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            ReleaseSounds();
            _disposed = true;
        }
        private void ReleaseSounds()
        {
            // Iterates the path map, which holds each shared sample once, so no sample is released
            // twice.
            foreach (FmodReactiveSoundAsset asset in _soundsByPath.Values)
            {
                if (asset.Sound.hasHandle())
                {
                    asset.Sound.release();
                }
            }
            _soundsByPath.Clear();
            _soundsById.Clear();
            EstimatedDecodedPcmBytes = 0L;
            IsReady = false;
        }
        /// <summary>
        /// For the budget constant this yields "1536 MiB"; values under 1 MiB are shown in KiB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024L * 1024L)
            {
                return $"{bytes / 1024.0:0.#} KiB";
            }
            return $"{bytes / (1024.0 * 1024.0):0.#} MiB";
        }
        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(FmodReactiveSoundBank));
            }
        }
    }
}
