/*
 * Checks how notes reach the gameplay screen. GameplayNoteWindow picks the notes to draw from the
 * judgement state and song time. GameplayPlayfieldPresenter turns those notes into a mesh whose
 * vertex count is read back through mesh telemetry. One test loads a small BMS chart and compares
 * the mesh at two song times; the other drives judgement by hand to see when tap and long notes
 * leave the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Bms;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Settings;
using ProjectQuint.UI;
using UnityEngine;
using Xunit;

namespace ProjectQuint.Tests.UI
{
    public class PlayfieldTests : IDisposable
    {
        /// <summary>
        /// Five keys at 120 BPM (a measure is 2 s): key 1 at 2.0 s, key 2 at 2.5 s, key 3 at
        /// 3.0 s, key 4 at 3.5 s, key 5 at 6.0 s.
        /// </summary>
        private const string ShortChart =
            "#PLAYER 1\n" +
            "#TITLE Playfield Song\n" +
            "#BPM 120\n" +
            "#WAV01 hit.wav\n" +
            "#00111:01000000\n" +
            "#00112:00010000\n" +
            "#00113:00000100\n" +
            "#00114:00000001\n" +
            "#00315:01\n";

        /// <summary>
        /// This value is passed to both the approach-time calculation and the playfield update, so
        /// the note window and the mesh work from the same speed.
        /// </summary>
        private const float NoteSpeed = 2.5f;

        private readonly TempHome _home = new TempHome();
        private readonly GameObject _owner = new GameObject("ProjectQuint Test Owner");

        public void Dispose()
        {
            StandInPlayerLoop.Reset();
            _home.Dispose();
        }

        [Fact]
        public void PlayfieldBuildsAMeshWithTheVisibleNotesOfTheChart()
        {
            PlayableChart chart = LoadChart();
            var judgement = new RhythmJudgementEngine(chart.Notes, JudgementProfile.ProjectQuint, 5);
            var window = new GameplayNoteWindow();
            window.Reset(chart.Notes);
            var playfield = new GameplayPlayfieldPresenter(_owner);
            playfield.SetVisible(true);
            // Enabled so BuildMesh can read the vertex count back after each update.
            playfield.SetTelemetryEnabled(true);
            double approach = ProjectQuintPresentation.CalculateApproachSeconds(NoteSpeed);
            // The first note is on its way, half an approach away; the 6 s note is never near.
            double songTime = 2.0 - approach * 0.5;

            // Ten seconds earlier the window is expected to be empty, so this count is the mesh
            // without note heads and serves as the baseline.
            int emptyVertices = BuildMesh(playfield, window, judgement, chart, songTime - 10d);
            int vertices = BuildMesh(playfield, window, judgement, chart, songTime);

            // A note is visible if it is not yet reached and is at most one approach ahead; the
            // first note, half an approach away, always qualifies.
            var expected = chart.Notes.Where(note => note.StartTime >= songTime && note.StartTime - songTime <= approach).ToList();
            Assert.NotEmpty(expected);
            // The 6.0 s note lies far beyond the window.
            Assert.DoesNotContain(window.VisibleNotes, note => note.StartTime > 5d);
            Assert.Equal(expected.Select(note => note.Id), window.VisibleNotes.Select(note => note.Id));
            // Each bar note head is one quad of four vertices.
            Assert.Equal(emptyVertices + 4 * expected.Count, vertices);

            // The test class's Dispose does not release the playfield, so it is released here.
            playfield.Dispose();
        }

        [Fact]
        public void AHitNoteLeavesTheWindowWhileAHeldLongNoteStaysUntilItsTail()
        {
            // Both notes start at 1.0 s; only the second has a tail, at 3.0 s.
            var tap = new PlayableNote { Id = 0, Lane = 0, StartTime = 1.0, EndTime = 1.0 };
            var held = new PlayableNote { Id = 1, Lane = 1, StartTime = 1.0, EndTime = 3.0 };
            var judgement = new RhythmJudgementEngine(new[] { tap, held }, JudgementProfile.ProjectQuint, 2);
            var window = new GameplayNoteWindow();
            // The notes are given in reverse id order, so the first check sorts the ids before
            // comparing.
            window.Reset(new[] { held, tap });

            // At song time 0.5 with a 1.0 s approach, both notes at 1.0 s are 0.5 s ahead and
            // visible. The null scroll map and tempo 150 fill the slots BuildMesh takes from the
            // chart.
            window.Update(judgement, 0.5, 1.0, null, 150d);
            Assert.Equal(new[] { 0, 1 }, window.VisibleNotes.Select(note => note.Id).OrderBy(id => id));

            judgement.Press(0, 1.0);
            judgement.Press(1, 1.0);
            // After both notes are hit at 1.0 s, the judged tap is dropped while the held long
            // note stays.
            window.Update(judgement, 1.5, 1.0, null, 150d);
            Assert.Equal(new[] { 1 }, window.VisibleNotes.Select(note => note.Id));

            // Releasing at 1.6 s, before the 3.0 s tail, makes the long note dead, yet the window
            // still shows it.
            judgement.Release(1, 1.6);
            Assert.True(GameplayNotePresentationPolicy.IsDeadLongNote(held, judgement.GetState(1), 1.7));
            window.Update(judgement, 1.7, 1.0, null, 150d);
            Assert.Equal(new[] { 1 }, window.VisibleNotes.Select(note => note.Id));

            // Once judgement has moved past the 3.0 s tail, the window is empty.
            judgement.Update(3.1);
            window.Update(judgement, 3.1, 1.0, null, 150d);
            Assert.Empty(window.VisibleNotes);
        }

        private int BuildMesh(GameplayPlayfieldPresenter playfield, GameplayNoteWindow window, RhythmJudgementEngine judgement, PlayableChart chart, double songTime)
        {
            // The window is refreshed first, so the playfield draws the notes for this song time.
            window.Update(judgement, songTime, ProjectQuintPresentation.CalculateApproachSeconds(NoteSpeed), chart.ScrollMap, chart.Metadata.InitialTempo);
            // The per-lane arrays have five entries, one per chart key; most other arguments are
            // null, off or fixed choices.
            playfield.Update(window.VisibleNotes, judgement, songTime, new bool[5], new double[5], null, null, null, null, 0f,
                NoteSpeed, GameplayGearPosition.Center, GameplayNoteSkin.Bar, LongNoteVisualStyle.Thin, BgaDisplayMode.Full,
                GameplaySkin.IceBlue, true, false, chart.ScrollMap, chart.Metadata.InitialTempo, false);
            // Forces the canvas rebuild, so the mesh and its telemetry exist before they are read.
            Canvas.ForceUpdateCanvases();
            // The assert fails if no mesh telemetry was recorded for this update.
            Assert.True(playfield.TryConsumeMeshTelemetry(out double milliseconds, out int vertexCount));
            return vertexCount;
        }

        private PlayableChart LoadChart()
        {
            // The chart is written under songs/ in the temporary HOME, and LaneModifier.Off keeps
            // the notes in their written lanes.
            string path = _home.WriteText("songs/playfield.bms", ShortChart);
            var compiled = BmsTimelineCompiler.Compile(BmsParser.ParseFile(path, 1, 0));
            return BmsPlayableChartConverter.Convert(compiled, LaneModifier.Off).Chart;
        }
    }
}
