using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ProjectQuint.Bootstrap;
using ProjectQuint.Library;
using ProjectQuint.Persistence;
using ProjectQuint.Settings;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace ProjectQuint.Tests.Bootstrap
{
    /// <summary>
    /// Runs the app as the player does: the app object is created (Awake runs at once), frames are
    /// stepped through the stand-in loop and keys are pressed through the stand-in keyboard.
    /// </summary>
    public class AppTests : IDisposable
    {
        private readonly TempHome _home = new TempHome();
        private readonly List<int> _exitCodes = new List<int>();

        public AppTests()
        {
            StandInInput.Reset();
            StandInPlayerLoop.QuitHandler = code => _exitCodes.Add(code);
        }

        public void Dispose()
        {
            StandInPlayerLoop.Reset();
            StandInInput.Reset();
            StandInPlayerLoop.QuitHandler = null;
            _home.Dispose();
        }

        private static void StartApp()
        {
            new GameObject("ProjectQuint App").AddComponent<ProjectQuintApp>();
        }

        private static void RunUntil(Func<bool> condition, string what, double seconds = 20)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    var screen = new StringWriter();
                    StandInPanels.Print(screen);
                    throw new TimeoutException("Never reached: " + what + "\n" + screen);
                }
                StandInPlayerLoop.RunFrame();
                Thread.Sleep(4);
            }
        }

        /// <summary>Down on the next frame, up on the one after; both frames are run.</summary>
        private static void Press(Key key)
        {
            StandInInput.Press(key);
            StandInPlayerLoop.RunFrame();
            StandInPlayerLoop.RunFrame();
        }

        private static bool Visible(string name) => StandInPanels.FindVisible(name) != null;

        private void WriteSettings(string fields)
        {
            // A recent update check keeps the automatic check off the network.
            _home.WriteText(
                Path.GetRelativePath(_home.Root, PersistencePaths.Settings),
                "{\"SchemaVersion\":12,\"Settings\":{" + fields +
                ",\"lastUpdateCheckUtcTicks\":" + DateTime.UtcNow.Ticks + "}}");
        }

        private static GameSettings SavedSettings()
        {
            return new GameSettingsRepository(new SettingsFileStore()).Load();
        }

        /// <summary>
        /// Registers a pack with one chart (and, given a URL, a difficulty table for it), then goes
        /// from the home menu to its library.
        /// </summary>
        private void OpenLibraryOfOnePack(string chartBody, string tableUrl = null)
        {
            string pack = _home.PathOf("Packs", "First");
            _home.WriteText(Path.Combine("Packs", "First", "song", "song.bms"),
                "#PLAYER 1\n#TITLE Song\n#ARTIST Tester\n#BPM 120\n#PLAYLEVEL 3\n#RANK 3\n#TOTAL 200\n" +
                chartBody);
            BmsPackDefinition registered = new BmsPackRegistry().RegisterFolder(pack);
            if (tableUrl != null)
            {
                new BmsPackRegistry().AssignDifficultyTable(
                    registered.Id, new BmsDifficultyTableRegistry().Register(tableUrl).Id);
            }
            StartApp();
            RunUntil(() => Visible("play-button"), "the home menu");
            Press(Key.Enter);
            RunUntil(() => Visible("pack-screen"), "the pack screen", 2);
            // The first row is the registered pack: Enter scans it and opens its library.
            Press(Key.Enter);
            RunUntil(() => Visible("library-list"), "the library");
        }

        [Fact]
        public void StartAppliesTheSavedSettingsAndSavesThemNormalised()
        {
            WriteSettings("\"masterVolumePercent\":40,\"vSyncEnabled\":false,\"noteSpeed\":12.5");
            TextWriter errors = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);

            try { StartApp(); } finally { Console.SetError(errors); }

            Assert.Equal(0.4f, AudioListener.volume, 3);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.True(Application.runInBackground);
            // The out-of-range speed was clamped and written back during start.
            string saved = File.ReadAllText(PersistencePaths.Settings);
            Assert.Contains("\"noteSpeed\":10", saved.Replace(" ", string.Empty));
            Assert.Equal(40, SavedSettings().MasterVolumePercent);
            Assert.Empty(_exitCodes);
            // The saved DSP buffer profile matches the engine's starting buffer, so no reset is asked.
            Assert.DoesNotContain("RESET FAILED", log.ToString());
        }

        [Fact]
        public void HomeMenuEnterOpensThePackScreen()
        {
            WriteSettings("\"masterVolumePercent\":100");
            StartApp();
            // The two startup logos run first; then the home menu shows.
            RunUntil(() => Visible("play-button"), "the home menu");
            Assert.False(Visible("pack-screen"));

            Press(Key.Enter);

            RunUntil(() => Visible("pack-screen"), "the pack screen", 2);
            Assert.False(Visible("play-button"));
        }

        [Fact]
        public void OptionsScreenChangesNoteSpeedWithTheArrowKeysAndSavesIt()
        {
            WriteSettings("\"noteSpeed\":4.3");
            OpenLibraryOfOnePack("#WAV01 key.wav\n#00111:01010101\n#00112:00010001\n");

            Press(Key.F10);
            RunUntil(() => Visible("options-root"), "the options screen", 2);
            // Gameplay opens first; its first row is the note speed. The release commits the edit.
            Press(Key.RightArrow);
            StandInPlayerLoop.RunFrame();

            Assert.Equal(4.4f, SavedSettings().NoteSpeed, 3);

            Press(Key.Escape);
            RunUntil(() => Visible("library-list") && !Visible("options-root"), "the library again", 2);
        }
    

        [Fact]
        public void ATableAddedByUrlTakesTheNameInItsHeaderWhenItsPackOpens()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://localhost:{port}/");
            server.Start();
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    try { context = server.GetContext(); } catch (HttpListenerException) { return; }
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath.EndsWith("header.json")
                        ? "{\"name\":\"Try Table\",\"symbol\":\"*\",\"data_url\":\"data.json\"}"
                        : "[{\"md5\":\"0123456789abcdef0123456789abcdef\",\"level\":\"1\",\"title\":\"Other\"}]");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            WriteSettings("\"masterVolumePercent\":100");
            string url = $"http://localhost:{port}/table/header.json";

            OpenLibraryOfOnePack("#WAV01 key.wav\n#00111:01010101\n", url);

            RunUntil(() => new BmsDifficultyTableRegistry().FindByUrl(url).DisplayName == "Try Table",
                "the header's name in the table registry");
        }

        [Fact]
        public void LaneKeysReachGameplayThroughTheInputSystemWithoutTheNativeSampler()
        {
            WriteSettings("\"noteSpeed\":4.3");
            TestFiles.WriteToneWav(_home.PathOf("Packs", "First", "song", "key.wav"), 0.1);
            // Notes every sixteenth on the first key lane for three measures, so any press hits one.
            OpenLibraryOfOnePack(
                "#WAV01 key.wav\n" +
                "#00111:01010101010101010101010101010101\n" +
                "#00211:01010101010101010101010101010101\n" +
                "#00311:01010101010101010101010101010101\n");
            Press(Key.Enter);
            RunUntil(() => Visible("hud-root"), "gameplay");
            string startScore = ((TextElement)StandInPanels.FindVisible("score-value")).text;

            // Lane 0 of every layout is bound to D; the notes start two seconds in.
            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < deadline && Visible("hud-root")
                   && ((TextElement)StandInPanels.FindVisible("score-value")).text == startScore)
            {
                Press(Key.D);
                for (int frame = 0; frame < 3; frame++) StandInPlayerLoop.RunFrame();
                Thread.Sleep(30);
            }

            var score = StandInPanels.FindVisible("score-value") as TextElement;
            Assert.NotNull(score);
            Assert.NotEqual(startScore, score.text);
        }
    }
}
