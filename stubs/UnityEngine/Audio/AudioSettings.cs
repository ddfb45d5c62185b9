// Stands in for part of the Unity engine: AudioSettings and AudioConfiguration. The DSP clock is a real clock;
// the configuration is what the game last set (at start 48000 Hz and 4 buffers of 256 samples,
// the size of the project's default Balanced profile).
using System.Diagnostics;

namespace UnityEngine
{
    public struct AudioConfiguration
    {
        public int sampleRate;
        public int dspBufferSize;
    }

    public static class AudioSettings
    {
        private const int BufferCount = 4;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly object Gate = new object();
        private static AudioConfiguration _configuration = new AudioConfiguration
        {
            sampleRate = 48000,
            dspBufferSize = 256
        };

        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        // Seconds of audio the mixer has processed, which moves with real time.
        public static double dspTime => Clock.Elapsed.TotalSeconds;

        public static int outputSampleRate
        {
            get
            {
                lock (Gate)
                {
                    return _configuration.sampleRate;
                }
            }
        }

        public static AudioConfiguration GetConfiguration()
        {
            lock (Gate)
            {
                return _configuration;
            }
        }

        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            lock (Gate)
            {
                bufferLength = _configuration.dspBufferSize;
            }
            numBuffers = BufferCount;
        }

        // Restarts the mixer with the configuration; the change is reported as not caused by a device change.
        public static bool Reset(AudioConfiguration config)
        {
            if (config.sampleRate <= 0 || config.dspBufferSize <= 0)
            {
                return false;
            }
            lock (Gate)
            {
                _configuration = config;
            }
            OnAudioConfigurationChanged?.Invoke(false);
            return true;
        }
    }
}
