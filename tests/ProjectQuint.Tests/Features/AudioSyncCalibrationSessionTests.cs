using System;
using ProjectQuint.Audio;
using ProjectQuint.Core.Timing;
using ProjectQuint.Features.Settings;
using Xunit;

namespace ProjectQuint.Tests.Features
{
    public class AudioSyncCalibrationSessionTests : IDisposable
    {
        // NRT output: every audio update mixes one 480-sample block, 10 ms at 48 kHz.
        private readonly FmodCoreSongAudioBackendFactory _audio = new FmodCoreSongAudioBackendFactory(480, true);

        public void Dispose() => _audio.Dispose();

        /// <summary>
        /// Runs the session on the FMOD clock as the options screen does, tapping each click
        /// latencyMilliseconds after it (tapping nothing when null), until the session leaves
        /// Running.
        /// </summary>
        private AudioSyncCalibrationSession Run(double? latencyMilliseconds)
        {
            var session = new AudioSyncCalibrationSession(
                _audio.CreateAudioSyncMetronome(0.8f), _audio.Clock, "  Test Output  ");
            session.Begin();
            Assert.Equal(AudioSyncCalibrationPhase.Running, session.Phase);
            // The first click is scheduled 1.00 s in, then one every 0.75 s.
            double firstClick = _audio.Clock.CurrentTime + 1.0;
            int nextTap = 0;
            for (int update = 0; update < 5000 && session.Phase == AudioSyncCalibrationPhase.Running; update++)
            {
                _audio.UpdateAudioSystem();
                double now = _audio.Clock.CurrentTime;
                if (latencyMilliseconds.HasValue && nextTap < 28)
                {
                    double tapTime = firstClick + nextTap * 0.75 + latencyMilliseconds.Value / 1000.0;
                    if (now >= tapTime)
                    {
                        // The input event is stamped when the key went down, before this update.
                        Assert.True(session.RecordTap(tapTime, now));
                        nextTap++;
                    }
                }
                session.Update();
            }
            return session;
        }

        [Fact]
        public void TapsOnTheClicksGiveARecommendedLatency()
        {
            using var session = Run(latencyMilliseconds: 46);

            Assert.Equal(AudioSyncCalibrationPhase.Result, session.Phase);
            Assert.Equal("Test Output", session.DeviceName);
            Assert.Equal(4, session.PracticeProgress);
            Assert.Equal(24, session.MeasurementProgress);
            Assert.Equal(46, session.Result.RecommendedLatencyMilliseconds);
            Assert.Equal(AudioSyncStability.Good, session.Result.Stability);
            Assert.True(session.Result.CanApply);
        }

        [Fact]
        public void MissedClicksEndTheSessionWithAnError()
        {
            using var session = Run(latencyMilliseconds: null);

            Assert.Equal(AudioSyncCalibrationPhase.Error, session.Phase);
            Assert.StartsWith("TAPS WERE NOT DETECTED WITHIN 650 ms", session.Error);
            Assert.False(session.RecordTap(0, 0));
        }

        [Fact]
        public void ADisposedSessionCannotBeginAgain()
        {
            var session = new AudioSyncCalibrationSession(_audio.CreateAudioSyncMetronome(0.8f), _audio.Clock, "");
            Assert.Equal("UNKNOWN DEVICE", session.DeviceName);
            session.Dispose();
            session.Dispose();

            Assert.Throws<ObjectDisposedException>(() => session.Begin());
        }
    }
}
