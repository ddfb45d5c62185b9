// Stands in for Unity's UI Toolkit events (UnityEngine.UIElements): the event classes the game registers for,
// their propagation (trickle down, at target, bubble up) and the callback registry of an element.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown
    {
        NoTrickleDown = 0,
        TrickleDown = 1
    }

    public enum PropagationPhase
    {
        None = 0,
        TrickleDown = 1,
        AtTarget = 2,
        BubbleUp = 3
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        protected EventBase()
        {
            // Stamps milliseconds since the Unix epoch, unlike Unity, which stamps events with
            // milliseconds since startup.
            timestamp = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
        }

        public long timestamp { get; private set; }

        public IEventHandler target { get; set; }

        public IEventHandler currentTarget { get; internal set; }

        public PropagationPhase propagationPhase { get; internal set; }

        public bool isPropagationStopped { get; private set; }

        public bool isImmediatePropagationStopped { get; private set; }

        public bool isDefaultPrevented { get; private set; }

        internal virtual bool Bubbles => true;

        internal virtual bool TricklesDown => true;

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void PreventDefault()
        {
            isDefaultPrevented = true;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where disposing an event returns it to its
        /// pool.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// This GetPooled and the typed GetPooled overloads below each make a new event, unlike
        /// Unity, which hands out released instances from a pool.
        /// </summary>
        public static T GetPooled()
        {
            return new T();
        }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }

        public int button { get; set; }

        public int clickCount { get; set; }

        public Vector3 position { get; set; }

        public Vector3 localPosition { get; set; }

        public EventModifiers modifiers { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool Bubbles => false;

        internal override bool TricklesDown => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool Bubbles => false;

        internal override bool TricklesDown => false;
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }

        public static WheelEvent GetPooled(Vector3 delta)
        {
            return new WheelEvent { delta = delta };
        }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public char character { get; set; }

        public KeyCode keyCode { get; set; }

        public EventModifiers modifiers { get; set; }

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            return new T { character = c, keyCode = keyCode, modifiers = modifiers };
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent>
    {
    }

    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent>
    {
    }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public IEventHandler relatedTarget { get; set; }
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent>
    {
    }

    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent>
    {
    }

    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
    {
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool Bubbles => false;

        internal override bool TricklesDown => false;

        public Rect oldRect { get; set; }

        public Rect newRect { get; set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            return new GeometryChangedEvent { oldRect = oldRect, newRect = newRect };
        }
    }

    public interface IChangeEvent
    {
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; set; }

        public T newValue { get; set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            return new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
        }
    }

    // The callbacks one element has registered, kept in the order they were added.
    internal sealed class CallbackRegistry
    {
        private readonly List<Entry> _entries = new List<Entry>();

        private sealed class Entry
        {
            internal Type EventType;
            internal Delegate Callback;
            internal TrickleDown Phase;
            internal Action<EventBase> Invoke;
        }

        internal bool Has(Type eventType)
        {
            foreach (Entry entry in _entries)
            {
                if (entry.EventType == eventType)
                {
                    return true;
                }
            }
            return false;
        }

        internal void Add<TEventType>(EventCallback<TEventType> callback, TrickleDown phase) where TEventType : EventBase
        {
            if (callback == null)
            {
                return;
            }
            foreach (Entry entry in _entries)
            {
                if (entry.EventType == typeof(TEventType) && entry.Phase == phase && Equals(entry.Callback, callback))
                {
                    return;
                }
            }
            _entries.Add(new Entry
            {
                EventType = typeof(TEventType),
                Callback = callback,
                Phase = phase,
                Invoke = evt => callback((TEventType)evt)
            });
        }

        internal void Remove<TEventType>(EventCallback<TEventType> callback, TrickleDown phase) where TEventType : EventBase
        {
            _entries.RemoveAll(entry => entry.EventType == typeof(TEventType) && entry.Phase == phase && Equals(entry.Callback, callback));
        }

        internal void Invoke(EventBase evt, bool trickle, bool bubble)
        {
            Type type = evt.GetType();
            foreach (Entry entry in _entries.ToArray())
            {
                if (entry.EventType != type)
                {
                    continue;
                }
                bool wanted = entry.Phase == TrickleDown.TrickleDown ? trickle : bubble;
                if (!wanted || !_entries.Contains(entry))
                {
                    continue;
                }
                entry.Invoke(evt);
                if (evt.isImmediatePropagationStopped)
                {
                    return;
                }
            }
        }
    }

    internal static class EventDispatcher
    {
        // Trickles the event down from the root to the target's parent, runs it at the target, then bubbles it
        // back up; the built-in controls act on it on the way up unless the default was prevented.
        internal static void Dispatch(VisualElement target, EventBase evt)
        {
            if (target == null || evt == null)
            {
                return;
            }
            evt.target = target;
            var path = new List<VisualElement>();
            for (VisualElement current = target.parent; current != null; current = current.parent)
            {
                path.Add(current);
            }
            if (evt.TricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                for (int index = path.Count - 1; index >= 0; index--)
                {
                    Invoke(path[index], evt, true, false);
                    if (evt.isPropagationStopped)
                    {
                        Finish(evt);
                        return;
                    }
                }
            }
            evt.propagationPhase = PropagationPhase.AtTarget;
            Invoke(target, evt, true, true);
            if (!evt.isImmediatePropagationStopped && !evt.isDefaultPrevented)
            {
                target.HandleEventBubbleUp(evt);
            }
            if (evt.Bubbles && !evt.isPropagationStopped)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                foreach (VisualElement element in path)
                {
                    Invoke(element, evt, false, true);
                    if (evt.isImmediatePropagationStopped)
                    {
                        break;
                    }
                    if (!evt.isDefaultPrevented)
                    {
                        element.HandleEventBubbleUp(evt);
                    }
                    if (evt.isPropagationStopped)
                    {
                        break;
                    }
                }
            }
            Finish(evt);
            // A key that went all the way through unstopped becomes navigation for the nearest element that
            // navigates with it (as the panel turns keys into navigation events).
            if (evt is KeyDownEvent key && !evt.isPropagationStopped && !evt.isDefaultPrevented)
            {
                for (VisualElement current = target; current != null; current = current.parent)
                {
                    if (current.HandleNavigationKey(key.keyCode))
                    {
                        break;
                    }
                }
            }
        }

        private static void Invoke(VisualElement element, EventBase evt, bool trickle, bool bubble)
        {
            evt.currentTarget = element;
            element.callbacks?.Invoke(evt, trickle, bubble);
        }

        private static void Finish(EventBase evt)
        {
            evt.currentTarget = null;
            evt.propagationPhase = PropagationPhase.None;
        }
    }
}
