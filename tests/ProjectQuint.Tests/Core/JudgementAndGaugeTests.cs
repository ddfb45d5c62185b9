/*
 * Runs the Pipeline chart through the judgement engine and the gauges. Each test builds a
 * RhythmJudgementEngine from the chart's notes, total lane count and tempo map. It then sends
 * presses, releases and time updates at chart times. Results are read through the Judged event,
 * the engine's counters and per-note states. The gauge tests attach a GaugeFallbackChain to the
 * same event, so the order of judgements drives every gauge change.
 */
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using Xunit;

namespace ProjectQuint.Tests.Core
{
    public class JudgementAndGaugeTests
    {
        private static PlayableChart LoadPipelineChart(TempHome home)
        {
            return CoreCharts.Load(CoreCharts.Write(home, CoreCharts.Pipeline)).Chart;
        }

        private static RhythmJudgementEngine CreateEngine(PlayableChart chart)
        {
            return new RhythmJudgementEngine(chart.Notes, laneCount: chart.Metadata.TotalLaneCount, tempoMap: chart.TempoMap);
        }

        [Fact]
        public void EngineJudgesPressesMissesAndAHeldLongNote()
        {
            using var home = new TempHome();
            var chart = LoadPipelineChart(home);
            var engine = CreateEngine(chart);
            var results = new List<JudgementResult>();
            engine.Judged += results.Add;
            int holdId = chart.Notes.Single(note => note.IsLong).Id;

            // Lane 1 pressed exactly at 0 s is Kool, and lane 2 pressed 100 ms after its 0.5 s
            // note is Good. Lane 4 has no note near 1.0 s (its note is at 3.25 s), so that press
            // yields no judgement.
            Assert.Equal(JudgementGrade.Kool, engine.Press(1, 0.0)?.Grade);
            Assert.Equal(JudgementGrade.Good, engine.Press(2, 0.6)?.Grade);
            Assert.Null(engine.Press(4, 1.0));
            Assert.Equal(JudgementGrade.Kool, engine.Press(3, 1.0)?.Grade);
            Assert.Equal(RuntimeNoteState.Holding, engine.GetState(holdId));
            // The untouched scratch note leaves its window while the hold goes on.
            engine.Update(1.5);
            Assert.Null(engine.Release(3, 2.0));
            Assert.Equal(RuntimeNoteState.Completed, engine.GetState(holdId));
            // Updating to 10 s passes every remaining note, so the taps at 3.25, 3.5 and 4.25 s
            // are missed with the scratch.
            engine.Update(10.0);

            Assert.True(engine.IsFinished);
            // A two-beat hold earns eight sixteenth ticks, all Kool after a Kool head.
            Assert.Equal(8, results.Count(result => result.IsHoldTick && result.NoteId == holdId));
            Assert.Equal(1 + 1 + 8, engine.KoolCount);
            Assert.Equal(1, engine.GoodCount);
            // The misses are the scratch plus three later taps. With MaxCombo 8 and a final Combo
            // of 0, the misses cut the runs, and the last ones end play at zero.
            Assert.Equal(1 + 3, engine.MissCount);
            Assert.Equal(8, engine.MaxCombo);
            Assert.Equal(0, engine.Combo);
        }

        [Fact]
        public void ReleasingAHoldEarlyBreaksIt()
        {
            using var home = new TempHome();
            var chart = LoadPipelineChart(home);
            var engine = CreateEngine(chart);
            int holdId = chart.Notes.Single(note => note.IsLong).Id;

            engine.Press(3, 1.0);
            // The release comes 0.5 s before the hold's 2.0 s end. It returns a Miss marked as a
            // long-note break, which resets the combo. The note reads Failed once time passes its
            // end.
            var broken = engine.Release(3, 1.5);

            Assert.NotNull(broken);
            Assert.True(broken.Value.LongNoteBreak);
            Assert.Equal(JudgementGrade.Miss, broken.Value.Grade);
            Assert.Equal(0, engine.Combo);
            engine.Update(2.0);
            Assert.Equal(RuntimeNoteState.Failed, engine.GetState(holdId));
        }

        [Fact]
        public void NormalGaugeClearsOnAFullRun()
        {
            using var home = new TempHome();
            var chart = LoadPipelineChart(home);
            var engine = CreateEngine(chart);
            // With fallback off, only the Normal gauge is in play. It starts from the chart's
            // TOTAL of 300 and the count of its seven notes.
            var gauge = new GaugeFallbackChain(GaugeMode.Normal, chart.Metadata.GaugeTotal, chart.Notes.Count, fallbackEnabled: false);
            // As in play: hold ticks never move the gauge.
            engine.Judged += result =>
            {
                // Results that suppress gameplay penalties are kept off the gauge, like hold
                // ticks.
                if (!result.IsHoldTick && !result.SuppressGameplayPenalty) gauge.Apply(result);
            };

            foreach (var note in chart.Notes)
            {
                engine.Press(note.Lane, note.StartTime);
                // Each note is pressed at its exact start, and the hold is released at its exact
                // end, so every judgement is clean.
                if (note.IsLong) engine.Release(note.Lane, note.EndTime);
            }
            engine.Update(10.0);

            Assert.True(engine.IsFinished);
            Assert.Equal(0, engine.MissCount);
            Assert.Equal(PlayGauge.MaximumValue, gauge.ActiveGauge.Value);
            Assert.True(gauge.ActiveGauge.IsCleared);
        }

        [Fact]
        public void ExHardGaugeFailsOnMissesAndFallsBackToHard()
        {
            using var home = new TempHome();
            var chart = LoadPipelineChart(home);
            var engine = CreateEngine(chart);
            var gauge = new GaugeFallbackChain(GaugeMode.ExHard, chart.Metadata.GaugeTotal, chart.Notes.Count, fallbackEnabled: true);
            var transitions = new List<GaugeTransition>();
            engine.Judged += result => transitions.Add(gauge.Apply(result));

            // Every one of the seven notes is missed: ExHard loses 16 a miss and empties on the
            // seventh.
            engine.Update(10.0);

            // The missed hold also loses its eight ticks, which the gauge never sees.
            Assert.Equal(7 + 8, engine.MissCount);
            // GaugeAt(0) is the starting ExHard gauge, and it is failed. The single changed
            // transition is its hand-off to Hard, which stays alive to the end.
            Assert.True(gauge.GaugeAt(0).IsFailed);
            var shift = Assert.Single(transitions, transition => transition.Changed);
            Assert.Equal(GaugeMode.ExHard, shift.From);
            Assert.Equal(GaugeMode.Hard, shift.To);
            Assert.Equal(GaugeMode.Hard, gauge.ActiveGauge.Mode);
            Assert.False(gauge.ActiveGauge.IsFailed);
        }
    }
}
