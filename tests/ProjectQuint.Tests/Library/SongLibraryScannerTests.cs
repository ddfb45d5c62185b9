/*
 * Tests for SongLibraryScanner over a folder written by LibraryTestData. They cover the order and
 * contents of entries, caching by index file across scanner instances, re-parsing a chart that
 * changed, and empty or missing folders. CacheHits and CacheMisses show which charts a scan took
 * from the index and which it parsed again.
 */
using System.IO;
using System.Linq;
using System.Threading;
using ProjectQuint.Library;
using Xunit;

namespace ProjectQuint.Tests.Library
{
    public class SongLibraryScannerTests
    {
        [Fact]
        public void ScanListsEveryChartAndReusesTheCacheNextTime()
        {
            using var home = new TempHome();
            string root = LibraryTestData.WritePackFolder(home, "Pack");
            string cachePath = home.PathOf("index", "song-index.json");

            // The packId given here is stamped on every entry the scan returns.
            var first = new SongLibraryScanner(cachePath, packId: "pack-1");
            var entries = first.Scan(root, CancellationToken.None);

            // Leveled charts sort by play level: Beta (1) before Alpha (3).
            Assert.Equal(new[] { "Beta", "Alpha" }, entries.Select(entry => entry.DisplayTitle));
            Assert.All(entries, entry =>
            {
                Assert.Equal("pack-1", entry.PackId);
                // Lengths of hex-encoded MD5 and SHA-256 digests.
                Assert.Equal(32, entry.Metadata.Md5.Length);
                Assert.Equal(64, entry.Metadata.Sha256.Length);
                Assert.True(entry.DurationSeconds > 0d);
            });
            // entries[1] is Alpha, since Beta sorts first.
            Assert.Equal("LEVEL 3", entries[1].DifficultyLabel);
            // The first scan has no index, so both charts are parsed and the index file is
            // written.
            Assert.Equal(2, first.CacheMisses);
            Assert.True(File.Exists(cachePath));

            var second = new SongLibraryScanner(cachePath, packId: "pack-1");
            var again = second.Scan(root, CancellationToken.None);

            // A new scanner on the same index file reuses both entries without parsing.
            Assert.Equal(2, second.CacheHits);
            Assert.Equal(0, second.CacheMisses);
            Assert.Equal(entries.Select(entry => entry.Metadata.Md5), again.Select(entry => entry.Metadata.Md5));
            // The query "alp" with every level shown keeps only Alpha.
            Assert.True(SongLibraryView.Apply(again, "alp", SongLibraryView.AllLevelsFilter, SongSortMode.DifficultyAscending)
                .Select(entry => entry.DisplayTitle).SequenceEqual(new[] { "Alpha" }));
        }

        [Fact]
        public void AFolderWithoutChartsGivesAnEmptyLibraryAndAMissingOneThrows()
        {
            using var home = new TempHome();
            home.WriteText(Path.Combine("Empty", "notes.txt"), "no charts here");
            var scanner = new SongLibraryScanner(home.PathOf("index.json"));

            Assert.Empty(scanner.Scan(home.PathOf("Empty"), CancellationToken.None));
            Assert.False(BmsLibraryLocator.ContainsChart(home.PathOf("Empty")));
            // An empty folder gives an empty list, but a folder that does not exist throws.
            Assert.Throws<DirectoryNotFoundException>(() => scanner.Scan(home.PathOf("Missing"), CancellationToken.None));
        }

        [Fact]
        public void AChangedChartIsParsedAgainInsteadOfTakenFromTheCache()
        {
            using var home = new TempHome();
            string root = LibraryTestData.WritePackFolder(home, "Pack");
            string cachePath = home.PathOf("index.json");
            new SongLibraryScanner(cachePath).Scan(root, CancellationToken.None);
            // Rewrites Alpha with a new title and level after the index was saved.
            File.WriteAllText(Path.Combine(root, "alpha", "alpha.bms"), LibraryTestData.ChartText("Alpha Remix", 4));

            var scanner = new SongLibraryScanner(cachePath);
            var entries = scanner.Scan(root, CancellationToken.None);

            // Beta comes from the index, and the changed Alpha is parsed again.
            Assert.Equal(1, scanner.CacheHits);
            Assert.Equal(1, scanner.CacheMisses);
            Assert.Contains(entries, entry => entry.DisplayTitle == "Alpha Remix" && entry.Metadata.PlayLevel == 4);
        }
    }
}
