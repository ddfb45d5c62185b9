/*
 * Turns a held direction into discrete steps from timestamps the caller passes on each update. A
 * new press or a change of direction gives one step right away and schedules repeats after the
 * initial delay. After that, each call returns as many interval steps as have fallen due, capped
 * per call. Releasing the direction resets all state.
 */
using System;

namespace ProjectQuint.Features.Flow
{
    public sealed class DirectionalKeyRepeat
    {
        private readonly double _initialDelaySeconds;
        private readonly double _repeatIntervalSeconds;
        private readonly int _maximumRepeatsPerUpdate;
        private int _direction;
        /// <summary>
        /// Absolute time at which the next repeat step falls due, on the same clock as the now
        /// argument.
        /// </summary>
        private double _nextRepeatTime;

        /// <summary>
        /// Defaults give a 0.28 s delay before repeating, then one step per 0.0125 s (80 per
        /// second), with at most 16 steps per call. A negative delay, a non-positive interval or a
        /// non-positive cap throws.
        /// </summary>
        public DirectionalKeyRepeat(
            double initialDelaySeconds = 0.28,
            double repeatIntervalSeconds = 0.0125,
            int maximumRepeatsPerUpdate = 16)
        {
            if (initialDelaySeconds < 0d) throw new ArgumentOutOfRangeException(nameof(initialDelaySeconds));
            if (repeatIntervalSeconds <= 0d) throw new ArgumentOutOfRangeException(nameof(repeatIntervalSeconds));
            if (maximumRepeatsPerUpdate <= 0) throw new ArgumentOutOfRangeException(nameof(maximumRepeatsPerUpdate));

            _initialDelaySeconds = initialDelaySeconds;
            _repeatIntervalSeconds = repeatIntervalSeconds;
            _maximumRepeatsPerUpdate = maximumRepeatsPerUpdate;
        }

        /// <summary>
        /// Returns a signed step count: 0 when nothing is due, or ±n for n steps.
        /// </summary>
        public int Update(int direction, bool pressedThisFrame, double now)
        {
            // Only the sign matters; for example -3 is treated as -1.
            direction = Math.Sign(direction);
            if (direction == 0)
            {
                Reset();
                return 0;
            }

            // A fresh press or a reversal steps once now and restarts the delay, so a reversal
            // never inherits the old repeat schedule.
            if (pressedThisFrame || direction != _direction)
            {
                _direction = direction;
                _nextRepeatTime = now + _initialDelaySeconds;
                return direction;
            }

            if (now < _nextRepeatTime)
                return 0;

            // Counts every interval that has passed. Example: next repeat due at 1.00, now 1.03
            // and interval 0.0125 give floor(2.4) + 1 = 3 steps, and the next repeat moves to
            // 1.0375.
            int repeats = 1 + (int)Math.Floor((now - _nextRepeatTime) / _repeatIntervalSeconds);
            // The schedule moves only by the capped count, so after a long stall the remaining
            // backlog is paid out over later calls.
            repeats = Math.Min(repeats, _maximumRepeatsPerUpdate);
            _nextRepeatTime += repeats * _repeatIntervalSeconds;
            return direction * repeats;
        }

        public void Reset()
        {
            _direction = 0;
            _nextRepeatTime = 0d;
        }
    }
}
