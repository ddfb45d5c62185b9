/*
 * Fades a modal surface and an optional scrim in and out by tweening their opacity together on a
 * 16 ms scheduled tick. SetVisible flips the target, enables or disables the surface, and starts a
 * smooth-step tween from the current opacity. Update advances the tween, and Complete settles the
 * final state. The surface starts hidden and disabled, and the optional callback fires each time a
 * fade-out finishes.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ProjectQuint.UI
{
    /// <summary>
    /// 모달 fade를 DisplayStyle 변경과 분리한다. Hidden까지 사라진 다음에만 DisplayStyle.None을 한 번 적용한다.
    /// </summary>
    internal sealed class DaylightModalMotion : IDisposable
    {
        private const float OpenDurationSeconds = .12f;
        private const float CloseDurationSeconds = .09f;
        private const long TickMilliseconds = 16L;

        private readonly VisualElement _surface;
        private readonly VisualElement _scrim;
        private readonly Action _hidden;
        private readonly IVisualElementScheduledItem _tick;
        private DaylightFloatTween _progress;
        private bool _targetVisible;
        private bool _disposed;

        /// <summary>
        /// schedulerHost only supplies the scheduler for the tick; surface is required, while scrim
        /// and hidden may be null.
        /// </summary>
        public DaylightModalMotion(
            VisualElement schedulerHost,
            VisualElement surface,
            VisualElement scrim = null,
            Action hidden = null)
        {
            if (schedulerHost == null)
            {
                throw new ArgumentNullException(nameof(schedulerHost));
            }

            _surface = surface ?? throw new ArgumentNullException(nameof(surface));
            _scrim = scrim;
            _hidden = hidden;
            // Starts fully hidden, with zero opacity, no display and the surface disabled, to
            // match a target of not visible.
            _progress.Snap(0f);
            Apply(0f);
            SetDisplay(false);
            _surface.SetEnabled(false);
            _tick = schedulerHost.schedule.Execute(Update).Every(TickMilliseconds);
            _tick.Pause();
        }

        public bool IsAnimating => !_disposed && _progress.IsRunning;
        public bool IsVisibleOrAnimating => !_disposed && (_targetVisible || _progress.IsRunning);

        public void SetVisible(bool visible)
        {
            // A repeated call with the same target is ignored, so a second hide does not fire the
            // callback again.
            if (_disposed || _targetVisible == visible)
            {
                return;
            }

            _targetVisible = visible;
            if (visible)
            {
                // Display is restored before the fade so the surface is laid out while its opacity
                // rises from its current value.
                SetDisplay(true);
                _surface.SetEnabled(true);
            }
            else
            {
                // Disabled as soon as closing starts, while it is still fading out.
                _surface.SetEnabled(false);
            }

            float target = visible ? 1f : 0f;
            // When a fade is reversed midway, Start continues from the opacity on screen. When
            // nothing starts because the target is already reached, Complete runs at once.
            _progress.Start(
                target,
                Time.realtimeSinceStartupAsDouble,
                visible ? OpenDurationSeconds : CloseDurationSeconds,
                DaylightTweenEasing.SmoothStep);
            Apply(_progress.Current);
            if (_progress.IsRunning)
            {
                _tick.Resume();
            }
            else
            {
                Complete();
            }
        }

        /// <summary>
        /// After disposal the tick stays paused, SetVisible and Update do nothing, and both state
        /// properties report false.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _tick.Pause();
        }

        private void Update()
        {
            if (_disposed)
            {
                return;
            }

            if (_progress.Tick(Time.realtimeSinceStartupAsDouble))
            {
                Apply(_progress.Current);
            }

            if (_progress.IsRunning)
            {
                return;
            }

            _tick.Pause();
            Complete();
        }

        /// <summary>
        /// Snaps opacity to the end value; only a finished hide removes the elements from layout
        /// and invokes the callback.
        /// </summary>
        private void Complete()
        {
            Apply(_targetVisible ? 1f : 0f);
            if (_targetVisible)
            {
                return;
            }

            SetDisplay(false);
            _hidden?.Invoke();
        }

        private void Apply(float progress)
        {
            progress = Mathf.Clamp01(progress);
            _surface.style.opacity = progress;
            if (_scrim != null)
            {
                _scrim.style.opacity = progress;
            }
        }

        private void SetDisplay(bool visible)
        {
            DisplayStyle displayStyle = visible ? DisplayStyle.Flex : DisplayStyle.None;
            _surface.style.display = displayStyle;
            if (_scrim != null)
            {
                _scrim.style.display = displayStyle;
            }
        }
    }
}
