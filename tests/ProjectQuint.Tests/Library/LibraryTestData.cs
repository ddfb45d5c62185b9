/*
 * Helpers that write small BMS charts, pack folders and pack zips into a TempHome, and build
 * library entries keyed only by MD5. The pack tests, scanner tests and profile tests share them.
 */
using System.IO;
using System.IO.Compression;
using ProjectQuint.Core.Bms;
using ProjectQuint.Library;

namespace ProjectQuint.Tests.Library
{
    /// <summary>Small BMS charts and packs written by the tests themselves.</summary>
    internal static class LibraryTestData
    {
        public static string ChartText(string title, int playLevel)
        {
            // Header lines first, then one key-sound definition and three note lines. Every line
            // ends in "\n", and title and level are the only parts that vary.
            return "#PLAYER 1\n#GENRE TEST\n#TITLE " + title + "\n#ARTIST Tester\n#BPM 120\n#PLAYLEVEL " + playLevel +
                "\n#RANK 3\n#TOTAL 200\n#WAV01 key.wav\n#00111:01010101\n#00112:00010001\n#00213:01000100\n";
        }

        /// <summary>A folder holding two charts, "Alpha" (level 3) and "Beta" (level 1).</summary>
        public static string WritePackFolder(TempHome home, string folderName)
        {
            // Each chart sits in its own subfolder, and the second uses the .bme extension.
            home.WriteText(Path.Combine(folderName, "alpha", "alpha.bms"), ChartText("Alpha", 3));
            home.WriteText(Path.Combine(folderName, "beta", "beta.bme"), ChartText("Beta", 1));
            return home.PathOf(folderName);
        }

        public static string WritePackZip(TempHome home, string zipName, bool withChart)
        {
            string path = home.PathOf(zipName);
            // Entries go under "Song/". The readme is always added, so a zip built without a chart
            // still has content.
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                if (withChart)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry("Song/song.bms").Open()))
                        writer.Write(ChartText("Zipped", 5));
                }
                using (var writer = new StreamWriter(archive.CreateEntry("Song/readme.txt").Open()))
                    writer.Write("notes");
            }
            return path;
        }

        /// <summary>A library entry for a chart known only by its MD5, as records key it.</summary>
        public static SongLibraryEntry Entry(string md5, string title = "Song")
        {
            // The chart path is built from the title, and every entry has PackId "pack", 7 keys
            // and scratch.
            return new SongLibraryEntry
            {
                ChartPath = "/charts/" + title + ".bms",
                PackId = "pack",
                Metadata = new BmsMetadata { Title = title, Md5 = md5, KeyCount = 7, HasScratch = true }
            };
        }
    }
}
