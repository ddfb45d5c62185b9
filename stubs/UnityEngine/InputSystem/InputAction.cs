// Stands in for the Unity Input System's actions: button actions bound to keyboard keys
// ("<Keyboard>/name") fire started/performed on a press and canceled on a release.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public sealed class InputAction : IDisposable
    {
        private readonly List<string> _bindings = new List<string>();

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void AddBinding(string path)
        {
            _bindings.Add(path ?? string.Empty);
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            StandInInput.Register(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            StandInInput.Unregister(this);
        }

        public void Dispose()
        {
            Disable();
        }

        /// <summary>
        /// Only exact "&lt;Keyboard&gt;/name" paths match, ignoring case; wildcards, usages,
        /// composites and other devices, which the Input System resolves, match nothing here.
        /// </summary>
        internal bool IsBoundTo(Controls.KeyControl control)
        {
            foreach (var binding in _bindings)
            {
                if (string.Equals(binding, "<Keyboard>/" + control.name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Every action fires as a button here, whatever its type: started and performed on a
        /// press, canceled on a release.
        /// </summary>
        internal void Raise(bool pressed, double time)
        {
            var context = new CallbackContext(this, time);
            if (pressed)
            {
                started?.Invoke(context);
                performed?.Invoke(context);
            }
            else
            {
                canceled?.Invoke(context);
            }
        }

        public readonly struct CallbackContext
        {
            internal CallbackContext(InputAction action, double time)
            {
                this.action = action;
                this.time = time;
            }

            public InputAction action { get; }
            public double time { get; }
        }
    }
}
