/*
 * Runs one tap-to-click latency calibration against an audio clock. Begin resets the session and
 * schedules 28 metronome clicks; RecordTap converts each tap to audio-clock time and matches it to
 * the next expected click, using the first four accepted taps as practice and later ones as
 * millisecond error samples. Update is polled to skip clicks whose window has passed, to fail when
 * too many measurement clicks go untapped, and to estimate the result once the last click's window
 * closes. The session disposes the metronome it was given.
 */
using System;
using System.Collections.Generic;
using ProjectQuint.Audio;
using ProjectQuint.Core.Timing;

namespace ProjectQuint.Features.Settings
{
    internal sealed class AudioSyncCalibrationSession : IDisposable
    {
        private const double ClickIntervalSeconds = 0.75;
        private const double InitialLeadSeconds = 1.00;
        /// <summary>
        /// Missed measurement clicks allowed before failing, unless 18 samples were already
        /// collected.
        /// </summary>
        private const int MaximumExpiredMeasurementClicks = 5;
        private readonly FmodAudioSyncMetronome _metronome;
        private readonly IAudioClock _clock;
        private readonly List<double> _samples = new List<double>(24);
        /// <summary>
        /// Empty until Begin succeeds, so Update and RecordTap do nothing before then.
        /// </summary>
        private double[] _clickTimes = Array.Empty<double>();
        private int _nextExpectedClickIndex;
        private int _expiredMeasurementClicks;
        private bool _disposed;

        internal string Error { get; private set; } = string.Empty;

        internal AudioSyncCalibrationSession(
            FmodAudioSyncMetronome metronome,
            IAudioClock clock,
            string deviceName)
        {
            _metronome = metronome ?? throw new ArgumentNullException(nameof(metronome));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // Blank device names become a fixed placeholder; others are trimmed.
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "UNKNOWN DEVICE" : deviceName.Trim();
        }

        internal AudioSyncCalibrationPhase Phase { get; private set; }
        internal string DeviceName { get; }
        internal int PracticeProgress { get; private set; }
        internal int MeasurementProgress { get; private set; }
        internal AudioSyncCalibrationResult Result { get; private set; }

        internal void Begin()
        {
            ThrowIfDisposed();
            _samples.Clear();
            PracticeProgress = 0;
            MeasurementProgress = 0;
            Result = default;
            Error = string.Empty;
            _nextExpectedClickIndex = 0;
            _expiredMeasurementClicks = 0;

            // A scheduling failure is reported through Phase and Error rather than thrown.
            try
            {
                _clickTimes = _metronome.ScheduleClicks(
                    count: 28,
                    intervalSeconds: ClickIntervalSeconds,
                    leadSeconds: InitialLeadSeconds);
                Phase = AudioSyncCalibrationPhase.Running;
            }
            catch (Exception exception)
            {
                Error = exception.Message;
                Phase = AudioSyncCalibrationPhase.Error;
            }
        }

        internal void Update()
        {
            if (Phase != AudioSyncCalibrationPhase.Running || _clickTimes.Length == 0)
                return;

            var currentTime = _clock.CurrentTime;
            while (AudioSyncTapMatcher.HasExpired(
                       _clickTimes,
                       _nextExpectedClickIndex,
                       currentTime))
            {
                // Indices 0 to 3 are practice clicks, so missing them never counts toward failure.
                if (_nextExpectedClickIndex >= 4)
                    ++_expiredMeasurementClicks;
                ++_nextExpectedClickIndex;
            }

            // Both conditions are needed: with 18 or more samples, any number of misses is
            // tolerated.
            if (_expiredMeasurementClicks >= MaximumExpiredMeasurementClicks &&
                _samples.Count < 18)
            {
                Error = "TAPS WERE NOT DETECTED WITHIN 650 ms. THE OUTPUT LATENCY MAY EXCEED THE SUPPORTED RANGE.";
                Phase = AudioSyncCalibrationPhase.Error;
                return;
            }

            // The result waits until 0.65 s after the last click, the same 650 ms the error text
            // names.
            if (currentTime <= _clickTimes[_clickTimes.Length - 1] + 0.65)
                return;

            Result = AudioSyncCalibrationEstimator.Estimate(_samples);
            Phase = AudioSyncCalibrationPhase.Result;
        }

        internal bool RecordTap(double inputEventTime, double currentInputTime)
        {
            if (Phase != AudioSyncCalibrationPhase.Running || _clickTimes.Length == 0)
                return false;

            // Shifts the audio clock back by the tap's age on the input clock: an event 0.02 s
            // older than the current input time maps to 0.02 s before the audio clock's current
            // time.
            var audioTime = _clock.CurrentTime + inputEventTime - currentInputTime;
            if (!AudioSyncTapMatcher.TryMatchExpected(
                    _clickTimes,
                    _nextExpectedClickIndex,
                    audioTime,
                    out double errorSeconds))
            {
                return false;
            }

            // The expected index moves past the matched click, so a second tap cannot match that
            // click again here.
            var acceptedClickIndex = _nextExpectedClickIndex++;
            if (acceptedClickIndex >= 4)
            {
                // Errors are stored in milliseconds, so 0.012 s becomes 12.
                _samples.Add(errorSeconds * 1000d);
                MeasurementProgress = _samples.Count;
            }
            else
            {
                ++PracticeProgress;
            }

            return true;
        }

        public void Dispose()
        {
            // Repeat calls are ignored, so the metronome is disposed once.
            if (_disposed)
                return;
            _disposed = true;
            _metronome.Dispose();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(AudioSyncCalibrationSession));
        }
    }
}
