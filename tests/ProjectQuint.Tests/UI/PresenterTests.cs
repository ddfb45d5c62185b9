/*
 * Tests the UI Toolkit presenters through the UiScreens and StandInPanels helpers, checking which
 * labels show, what text and CSS classes they carry, and which action each click reports through
 * the callback given to the presenter. xUnit builds a new class instance per test, so every test
 * gets its own TempHome and owner GameObject, and Dispose resets StandInPlayerLoop and the home
 * afterwards. The results and HUD tests first feed a RhythmJudgementEngine and a PlayGauge three
 * hits on four notes. They then compare the shown text against values read back from those same
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Core.Progression;
using ProjectQuint.Features.Library;
using ProjectQuint.Library;
using ProjectQuint.Settings;
using ProjectQuint.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ProjectQuint.Tests.UI
{
    public class PresenterTests : IDisposable
    {
        private readonly TempHome _home = new TempHome();
        private readonly GameObject _owner = new GameObject("ProjectQuint Test Owner");

        /// <summary>
        /// xUnit calls this after each test; StandInPlayerLoop is reset before the home is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            StandInPlayerLoop.Reset();
            _home.Dispose();
        }

        [Fact]
        public void HomeMenuShowsPlayAndReportsItsClick()
        {
            var actions = new List<HomeMenuAction>();
            var home = new HomeScreenPresenter(_owner, actions.Add);
            // A new presenter starts hidden, so its button is not visible until SetVisible(true).
            Assert.False(UiScreens.Visible("play-button"));

            home.SetVisible(true);
            Assert.Equal("PLAY", UiScreens.Text("play-button"));
            UiScreens.Click("play-button");
            Assert.Equal(new[] { HomeMenuAction.Play }, actions);

            home.SetVisible(false);
            Assert.False(UiScreens.Visible("play-button"));
        }

        [Fact]
        public void UpdateNoticeShowsVersionAndBuildAndReportsTheClickedAction()
        {
            var actions = new List<UpdateNoticeAction>();
            var notice = new UpdateNoticePresenter(_owner, actions.Add);
            notice.SetVisible(true);
            // The version string is trimmed and upper-cased, so " v0.9.1 " shows as "V0.9.1"; the
            // third argument marks action 1, which gets the pq-selected class.
            notice.Update(" v0.9.1 ", 42, 1);

            Assert.Equal("V0.9.1", UiScreens.Text("update-version"));
            Assert.Equal("BUILD 42  //  macOS UNIVERSAL", UiScreens.Text("update-detail"));
            Assert.True(StandInPanels.FindVisible("update-action-1").ClassListContains("pq-selected"));
            // Clicking action 2 reports Skip through the callback given to the constructor.
            UiScreens.Click("update-action-2");
            Assert.Equal(new[] { UpdateNoticeAction.Skip }, actions);

            notice.SetVisible(false);
            Assert.False(UiScreens.Visible("update-version"));
        }

        [Fact]
        public void LibraryRowsShowTitlesAndClearLampsAndAClickedRowIsSelected()
        {
            var results = new List<LibraryUiResult>();
            var library = new PackMusicScreenPresenter(_owner, _ => { }, _ => { }, results.Add);
            // Row titles come from the chart file name without folder or extension, so
            // "/songs/a/first.bms" shows as "first".
            var songs = new List<SongLibraryEntry>
            {
                new SongLibraryEntry { ChartPath = "/songs/a/first.bms", ClearLamp = SongClearLamp.HardClear },
                new SongLibraryEntry { ChartPath = "/songs/b/second.bms", ClearLamp = SongClearLamp.NormalFailed }
            };
            library.SetScreen(PackMusicScreen.Library);
            // Selected index 1 shows the first song in the detail pane, and clicking the second
            // row later reports SelectedIndex 2, so in these assertions index 1 maps to the first
            // song and 2 to the second.
            UpdateLibrary(library, songs, 1);

            List<VisualElement> rows = StandInPanels.FindVisible("library-list")
                .Query<VisualElement>(className: "pm-library-row").ToList();
            // Rows are found by title rather than by position, so the checks do not depend on row
            // order.
            VisualElement first = rows.First(row => row.Q<Label>("row-title").text == "first");
            VisualElement second = rows.First(row => row.Q<Label>("row-title").text == "second");
            // HardClear maps to the pq-lamp-hard class and NormalFailed to pq-lamp-normal-failed.
            Assert.True(first.ClassListContains("pq-lamp-hard"));
            Assert.True(second.ClassListContains("pq-lamp-normal-failed"));
            Assert.Equal("first", UiScreens.Text("library-detail-title"));

            Assert.True(StandInPanels.Click(second));
            Assert.Equal(2, results.Last().SelectedIndex);

            // Switching to PackMusicScreen.None hides the library list.
            library.SetScreen(PackMusicScreen.None);
            Assert.False(UiScreens.Visible("library-list"));
        }

        [Fact]
        public void PauseAndGameOverMenusShowTheirEntriesAndReportTheClickedOne()
        {
            var pause = new List<PauseMenuAction>();
            var gameOver = new List<GameOverMenuAction>();
            var screens = new SessionScreensPresenter(_owner, Callbacks(pause, gameOver));
            screens.SetVisible(true);
            // Selected entry 0 and 30 of 120 seconds, with times formatted as m:ss to give "0:30 /
            // 2:00"; the -12 shows as "-12 ms".
            screens.UpdatePause(0, null, null, 30d, 120d, 2.5f, -12);

            Assert.Equal("RESUME", UiScreens.Text("pause-action-0"));
            Assert.Equal("RETRY", UiScreens.Text("pause-action-1"));
            Assert.Equal("EXIT TO SELECT", UiScreens.Text("pause-action-2"));
            Assert.Equal("0:30 / 2:00", UiScreens.Text("pause-song-time"));
            Assert.Equal("-12 ms", UiScreens.Text("pause-audio-latency"));
            UiScreens.Click("pause-action-1");
            Assert.Equal(new[] { PauseMenuAction.Retry }, pause);

            // Moving to game over hides the pause entries; ExHard appears as "EX HARD" in the
            // depleted message, and action 1 of this menu is ExitToSelect.
            screens.UpdateGameOver(1, GaugeMode.ExHard);
            Assert.False(UiScreens.Visible("pause-action-0"));
            Assert.Equal("EX HARD GAUGE DEPLETED", UiScreens.Text("game-over-gauge"));
            UiScreens.Click("game-over-action-1");
            Assert.Equal(new[] { GameOverMenuAction.ExitToSelect }, gameOver);

            screens.SetVisible(false);
            Assert.False(UiScreens.Visible("game-over-gauge"));
        }

        [Fact]
        public void ResultsShowTheScoreAndRankOfThePlay()
        {
            // Four notes at 1.0, 1.5, 2.0 and 2.5 seconds; the loop presses the first three
            // exactly on time and applies each judgement to the gauge.
            var notes = Notes(4);
            var judgement = new RhythmJudgementEngine(notes, JudgementProfile.ProjectQuint, 5);
            var gauge = new PlayGauge(GaugeMode.Normal, 200d, notes.Count);
            for (int index = 0; index < 3; index++)
            {
                gauge.Apply(judgement.Press(notes[index].Lane, notes[index].StartTime).Value);
            }
            // Moving the clock to 10 seconds takes it well past the unpressed fourth note at 2.5
            // before the results are drawn.
            judgement.Update(10d);
            var chart = new PlayableChart();
            chart.Metadata.Title = "Result Song";
            chart.Notes.AddRange(notes);

            var screens = new SessionScreensPresenter(_owner, Callbacks(new List<PauseMenuAction>(), new List<GameOverMenuAction>()));
            screens.SetVisible(true);
            // Results are drawn from the chart title, the engine and the gauge; with these
            // arguments the state reads FAILED, and the others are defaults, empty strings, nulls
            // or zero.
            screens.UpdateResults(chart, judgement, gauge, false, false, null, null, default(ProfileProgressUpdate), default(RatingUpdate),
                string.Empty, DateTime.UtcNow.Ticks, default(ProfileProgressSnapshot), 0, 60d);

            // The expected values use the same N0 format and PerformanceRank call as the screen,
            // so this checks the wiring rather than the scoring rules.
            Assert.Equal(judgement.Score.ToString("N0"), UiScreens.Text("results-score"));
            Assert.Equal(ProjectQuintPresentation.PerformanceRank(judgement.AccuracyPercent, judgement.Score), UiScreens.Text("results-rank"));
            Assert.Equal("FAILED", UiScreens.Text("results-state"));
            Assert.Equal("Result Song", UiScreens.Text("results-title"));

            screens.SetVisible(false);
            Assert.False(UiScreens.Visible("results-score"));
        }

        [Fact]
        public void HudShowsTheComboAndTheGauge()
        {
            var notes = Notes(4);
            var judgement = new RhythmJudgementEngine(notes, JudgementProfile.ProjectQuint, 5);
            var gauge = new PlayGauge(GaugeMode.Hard, 200d, notes.Count);
            for (int index = 0; index < 3; index++)
            {
                gauge.Apply(judgement.Press(notes[index].Lane, notes[index].StartTime).Value);
            }

            var hud = new GameplayHudPresenter(_owner);
            hud.SetVisible(true);
            // After three hits in a row the combo reads 3, and Hard mode is labelled HARD.
            hud.Update(judgement, gauge, 1.6d, GameplayGearPosition.Center, GameplaySkin.IceBlue, string.Empty);

            Assert.Equal("3", UiScreens.Text("combo-value"));
            Assert.Equal("HARD", UiScreens.Text("gauge-type"));
            // The gauge shows one decimal: the value is scaled by ten, rounded and scaled back, so
            // 87.46 would show as "87.5%".
            Assert.Equal(string.Format("{0:0.0}%", Math.Round(gauge.Value * 10d) / 10d), UiScreens.Text("gauge-value"));

            hud.SetVisible(false);
            Assert.False(UiScreens.Visible("combo-value"));

            // The combo box sits at 43% of the gear height and the rate box 74 pixels above it.
            var layout = GameplayHudLayout.Calculate(1920f, 1080f, GameplayGearPosition.Center);
            // For a 1080-pixel height, 1080 × 0.43 = 464.4, and less 31 gives 433.4 for the combo
            // y; the rate y is then 359.4. Both are compared to three decimal places.
            Assert.Equal(1080f * 0.43f - 31f, layout.Combo.y, 3);
            Assert.Equal(layout.Combo.y - 74f, layout.Rate.y, 3);
        }

        /// <summary>
        /// Builds count notes with ids from 0, lanes cycling through 0 to 4, and starts every half
        /// second from 1.0; EndTime equals StartTime, so every note has zero length.
        /// </summary>
        private static List<PlayableNote> Notes(int count)
        {
            var notes = new List<PlayableNote>();
            for (int index = 0; index < count; index++)
            {
                notes.Add(new PlayableNote { Id = index, Lane = index % 5, StartTime = 1d + index * 0.5d, EndTime = 1d + index * 0.5d });
            }

            return notes;
        }

        /// <summary>
        /// Builds the thirteen callbacks the session screens take; only the fifth (pause) and the
        /// seventh (game over) record into the given lists, and the rest ignore their calls.
        /// </summary>
        private static SessionScreensCallbacks Callbacks(List<PauseMenuAction> pause, List<GameOverMenuAction> gameOver)
        {
            return new SessionScreensCallbacks(
                () => { }, _ => { }, _ => { }, _ => { }, pause.Add, _ => { }, gameOver.Add,
                _ => { }, _ => { }, _ => { }, _ => { }, () => { }, () => { });
        }

        /// <summary>
        /// Passes the given songs and selected index, songs.Count once among the arguments, and
        /// fixed values for every other argument, so tests vary only the list and the selection.
        /// </summary>
        private static void UpdateLibrary(PackMusicScreenPresenter library, IReadOnlyList<SongLibraryEntry> songs, int selectedIndex)
        {
            library.UpdateLibrary(songs, selectedIndex, "/songs", "TEST PACK", string.Empty, 0, 0, 0, songs.Count, false, null,
                string.Empty, false, null, null, false, 0, false, 0, SongSortMode.Title, false, "TITLE",
                GameplayGearPosition.Center, 2.5f, GaugeMode.Normal, LaneModifier.Off, GameplaySkin.IceBlue, BgaPlaybackMode.Full,
                false, default(MusicSelectCompanion), false, 0, default(ProfileProgressSnapshot), 1);
        }
    }
}
