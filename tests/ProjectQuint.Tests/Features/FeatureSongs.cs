using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ProjectQuint.Audio;
using ProjectQuint.Features.Gameplay;
using ProjectQuint.Features.Loading;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using UnityEngine;

namespace ProjectQuint.Tests.Features
{
    /// <summary>
    /// Small chart folders the Features tests write (chart, key sound, stage image, BGA bitmap),
    /// scanned into library entries and loaded the way the game does.
    /// </summary>
    internal static class FeatureSongs
    {
        /// <summary>
        /// Four key lanes at 120 BPM (a measure is 2 s): key 1 at 2.0 s, key 2 at 2.5 s, key 3 at
        /// 3.0 s, key 5 at 3.5 s, every note playing hit.wav; the BGA shows back.bmp from 0 s and
        /// the stage image is stage.png.
        /// </summary>
        public const string Short =
            "#PLAYER 1\n" +
            "#TITLE Feature Song\n" +
            "#ARTIST Tester\n" +
            "#BPM 120\n" +
            "#PLAYLEVEL 3\n" +
            "#TOTAL 200\n" +
            "#STAGEFILE stage.png\n" +
            "#WAV01 hit.wav\n" +
            "#BMP01 back.bmp\n" +
            "#00004:01\n" +
            "#00111:01000000\n" +
            "#00112:00010000\n" +
            "#00113:00000100\n" +
            "#00115:00000001\n";

        /// <summary>
        /// The same four lanes with sixteen notes each in measure 1 (64 notes from 2.0 s to 3.875 s).
        /// </summary>
        public const string Dense =
            "#PLAYER 1\n" +
            "#TITLE Dense Song\n" +
            "#ARTIST Tester\n" +
            "#BPM 120\n" +
            "#PLAYLEVEL 9\n" +
            "#WAV01 hit.wav\n" +
            "#00111:01010101010101010101010101010101\n" +
            "#00112:01010101010101010101010101010101\n" +
            "#00113:01010101010101010101010101010101\n" +
            "#00115:01010101010101010101010101010101\n";

        /// <summary>A 3×2 RGBA PNG.</summary>
        private const string StagePng =
            "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAEUlEQVR4nGM4ocH1H4YZkDkAmGML1322ScUAAAAASUVORK5CYII=";

        /// <summary>Writes the chart with hit.wav, stage.png and back.bmp beside it in songs/FOLDER.</summary>
        public static string WriteSong(TempHome home, string folder, string chart)
        {
            string chartPath = home.WriteText(Path.Combine("songs", folder, "chart.bms"), chart);
            string directory = Path.GetDirectoryName(chartPath);
            TestFiles.WriteToneWav(Path.Combine(directory, "hit.wav"), 0.08);
            File.WriteAllBytes(Path.Combine(directory, "stage.png"), Convert.FromBase64String(StagePng));
            WriteBmp(Path.Combine(directory, "back.bmp"), 4, 2);
            return chartPath;
        }

        /// <summary>Scans the songs folder as the library screen does.</summary>
        public static List<SongLibraryEntry> Scan(TempHome home)
        {
            var scanner = new SongLibraryScanner(home.PathOf("library-cache.json"));
            return scanner.Scan(home.PathOf("songs"), CancellationToken.None);
        }

        /// <summary>An uncompressed 24-bit bottom-up BMP filled with one colour.</summary>
        public static void WriteBmp(string path, int width, int height)
        {
            int stride = (width * 3 + 3) / 4 * 4;
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(54 + stride * height);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(width);
            writer.Write(height);
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(0);
            writer.Write(stride * height);
            writer.Write(2835);
            writer.Write(2835);
            writer.Write(0);
            writer.Write(0);
            for (int row = 0; row < height; row++)
            {
                for (int x = 0; x < width; x++)
                {
                    writer.Write((byte)30);
                    writer.Write((byte)60);
                    writer.Write((byte)90);
                }
                for (int pad = width * 3; pad < stride; pad++) writer.Write((byte)0);
            }
        }

        /// <summary>
        /// Runs SongLoadCoordinator.Load as a coroutine on a host object, stepping stand-in frames
        /// until it reports a result.
        /// </summary>
        public static SongLoadResult Load(GameObject owner, ISongAudioBackendFactory factory, SongLoadRequest request)
        {
            SongLoadResult result = null;
            var coordinator = new SongLoadCoordinator(owner, factory);
            RunCoroutine(owner, coordinator.Load(request, null, completed => result = completed), () => result != null);
            return result;
        }

        public static SongLoadRequest Request(SongLibraryEntry entry, BgaPlaybackMode mode = BgaPlaybackMode.Full)
        {
            return new SongLoadRequest
            {
                Entry = entry,
                LaneModifier = ProjectQuint.Core.Charts.LaneModifier.Off,
                ReactiveKeySoundsEnabled = true,
                BgaPlaybackMode = mode
            };
        }

        public static void RunCoroutine(GameObject owner, IEnumerator routine, Func<bool> done)
        {
            var host = owner.GetComponent<CoroutineHost>() ?? owner.AddComponent<CoroutineHost>();
            host.StartCoroutine(routine);
            // Parsing and decoding run on worker threads, so frames are stepped until a deadline
            // rather than for a fixed count.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < deadline)
            {
                StandInPlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
            if (!done()) throw new TimeoutException("The coroutine did not finish.");
        }

        private sealed class CoroutineHost : MonoBehaviour { }
    }

    /// <summary>
    /// Drives a gameplay session the way the game's gameplay frame does: update the song audio,
    /// advance the session clock from the audio backend's clock, then evaluate the frame. Each
    /// frame moves the simulated realtime by one NRT mix block (10 ms at 480 samples and 48 kHz).
    /// </summary>
    internal sealed class GameplayDriver
    {
        public const double FrameSeconds = 0.01;
        private readonly ISongAudioBackend _audio;

        public GameplayDriver(GameplaySessionController session, ISongAudioBackend audio)
        {
            Session = session;
            _audio = audio;
        }

        public GameplaySessionController Session { get; }
        public double Realtime { get; private set; } = 100.0;
        public bool AudioStalled { get; set; }

        public GameplayClockSample Clock() => new GameplayClockSample(
            _audio?.Clock.CurrentTime ?? Realtime,
            _audio?.StartDspTime ?? 100.0,
            Realtime,
            0);

        /// <summary>One gameplay frame; onFrame runs between the clock advance and judgement, where lane input is handled.</summary>
        public GameplaySessionSignal Step(Action onFrame = null)
        {
            Realtime += FrameSeconds;
            if (!AudioStalled) _audio?.Update();
            GameplaySessionSignal signals = Session.AdvanceClock(Clock());
            onFrame?.Invoke();
            return signals | Session.EvaluateFrame(0);
        }

        public void Press(int lane)
        {
            var result = Session.Press(lane, Realtime, Realtime, Clock(), 0);
            if (Session.TryResolvePressedKeySound(lane, result, out string soundId)) _audio?.PlayKeySound(soundId, lane);
            Session.Release(lane, Realtime, Realtime, Clock());
        }
    }
}
