/*
 * Tests the service that pins premixed songs for a whole pack. AnalyzeAsync turns a pack and its
 * chart entries into a plan. Build runs as a coroutine and renders or promotes the planned objects
 * into the pinned tier of PremixedSongCache.Shared. GetPackStatuses reports on each pack, and
 * DeletePackCache removes a pack's entries. Packs are written as folders of small BMS charts, each
 * using one tone, so songs that differ only in title, such as one and copy, resolve to one object.
 * Every test works against the shared cache, so each asserted count depends on the state the
 * earlier steps leave behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ProjectQuint.Audio;
using ProjectQuint.Library;
using Xunit;

namespace ProjectQuint.Tests.Audio
{
    public sealed class PinnedPackCacheTests
    {
        /// <summary>
        /// The rate is passed to analysis and to reads. A stored premix is used only at the rate it
        /// was written with.
        /// </summary>
        private const int SampleRate = 48000;

        [Fact]
        public void PackCacheIsAnalysedBuiltReportedAndDeleted()
        {
            using (var home = new TempHome())
            {
                // Pack A has two songs; pack B holds a copy of A's first song, so that premix is
                // one object shared by both packs.
                BmsPackDefinition packA = WritePack(home, "a", "Pack A", ("one", 440.0), ("two", 660.0));
                BmsPackDefinition packB = WritePack(home, "b", "Pack B", ("copy", 440.0));
                BmsPackDefinition packC = WritePack(home, "c", "Pack C", ("other", 880.0));
                var service = new PinnedPackPremixCacheService();

                // Two charts give two distinct objects, both still to render, so the byte estimate
                // is positive.
                PinnedPackCachePlan planA = Analyze(service, home, packA);
                Assert.Equal(2, planA.ChartCount);
                Assert.Equal(2, planA.ObjectCount);
                Assert.Equal(2, planA.RenderObjectCount);
                Assert.True(planA.EstimatedAdditionalBytes > 0);
                Assert.Contains("Pack A", planA.Summary);

                // Build runs to its end through AudioTestSupport.Run and returns the status text
                // handed to its completion callback.
                string status = Build(service, planA);
                Assert.StartsWith("PINNED PACK CACHE READY", status);
                Assert.Equal(2, PremixedSongCache.Shared.GetSnapshot().PinnedEntryCount);

                // Pack B's one object was already pinned by pack A, so nothing is rendered and no
                // bytes are added. The pinned count stays at 2 after the build.
                PinnedPackCachePlan planB = Analyze(service, home, packB);
                Assert.Equal(1, planB.PinnedObjectCount);
                Assert.Equal(0, planB.RenderObjectCount);
                Assert.Equal(0, planB.EstimatedAdditionalBytes);
                Build(service, planB);
                Assert.Equal(2, PremixedSongCache.Shared.GetSnapshot().PinnedEntryCount);

                IReadOnlyList<PinnedPackCacheStatus> statuses = service.GetPackStatuses(new[] { packA, packB, packC });
                PinnedPackCacheStatus a = statuses[0];
                PinnedPackCacheStatus b = statuses[1];
                Assert.True(a.IsPinned);
                Assert.Equal(2, a.ObjectCount);
                Assert.Equal(1, a.SharedObjectCount);
                Assert.Equal(0, a.MissingObjectCount);
                // A references both objects but owns only the unshared one exclusively. Its
                // referenced bytes therefore exceed its exclusive bytes, which are still above
                // zero.
                Assert.True(a.ReferencedBytes > a.ExclusiveBytes && a.ExclusiveBytes > 0);
                Assert.True(a.CreatedUtc > DateTime.UtcNow.AddMinutes(-5));
                Assert.True(b.IsPinned);
                Assert.Equal(1, b.SharedObjectCount);
                // B's only object is shared, so B owns no bytes exclusively.
                Assert.Equal(0, b.ExclusiveBytes);
                Assert.False(statuses[2].IsPinned);
                // Statuses follow the order in which the packs were passed, and an unpinned pack
                // still gets an entry.
                Assert.Same(packC, statuses[2].Pack);

                // Deleting A removes only the object that no other pack references.
                PinnedPackCacheDeleteResult deleteA = service.DeletePackCache("a");
                Assert.StartsWith("PINNED CACHE REMOVED", deleteA.Status);
                // Only A's own object goes; the shared one stays for pack B.
                Assert.Equal(1, deleteA.DeletedObjectCount);
                Assert.Equal(1, PremixedSongCache.Shared.GetSnapshot().PinnedEntryCount);
                PinnedPackCacheStatus bAfter = service.GetPackStatuses(new[] { packB })[0];
                Assert.Equal(0, bAfter.SharedObjectCount);
                Assert.Equal(0, bAfter.MissingObjectCount);
                // With A gone, B's object is no longer shared, so all of its bytes are exclusive.
                Assert.Equal(bAfter.ReferencedBytes, bAfter.ExclusiveBytes);

                // The id is given as B although the pack was created as b, and the pinned tier
                // still ends up empty, so the id match ignores case.
                service.DeletePackCache("B");
                Assert.Equal(0, PremixedSongCache.Shared.GetSnapshot().PinnedEntryCount);
                // Deleting a pack that has already been deleted reports the no-cache status.
                Assert.Equal("SELECTED PACK HAS NO PINNED CACHE", service.DeletePackCache("a").Status);
            }
        }

        [Fact]
        public void SongAlreadyInTheAutomaticTierIsMovedIntoThePackAndSurvivesClear()
        {
            using (var home = new TempHome())
            {
                BmsPackDefinition pack = WritePack(home, "a", "Pack A", ("one", 440.0));
                var service = new PinnedPackPremixCacheService();
                // The key comes from this first analysis, so the second analysis below finds the
                // same object already in the automatic tier.
                PinnedPackCachePlan first = Analyze(service, home, pack);
                PremixedSongCache cache = PremixedSongCache.Shared;
                // Stands for a song played before: its premix sits in the automatic tier.
                cache.Write(first.Items[0].Key, new SmoothAudioMixResult(new float[9600], SampleRate),
                    PremixedSongCacheTier.Automatic, CancellationToken.None);

                PinnedPackCachePlan plan = Analyze(service, home, pack);
                // The object counts as promotable rather than to be rendered, so no extra bytes
                // are estimated.
                Assert.Equal(1, plan.PromotableObjectCount);
                Assert.Equal(0, plan.EstimatedAdditionalBytes);
                Build(service, plan);
                // Clear empties only the automatic tier. The promoted entry survives in the pinned
                // tier and can still be read.
                cache.Clear();

                PremixedSongCacheSnapshot snapshot = cache.GetSnapshot();
                Assert.Equal(0, snapshot.AutomaticEntryCount);
                Assert.Equal(1, snapshot.PinnedEntryCount);
                Assert.True(cache.TryRead(plan.Items[0].Key, SampleRate, CancellationToken.None).Hit);
            }
        }

        [Fact]
        public void CancelledBuildKeepsTheObjectsAlreadyBuiltListedForThePack()
        {
            using (var home = new TempHome())
            {
                BmsPackDefinition pack = WritePack(home, "a", "Pack A", ("one", 440.0), ("two", 660.0));
                var service = new PinnedPackPremixCacheService();
                PinnedPackCachePlan plan = Analyze(service, home, pack);
                bool cancel = false;

                // Build is given a cancel check that turns true once progress reports at least one
                // item done, so it stops after the first of the two objects.
                string status = Build(service, plan, () => cancel, progress => cancel |= progress.Current >= 1);

                Assert.StartsWith("PINNED PACK CACHE CANCELLED", status);
                PinnedPackCacheStatus packStatus = service.GetPackStatuses(new[] { pack })[0];
                Assert.True(packStatus.IsPinned);
                // The one object built before cancelling stays pinned and listed for the pack.
                Assert.Equal(1, packStatus.ObjectCount);
                Assert.Equal(1, PremixedSongCache.Shared.GetSnapshot().PinnedEntryCount);
            }
        }

        private static PinnedPackCachePlan Analyze(PinnedPackPremixCacheService service, TempHome home,
            BmsPackDefinition pack)
        {
            // Entries are every .bms file under the pack, sorted ordinally so plan items come in a
            // stable order.
            List<SongLibraryEntry> entries = System.IO.Directory.GetFiles(pack.ContentRoot, "*.bms",
                    System.IO.SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => new SongLibraryEntry { ChartPath = path, PackId = pack.Id })
                .ToList();
            // AnalyzeAsync is waited on synchronously, so the plan is complete when it is
            // returned.
            return service.AnalyzeAsync(pack, entries, SampleRate, CancellationToken.None).GetAwaiter().GetResult();
        }

        private static string Build(PinnedPackPremixCacheService service, PinnedPackCachePlan plan,
            Func<bool> cancelled = null, Action<PinnedPackCacheProgress> progress = null)
        {
            string status = string.Empty;
            // Null callbacks are replaced with no-op ones, and the completion callback captures
            // the final status.
            AudioTestSupport.Run(service.Build(plan, progress ?? (item => { }), cancelled ?? (() => false),
                completed => status = completed));
            return status;
        }

        /// <summary>One folder per song, each with a chart and its tone, as packs are laid out.</summary>
        private static BmsPackDefinition WritePack(TempHome home, string id, string name,
            params (string Song, double Frequency)[] songs)
        {
            foreach ((string song, double frequency) in songs)
            {
                AudioTestSupport.WriteToneWav(home, $"packs/{id}/{song}/tone.wav", frequency: frequency);
                // Each chart is a short BMS text that names its tone.wav as WAV 01.
                home.WriteText($"packs/{id}/{song}/{song}.bms",
                    "#PLAYER 1\n#TITLE " + song + "\n#ARTIST Tester\n#BPM 240\n#WAV01 tone.wav\n" +
                    "#00001:01\n#00011:0001\n#00112:01\n");
            }
            // ContentRoot is the pack folder that Analyze searches for charts.
            return new BmsPackDefinition { Id = id, DisplayName = name, ContentRoot = home.PathOf("packs", id) };
        }
    }
}
