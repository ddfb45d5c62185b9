/*
 * Callers own the clock: Start sets a target from the time they pass, and each later Tick with a
 * newer time recomputes Current until the duration ends. As a mutable struct it must be called
 * through its field or array element, since calling it on a copy leaves the stored tween
 * unchanged.
 */
using UnityEngine;

namespace ProjectQuint.UI
{
    /// <summary>
    /// Unity 실시간 시계(real time)로 진행하는 경량 float 보간기.
    /// </summary>
    internal struct DaylightFloatTween
    {
        private float _from;
        private float _target;
        private double _startedAt;
        private float _durationSeconds;
        private DaylightTweenEasing _easing;

        public float Current { get; private set; }
        public bool IsRunning { get; private set; }

        public void Snap(float value)
        {
            _from = value;
            _target = value;
            Current = value;
            _startedAt = 0d;
            _durationSeconds = 0f;
            IsRunning = false;
        }

        public bool Start(
            float target,
            double now,
            float durationSeconds,
            DaylightTweenEasing easing = DaylightTweenEasing.EaseOutCubic)
        {
            // Brings Current up to date first, so a new target starts from the value in flight.
            Tick(now);
            // A zero or negative duration, or a target already reached, jumps straight to it and
            // reports that nothing is running.
            if (durationSeconds <= 0f || Mathf.Approximately(Current, target))
            {
                Snap(target);
                return false;
            }

            _from = Current;
            _target = target;
            _startedAt = now;
            _durationSeconds = durationSeconds;
            _easing = easing;
            IsRunning = true;
            return true;
        }

        /// <returns>현재 값이 변했는지.</returns>
        public bool Tick(double now)
        {
            // While running, every tick reports true, even when the eased value did not move.
            if (!IsRunning)
            {
                return false;
            }

            // Example: with a 0.2 s duration and 0.1 s elapsed, raw progress is 0.5; EaseOutCubic
            // gives 0.875 of the way, while SmoothStep gives 0.5.
            float rawProgress = Mathf.Clamp01(
                (float)((now - _startedAt) / _durationSeconds));
            float progress = _easing == DaylightTweenEasing.SmoothStep
                ? SmoothStep(rawProgress)
                : EaseOutCubic(rawProgress);
            Current = Mathf.LerpUnclamped(_from, _target, progress);
            // The final tick lands exactly on the target instead of an interpolated value.
            if (rawProgress >= 1f)
            {
                Current = _target;
                IsRunning = false;
            }

            return true;
        }

        internal static float EaseOutCubic(float progress)
        {
            progress = Mathf.Clamp01(progress);
            float inverse = 1f - progress;
            return 1f - inverse * inverse * inverse;
        }

        internal static float SmoothStep(float progress)
        {
            progress = Mathf.Clamp01(progress);
            return progress * progress * (3f - 2f * progress);
        }
    }
}
