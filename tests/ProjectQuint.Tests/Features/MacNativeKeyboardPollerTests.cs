/*
 * Checks how MacNativeKeyboardPoller behaves when its native plugin cannot be loaded. TryStart
 * returns false with an error, IsRunning stays false, resuming returns no held lanes, and the
 * snapshot holds no samples.
 */
using ProjectQuint.Features.Gameplay;
using ProjectQuint.Settings;
using Xunit;

namespace ProjectQuint.Tests.Features
{
    public class MacNativeKeyboardPollerTests
    {
        [Fact]
        public void WithoutTheNativePluginTheStartFailsAndPollingStaysOff()
        {
            using var poller = new MacNativeKeyboardPoller();
            var settings = new GameSettings();
            settings.Normalize();

            // The error text starts with a fixed prefix that callers can match.
            bool started = poller.TryStart(settings, 7, true, InputPollingRate.Hz1000, 0.0, out string error);

            Assert.False(started);
            Assert.StartsWith("NATIVE INPUT PLUGIN UNAVAILABLE", error);
            Assert.False(poller.IsRunning);
            Assert.Null(poller.ResumeAndCaptureHeldLanes());
            Assert.Equal(0, poller.CaptureSnapshot().SampleCount);
        }
    }
}
