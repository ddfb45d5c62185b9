/*
 * Tests PremixedSongCache, both through the FMOD Core backend's smooth playback path and directly.
 * When reactive key sounds are off, a backend runs PrepareSmoothPlaybackMix, which mixes the
 * playable sounds into one premix and stores it in the automatic tier of the shared cache. A later
 * load of the same chart reads that premix back. The direct tests build caches on folders of their
 * own and check least-recently-used eviction in the automatic tier. They also check that Clear
 * spares pinned entries, that entries written at another rate or damaged on disk are refused, and
 * that keys follow sound content and rate.
 */
using System;
using System.IO;
using System.Threading;
using ProjectQuint.Audio;
using ProjectQuint.Core.Charts;
using UnityEngine;
using Xunit;

namespace ProjectQuint.Tests.Audio
{
    public sealed class PremixCacheTests
    {
        [Fact]
        public void SongIsPremixedStoredAndReadBackOnTheSecondLoad()
        {
            using (var home = new TempHome())
            using (var factory = new FmodCoreSongAudioBackendFactory())
            {
                PlayableChart chart = AudioTestSupport.WriteMixedChart(home);
                using (ISongAudioBackend first = factory.Create(new GameObject("song audio")))
                {
                    // With reactive key sounds off, the smooth premix path is used.
                    AudioTestSupport.Run(first.Load(chart, null, null, reactiveKeySoundsEnabled: false));
                    AudioTestSupport.Run(first.PrepareSmoothPlaybackMix(null));

                    Assert.True(first.SmoothMixReady, first.SmoothMixError);
                    Assert.False(first.SmoothMixCacheHit);
                    // The first load misses the cache and stores the mix in the automatic tier.
                    Assert.StartsWith("STORED AUTO", first.SmoothMixCacheStatus);
                    // The bad and missing sounds were skipped and counted, the tone was mixed.
                    Assert.Equal(2, first.MissingClipCount);
                    Assert.Equal(1, first.DecodeFailedClipCount);
                    first.BeginPlayback(false, 0.05);
                    // The whole song plays from a single scheduled source, the premix.
                    Assert.Equal(1, first.ScheduledSourceCount);
                }
                PremixedSongCacheSnapshot stored = PremixedSongCache.Shared.GetSnapshot();
                Assert.Equal(1, stored.AutomaticEntryCount);
                Assert.True(stored.AutomaticBytes > 0);
                // The cache folder is created under the temporary home's .config tree.
                Assert.True(Directory.Exists(home.PathOf(".config", "unity3d", "Team Elvevex", "ProjectQuint",
                    "ProjectQuint", "premix-cache")));

                using (ISongAudioBackend second = factory.Create(new GameObject("song audio")))
                {
                    AudioTestSupport.Run(second.Load(chart, null, null, reactiveKeySoundsEnabled: false));
                    AudioTestSupport.Run(second.PrepareSmoothPlaybackMix(null));

                    Assert.True(second.SmoothMixReady, second.SmoothMixError);
                    // The second backend hits the stored entry, and once the mix is read back no
                    // sounds are counted as missing.
                    Assert.True(second.SmoothMixCacheHit);
                    Assert.Equal("HIT AUTO", second.SmoothMixCacheStatus);
                    Assert.Equal(0, second.MissingClipCount);
                }
            }
        }

        [Fact]
        public void PremixOfAChartWithoutAnyPlayableSoundFailsAndStoresNothing()
        {
            using (var home = new TempHome())
            using (var factory = new FmodCoreSongAudioBackendFactory())
            using (ISongAudioBackend backend = factory.Create(new GameObject("song audio")))
            {
                AudioTestSupport.WriteBrokenWav(home, "songs/bad.wav");
                var chart = new PlayableChart { Duration = 1.0 };
                chart.Metadata.SourcePath = home.PathOf("songs", "chart.bms");
                chart.AudioResources["01"] = "bad.wav";
                chart.Notes.Add(new PlayableNote { Lane = 0, StartTime = 0.1, EndTime = 0.1, SoundId = "01" });
                // Sound 01 is the broken file and sound 02 is never declared, so nothing can be
                // mixed.
                chart.Notes.Add(new PlayableNote { Lane = 0, StartTime = 0.2, EndTime = 0.2, SoundId = "02" });

                AudioTestSupport.Run(backend.Load(chart, null, null, reactiveKeySoundsEnabled: false));
                AudioTestSupport.Run(backend.PrepareSmoothPlaybackMix(null));

                Assert.False(backend.SmoothMixReady);
                Assert.Contains("1 missing, 1 decode failed", backend.SmoothMixError);
                // A failed premix writes no cache entry at all.
                Assert.Equal(0, PremixedSongCache.Shared.GetSnapshot().EntryCount);
                // BeginPlayback without a ready mix throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => backend.BeginPlayback(false));
            }
        }

