/*
 * Checks how a DSP buffer profile maps to a buffer length, how that length reaches Unity audio and
 * the FMOD Core factory, and how the song audio backend is chosen from the command line.
 * AudioDspBufferController.TryApply takes a profile and a callback. When the callback returns
 * true, the profile is applied and a snapshot of the resulting configuration comes back; when it
 * returns false, the earlier profile stays. Tests that change Unity's configuration reapply
 * Balanced in finally, so later tests start from the same buffer. AudioBackendSelection.TryParse
 * reads the arguments into either a backend kind or an error text.
 */
using ProjectQuint.Audio;
using ProjectQuint.Settings;
using Xunit;

namespace ProjectQuint.Tests.Audio
{
    public sealed class AudioSettingsTests
    {
        /// <summary>
        /// LowLatency expects 128 samples and Safe 512. Balanced, the starting and restored
        /// profile, gives 256 as the blocked-reset test shows.
        /// </summary>
        [Theory]
        [InlineData(AudioDspBufferProfile.LowLatency, 128)]
        [InlineData(AudioDspBufferProfile.Safe, 512)]
        public void DspBufferProfileIsAppliedToUnityAudio(AudioDspBufferProfile profile, int samples)
        {
            using (var controller = new AudioDspBufferController(AudioDspBufferProfile.Balanced))
            {
                try
                {
                    bool applied = controller.TryApply(profile, () => true, out AudioDspConfigurationSnapshot snapshot);

                    // LastError is passed as the assert message, so a failed apply shows its
                    // reason.
                    Assert.True(applied, controller.LastError);
                    Assert.Equal(profile, controller.RequestedProfile);
                    Assert.Equal(samples, snapshot.BufferLength);
                    Assert.True(snapshot.IsExactBufferMatch);
                    // The length is also read back from Unity's own AudioSettings configuration,
                    // not only from the snapshot.
                    Assert.Equal(samples, UnityEngine.AudioSettings.GetConfiguration().dspBufferSize);
                }
                finally
                {
                    controller.TryApply(AudioDspBufferProfile.Balanced, () => true, out _);
                }
            }
        }

        [Fact]
        public void BlockedResetKeepsTheEarlierProfile()
        {
            using (var controller = new AudioDspBufferController(AudioDspBufferProfile.Balanced))
            {
                controller.TryApply(AudioDspBufferProfile.Balanced, () => true, out _);

                // The callback returns false, which blocks the reset, so LowLatency is never
                // applied.
                bool applied = controller.TryApply(AudioDspBufferProfile.LowLatency, () => false, out AudioDspConfigurationSnapshot snapshot);

                Assert.False(applied);
                Assert.Contains("blocked", controller.LastError);
                Assert.Equal(AudioDspBufferProfile.Balanced, controller.RequestedProfile);
                // The snapshot still reports 256 samples, the Balanced length set by the apply
                // above.
                Assert.Equal(256, snapshot.BufferLength);
            }
        }

        [Fact]
        public void UndefinedProfileFallsBackToTheSafeBuffer()
        {
            // 42 is not a defined profile, so the constructor falls back to Safe.
            using (var controller = new AudioDspBufferController((AudioDspBufferProfile)42))
            {
                try
                {
                    Assert.Equal(AudioDspBufferProfile.Safe, controller.RequestedProfile);

                    // The undefined value 7 also resolves to Safe, and TryApply still reports
                    // success, with the 512-sample buffer.
                    Assert.True(controller.TryApply((AudioDspBufferProfile)7, () => true, out AudioDspConfigurationSnapshot snapshot));

                    Assert.Equal(AudioDspBufferProfile.Safe, controller.RequestedProfile);
                    Assert.Equal(512, snapshot.BufferLength);
                }
                finally
                {
                    controller.TryApply(AudioDspBufferProfile.Balanced, () => true, out _);
                }
            }
        }

        [Theory]
        [InlineData(AudioDspBufferProfile.LowLatency)]
        [InlineData(AudioDspBufferProfile.Balanced)]
        [InlineData(AudioDspBufferProfile.Safe)]
        public void DspBufferProfileIsAppliedToFmodCore(AudioDspBufferProfile profile)
        {
            // GameSettings gives the sample count for the profile, and it is passed to the factory
            // as a uint.
            int samples = GameSettings.RequestedDspBufferSamples(profile);
            using (var factory = new FmodCoreSongAudioBackendFactory((uint)samples))
            {
                AudioOutputConfigurationSnapshot output = factory.OutputConfiguration;

                Assert.Equal("FMOD_CORE", output.BackendId);
                Assert.Equal(samples, output.BufferLength);
                // The FMOD output is expected to have four buffers of that length, for every
                // profile tested.
                Assert.Equal(4, output.BufferCount);
            }
        }

        /// <summary>
        /// With no arguments, FMOD Core is chosen. The flag and its value match regardless of case,
        /// Unity-Audio is accepted as Unity, unrelated arguments such as -batchmode are skipped,
        /// and when the flag repeats the last value wins.
        /// </summary>
        [Theory]
        [InlineData(new string[0], SongAudioBackendKind.FmodCore)]
        [InlineData(new[] { "-projectquint-audio-backend", "unity" }, SongAudioBackendKind.Unity)]
        [InlineData(new[] { "-batchmode", "-PROJECTQUINT-AUDIO-BACKEND", "Unity-Audio" }, SongAudioBackendKind.Unity)]
        [InlineData(new[] { "-projectquint-audio-backend", "unity", "-projectquint-audio-backend", "fmod-core" }, SongAudioBackendKind.FmodCore)]
        public void AudioBackendIsChosenFromTheCommandLine(string[] arguments, SongAudioBackendKind expected)
        {
            Assert.True(AudioBackendSelection.TryParse(arguments, out SongAudioBackendKind backend, out string error));
            Assert.Equal(expected, backend);
            Assert.Equal(string.Empty, error);
        }

        /// <summary>
        /// Each of these fails: a flag with no value, an unknown name, and an unknown value placed
        /// after a valid one. The last case shows that an earlier good value does not mask a bad
        /// one that follows.
        /// </summary>
        [Theory]
        [InlineData(new[] { "-projectquint-audio-backend" }, "requires")]
        [InlineData(new[] { "-projectquint-audio-backend", "openal" }, "Unsupported audio backend 'openal'")]
        [InlineData(new[] { "-projectquint-audio-backend", "unity", "-projectquint-audio-backend", "x" }, "Unsupported")]
        public void BadAudioBackendArgumentIsRejected(string[] arguments, string message)
        {
            Assert.False(AudioBackendSelection.TryParse(arguments, out _, out string error));
            Assert.Contains(message, error);
        }
    }
}
