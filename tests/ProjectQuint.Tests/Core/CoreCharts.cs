using System.IO;
using ProjectQuint.Core.Bms;
using ProjectQuint.Core.Charts;

namespace ProjectQuint.Tests.Core
{
    /// <summary>
    /// Small BMS charts the Core tests write to disk and load the way the game does: parse,
    /// compile, convert.
    /// </summary>
    internal static class CoreCharts
    {
        /// <summary>
        /// Five keys and scratch at 120 BPM (a beat is 0.5 s). Notes: key 1 at 0 s, key 2 at 0.5 s,
        /// scratch at 1.0 s, a key 3 long note from 1.0 s to 2.0 s, a BPM change to 240 at 3.0 s,
        /// key 4 at 3.25 s, key 5 at 3.5 s where a 0.5 s stop begins, key 1 at 4.25 s.
        /// </summary>
        public const string Pipeline =
            "*---------------------- HEADER FIELD\n" +
            "#PLAYER 1\n" +
            "#TITLE Pipeline Song\n" +
            "#ARTIST Tester\n" +
            "#BPM 120\n" +
            "#PLAYLEVEL 7\n" +
            "#TOTAL 300\n" +
            "#WAV01 kick.wav\n" +
            "#BPM01 240\n" +
            "#STOP01 96\n" +
            "*---------------------- MAIN DATA FIELD\n" +
            "#00011:01000000\n" +
            "#00012:00010000\n" +
            "#00016:00000100\n" +
            "#00053:00000100\n" +
            "#00153:01\n" +
            "#00108:00000100\n" +
            "#00114:00000001\n" +
            "#00209:01\n" +
            "#00215:01\n" +
            "#00211:00010000\n";

        public static string Write(TempHome home, string text, string name = "chart.bms")
        {
            return home.WriteText(Path.Combine("songs", name), text);
        }

        public static BmsPlayableChartConversion Load(string path, int forcedKeyCount = 0)
        {
            var compiled = BmsTimelineCompiler.Compile(BmsParser.ParseFile(path, 1, forcedKeyCount));
            return BmsPlayableChartConverter.Convert(compiled, LaneModifier.Off);
        }
    }
}
