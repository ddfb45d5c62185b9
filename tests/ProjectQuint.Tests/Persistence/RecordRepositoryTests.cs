/*
 * Tests the JSON-file repositories for song play records, clear lamps, favourites and course
 * records, each against a path inside a TempHome disposed at the end of the test. Most steps build
 * a new repository on the same path, so each assertion reads what was written to disk rather than
 * an in-memory copy. The last three tests tamper with the written files to check schema upgrades,
 * fallback to the .bak copy, and loading as empty when neither copy can be read.
 */
using System.IO;
using System.Text.RegularExpressions;
using ProjectQuint.Core.Course;
using ProjectQuint.Library;
using ProjectQuint.Persistence;
using ProjectQuint.Tests.Library;
using Xunit;

namespace ProjectQuint.Tests.Persistence
{
    public class RecordRepositoryTests
    {
        /// <summary>
        /// Thirty-two hex digits used as the chart key; every entry built from it refers to the
        /// same song, so separate repository instances and fresh entries all meet on one record.
        /// </summary>
        private const string Md5 = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Builds a cleared result whose second argument is the score divided by ten, so 900 gives
        /// 90.0; the event id is passed through unchanged, and each test gives every run its own
        /// id.
        /// </summary>
        private static SongPlayResult Run(int score, string eventId)
        {
            return new SongPlayResult(score, score / 10.0, 50, 40, 5, 3, 2, 1, 1, eventId, cleared: true);
        }

        [Fact]
        public void APlayRecordIsReloadedAndKeepsOnlyTheBetterScoreAsBest()
        {
            using var home = new TempHome();
            string path = home.PathOf("profile", "records.json");
            new SongRecordRepository(path).RecordPlay(LibraryTestData.Entry(Md5), Run(900, "run-1"));

            // A worse 800 must replace the last score and raise the count to 2 while the best
            // stays 900; a new repository for every call shows the values came back from the file.
            new SongRecordRepository(path).RecordPlay(LibraryTestData.Entry(Md5), Run(800, "run-2"));
            SongPlayRecord afterWorse = new SongRecordRepository(path).LoadPlayRecord(LibraryTestData.Entry(Md5));
            Assert.Equal(900, afterWorse.BestScore);
            Assert.Equal(800, afterWorse.LastScore);
            Assert.Equal(2, afterWorse.PlayCount);

            // A higher 950 then replaces the best.
            new SongRecordRepository(path).RecordPlay(LibraryTestData.Entry(Md5), Run(950, "run-3"));
            Assert.Equal(950, new SongRecordRepository(path).LoadPlayRecord(LibraryTestData.Entry(Md5)).BestScore);
        }

        [Fact]
        public void AClearLampOnlyEverRises()
        {
            using var home = new TempHome();
            string path = home.PathOf("records.json");
            var entry = LibraryTestData.Entry(Md5);
            // One repository instance is reused here, so both the passed entry and the file can be
            // checked.
            var repository = new SongRecordRepository(path);

            // Lamps are written from highest to lowest; the later NormalClear and None must not
            // lower the stored HardClear.
            repository.RecordClearLamp(entry, SongClearLamp.HardClear);
            repository.RecordClearLamp(entry, SongClearLamp.NormalClear);
            repository.RecordClearLamp(entry, SongClearLamp.None);

            // RecordClearLamp updates the entry it is given as well as the file that a new
            // repository reads back.
            Assert.Equal(SongClearLamp.HardClear, entry.ClearLamp);
            Assert.Equal(SongClearLamp.HardClear, new SongRecordRepository(path).LoadClearLamp(LibraryTestData.Entry(Md5)));
        }

        [Fact]
        public void AFavouriteIsToggledAndKeptAcrossLoads()
        {
            using var home = new TempHome();
            string path = home.PathOf("favorites.json");
            var song = LibraryTestData.Entry(Md5);

            // Toggle returns the new state, true on the first call, and also sets song.IsFavorite.
            Assert.True(new FavoriteChartRepository(path).Toggle(song));
            Assert.True(song.IsFavorite);
            Assert.True(new FavoriteChartRepository(path).IsFavorite(LibraryTestData.Entry(Md5)));

            // A second toggle from a new instance on the same file flips it back to false, so the
            // toggle works from the state read from disk.
            Assert.False(new FavoriteChartRepository(path).Toggle(song));
            Assert.False(new FavoriteChartRepository(path).IsFavorite(LibraryTestData.Entry(Md5)));
        }

