/*
 * Tests for ProfileArchiveService export and import of the default "local-player" profile.
 * ExportedProfile records one play and a favourite for a single chart through PersistencePaths,
 * then exports. Tests then change the profile and either import the archive back, import a damaged
 * copy, or fake a crash during an import. Records and favourites are read back through new
 * repository instances, and the profiles folder listing shows that no staging, backup or journal
 * entry was left over.
 */
using System.IO;
using System.IO.Compression;
using ProjectQuint.Library;
using ProjectQuint.Persistence;
using ProjectQuint.Tests.Library;
using Xunit;

namespace ProjectQuint.Tests.Persistence
{
    public class ProfileArchiveTests
    {
        /// <summary>
        /// One fixed MD5 keys the record and the favourite to the same chart in every test.
        /// </summary>
        private const string Md5 = "0123456789abcdef0123456789abcdef";

        private static SongPlayResult Run(int score, string eventId)
        {
            // Only the score and the event id differ between runs.
            return new SongPlayResult(score, score / 10.0, 50, 40, 5, 3, 2, 1, 1, eventId, cleared: true);
        }

        /// <summary>Records one play of 900 and a favourite in the default profile, then exports it.</summary>
        private static string ExportedProfile(TempHome home)
        {
            new SongRecordRepository(PersistencePaths.SongRecords).RecordPlay(LibraryTestData.Entry(Md5), Run(900, "run-1"));
            new FavoriteChartRepository(PersistencePaths.Favorites).Toggle(LibraryTestData.Entry(Md5));
            string archive = home.PathOf("exports", "profile.pqprofile");
            ProfileArchiveResult exported = new ProfileArchiveService().Export("local-player", archive);
            Assert.True(exported.Success, exported.Status);
            return archive;
        }

        [Fact]
        public void AnExportedProfileIsImportedBackOverLaterChanges()
        {
            using var home = new TempHome();
            string archive = ExportedProfile(home);
            // After the export the player plays again and drops the favourite.
            new SongRecordRepository(PersistencePaths.SongRecords).RecordPlay(LibraryTestData.Entry(Md5), Run(990, "run-2"));
            new FavoriteChartRepository(PersistencePaths.Favorites).Toggle(LibraryTestData.Entry(Md5));

            // The import replaces the state from after the export with the archived one.
            ProfileArchiveResult imported = new ProfileArchiveService().Import(archive, "local-player");

            Assert.True(imported.Success, imported.Status);
            SongPlayRecord record = new SongRecordRepository(PersistencePaths.SongRecords).LoadPlayRecord(LibraryTestData.Entry(Md5));
            Assert.Equal(900, record.BestScore);
            // The archived best of 900 and a single play, not the later 990.
            Assert.Equal(1, record.PlayCount);
            Assert.True(new FavoriteChartRepository(PersistencePaths.Favorites).IsFavorite(LibraryTestData.Entry(Md5)));
            // The replaced profile is kept whole as the backup.
            Assert.Equal(990, new SongRecordRepository(Path.Combine(imported.BackupPath, "records.json"))
                .LoadPlayRecord(LibraryTestData.Entry(Md5)).BestScore);
        }

        /// <summary>
        /// Each value selects which manifest or document entry is rewritten and how.
        /// </summary>
        public enum Damage { TamperedDocument, ForeignFormat, PathOutsideProfile }

        [Theory]
        [InlineData(Damage.TamperedDocument, "CHECKSUM MISMATCH")]
        [InlineData(Damage.ForeignFormat, "NOT A PROJECTQUINT PROFILE ARCHIVE")]
        [InlineData(Damage.PathOutsideProfile, "UNKNOWN DOCUMENT")]
        public void ADamagedArchiveIsRefusedAndLeavesTheProfileUntouched(Damage damage, string expectedStatus)
        {
            using var home = new TempHome();
            string archive = ExportedProfile(home);
            new SongRecordRepository(PersistencePaths.SongRecords).RecordPlay(LibraryTestData.Entry(Md5), Run(990, "run-2"));
            // Bytes of the records file before the import, used to show the failed import left it
            // unchanged.
            byte[] before = File.ReadAllBytes(PersistencePaths.SongRecords);
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Update))
            {
                // Tampering changes records.json; the other two cases change manifest.json.
                string target = damage == Damage.TamperedDocument ? "records.json" : "manifest.json";
                ZipArchiveEntry entry = zip.GetEntry(target);
                string text;
                using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
                // The entry is read, deleted and created again under the same name to replace its
                // content inside the zip.
                entry.Delete();
                // The tampered record keeps its length, so only the hash can tell.
                text = damage == Damage.TamperedDocument ? text.Replace("900", "999")
                    : damage == Damage.ForeignFormat ? text.Replace("projectquint-profile-export", "other-profile-export")
                    : text.Replace("\"favorites.json\"", "\"../settings.json\"");
                // The other cases change the format name, or change a listed document path so it
                // points outside the profile.
                using (var writer = new StreamWriter(zip.CreateEntry(target).Open())) writer.Write(text);
            }

            ProfileArchiveResult imported = new ProfileArchiveService().Import(archive, "local-player");

            Assert.False(imported.Success);
            Assert.Contains(expectedStatus, imported.Status);
            // A refused import makes no backup, leaves the records bytes unchanged, and leaves
            // only the default profile folder.
            Assert.Equal(string.Empty, imported.BackupPath);
            Assert.Equal(before, File.ReadAllBytes(PersistencePaths.SongRecords));
            Assert.Equal(new[] { PersistencePaths.DefaultProfileRoot }, Directory.GetFileSystemEntries(PersistencePaths.ProfilesRoot));
        }

        [Fact]
        public void AnImportInterruptedAfterMovingTheProfileAsideIsRolledBackOnTheNextRun()
        {
            using var home = new TempHome();
            string archive = ExportedProfile(home);
            string profile = PersistencePaths.DefaultProfileRoot;
            // The state a crash leaves between the two folder moves: journal written, profile moved
            // to its backup, staging not yet in place.
            string backup = profile + ".backup-20240101-000000";
            Directory.Move(profile, backup);
            Directory.CreateDirectory(profile + ".import-staging");
            // The journal names the target, staging and backup paths. Json quotes and escapes each
            // path.
            File.WriteAllText(profile + ".import-journal.json",
                "{\"SchemaVersion\":1,\"ProfileId\":\"local-player\",\"TargetPath\":" + Json(profile) +
                ",\"StagingPath\":" + Json(profile + ".import-staging") + ",\"BackupPath\":" + Json(backup) + "}");

            // Export is the first service call after the fake crash, and by its end the
            // interrupted import has been undone.
            Assert.True(new ProfileArchiveService().Export("local-player", home.PathOf("again.pqprofile")).Success);

            // The backup was moved back, so the exported best of 900 is in place again.
            Assert.Equal(900, new SongRecordRepository(PersistencePaths.SongRecords).LoadPlayRecord(LibraryTestData.Entry(Md5)).BestScore);
            // Staging, backup and journal are all gone from the profiles folder.
            Assert.Equal(new[] { profile }, Directory.GetFileSystemEntries(PersistencePaths.ProfilesRoot));
        }

        /// <summary>
        /// Turns a path into a quoted JSON string, escaping characters such as backslashes.
        /// </summary>
        private static string Json(string value)
        {
            return System.Text.Json.JsonSerializer.Serialize(value);
        }
    }
}
