/*
 * Renders scheduled sound events offline into one stereo float buffer at a chosen sample rate. Mix
 * groups events by sound ID, keeping the order in which IDs first appear, so each clip is
 * resampled only once. It then feeds each group to a SmoothAudioMixAccumulator, which adds the
 * resampled clip at every event time and grows its buffer as needed. Complete soft-limits every
 * sample and closes the accumulator. The buffer length is bounded by MaximumDurationSeconds, and
 * cancellation is checked throughout the long loops.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ProjectQuint.Audio
{
    internal static class SmoothAudioMixer
    {
        /// <summary>
        /// Samples in every resampled clip and in the mix are stored in pairs, one pair per frame.
        /// </summary>
        internal const int OutputChannels = 2;
        internal const double MaximumDurationSeconds = 1200;
        /// <summary>
        /// Magnitudes up to this level pass through the limiter unchanged.
        /// </summary>
        private const float LimiterKnee = 0.9f;

        public static SmoothAudioMixResult Mix(
            IReadOnlyList<ScheduledAudioEvent> events,
            IReadOnlyDictionary<string, PcmAudioData> clips,
            int outputSampleRate,
            double minimumDurationSeconds,
            CancellationToken cancellationToken = default)
        {
            if (events == null) throw new ArgumentNullException("events");
            if (clips == null) throw new ArgumentNullException("clips");
            if (outputSampleRate <= 0) throw new ArgumentOutOfRangeException("outputSampleRate");
            if (minimumDurationSeconds < 0 || minimumDurationSeconds > MaximumDurationSeconds)
                throw new ArgumentOutOfRangeException("minimumDurationSeconds");

            // Ordinal comparison keeps IDs that differ only in case in separate groups. soundIds
            // records the order in which each ID first appears.
            List<string> soundIds = new List<string>();
            Dictionary<string, List<ScheduledAudioEvent>> eventsBySound = new Dictionary<string, List<ScheduledAudioEvent>>(StringComparer.Ordinal);
            for (int i = 0; i < events.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ScheduledAudioEvent item = events[i];
                PcmAudioData clip;
                // Events with a blank ID, or with no clip in the dictionary, are dropped silently.
                if (string.IsNullOrWhiteSpace(item.SoundId) || !clips.TryGetValue(item.SoundId, out clip))
                    continue;

                List<ScheduledAudioEvent> soundEvents;
                if (!eventsBySound.TryGetValue(item.SoundId, out soundEvents))
                {
                    soundEvents = new List<ScheduledAudioEvent>();
                    eventsBySound[item.SoundId] = soundEvents;
                    soundIds.Add(item.SoundId);
                }
                soundEvents.Add(item);
            }

            SmoothAudioMixAccumulator accumulator = new SmoothAudioMixAccumulator(outputSampleRate, minimumDurationSeconds);
            for (int soundIndex = 0; soundIndex < soundIds.Count; soundIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string soundId = soundIds[soundIndex];
                accumulator.Mix(eventsBySound[soundId], clips[soundId], cancellationToken);
            }
            return accumulator.Complete(cancellationToken);
        }

        /// <summary>
        /// Samples at or below the knee pass through unchanged. Above it, tanh squeezes the excess
        /// into the last 0.1, so the output magnitude stays at or below 1 while the curve stays
        /// continuous at 0.9. For example, 1.5 gives 0.9 + 0.1 * tanh(6), about 0.99999. NaN and
        /// infinity become 0.
        /// </summary>
        internal static float SoftLimit(float sample)
        {
            if (float.IsNaN(sample) || float.IsInfinity(sample)) return 0;
            float magnitude = Math.Abs(sample);
            if (magnitude <= LimiterKnee) return sample;
            float range = 1f - LimiterKnee;
            float limited = LimiterKnee + range * (float)Math.Tanh((magnitude - LimiterKnee) / range);
            return Math.Sign(sample) * limited;
        }

        /// <summary>
        /// Uses linear interpolation. A mono source is copied to both channels, and a source with
        /// more than two channels keeps only its first two. Output length is ceil(frames * outRate
        /// / srcRate), so 100 frames from 22050 Hz to 48000 Hz gives 218 frames.
        /// </summary>
        internal static float[] ResampleToStereo(
            PcmAudioData source,
            int outputSampleRate,
            CancellationToken cancellationToken)
        {
            if (source.FrameCount <= 0) return Array.Empty<float>();
            long outputFrameCountLong = checked((long)Math.Ceiling(source.FrameCount * (double)outputSampleRate / source.SampleRate));
            if (outputFrameCountLong > int.MaxValue / OutputChannels)
                throw new InvalidOperationException("A keysound is too large to resample.");

            int outputFrameCount = (int)outputFrameCountLong;
            float[] stereo = new float[checked(outputFrameCount * OutputChannels)];
            double sourceFramesPerOutputFrame = source.SampleRate / (double)outputSampleRate;
            for (int frame = 0; frame < outputFrameCount; frame++)
            {
                // Cancellation is checked once every 16384 output frames.
                if ((frame & 16383) == 0) cancellationToken.ThrowIfCancellationRequested();
                // For example, from 22050 Hz to 48000 Hz the step is 0.459375. Output frame 10
                // reads position 4.59375, mixing frames 4 and 5 with weight 0.59375.
                double sourcePosition = frame * sourceFramesPerOutputFrame;
                // Clamping both neighbours to the last frame makes positions past the end repeat
                // the final sample instead of reading outside the array.
                int frame0 = Math.Min((int)sourcePosition, source.FrameCount - 1);
                int frame1 = Math.Min(frame0 + 1, source.FrameCount - 1);
                float interpolation = (float)(sourcePosition - frame0);
                int outputOffset = frame * OutputChannels;
                stereo[outputOffset] = InterpolateChannel(source, frame0, frame1, 0, interpolation);
                stereo[outputOffset + 1] = InterpolateChannel(source, frame0, frame1,
                    source.Channels > 1 ? 1 : 0, interpolation);
            }
            return stereo;
        }

        private static float InterpolateChannel(PcmAudioData source, int frame0, int frame1, int channel, float interpolation)
        {
            float a = source.Samples[frame0 * source.Channels + channel];
            float b = source.Samples[frame1 * source.Channels + channel];
            return a + (b - a) * interpolation;
        }
    }

    /// <summary>
    /// Single-use mix buffer. Any number of Mix calls may come before one Complete, and after
    /// Complete both methods throw.
    /// </summary>
    internal sealed class SmoothAudioMixAccumulator
    {
        private readonly int _sampleRate;
        private float[] _mixed;
        private bool _completed;

        public SmoothAudioMixAccumulator(int outputSampleRate, double minimumDurationSeconds)
        {
            if (outputSampleRate <= 0) throw new ArgumentOutOfRangeException("outputSampleRate");
            if (minimumDurationSeconds < 0 || minimumDurationSeconds > SmoothAudioMixer.MaximumDurationSeconds)
                throw new ArgumentOutOfRangeException("minimumDurationSeconds");
            _sampleRate = outputSampleRate;
            // The buffer starts at least as long as the minimum duration, and never shorter than
            // one frame.
            _mixed = new float[CalculateSampleCount(minimumDurationSeconds)];
        }

        public void Mix(
            IReadOnlyList<ScheduledAudioEvent> events,
            PcmAudioData clip,
            CancellationToken cancellationToken = default)
        {
            if (_completed) throw new InvalidOperationException("The smooth mix is already complete.");
            if (events == null) throw new ArgumentNullException("events");
            // A null clip adds nothing to the mix, but the events list is still checked for null
            // first.
            if (clip == null) return;

            float[] stereoClip = SmoothAudioMixer.ResampleToStereo(clip, _sampleRate, cancellationToken);
            int clipFrameCount = stereoClip.Length / SmoothAudioMixer.OutputChannels;
            for (int eventIndex = 0; eventIndex < events.Count; eventIndex++)
            {
                if ((eventIndex & 31) == 0) cancellationToken.ThrowIfCancellationRequested();
                // Event times are rounded to the nearest output frame.
                long destinationFrame = (long)Math.Round(events[eventIndex].Time * _sampleRate);
                long sourceFrame = 0;
                // For an event before time zero, the start of the clip is cut off. For example,
                // -0.01 s at 48000 Hz gives destination -480, so playback starts at clip frame 480
                // at output frame 0.
                if (destinationFrame < 0)
                {
                    sourceFrame = -destinationFrame;
                    destinationFrame = 0;
                }

                long availableFrames = clipFrameCount - sourceFrame;
                // Skips a clip that ends entirely before time zero.
                if (availableFrames <= 0) continue;
                EnsureFrameCapacity(destinationFrame + availableFrames);

                int sourceStart = checked((int)(sourceFrame * SmoothAudioMixer.OutputChannels));
                int destinationStart = checked((int)(destinationFrame * SmoothAudioMixer.OutputChannels));
                int sampleCount = checked((int)(availableFrames * SmoothAudioMixer.OutputChannels));
                for (int i = 0; i < sampleCount; i++)
                    _mixed[destinationStart + i] += stereoClip[sourceStart + i];
            }
        }

        /// <summary>
        /// Soft-limits the whole buffer in place and marks the accumulator complete before doing
        /// so. If cancellation stops this loop, the accumulator still counts as complete.
        /// </summary>
        public SmoothAudioMixResult Complete(CancellationToken cancellationToken = default)
        {
            if (_completed) throw new InvalidOperationException("The smooth mix is already complete.");
            _completed = true;
            for (int i = 0; i < _mixed.Length; i++)
            {
                // Cancellation is checked once every 262144 samples.
                if ((i & 262143) == 0) cancellationToken.ThrowIfCancellationRequested();
                _mixed[i] = SmoothAudioMixer.SoftLimit(_mixed[i]);
            }
            return new SmoothAudioMixResult(_mixed, _sampleRate);
        }

        /// <summary>
        /// Grows the buffer to exactly the required frame count. The limit is
        /// MaximumDurationSeconds at the current rate, for example 57,600,000 frames at 48000 Hz,
        /// and also what an int-indexed array can hold. Array.Resize keeps the samples already
        /// mixed.
        /// </summary>
        private void EnsureFrameCapacity(long requiredFrameCount)
        {
            long currentFrames = _mixed.Length / SmoothAudioMixer.OutputChannels;
            if (requiredFrameCount <= currentFrames) return;

            long maximumFrames = checked((long)Math.Ceiling(SmoothAudioMixer.MaximumDurationSeconds * _sampleRate));
            if (requiredFrameCount > maximumFrames || requiredFrameCount > int.MaxValue / SmoothAudioMixer.OutputChannels)
                throw new InvalidOperationException(string.Format(
                    "Smooth playback mix exceeds the {0:0}-minute safety limit.",
                    SmoothAudioMixer.MaximumDurationSeconds / 60.0));

            Array.Resize(ref _mixed, checked((int)requiredFrameCount * SmoothAudioMixer.OutputChannels));
        }

        /// <summary>
        /// Rounds the duration up to whole frames, keeps at least one frame, and returns the sample
        /// count. For example, 0.5 s at 44100 Hz gives 22050 frames, or 44100 samples.
        /// </summary>
        private int CalculateSampleCount(double durationSeconds)
        {
            long frames = Math.Max(1, checked((long)Math.Ceiling(durationSeconds * _sampleRate)));
            if (frames > int.MaxValue / SmoothAudioMixer.OutputChannels)
                throw new InvalidOperationException("Smooth playback mix is too large for a Unity AudioClip.");
            return checked((int)frames * SmoothAudioMixer.OutputChannels);
        }
    }
}
