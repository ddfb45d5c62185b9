/*
 * Runs the short chart through the real load path and an FMOD backend, then drives a
 * GameplaySessionController frame by frame with GameplayDriver. Each test goes through
 * StartShortSong, which loads, commits and begins playback before calling Start. It then steps
 * until the session signals that the song finished or the gauge failed. The tests cover on-time
 * presses judged against the audio clock, auto play, and the switch to realtime when the audio
 * clock stalls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Audio;
using ProjectQuint.Core.Charts;
using ProjectQuint.Core.Gauge;
using ProjectQuint.Core.Judgement;
using ProjectQuint.Features.Gameplay;
using ProjectQuint.Features.Loading;
using UnityEngine;
using Xunit;

namespace ProjectQuint.Tests.Features
{
    public class GameplaySessionTests : IDisposable
    {
        private readonly TempHome _home = new TempHome();
        /// <summary>
        /// 480-sample mix blocks, matching the 10 ms frame that GameplayDriver steps by.
        /// </summary>
        private readonly FmodCoreSongAudioBackendFactory _audio = new FmodCoreSongAudioBackendFactory(480, true);
        private readonly GameObject _owner = new GameObject("Gameplay Test");
        /// <summary>
        /// Kept here after TakePreparedSong moves it out of the load result, and released in
        /// Dispose.
        /// </summary>
        private PreparedSong _song;

        public void Dispose()
        {
            // The song is released before the audio factory that created it is disposed.
            _song?.Dispose();
            StandInPlayerLoop.Reset();
            _audio.Dispose();
            _home.Dispose();
        }

        /// <summary>Loads the short chart and starts it as the game's BeginGameplay does.</summary>
        private GameplayDriver StartShortSong(GameplaySessionStartRequest request)
        {
            FeatureSongs.WriteSong(_home, "short", FeatureSongs.Short);
            var entry = FeatureSongs.Scan(_home).Single();
            // The load result is disposed at the end of this block, so the prepared song is taken
            // out of it first.
            using (SongLoadResult result = FeatureSongs.Load(_owner, _audio, FeatureSongs.Request(entry)))
            {
                Assert.True(result.IsSuccess, result.ErrorTitle + " " + result.ErrorDetail);
                _song = result.TakePreparedSong();
            }
            // The commit must succeed before the chart and audio are used.
            Assert.True(_song.TryCommit());
            var session = new GameplaySessionController();
            session.LoadChart(_song.Chart, _song.NotesById);
            // Playback is scheduled before Start, so the driver's first clock sample already
            // carries the audio start time.
            _song.Audio.BeginPlayback(true, 0.35);
            var driver = new GameplayDriver(session, _song.Audio);
            session.Start(request, driver.Clock());
            return driver;
        }

        private static GameplaySessionSignal RunToEnd(GameplayDriver driver, Action onFrame, Action<GameplaySessionSignal> observe = null)
        {
            // 2000 frames of 10 ms bound the run at 20 s.
            for (int frame = 0; frame < 2000; frame++)
            {
                GameplaySessionSignal signals = driver.Step(onFrame);
                observe?.Invoke(signals);
                // Returns on the first frame that carries either ending signal.
                if ((signals & (GameplaySessionSignal.SongFinished | GameplaySessionSignal.GaugeFailed)) != 0) return signals;
            }
            throw new TimeoutException("The chart never finished.");
        }

        [Fact]
        public void LanePressesOnTheAudioClockAreJudgedUntilTheChartFinishes()
        {
            var driver = StartShortSong(new GameplaySessionStartRequest(GaugeMode.Normal));
            GameplaySessionController session = driver.Session;
            var notes = session.Chart.Notes.OrderBy(note => note.StartTime).ToList();
            // The last note is left alone, so it passes as a miss.
            var pending = new Queue<PlayableNote>(notes.Take(3));
            var judged = new List<JudgementResult>();
            session.Judged += judged.Add;

            GameplaySessionSignal end = RunToEnd(driver, () =>
            {
                // An if rather than a while: the short chart's notes are 0.5 s apart, so at most
                // one is due in any frame.
                if (pending.Count > 0 && session.FrameSongTime >= pending.Peek().StartTime)
                    driver.Press(pending.Dequeue().Lane);
            });

            // The song time followed the FMOD clock from the scheduled start.
            Assert.True(driver.Clock().CurrentDspTime - _song.Audio.StartDspTime >= session.Chart.Duration + 0.5);
            Assert.Equal(GameplaySessionSignal.SongFinished, end);
            // Judged fires in judgement order: the three pressed notes first, then the unpressed
            // last note as it passes.
            Assert.Equal(new[] { JudgementGrade.Kool, JudgementGrade.Kool, JudgementGrade.Kool, JudgementGrade.Miss },
                judged.Select(result => result.Grade));
            Assert.Equal(3, session.Judgement.KoolCount);
            Assert.Equal(1, session.Judgement.MissCount);
            Assert.True(session.Judgement.IsFinished);
            // TOTAL 200 over four notes: three Kools lift the Normal gauge from 20 past the border.
            Assert.Equal(GaugeMode.Normal, session.Gauge.Mode);
            Assert.True(session.Gauge.IsCleared);
            Assert.True(session.AllowsRecordCommit);
        }

        [Fact]
        public void AutoPlayHitsEveryNote()
        {
            // Hard gauge with auto play. No onFrame is passed, so every press comes from the
            // session itself.
            var driver = StartShortSong(new GameplaySessionStartRequest(GaugeMode.Hard, autoPlay: true));
            GameplaySessionController session = driver.Session;
            var pressed = new List<PlayableNote>();
            session.AutoPlayNotePressed += pressed.Add;

            GameplaySessionSignal end = RunToEnd(driver, null);

            Assert.Equal(GameplaySessionSignal.SongFinished, end);
            // Each note id appears exactly once among the auto presses, compared after sorting
            // both lists.
            Assert.Equal(session.Chart.Notes.Select(note => note.Id).OrderBy(id => id), pressed.Select(note => note.Id).OrderBy(id => id));
            Assert.Equal(session.Chart.Notes.Count, session.Judgement.KoolCount);
            Assert.Equal(0, session.Judgement.MissCount);
            Assert.False(session.Gauge.IsFailed);
            // Auto play never writes a record.
            Assert.False(session.AllowsRecordCommit);
        }

        [Fact]
        public void AStalledAudioClockSignalsTheFallbackOnceAndKeepsTime()
        {
            var driver = StartShortSong(new GameplaySessionStartRequest(GaugeMode.Normal));
            // 50 frames, 0.5 s, so the session clock is following audio time before the stall.
            for (int frame = 0; frame < 50; frame++) driver.Step();
            double before = driver.Session.FrameSongTime;

            // While stalled, the driver skips the backend's Update, so the DSP clock stops while
            // Realtime keeps advancing.
            driver.AudioStalled = true;
            var signals = new List<GameplaySessionSignal>();
            // 40 frames is 0.4 s of realtime.
            for (int frame = 0; frame < 40; frame++) signals.Add(driver.Step());

            // The fallback signal appears in one frame only, not in every stalled frame.
            Assert.Equal(1, signals.Count(signal => (signal & GameplaySessionSignal.ClockFallbackActivated) != 0));
            // The fallback stays active after its signal. Song time must then reach at least 0.39
            // s past before, one 10 ms frame short of the 0.4 s stepped.
            Assert.True(driver.Session.IsClockFallbackActive);
            // Realtime carries the song on while the DSP clock stands still.
            Assert.True(driver.Session.FrameSongTime >= before + 0.39 - 1e-9);
        }
    }
}