        [Fact]
        public void AutomaticTierDropsLeastRecentlyUsedEntriesAndClearKeepsPinned()
        {
            using (var home = new TempHome())
            {
                SmoothAudioMixResult mix = NoiseMix(1);
                // A probe cache measures the encoded size of one noise entry, so the size limit
                // below can be expressed in entries.
                var probe = new PremixedSongCache(home.PathOf("probe"), home.PathOf("probe-pinned"));
                long entryBytes = probe.Write(Key('f'), mix, PremixedSongCacheTier.Automatic, CancellationToken.None)
                    .Entry.EncodedBytes;
                // Room for two automatic entries, not three.
                var cache = new PremixedSongCache(home.PathOf("auto"), home.PathOf("pinned"), entryBytes * 2 + entryBytes / 2);

                // Sleeps space out the uses: a, then b, then the pinned c, then a read of a. That
                // makes b the least recently used automatic entry.
                cache.Write(Key('a'), mix, PremixedSongCacheTier.Automatic, CancellationToken.None);
                Thread.Sleep(20);
                cache.Write(Key('b'), mix, PremixedSongCacheTier.Automatic, CancellationToken.None);
                // The pinned entry does not count toward the automatic limit. After the eviction,
                // two automatic entries and one pinned entry remain.
                cache.Write(Key('c'), mix, PremixedSongCacheTier.Pinned, CancellationToken.None);
                Thread.Sleep(20);
                Assert.True(cache.TryRead(Key('a'), 48000, CancellationToken.None).Hit);
                Thread.Sleep(20);
                // Adding d would make three automatic entries, over the limit of two and a half,
                // so one entry is evicted and the status ends with that count.
                PremixedSongCacheWriteResult third = cache.Write(Key('d'), mix, PremixedSongCacheTier.Automatic,
                    CancellationToken.None);

                Assert.True(third.Success);
                Assert.EndsWith("EVICTED 1", third.Status);
                // b, the least recently used entry, is the one dropped. a survives because it was
                // read after b was written.
                Assert.Equal("MISS", cache.TryRead(Key('b'), 48000, CancellationToken.None).Status);
                Assert.True(cache.TryRead(Key('a'), 48000, CancellationToken.None).Hit);
                PremixedSongCacheSnapshot snapshot = cache.GetSnapshot();
                Assert.Equal(2, snapshot.AutomaticEntryCount);
                Assert.Equal(1, snapshot.PinnedEntryCount);

                cache.Clear();

                Assert.Equal(0, cache.GetSnapshot().AutomaticEntryCount);
                PremixedSongCacheReadResult pinned = cache.TryRead(Key('c'), 48000, CancellationToken.None);
                Assert.True(pinned.Hit);
                Assert.Equal(PremixedSongCacheTier.Pinned, pinned.Entry.Tier);
                // The pinned entry reads back with the same frame count as the mix that was
                // written.
                Assert.Equal(mix.FrameCount, pinned.Entry.FrameCount);
            }
        }

        [Fact]
        public void StoredEntryOfAnotherRateOrDamagedIsNotUsed()
        {
            using (var home = new TempHome())
            {
                var cache = new PremixedSongCache(home.PathOf("auto"), home.PathOf("pinned"));
                cache.Write(Key('a'), NoiseMix(2), PremixedSongCacheTier.Automatic, CancellationToken.None);
                string damaged = cache.Write(Key('b'), NoiseMix(3), PremixedSongCacheTier.Automatic,
                    CancellationToken.None).Entry.Path;
                // Overwriting the encoded file with text stands in for damage on disk.
                File.WriteAllText(damaged, "truncated");

                PremixedSongCacheReadResult otherRate = cache.TryRead(Key('a'), 44100, CancellationToken.None);
                PremixedSongCacheReadResult corrupt = cache.TryRead(Key('b'), 48000, CancellationToken.None);

                Assert.False(otherRate.Hit);
                // Entry a exists but was written at 48 kHz, so a 44.1 kHz read is refused as a
                // format mismatch.
                Assert.StartsWith("FORMAT MISMATCH", otherRate.Status);
                Assert.False(corrupt.Hit);
                Assert.StartsWith("CORRUPT AUTO", corrupt.Status);
                // Reading a corrupt entry also deletes its file from disk.
                Assert.False(File.Exists(damaged));
            }
        }

        [Fact]
        public void KeyFollowsTheSoundContentAndRateButNotLanesOrTitle()
        {
            using (var home = new TempHome())
            {
                var cache = new PremixedSongCache(home.PathOf("auto"), home.PathOf("pinned"));
                PlayableChart chart = AudioTestSupport.WriteMixedChart(home);
                string key = cache.BuildKey(chart, 48000, CancellationToken.None);

                chart.Metadata.Title = "Renamed";
                // Lanes are mirrored (for example, 0 becomes 6) and the title is changed, and
                // neither changes the key.
                foreach (PlayableNote note in chart.Notes) note.Lane = 6 - note.Lane;
                Assert.Equal(key, cache.BuildKey(chart, 48000, CancellationToken.None));

                // The same chart at another rate gives another key.
                Assert.NotEqual(key, cache.BuildKey(chart, 44100, CancellationToken.None));

                // Rewriting tone.wav at 660 Hz changes the sound content and so the key, even
                // though the chart itself is unchanged.
                AudioTestSupport.WriteToneWav(home, "songs/tone.wav", frequency: 660.0);
                Assert.NotEqual(key, cache.BuildKey(chart, 48000, CancellationToken.None));
            }
        }

        private static string Key(char digit)
        {
            // A key is 64 copies of one character, so each letter gives a distinct key.
            return new string(digit, 64);
        }

        /// <summary>Half a second of stereo noise at 48 kHz, which FLAC cannot shrink much.</summary>
        private static SmoothAudioMixResult NoiseMix(int seed)
        {
            // The fixed seed makes each mix reproducible, and different seeds give different
            // content.
            var random = new System.Random(seed);
            var samples = new float[48000];
            for (int index = 0; index < samples.Length; index++)
                samples[index] = (float)(random.NextDouble() * 1.6 - 0.8);
            return new SmoothAudioMixResult(samples, 48000);
        }
    }
}
