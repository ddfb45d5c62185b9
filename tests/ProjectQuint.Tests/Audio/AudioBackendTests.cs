/*
 * Exercises the song audio backends built by the Unity and FMOD Core factories, using charts
 * written into a temporary home folder. Each test creates a factory and asks it for a backend on a
 * new GameObject. It drives the backend's Load coroutine to completion with AudioTestSupport.Run,
 * and only after that calls PrepareReactivePlayback and BeginPlayback, which is the order these
 * tests rely on. Load counts loaded, missing and undecodable sounds, and it reports failure
 * through LoadError instead of throwing. The FMOD tests then follow the song clock across pause
 * and resume, and count scheduled sources after key presses and after scheduling.
 */
using System;
using System.Threading;
using ProjectQuint.Audio;
using ProjectQuint.Core.Charts;
using UnityEngine;
using Xunit;

namespace ProjectQuint.Tests.Audio
{
    public sealed class AudioBackendTests
    {
        [Theory]
        [InlineData(SongAudioBackendKind.Unity)]
        [InlineData(SongAudioBackendKind.FmodCore)]
        public void KeySoundsLoadWithMissingAndUndecodableFilesCounted(SongAudioBackendKind kind)
        {
            using (var home = new TempHome())
            {
                // WriteMixedChart gives one sound that loads (tone.wav as 01). It gives two
                // missing sounds: missing.wav as 02, which has no file, and 04, which is never
                // declared. It gives one decode failure: bad.wav as 03. That is where the 1, 2 and
                // 1 counts asserted below come from.
                PlayableChart chart = AudioTestSupport.WriteMixedChart(home);
                ISongAudioBackendFactory factory = kind == SongAudioBackendKind.Unity
                    ? new UnitySongAudioBackendFactory()
                    : new FmodCoreSongAudioBackendFactory();
                // The factory is disposed in finally only if it implements IDisposable, so both
                // factory kinds share one path. The backend's using block disposes the backend
                // before this runs.
                try
                {
                    using (ISongAudioBackend backend = factory.Create(new GameObject("song audio")))
                    {
                        // Load returns a coroutine. Run steps through it, nested IEnumerators
                        // included, until it ends or 30 s pass, so the counts read below are
                        // final.
                        AudioTestSupport.Run(backend.Load(chart, null));

                        // An empty LoadError means the load counts as a success even though three
                        // of the four sounds failed. One playable sound is enough.
                        Assert.Equal(string.Empty, backend.LoadError);
                        Assert.Equal(1, backend.LoadedClipCount);
                        Assert.Equal(2, backend.MissingClipCount);
                        Assert.Equal(1, backend.DecodeFailedClipCount);
                        Assert.True(backend.EstimatedDecodedPcmBytes > 0);
                        // Loaded means playable: reactive playback can be prepared and started.
                        backend.PrepareReactivePlayback();
                        backend.BeginPlayback(true, 0.05);
                        // Stop ends playback before the using block disposes the backend.
                        backend.Stop();
                    }
                }
                finally
                {
                    (factory as IDisposable)?.Dispose();
                }
            }
        }

        [Theory]
        [InlineData(SongAudioBackendKind.Unity)]
        [InlineData(SongAudioBackendKind.FmodCore)]
        public void NoPlayableKeySoundFailsTheLoadWithoutThrowing(SongAudioBackendKind kind)
        {
            using (var home = new TempHome())
            {
                AudioTestSupport.WriteBrokenWav(home, "songs/bad.wav");
                // The only two key sounds are a broken file and a file that is never written, so
                // no sound can load.
                var chart = new PlayableChart { Duration = 1.0 };
                chart.Metadata.SourcePath = home.PathOf("songs", "chart.bms");
                chart.AudioResources["01"] = "bad.wav";
                chart.AudioResources["02"] = "gone.wav";
                chart.Notes.Add(new PlayableNote { Lane = 0, StartTime = 0.1, EndTime = 0.1, SoundId = "01" });
                chart.Notes.Add(new PlayableNote { Lane = 1, StartTime = 0.2, EndTime = 0.2, SoundId = "02" });
                ISongAudioBackendFactory factory = kind == SongAudioBackendKind.Unity
                    ? new UnitySongAudioBackendFactory()
                    : new FmodCoreSongAudioBackendFactory();
                try
                {
                    using (ISongAudioBackend backend = factory.Create(new GameObject("song audio")))
                    {
                        // Load must not throw here. The failure shows up only as text in
                        // LoadError.
                        AudioTestSupport.Run(backend.Load(chart, null));

                        // gone.wav counts as the missing sound and bad.wav as the decode failure.
                        Assert.Contains("1 missing, 1 decode failed", backend.LoadError);
                        // With nothing loaded, preparing reactive playback is refused with
                        // InvalidOperationException.
                        Assert.Throws<InvalidOperationException>(() => backend.PrepareReactivePlayback());
                    }
                }
                finally
                {
                    (factory as IDisposable)?.Dispose();
                }
            }
        }

