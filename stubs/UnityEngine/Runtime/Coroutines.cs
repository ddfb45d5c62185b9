// Stands in for part of the Unity engine: Coroutine and the yield instructions that coroutines wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    internal enum CoroutinePhase
    {
        Start,
        Update
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _waitingOn;
        private int _yieldFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        internal MonoBehaviour Owner { get; }

        internal bool IsDone { get; private set; }

        internal void Stop()
        {
            IsDone = true;
            _stack.Clear();
            _waitingOn = null;
        }

        // Resumes the coroutine if what it waits on is over, and runs it to its next yield.
        internal void Step(CoroutinePhase phase)
        {
            if (IsDone)
            {
                return;
            }
            if (phase != CoroutinePhase.Start && !IsReady())
            {
                return;
            }
            _waitingOn = null;
            while (!IsDone && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception, Owner);
                    Finish();
                    return;
                }
                if (IsDone)
                {
                    return;
                }
                if (!moved)
                {
                    _stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                _waitingOn = current;
                if (current is Coroutine other && (other.IsDone || ReferenceEquals(other, this)))
                {
                    _waitingOn = null;
                    continue;
                }
                if (current is AsyncOperation operation && operation.isDone)
                {
                    _waitingOn = null;
                    continue;
                }
                _yieldFrame = Time.frameCount;
                return;
            }
            Finish();
        }

        private bool IsReady()
        {
            object waiting = _waitingOn;
            if (_yieldFrame == Time.frameCount)
            {
                // What yielded during this frame resumes in the next one.
                return false;
            }
            switch (waiting)
            {
                case null:
                    return true;
                case Coroutine other:
                    return other.IsDone;
                case AsyncOperation operation:
                    return operation.isDone;
                default:
                    return true;
            }
        }

        private void Finish()
        {
            IsDone = true;
            _stack.Clear();
            _waitingOn = null;
            Owner?.coroutines.Remove(this);
        }
    }

    // Waits while keepWaiting is true; a coroutine steps it like a nested routine, once a frame.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }

    /// <summary>
    /// This stub offers only isDone and completed. Unity's AsyncOperation also has progress,
    /// priority and allowSceneActivation.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool _isDone;
        private Action<AsyncOperation> _completed;

        public bool isDone => _isDone;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (_isDone)
                {
                    value?.Invoke(this);
                    return;
                }
                _completed += value;
            }
            remove => _completed -= value;
        }

        // Marks the operation done and tells those waiting on it.
        protected internal void MarkDone()
        {
            if (_isDone)
            {
                return;
            }
            _isDone = true;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            handlers?.Invoke(this);
        }
    }
}
