/*
 * Plays a course end to end against a temporary song library. Two charts are written and scanned,
 * a JSON course index names them by md5, and each stage is parsed, run through a headless gameplay
 * session and fed back into a CourseSessionController. The course controller holds the carried
 * gauge, combo and stage counts. Each stage is begun, played, its gauge captured and its judgement
 * accumulated, in that order, before the next stage or Complete. A third test shows that a course
 * naming a chart that is not in the library is refused at Begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Features.Course;
using ProjectQuint.Features.Gameplay;
using ProjectQuint.Features.Loading;
using ProjectQuint.Library;
using Xunit;

namespace ProjectQuint.Tests.Features
{
    public class CourseSessionTests : IDisposable
    {
        /// <summary>
        /// Temporary home folder holding the songs and the library cache; it is disposed with the
        /// test class.
        /// </summary>
        private readonly TempHome _home = new TempHome();

        public void Dispose() => _home.Dispose();

        /// <summary>A course of the short chart followed by the dense one, resolved against the scanned library.</summary>
        private AeryCourseDefinition WriteCourse()
        {
            FeatureSongs.WriteSong(_home, "stage1", FeatureSongs.Short);
            FeatureSongs.WriteSong(_home, "stage2", FeatureSongs.Dense);
            List<SongLibraryEntry> songs = FeatureSongs.Scan(_home);
            // Finds a scanned chart's md5 by title. Single throws unless exactly one scanned chart
            // has that title.
            string Md5(string title) => songs.Single(song => song.Metadata.Title == title).Metadata.Md5;
            // The course list is nested one level deeper here, an array of arrays. It carries two
            // constraints and a gold trophy with a miss rate of 1.0 and a score rate of 90.0.
            var index = AeryCourseIndex.Parse(
                "{\"name\":\"Test Table\",\"course\":[[{\"name\":\"Test Dan\",\"constraint\":[\"grade_mirror\",\"gauge_lr2\"]," +
                "\"md5\":[\"" + Md5("Feature Song") + "\",\"" + Md5("Dense Song") + "\"]," +
                "\"trophy\":[{\"name\":\"goldmedal\",\"missrate\":1.0,\"scorerate\":90.0}]}]]}");
            // Courses are read only after ResolveSongs has matched their md5 list against the
            // scanned entries.
            index.ResolveSongs(songs);
            return index.Courses.Single();
        }

        /// <summary>
        /// Plays the current stage as the game's course flow does: the Class gauge carries the
        /// course gauge and combo in, and every note is pressed on time unless pressNotes is false.
        /// Returns the session with the signals it ended on.
        /// </summary>
        private static (GameplaySessionController Session, GameplaySessionSignal End) PlayStage(
            CourseSessionController course, SongLibraryEntry stage, bool pressNotes)
        {
            // Parsed with LaneModifier.Off, so notes keep their chart lanes and the presses below
            // hit the right keys.
            SongLoadCoordinator.PreparedChart prepared = SongLoadCoordinator.ParseAndTransform(stage, LaneModifier.Off, 0);
            var session = new GameplaySessionController();
            session.LoadChart(prepared.Chart, prepared.NotesById);
            // With a null audio backend the driver's clock runs on its own realtime, so course
            // stages play without any sound.
            var driver = new GameplayDriver(session, null);
            // In Class gauge mode, the stage starts from the course's carried gauge value, its
            // current and max combo, and the course's gauge profile.
            session.Start(
                new GameplaySessionStartRequest(
                    GaugeMode.Class,
                    course.GaugeValue,
                    course.Progress.CurrentCombo,
                    course.Progress.MaxCombo,
                    course.ActiveCourse.ResolvedGaugeProfile),
                driver.Clock());
            // Notes are sorted by start time. Each is pressed in the first frame whose song time
            // has reached it, so it lands within one 10 ms frame of the note.
            var pending = new Queue<PlayableNote>(prepared.Chart.Notes.OrderBy(note => note.StartTime));
            // 2000 frames of 10 ms is 20 s of simulated time, well past either chart's end.
            for (int frame = 0; frame < 2000; frame++)
            {
                GameplaySessionSignal signals = driver.Step(() =>
                {
                    // A while rather than an if: the dense chart has four notes at the same
                    // instant, one per lane, and all of them must be pressed in the same frame.
                    while (pressNotes && pending.Count > 0 && session.FrameSongTime >= pending.Peek().StartTime)
                        driver.Press(pending.Dequeue().Lane);
                });
                // Either ending signal stops the stage. The full signal set is returned so callers
                // can tell which one fired.
                if ((signals & (GameplaySessionSignal.GaugeFailed | GameplaySessionSignal.SongFinished)) != 0)
                    return (session, signals);
            }
            throw new TimeoutException("The stage never ended.");
        }

        [Fact]
        public void ACourseAdvancesThroughItsStagesAndFailsOnAFailedStage()
        {
            AeryCourseDefinition definition = WriteCourse();
            Assert.True(definition.IsPlayable, definition.UnavailableReason);
            var course = new CourseSessionController();
            course.Begin(definition);

            // Stage 1 is cleared: its gauge and combo carry into stage 2.
            Assert.True(course.TryBeginStage(0, out SongLibraryEntry first));
            var (stage1, end1) = PlayStage(course, first, pressNotes: true);
            Assert.Equal(GameplaySessionSignal.SongFinished, end1);
            course.CaptureGauge(stage1.Gauge.Value);
            // A second accumulate for the same stage is refused, so each stage's judgement counts
            // once.
            Assert.True(course.TryAccumulateStage(stage1.Judgement, cleared: true));
            Assert.False(course.TryAccumulateStage(stage1.Judgement, cleared: true));
            // All four notes hit leaves a combo of four, which carries into stage 2.
            Assert.Equal(4, course.Progress.CurrentCombo);
            Assert.True(course.GaugeValue > 99.0);

            // Stage 2 is left unplayed until the Class gauge runs dry.
            Assert.True(course.TryBeginStage(1, out SongLibraryEntry second));
            Assert.Equal("Dense Song", second.Metadata.Title);
            // With no presses the 64 dense notes pass as misses, and the Class gauge fails before
            // the song ends.
            var (stage2, end2) = PlayStage(course, second, pressNotes: false);
            Assert.True((end2 & GameplaySessionSignal.GaugeFailed) != 0);
            Assert.Equal(GaugeMode.Class, stage2.Gauge.Mode);
            // The failed stage's gauge is captured as zero, which GaugeValue then reports.
            course.CaptureGauge(0.0);
            course.TryAccumulateStage(stage2.Judgement, cleared: false);
            // Completing with passed false gives no trophy and no badge, and no further stage can
            // begin.
            AeryCourseResult result = course.Complete(passed: false, "OFF");

            Assert.False(result.Cleared);
            // The failed second stage still counts as reached and played; only stage 1 counts as
            // cleared.
            Assert.Equal(2, result.StageReached);
            Assert.Equal(2, result.Progress.StagesPlayed);
            Assert.Equal(1, result.Progress.ClearedStages);
            Assert.Null(result.Trophy);
            Assert.False(course.Passed);
            Assert.False(course.CertificationBadgeEarned);
            Assert.Equal(0.0, course.GaugeValue);
            Assert.False(course.TryBeginStage(2, out _));
        }

        [Fact]
        public void APassedCourseEarnsItsTrophyAndTheBadgeOnce()
        {
            AeryCourseDefinition definition = WriteCourse();
            var course = new CourseSessionController();
            course.Begin(definition);
            // Each stage follows the same begin, play, capture, accumulate order as the first
            // test.
            for (int stage = 0; stage < definition.StageCount; stage++)
            {
                Assert.True(course.TryBeginStage(stage, out SongLibraryEntry entry));
                var (session, end) = PlayStage(course, entry, pressNotes: true);
                Assert.Equal(GameplaySessionSignal.SongFinished, end);
                course.CaptureGauge(session.Gauge.Value);
                course.TryAccumulateStage(session.Judgement, cleared: true);
            }

            AeryCourseResult result = course.Complete(passed: true, "OFF");

            Assert.True(result.Cleared);
            Assert.Equal(2, result.StageReached);
            // Combo carries across stages: four from the short chart plus all 64 dense notes.
            Assert.Equal(4 + 64, result.Progress.MaxCombo);
            Assert.Equal("GOLD", result.Trophy.DisplayName);
            Assert.True(course.CertificationBadgeEarned);
        }

        [Fact]
        public void AnUnplayableCourseIsRefusedWithItsReason()
        {
            FeatureSongs.WriteSong(_home, "stage1", FeatureSongs.Short);
            var index = AeryCourseIndex.Parse(
                "{\"course\":[{\"name\":\"Missing Dan\",\"md5\":[\"00000000000000000000000000000000\"]}]}");
            index.ResolveSongs(FeatureSongs.Scan(_home));
            var course = new CourseSessionController();

            var error = Assert.Throws<InvalidOperationException>(() => course.Begin(index.Courses.Single()));

            // The message counts the course's charts that did not resolve locally, and the failed
            // Begin leaves no stage able to start.
            Assert.Equal("1 LOCAL CHART(S) MISSING", error.Message);
            Assert.False(course.TryBeginStage(0, out _));
        }
    }
}