        [Fact]
        public void FmodSongClockAdvancesWhilePlayingAndHoldsWhilePaused()
        {
            using (var home = new TempHome())
            using (var factory = new FmodCoreSongAudioBackendFactory())
            using (ISongAudioBackend backend = factory.Create(new GameObject("song audio")))
            {
                AudioTestSupport.Run(backend.Load(AudioTestSupport.WriteMixedChart(home), null));
                backend.PrepareReactivePlayback();
                backend.BeginPlayback(true, 0.05);
                // The clock value read right after BeginPlayback is the baseline. StartDspTime
                // must not be earlier than it, allowing 1 ms of tolerance.
                double started = backend.Clock.CurrentTime;
                Assert.True(backend.StartDspTime > started - 0.001);

                // WaitUntil polls every 5 ms for up to 5 s, so this waits until at least 100 ms of
                // song time has passed on the real audio clock.
                Assert.True(AudioTestSupport.WaitUntil(() => backend.Clock.CurrentTime >= started + 0.1));

                backend.Pause();
                double paused = backend.Clock.CurrentTime;
                Thread.Sleep(150);
                // Update runs after the sleep, so a clock that advanced on update would show it
                // here. The paused value must stay exactly equal.
                backend.Update();
                Assert.Equal(paused, backend.Clock.CurrentTime);

                backend.Resume();
                // After Resume the clock must move again, at least 50 ms past the paused value.
                Assert.True(AudioTestSupport.WaitUntil(() => backend.Clock.CurrentTime >= paused + 0.05));
                // The paused span is left out of song time: far less than the 150 ms slept has
                // passed since the pause on the song clock.
                Assert.True(backend.Clock.CurrentTime - paused < 0.14);
            }
        }

        [Fact]
        public void FmodReactiveKeySoundPlaysOnLanePress()
        {
            using (var home = new TempHome())
            using (var factory = new FmodCoreSongAudioBackendFactory())
            using (ISongAudioBackend backend = factory.Create(new GameObject("song audio")))
            {
                AudioTestSupport.Run(backend.Load(AudioTestSupport.WriteMixedChart(home), null));
                backend.PrepareReactivePlayback();
                backend.BeginPlayback(true, 0.05);
                // Counting sources before the press isolates the one source the key sound adds,
                // whatever was already scheduled.
                int before = backend.ScheduledSourceCount;

                // Sound 01 is tone.wav, which loads, and lane 0 is the lane its note uses in the
                // mixed chart.
                backend.PlayKeySound("01", 0);

                Assert.Equal(before + 1, backend.ScheduledSourceCount);
            }
        }

        /// <summary>
        /// Each case must leave the source count unchanged: a loaded sound on lane 8, sound 02
        /// which never loaded, and a press that would otherwise sound, made after Pause.
        /// </summary>
        [Theory]
        [InlineData("01", 8, false)]
        [InlineData("02", 0, false)]
        [InlineData("01", 0, true)]
        public void FmodKeySoundIsSilentOffLaneForUnloadedSoundsAndWhilePaused(string soundId, int lane, bool paused)
        {
            using (var home = new TempHome())
            using (var factory = new FmodCoreSongAudioBackendFactory())
            using (ISongAudioBackend backend = factory.Create(new GameObject("song audio")))
            {
                AudioTestSupport.Run(backend.Load(AudioTestSupport.WriteMixedChart(home), null));
                backend.PrepareReactivePlayback();
                backend.BeginPlayback(true, 0.05);
                if (paused) backend.Pause();
                int before = backend.ScheduledSourceCount;

                backend.PlayKeySound(soundId, lane);

                Assert.Equal(before, backend.ScheduledSourceCount);
            }
        }

        [Fact]
        public void FmodReactivePlaybackSchedulesOnlyBackgroundSounds()
        {
            // Key notes sound on presses, so the schedule holds the two background events only,
            // both beyond the 1 s scheduling horizon.
            using (var home = new TempHome())
            using (var factory = new FmodCoreSongAudioBackendFactory())
            using (ISongAudioBackend backend = factory.Create(new GameObject("song audio")))
            {
                // The key notes fall at 5, 6 and 7 s and the background events at 6 and 8 s, all
                // past the 1 s horizon.
                AudioTestSupport.WriteToneWav(home, "songs/tone.wav");
                var chart = new PlayableChart { Duration = 10.0 };
                chart.Metadata.SourcePath = home.PathOf("songs", "chart.bms");
                chart.AudioResources["01"] = "tone.wav";
                for (int index = 0; index < 3; index++)
                    chart.Notes.Add(new PlayableNote { Lane = index, StartTime = 5.0 + index, EndTime = 5.0 + index, SoundId = "01" });
                chart.BackgroundAudioEvents.Add(new PlayableAudioEvent { Time = 6.0, SoundId = "01" });
                chart.BackgroundAudioEvents.Add(new PlayableAudioEvent { Time = 8.0, SoundId = "01" });
                AudioTestSupport.Run(backend.Load(chart, null));
                backend.PrepareReactivePlayback();

                backend.BeginPlayback(true, 0.05);

                // The two pending events are the background ones. The three key notes are not
                // queued, because reactive playback sounds them on presses.
                Assert.Equal(2, backend.PendingScheduledEventCount);
                // No event is inside the horizon yet, so no source has been scheduled.
                Assert.Equal(0, backend.ScheduledSourceCount);
            }
        }
    }
}
