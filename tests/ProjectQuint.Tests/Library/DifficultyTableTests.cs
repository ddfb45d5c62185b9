/*
 * Tests for BmsDifficultyTableRegistry and for annotating library entries from a cached difficulty
 * table. The first test checks that registration is saved, that URLs are looked up by a normalised
 * form, and that duplicates are not added. The second writes header and data JSON into the cache
 * paths the registry gives for a table, loads them locally, and applies the data to two entries.
 */
using System.IO;
using ProjectQuint.Library;
using Xunit;

namespace ProjectQuint.Tests.Library
{
    public class DifficultyTableTests
    {
        [Fact]
        public void ATableIsRegisteredOnceAndFoundByUrlAfterReload()
        {
            using var home = new TempHome();
            string registryPath = home.PathOf("tables", "registry.json");
            var registry = new BmsDifficultyTableRegistry(registryPath);

            BmsDifficultyTableDefinition table = registry.Register("https://tables.example/insane/header.json", "INSANE", null, false);
            // A preset's header URL registers under the preset's own id.
            BmsDifficultyTableDefinition preset = registry.Register(BmsDifficultyTableIndex.Presets[0].HeaderUrl);

            var reloaded = new BmsDifficultyTableRegistry(registryPath);
            // A lookup with a trailing slash finds the table registered without one.
            Assert.Equal(table.Id, reloaded.FindByUrl("https://tables.example/insane/header.json/").Id);
            Assert.Equal("INSANE", reloaded.Find(table.Id).DisplayName);
            Assert.Equal(BmsDifficultyTableIndex.Presets[0].Id, preset.Id);
            // Registering the same URL again returns the existing table instead of adding one.
            Assert.Equal(table.Id, reloaded.Register("https://tables.example/insane/header.json").Id);
            // The custom table and the preset, with no duplicate.
            Assert.Equal(2, reloaded.Tables.Count);
        }

        [Fact]
        public void ACachedTableAnnotatesTheSongsItLists()
        {
            using var home = new TempHome();
            var registry = new BmsDifficultyTableRegistry(home.PathOf("tables", "registry.json"));
            BmsDifficultyTableDefinition table = registry.Register("https://tables.example/insane/header.json");
            // WriteText takes a path relative to the home, so the root and its separator are cut
            // off the cache path.
            home.WriteText(registry.HeaderCachePathFor(table).Substring(home.Root.Length + 1),
                "{\"name\":\"Insane\",\"symbol\":\"★\",\"data_url\":\"data.json\"}");
            // The MD5 in the table is upper-case, while the listed entry uses "aaaa", so matching
            // ignores case.
            home.WriteText(registry.DataCachePathFor(table).Substring(home.Root.Length + 1),
                "[{\"md5\":\"AAAA\",\"level\":\"12\",\"title\":\"Listed\"}]");
            var listed = LibraryTestData.Entry("aaaa", "Local Title");
            var unlisted = LibraryTestData.Entry("bbbb");

            var load = BmsDifficultyTableIndex.LoadLocal(table.Id, registry.HeaderCachePathFor(table), registry.DataCachePathFor(table));
            int matched = ChartCatalogAnnotator.Apply(new[] { listed, unlisted }, load.Data);

            // The data was read from the local cache files, not downloaded.
            Assert.Equal(ExternalDataOrigin.Cache, load.Origin);
            Assert.Equal("Insane", load.Data.DisplayName);
            Assert.Equal(1, matched);
            // The label is the table symbol followed by its level, and the table's title replaces
            // the local one.
            Assert.Equal("★12", listed.DifficultyLabel);
            Assert.Equal("Listed", listed.DisplayTitle);
            Assert.False(unlisted.HasCatalogDifficulty);
        }
    }
}
