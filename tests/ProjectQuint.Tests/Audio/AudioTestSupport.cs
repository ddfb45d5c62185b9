using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ProjectQuint.Core.Charts;

namespace ProjectQuint.Tests.Audio
{
    /// <summary>
    /// Sound files, charts and a coroutine runner for the audio tests. WAV files are written here,
    /// by the tests themselves.
    /// </summary>
    internal static class AudioTestSupport
    {
        /// <summary>A 16-bit mono PCM WAV holding a sine tone.</summary>
        public static string WriteToneWav(TempHome home, string relativePath, double seconds = 0.2,
            int sampleRate = 44100, double frequency = 440.0)
        {
            string path = home.PathOf(relativePath);
            TestFiles.WriteToneWav(path, seconds, sampleRate, frequency);
            return path;
        }

        /// <summary>A file named .wav that holds no RIFF container at all.</summary>
        public static string WriteBrokenWav(TempHome home, string relativePath)
        {
            return home.WriteText(relativePath, "this is not a wave file, only text pretending to be one");
        }

        /// <summary>
        /// Chart in songs/ using songs/tone.wav (01, on a key note and in the background),
        /// songs/bad.wav (03, undecodable), missing.wav (02, declared, no file) and 04 (never
        /// declared). One sound loads, two are missing and one fails to decode.
        /// </summary>
        public static PlayableChart WriteMixedChart(TempHome home)
        {
            WriteToneWav(home, "songs/tone.wav");
            WriteBrokenWav(home, "songs/bad.wav");
            var chart = new PlayableChart { Duration = 2.0 };
            chart.Metadata.SourcePath = home.PathOf("songs", "chart.bms");
            chart.Metadata.Title = "Mixed";
            chart.AudioResources["01"] = "tone.wav";
            chart.AudioResources["02"] = "missing.wav";
            chart.AudioResources["03"] = "bad.wav";
            chart.Notes.Add(new PlayableNote { Id = 1, Lane = 0, StartTime = 0.5, EndTime = 0.5, SoundId = "01" });
            chart.Notes.Add(new PlayableNote { Id = 2, Lane = 1, StartTime = 1.0, EndTime = 1.0, SoundId = "02" });
            chart.Notes.Add(new PlayableNote { Id = 3, Lane = 2, StartTime = 1.5, EndTime = 1.5, SoundId = "04" });
            chart.BackgroundAudioEvents.Add(new PlayableAudioEvent { Time = 0.0, SoundId = "01" });
            chart.BackgroundAudioEvents.Add(new PlayableAudioEvent { Time = 0.25, SoundId = "03" });
            return chart;
        }

        /// <summary>
        /// Runs a coroutine the way the player loop does: a yielded IEnumerator runs to its end
        /// first, anything else waits a moment and resumes.
        /// </summary>
        public static void Run(IEnumerator routine, double timeoutSeconds = 30.0)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            Stopwatch clock = Stopwatch.StartNew();
            while (stack.Count > 0)
            {
                if (clock.Elapsed.TotalSeconds > timeoutSeconds)
                    throw new TimeoutException("The coroutine did not finish in time.");
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                    stack.Push(nested);
                else
                    Thread.Sleep(1);
            }
        }

        /// <summary>Polls until the condition holds, so tests wait on real audio time.</summary>
        public static bool WaitUntil(Func<bool> condition, double timeoutSeconds = 5.0)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < timeoutSeconds)
            {
                if (condition()) return true;
                Thread.Sleep(5);
            }
            return condition();
        }
    }
}
