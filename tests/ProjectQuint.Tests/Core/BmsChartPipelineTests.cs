/*
 * Tests BMS loading from text to playable notes. CoreCharts writes a chart under a temporary home,
 * then parses, compiles the timeline and converts the chart as the game does. The tests cover
 * metadata, note times across a tempo change and a stop, both long-note notations and key-mode
 * detection. They also cover Shift_JIS decoding and the exceptions for an unsupported LNTYPE, a
 * missing file and a chart with nothing to play. Some tests call BmsParser.ParseFile directly with
 * the 1 and 0 that CoreCharts.Load passes when no key count is forced.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ProjectQuint.Core.Bms;
using Xunit;

namespace ProjectQuint.Tests.Core
{
    public class BmsChartPipelineTests
    {
        [Fact]
        public void ChartIsParsedCompiledAndConvertedIntoPlayableNotes()
        {
            using var home = new TempHome();
            var conversion = CoreCharts.Load(CoreCharts.Write(home, CoreCharts.Pipeline));
            var chart = conversion.Chart;

            Assert.Equal("Pipeline Song", chart.Metadata.Title);
            Assert.Equal(5, chart.Metadata.KeyCount);
            Assert.True(chart.Metadata.HasScratch);
            Assert.Equal(300d, chart.Metadata.GaugeTotal);
            // With LaneModifier.Off the lane map is the identity, and the scratch sits on lane 0.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, conversion.LaneMap);
            Assert.Equal("kick.wav", chart.AudioResources["01"]);
            // The tempo range comes from the header's 120 and the 240 reached through #BPM01.
            Assert.Equal(120d, chart.Metadata.MinimumTempo);
            Assert.Equal(240d, chart.Metadata.MaximumTempo);
            Assert.Contains("Unsupported header #PLAYER skipped.", chart.Warnings);

            var notes = chart.Notes.Select(note => (note.Lane, note.StartTime, note.EndTime)).ToArray();
            // Notes come in time order, with the scratch on lane 0 before lane 3 at 1.0 s. The
            // tempo change sits at beat 2 of measure 1, which is 3.0 s. From there a beat lasts
            // 0.25 s, so the key 4 note one beat later lands at 3.25 s. Measure 2 starts at 3.5 s,
            // and its stop pushes the key 1 note a quarter measure in to 3.5 + 0.5 + 0.25 = 4.25
            // s.
            Assert.Equal(new[]
            {
                (1, 0d, 0d),
                (2, 0.5d, 0.5d),
                (0, 1.0d, 1.0d),
                (3, 1.0d, 2.0d),
                (4, 3.25d, 3.25d),
                (5, 3.5d, 3.5d),
                (1, 4.25d, 4.25d),
            }, notes);
            Assert.True(chart.Notes.Single(note => note.Lane == 0).IsScratch);
        }

        /// <summary>
        /// The first case pairs channel 53 notes in measures 0 and 1. The second ends a note from
        /// channel 13 with the LNOBJ marker: lowercase zz in the header matches ZZ in the data.
        /// Either way the hold runs from 0 to 2 s, one two-beat measure of 120 BPM.
        /// </summary>
        [Theory]
        [InlineData("#00053:01\n#00153:01\n")]
        [InlineData("#LNOBJ zz\n#00013:01000000\n#00113:ZZ\n")]
        public void BothLongNoteNotationsGiveTheSameHold(string noteLines)
        {
            using var home = new TempHome();
            string text = "#BPM 120\n#00011:01\n#00012:01\n#00014:01\n#00015:01\n" + noteLines;
            var chart = CoreCharts.Load(CoreCharts.Write(home, text)).Chart;

            var hold = Assert.Single(chart.Notes, note => note.IsLong);
            Assert.Equal(2, hold.Lane);
            Assert.Equal(0d, hold.StartTime, 9);
            Assert.Equal(2d, hold.EndTime, 9);
            // Four taps plus the hold make five notes: the end marker or closing pair adds no note
            // of its own.
            Assert.Equal(5, chart.Notes.Count);
        }

        /// <summary>
        /// The seven key channels (11 to 15, 18, 19) are detected as 7 keys when nothing is forced.
        /// Forcing 5 or 6 keeps only that many lanes, and only their notes.
        /// </summary>
        [Theory]
        [InlineData(0, 7, 7)]
        [InlineData(5, 5, 5)]
        [InlineData(6, 6, 6)]
        public void KeyModeIsDetectedOrForced(int forcedKeyCount, int expectedKeyCount, int expectedNotes)
        {
            using var home = new TempHome();
            string text = "#BPM 120\n#00011:01\n#00012:01\n#00013:01\n#00014:01\n#00015:01\n#00018:01\n#00019:01\n";
            var chart = CoreCharts.Load(CoreCharts.Write(home, text, "seven.bme"), forcedKeyCount).Chart;

            Assert.Equal(expectedKeyCount, chart.Metadata.KeyCount);
            Assert.False(chart.Metadata.HasScratch);
            Assert.Equal(Enumerable.Range(0, expectedNotes), chart.Notes.Select(note => note.Lane));
        }

        [Fact]
        public void ShiftJisChartTextIsDecoded()
        {
            using var home = new TempHome();
            // Code page 932 is only available once the code pages provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string path = home.PathOf("legacy.bms");
            File.WriteAllBytes(path, Encoding.GetEncoding(932).GetBytes("#TITLE 東方の曲\n#ARTIST 作曲者\n#00011:01\n"));

            var document = BmsParser.ParseFile(path, 1, 0);

            Assert.Equal("東方の曲", document.Metadata.Title);
            Assert.Equal("作曲者", document.Metadata.Artist);
        }

        [Fact]
        public void UnsupportedLongNoteTypeIsRejected()
        {
            using var home = new TempHome();
            string path = CoreCharts.Write(home, "#LNTYPE 2\n#00011:01\n#00051:0101\n");

            // LNTYPE 2 is refused both while parsing the file and by the direct notation check.
            Assert.Throws<NotSupportedException>(() => BmsParser.ParseFile(path, 1, 0));
            Assert.Throws<NotSupportedException>(() => BmsParser.EnsureSupportedLongNoteNotation(2));
        }

        [Fact]
        public void MissingChartFileIsReported()
        {
            using var home = new TempHome();

            Assert.Throws<FileNotFoundException>(() => BmsParser.ParseFile(home.PathOf("absent.bms"), 1, 0));
        }

        [Fact]
        public void ChartWithoutPlayableNotesIsRejected()
        {
            using var home = new TempHome();
            // Background sound and a BGA image only: nothing to play.
            string path = CoreCharts.Write(home, "#TITLE Empty\n#WAV01 a.wav\n#BMP01 a.png\n#00001:01\n#00004:01\n");

            // An empty chart fails in the parser itself with InvalidDataException, before any
            // compile step.
            var error = Assert.Throws<InvalidDataException>(() => BmsParser.ParseFile(path, 1, 0));
            Assert.Contains("no playable notes", error.Message);
        }
    }
}
