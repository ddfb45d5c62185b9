// Stands in for the Unity Input System's keyboard device: the key controls the game reads,
// fed by StandInInput (the player's `press`/`down`/`up` commands, or a test).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        public string name { get; protected set; }
        public string displayName { get; protected set; }
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly KeyControl[] _keys;

        internal Keyboard()
        {
            name = "Keyboard";
            displayName = "Keyboard";
            var values = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[values.Length];
            var all = new List<KeyControl>();
            foreach (var key in values)
            {
                var control = new KeyControl(key);
                _keys[(int)key] = control;
                if (key != Key.None) all.Add(control);
            }
            allKeys = all.AsReadOnly();
        }

        /// <summary>
        /// This is never null here, while in Unity it is null until a keyboard device has been
        /// added.
        /// </summary>
        public static Keyboard current => StandInInput.Keyboard;

        public IReadOnlyList<KeyControl> allKeys { get; }

        public KeyControl this[Key key] => _keys[(int)key];

        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
        public KeyControl cKey => this[Key.C];
        public KeyControl iKey => this[Key.I];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl rKey => this[Key.R];
        public KeyControl tKey => this[Key.T];
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool pressed;
        internal int pressedFrame = -1;
        internal int releasedFrame = -1;

        public string name { get; protected set; }
        public string displayName { get; protected set; }
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedFrame == StandInInput.FrameNumber;
        public bool wasReleasedThisFrame => releasedFrame == StandInInput.FrameNumber;
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
            // Control names are the key names with a lower-case first letter, e.g. "downArrow".
            var text = key.ToString();
            name = char.ToLowerInvariant(text[0]) + text.Substring(1);
            // The display name is just the enum name here; Unity gives readable names that can
            // depend on the keyboard layout.
            displayName = text;
        }

        public Key keyCode { get; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        /// <summary>The input clock: the same real clock as Time.realtimeSinceStartupAsDouble.</summary>
        public static double currentTime => Time.realtimeSinceStartupAsDouble;
    }
}
