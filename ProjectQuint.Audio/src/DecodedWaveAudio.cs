/*
 * Holds decoded float samples with their channel count and sample rate; FrameCount uses integer
 * division, so 11 samples in stereo give 5 frames.
 */
namespace ProjectQuint.Audio
{
    public sealed class DecodedWaveAudio
    {
        public DecodedWaveAudio(float[] samples, int channels, int sampleRate)
        {
            Samples = samples;
            Channels = channels;
            SampleRate = sampleRate;
        }

        public float[] Samples { get; }
        public int Channels { get; }
        public int SampleRate { get; }
        public int FrameCount { get { return Samples.Length / Channels; } }
    }
}
