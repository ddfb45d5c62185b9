/*
 * Maps Unity Input System keys to macOS virtual key codes for code that needs the platform's
 * numbering rather than Unity's enum. The lookup is a single switch with no state. Keys that are
 * not listed give -1 and false, so callers should branch on the return value rather than on the
 * code.
 */
namespace ProjectQuint.Features.Gameplay
{
    /// <summary>
    /// Static and stateless, so it can be called from any thread or frame without setup.
    /// </summary>
    internal static class MacVirtualKeyCode
    {
        /// <summary>
        /// Returns true only for the keys listed in the switch. The out code is always assigned,
        /// and it is -1 when the key is not listed.
        /// </summary>
        public static bool TryFromUnityKey(UnityEngine.InputSystem.Key key, out int code)
        {
            // The arms follow the platform code values rather than keyboard order, and several
            // code numbers in the range have no arm. To support another key, add an arm with its
            // code; any key without an arm falls through to -1.
            code = key switch
            {
                UnityEngine.InputSystem.Key.A => 0,
                UnityEngine.InputSystem.Key.S => 1,
                UnityEngine.InputSystem.Key.D => 2,
                UnityEngine.InputSystem.Key.F => 3,
                UnityEngine.InputSystem.Key.H => 4,
                UnityEngine.InputSystem.Key.G => 5,
                UnityEngine.InputSystem.Key.Z => 6,
                UnityEngine.InputSystem.Key.X => 7,
                UnityEngine.InputSystem.Key.C => 8,
                UnityEngine.InputSystem.Key.V => 9,
                UnityEngine.InputSystem.Key.B => 11,
                UnityEngine.InputSystem.Key.Q => 12,
                UnityEngine.InputSystem.Key.W => 13,
                UnityEngine.InputSystem.Key.E => 14,
                UnityEngine.InputSystem.Key.R => 15,
                UnityEngine.InputSystem.Key.Y => 16,
                UnityEngine.InputSystem.Key.T => 17,
                UnityEngine.InputSystem.Key.Digit1 => 18,
                UnityEngine.InputSystem.Key.Digit2 => 19,
                UnityEngine.InputSystem.Key.Digit3 => 20,
                UnityEngine.InputSystem.Key.Digit4 => 21,
                UnityEngine.InputSystem.Key.Digit6 => 22,
                UnityEngine.InputSystem.Key.Digit5 => 23,
                UnityEngine.InputSystem.Key.Equals => 24,
                UnityEngine.InputSystem.Key.Digit9 => 25,
                UnityEngine.InputSystem.Key.Digit7 => 26,
                UnityEngine.InputSystem.Key.Minus => 27,
                UnityEngine.InputSystem.Key.Digit8 => 28,
                UnityEngine.InputSystem.Key.Digit0 => 29,
                UnityEngine.InputSystem.Key.RightBracket => 30,
                UnityEngine.InputSystem.Key.O => 31,
                UnityEngine.InputSystem.Key.U => 32,
                UnityEngine.InputSystem.Key.LeftBracket => 33,
                UnityEngine.InputSystem.Key.I => 34,
                UnityEngine.InputSystem.Key.P => 35,
                UnityEngine.InputSystem.Key.Enter => 36,
                UnityEngine.InputSystem.Key.L => 37,
                UnityEngine.InputSystem.Key.J => 38,
                UnityEngine.InputSystem.Key.Quote => 39,
                UnityEngine.InputSystem.Key.K => 40,
                UnityEngine.InputSystem.Key.Semicolon => 41,
                UnityEngine.InputSystem.Key.Backslash => 42,
                UnityEngine.InputSystem.Key.Comma => 43,
                UnityEngine.InputSystem.Key.Slash => 44,
                UnityEngine.InputSystem.Key.N => 45,
                UnityEngine.InputSystem.Key.M => 46,
                UnityEngine.InputSystem.Key.Period => 47,
                UnityEngine.InputSystem.Key.Tab => 48,
                UnityEngine.InputSystem.Key.Space => 49,
                UnityEngine.InputSystem.Key.Backquote => 50,
                UnityEngine.InputSystem.Key.Backspace => 51,
                UnityEngine.InputSystem.Key.NumpadEnter => 76,
                UnityEngine.InputSystem.Key.Escape => 53,
                UnityEngine.InputSystem.Key.RightMeta => 54,
                UnityEngine.InputSystem.Key.LeftMeta => 55,
                UnityEngine.InputSystem.Key.LeftShift => 56,
                UnityEngine.InputSystem.Key.CapsLock => 57,
                UnityEngine.InputSystem.Key.LeftAlt => 58,
                UnityEngine.InputSystem.Key.LeftCtrl => 59,
                UnityEngine.InputSystem.Key.RightShift => 60,
                UnityEngine.InputSystem.Key.RightAlt => 61,
                UnityEngine.InputSystem.Key.RightCtrl => 62,
                UnityEngine.InputSystem.Key.NumpadPeriod => 65,
                UnityEngine.InputSystem.Key.NumpadMultiply => 67,
                UnityEngine.InputSystem.Key.NumpadPlus => 69,
                UnityEngine.InputSystem.Key.NumLock => 71,
                UnityEngine.InputSystem.Key.NumpadDivide => 75,
                UnityEngine.InputSystem.Key.NumpadEquals => 81,
                UnityEngine.InputSystem.Key.Numpad0 => 82,
                UnityEngine.InputSystem.Key.Numpad1 => 83,
                UnityEngine.InputSystem.Key.Numpad2 => 84,
                UnityEngine.InputSystem.Key.Numpad3 => 85,
                UnityEngine.InputSystem.Key.Numpad4 => 86,
                UnityEngine.InputSystem.Key.Numpad5 => 87,
                UnityEngine.InputSystem.Key.Numpad6 => 88,
                UnityEngine.InputSystem.Key.Numpad7 => 89,
                UnityEngine.InputSystem.Key.Numpad8 => 91,
                UnityEngine.InputSystem.Key.Numpad9 => 92,
                UnityEngine.InputSystem.Key.F5 => 96,
                UnityEngine.InputSystem.Key.F6 => 97,
                UnityEngine.InputSystem.Key.F7 => 98,
                UnityEngine.InputSystem.Key.F3 => 99,
                UnityEngine.InputSystem.Key.F8 => 100,
                UnityEngine.InputSystem.Key.F9 => 101,
                UnityEngine.InputSystem.Key.F11 => 103,
                UnityEngine.InputSystem.Key.F10 => 109,
                UnityEngine.InputSystem.Key.F12 => 111,
                UnityEngine.InputSystem.Key.Home => 115,
                UnityEngine.InputSystem.Key.PageUp => 116,
                UnityEngine.InputSystem.Key.Delete => 117,
                UnityEngine.InputSystem.Key.F4 => 118,
                UnityEngine.InputSystem.Key.End => 119,
                UnityEngine.InputSystem.Key.F2 => 120,
                UnityEngine.InputSystem.Key.PageDown => 121,
                UnityEngine.InputSystem.Key.F1 => 122,
                UnityEngine.InputSystem.Key.LeftArrow => 123,
                UnityEngine.InputSystem.Key.RightArrow => 124,
                UnityEngine.InputSystem.Key.DownArrow => 125,
                UnityEngine.InputSystem.Key.UpArrow => 126,
                _ => -1
            };
            // The listed codes are all 0 or more, so this equals "the key had an arm".
            return code >= 0;
        }
    }
}
