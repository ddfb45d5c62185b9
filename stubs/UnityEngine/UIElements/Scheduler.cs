// Stands in for Unity's UI Toolkit scheduler (UnityEngine.UIElements): VisualElement.schedule and its
// scheduled items. Items run from the panel update of each frame while their element is on an enabled
// UIDocument's panel.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.UIElements
{
    public struct TimerState
    {
        public long start { get; set; }

        public long now { get; set; }

        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }

        bool isActive { get; }

        void Resume();

        void Pause();

        void ExecuteLater(long delayMs);

        IVisualElementScheduledItem StartingIn(long delayMs);

        IVisualElementScheduledItem Every(long intervalMs);

        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);

        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private readonly VisualElement _owner;

        internal Scheduler(VisualElement owner)
        {
            _owner = owner;
        }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent)
        {
            var item = new ScheduledItem(_owner, timerUpdateEvent);
            item.Resume();
            return item;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            if (updateEvent == null)
            {
                throw new ArgumentNullException(nameof(updateEvent));
            }
            return Execute(_ => updateEvent());
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        /// <summary>
        /// Times here come from a stopwatch started when this class is first used, whereas Unity
        /// schedules by the panel's time since startup.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<ScheduledItem> Active = new List<ScheduledItem>();

        private readonly Action<TimerState> _callback;
        private long _delayMs;
        private long _intervalMs = -1;
        private Func<bool> _stopCondition;
        private long _startMs;
        private long _lastRunMs;
        private bool _ranOnce;

        internal ScheduledItem(VisualElement element, Action<TimerState> callback)
        {
            this.element = element;
            _callback = callback;
        }

        public VisualElement element { get; }

        public bool isActive { get; private set; }

        internal static long NowMs => Clock.ElapsedMilliseconds;

        public void Resume()
        {
            _startMs = NowMs;
            _lastRunMs = _startMs;
            _ranOnce = false;
            if (!isActive)
            {
                isActive = true;
                Active.Add(this);
            }
        }

        public void Pause()
        {
            if (isActive)
            {
                isActive = false;
                Active.Remove(this);
            }
        }

        public void ExecuteLater(long delayMs)
        {
            _delayMs = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            _delayMs = delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            _intervalMs = intervalMs;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            _stopCondition = stopCondition;
            return this;
        }

        // Runs every item that is due and whose element is on an enabled panel.
        internal static void RunDue()
        {
            if (Active.Count == 0)
            {
                return;
            }
            long now = NowMs;
            foreach (ScheduledItem item in Active.ToArray())
            {
                if (item.element.IsOnDestroyedDocument)
                {
                    item.Pause();
                    continue;
                }
                if (!item.isActive || !item.element.IsAttachedToPanel)
                {
                    continue;
                }
                if (item._stopCondition != null && item._stopCondition())
                {
                    item.Pause();
                    continue;
                }
                if (now - item._startMs < item._delayMs)
                {
                    continue;
                }
                if (item._ranOnce && now - item._lastRunMs < Math.Max(0L, item._intervalMs))
                {
                    continue;
                }
                var state = new TimerState { start = item._lastRunMs, now = now };
                item._lastRunMs = now;
                item._ranOnce = true;
                if (item._intervalMs < 0)
                {
                    item.Pause();
                }
                item._callback(state);
            }
        }
    }
}