        [Fact]
        public void ACourseRecordIsSavedAndLoadedBack()
        {
            using var home = new TempHome();
            string path = home.PathOf("courses.json");
            // The name mixes Japanese text, a slash and a suffix; the collection later reports the
            // course name as "Dan 1".
            var course = new AeryCourseDefinition { name = "TEST 段位認定 Dan 1 / guide", md5 = new[] { Md5, "fedcba9876543210fedcba9876543210" } };

            // Cleared with stage 2 reached and modifier MIRROR; progress is empty and the fourth
            // argument is null.
            new CourseRecordRepository(path).Record(course, new AeryCourseResult(true, 2, new CourseProgress(), null, "MIRROR"));

            // The next table load makes a fresh definition of the same course.
            var reloaded = new AeryCourseDefinition { name = course.name, md5 = (string[])course.md5.Clone() };
            // Loading works on a different definition object with a cloned md5 array, so the
            // lookup matches by values rather than by reference.
            AeryCourseRecord record = new CourseRecordRepository(path).Load(reloaded);
            Assert.True(record.HasRecord);
            Assert.True(record.Cleared);
            Assert.Equal(1, record.PlayCount);
            Assert.Equal(2, record.BestStageReached);
            Assert.Equal("MIRROR", record.LastModifier);
            Assert.Equal("Dan 1", new CourseRecordRepository(path).CalculateCollection().Entries[0].CourseName);
        }

        [Fact]
        public void RecordsWrittenUnderAnOlderSchemaAreKept()
        {
            using var home = new TempHome();
            string songPath = home.PathOf("records.json");
            string coursePath = home.PathOf("courses.json");
            var course = new AeryCourseDefinition { name = "Dan 1", md5 = new[] { Md5 } };
            new SongRecordRepository(songPath).RecordPlay(LibraryTestData.Entry(Md5), Run(900, "run-1"));
            new CourseRecordRepository(coursePath).Record(course, new AeryCourseResult(true, 1, new CourseProgress(), null, "OFF"));
            // Rewrites the stored schema from 9 to 8 in the song file, and from 6 to 5 in the
            // course file; the \s* lets the match work whether or not the JSON is indented.
            File.WriteAllText(songPath, Regex.Replace(File.ReadAllText(songPath), "\"SchemaVersion\":\\s*9", "\"SchemaVersion\":8"));
            File.WriteAllText(coursePath, Regex.Replace(File.ReadAllText(coursePath), "\"SchemaVersion\":\\s*6", "\"SchemaVersion\":5"));

            // Both files still load their data after the version is lowered.
            Assert.Equal(900, new SongRecordRepository(songPath).LoadPlayRecord(LibraryTestData.Entry(Md5)).BestScore);
            Assert.True(new CourseRecordRepository(coursePath).Load(course).Cleared);
            // Whitespace is stripped so the check holds for indented output; after the load, the
            // song file carries version 9 again.
            Assert.Contains("\"SchemaVersion\":9", Regex.Replace(File.ReadAllText(songPath), "\\s", ""));
        }

        [Fact]
        public void ACorruptRecordFileFallsBackToItsBackup()
        {
            using var home = new TempHome();
            string path = home.PathOf("records.json");
            var warnings = new System.Collections.Generic.List<string>();
            new SongRecordRepository(path).RecordPlay(LibraryTestData.Entry(Md5), Run(700, "run-1"));
            new SongRecordRepository(path).RecordPlay(LibraryTestData.Entry(Md5), Run(600, "run-2"));
            // Only the main file is overwritten, with text that cannot parse as JSON; the .bak
            // copy is left as it was.
            File.WriteAllText(path, "{ not json");

            // The warnings callback collects messages, so the test can check that the fallback was
            // reported.
            SongPlayRecord record = new SongRecordRepository(path, warnings.Add).LoadPlayRecord(LibraryTestData.Entry(Md5));

            // The backup is the file as it was before the last save: one play, best 700.
            Assert.Equal(700, record.BestScore);
            Assert.Equal(1, record.PlayCount);
            Assert.NotEmpty(warnings);
        }

        [Fact]
        public void AFileThatNeitherCopyCanReadLoadsAsEmpty()
        {
            using var home = new TempHome();
            // The main file is valid JSON but an array rather than the expected object, and the
            // backup names schema 42, which the repository rejects, so neither copy can be used.
            string path = home.WriteText("records.json", "[]");
            File.WriteAllText(path + ".bak", "{\"SchemaVersion\":42,\"Records\":[]}");

            // Warnings are discarded; the load still returns a record, but one without HasRecord.
            SongPlayRecord record = new SongRecordRepository(path, _ => { }).LoadPlayRecord(LibraryTestData.Entry(Md5));

            Assert.False(record.HasRecord);
        }
    }
}
