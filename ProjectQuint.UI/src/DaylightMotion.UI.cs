/*
 * Fades a fixed list of UI elements from a start opacity up to full opacity, each starting a set
 * stagger after the one before. Play records a real-time start and resumes a 16 ms tick scheduled
 * on the host element. Each tick recomputes every target through EvaluateOpacity until the last
 * target finishes. SnapVisible then pauses the tick and forces full opacity, while Dispose only
 * stops the tick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using ProjectQuint.Settings;

namespace ProjectQuint.UI
{
    internal sealed class DaylightStaggeredReveal : IDisposable
    {
        private const long TickMilliseconds = 16L;
        private readonly IReadOnlyList<VisualElement> _targets;
        private readonly IVisualElementScheduledItem _tick;
        private double _startedAt;
        private float _startOpacity;
        private float _staggerSeconds;
        private float _durationSeconds;
        private bool _running;
        private bool _disposed;

        public DaylightStaggeredReveal(VisualElement schedulerHost, IReadOnlyList<VisualElement> targets)
        {
            if (schedulerHost == null) throw new ArgumentNullException("schedulerHost");
            _targets = targets ?? throw new ArgumentNullException("targets");
            // The tick is created once and left paused; Play and SnapVisible only resume or pause
            // it, so it is never scheduled twice.
            _tick = schedulerHost.schedule.Execute(Update).Every(TickMilliseconds);
            _tick.Pause();
            SnapVisible();
        }

        public void Play(float startOpacity, float staggerSeconds, float durationSeconds)
        {
            if (_disposed || _targets.Count == 0) return;
            _startOpacity = Mathf.Clamp01(startOpacity);
            _staggerSeconds = Mathf.Max(0f, staggerSeconds);
            // A floor above zero keeps the division in EvaluateOpacity from being by zero.
            _durationSeconds = Mathf.Max(0.001f, durationSeconds);
            // Real time is unaffected by Time.timeScale, so the reveal still runs while game time
            // is paused.
            _startedAt = Time.realtimeSinceStartupAsDouble;
            _running = true;
            // Applying elapsed zero before the first tick sets every target to its start opacity
            // at once, instead of leaving them at 1 for a frame.
            Apply(0f);
            _tick.Resume();
        }

        public void SnapVisible()
        {
            if (_disposed) return;
            _running = false;
            _tick?.Pause();
            for (int index = 0; index < _targets.Count; index++)
                _targets[index].style.opacity = 1f;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _running = false;
            _tick.Pause();
        }

        internal static float EvaluateOpacity(float elapsedSeconds, int targetIndex, float startOpacity, float staggerSeconds, float durationSeconds)
        {
            // Target i begins i × stagger seconds after Play and stays at the start opacity until
            // then; index 2 with stagger 0.1 and duration 0.4 at elapsed 0.4 gives begin 0.2 and
            // normalized 0.5, which SmoothStep eases before the lerp to 1.
            float begin = Mathf.Max(0, targetIndex) * Mathf.Max(0f, staggerSeconds);
            float normalized = Mathf.Clamp01((elapsedSeconds - begin) / Mathf.Max(0.001f, durationSeconds));
            return Mathf.Lerp(Mathf.Clamp01(startOpacity), 1f, DaylightFloatTween.SmoothStep(normalized));
        }

        private void Update()
        {
            if (_disposed || !_running) return;
            float elapsed = (float)(Time.realtimeSinceStartupAsDouble - _startedAt);
            Apply(elapsed);
            // The last target starts at (count − 1) × stagger and needs one more duration; 5
            // targets with stagger 0.1 and duration 0.4 finish at 0.8 s, where SnapVisible sets
            // exactly 1.
            float finish = (_targets.Count - 1) * _staggerSeconds + _durationSeconds;
            if (elapsed < finish) return;
            SnapVisible();
        }

        private void Apply(float elapsedSeconds)
        {
            for (int index = 0; index < _targets.Count; index++)
                _targets[index].style.opacity = EvaluateOpacity(
                    elapsedSeconds, index, _startOpacity, _staggerSeconds, _durationSeconds);
        }
    }
}
