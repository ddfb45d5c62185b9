/*
 * Tests for BmsPackRegistry and BmsPackImportService: registering, renaming and removing a folder
 * pack, turning away chartless folders and zips, and importing a zip into a folder beside it.
 * Asserts are often made on a new registry opened from the same files, to show that each change
 * was saved to packs.json.
 */
using System.IO;
using System.Threading;
using ProjectQuint.Library;
using Xunit;

namespace ProjectQuint.Tests.Library
{
    public class BmsPackTests
    {
        private static BmsPackRegistry OpenRegistry(TempHome home)
        {
            // Keeps the registry file, pack indexes and imported packs under the temporary home's
            // data folder.
            return new BmsPackRegistry(
                home.PathOf("data", "packs.json"),
                packIndexRoot: home.PathOf("data", "pack-indexes"),
                importedPackRoot: home.PathOf("data", "imported-packs"));
        }

        [Fact]
        public void APackFolderIsRegisteredRenamedAndRemoved()
        {
            using var home = new TempHome();
            string root = LibraryTestData.WritePackFolder(home, "My Pack");

            // The display name comes from the folder name.
            BmsPackDefinition pack = OpenRegistry(home).RegisterFolder(root);
            Assert.Equal("My Pack", pack.DisplayName);

            var reopened = OpenRegistry(home);
            // After reopening, the newly registered pack is the active one.
            Assert.Equal(pack.Id, reopened.ActivePackId);
            // Surrounding spaces are trimmed from the new name.
            reopened.Rename(pack.Id, "  Renamed  ");
            Assert.Equal("Renamed", OpenRegistry(home).Find(pack.Id).DisplayName);

            var last = OpenRegistry(home);
            // Unregister returns true, and after reopening the registry holds no packs.
            Assert.True(last.Unregister(pack.Id));
            Assert.Empty(OpenRegistry(home).Packs);
            // A folder pack's songs belong to the player and stay where they are.
            Assert.True(File.Exists(Path.Combine(root, "alpha", "alpha.bms")));
        }

        [Fact]
        public void AFolderWithoutChartsIsNotRegistered()
        {
            using var home = new TempHome();
            home.WriteText(Path.Combine("Empty", "cover.png"), "x");
            var registry = OpenRegistry(home);

            // A folder with no chart throws InvalidDataException, and nothing is added to the
            // registry.
            Assert.Throws<InvalidDataException>(() => registry.RegisterFolder(home.PathOf("Empty")));
            Assert.Empty(registry.Packs);
        }

        [Fact]
        public void AZipPackIsInspectedImportedBesideItsArchiveAndRegistered()
        {
            using var home = new TempHome();
            string zipPath = LibraryTestData.WritePackZip(home, "Zip Pack.zip", withChart: true);

            // The destination is a folder beside the zip, named after the archive without ".zip".
            BmsPackImportInspection inspection = BmsPackImportService.InspectAdjacentZip(zipPath);
            Assert.Equal(home.PathOf("Zip Pack"), inspection.DestinationPath);
            Assert.True(inspection.ExtractedBytes > 0);
            Assert.True(inspection.HasEnoughSpace);

            var progress = new BmsPackImportProgress();
            string extracted = BmsPackImportService.ExtractZipBesideArchive(zipPath, progress, CancellationToken.None);
            BmsPackImportProgressSnapshot snapshot = progress.Snapshot();
            Assert.Equal(inspection.DestinationPath, extracted);
            // Two files were extracted, song.bms and readme.txt, and the byte totals match once it
            // finishes.
            Assert.Equal(2, snapshot.CompletedFiles);
            Assert.Equal(snapshot.TotalBytes, snapshot.CompletedBytes);
            // The extracted folder is recognised as a finished managed extraction.
            Assert.True(BmsPackImportService.IsCompletedManagedExtraction(extracted));

            var registry = OpenRegistry(home);
            BmsPackDefinition pack = registry.RegisterExtractedZip(zipPath, extracted);
            Assert.Equal("Zip Pack", pack.DisplayName);
            // A pack registered from a zip is marked ExtractedZip, which decides that
            // unregistering it deletes its folder.
            Assert.Equal(BmsPackSourceKind.ExtractedZip, pack.SourceKind);

            // Removing an imported pack deletes the files it extracted, but never the archive.
            Assert.True(registry.Unregister(pack.Id));
            Assert.False(Directory.Exists(extracted));
            Assert.True(File.Exists(zipPath));
        }

        [Fact]
        public void AZipWithoutChartsLeavesNoFolderBehind()
        {
            using var home = new TempHome();
            string zipPath = LibraryTestData.WritePackZip(home, "Empty.zip", withChart: false);

            // The progress argument may be null here.
            Assert.Throws<InvalidDataException>(() =>
                BmsPackImportService.ExtractZipBesideArchive(zipPath, null, CancellationToken.None));
            // Only the archive is left in the home root, so no partial folder remains.
            Assert.Equal(new[] { zipPath }, Directory.GetFileSystemEntries(home.Root));
        }
    }
}
