// Part of the Unity stand-in: feeds the keyboard. Key changes asked for between frames take
// effect at the start of the next frame (StandInPlayerLoop.FrameStarting); `Press` holds a key
// down for one frame and releases it on the frame after.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class StandInInput
    {
        private static readonly object Gate = new object();
        private static readonly List<(Key key, bool down)> Pending = new List<(Key, bool)>();
        private static readonly List<Key> ReleaseNextFrame = new List<Key>();
        private static readonly List<InputAction> Actions = new List<InputAction>();

        static StandInInput()
        {
            Keyboard = new Keyboard();
            StandInPlayerLoop.FrameStarting += BeginFrame;
        }

        internal static Keyboard Keyboard { get; }

        internal static int FrameNumber { get; private set; }

        /// <summary>Down on the next frame, up on the frame after.</summary>
        public static void Press(Key key)
        {
            lock (Gate) Pending.Add((key, true));
            lock (Gate) ReleaseNextFrame.Add(key);
        }

        public static void Down(Key key)
        {
            lock (Gate) Pending.Add((key, true));
        }

        public static void Up(Key key)
        {
            lock (Gate) Pending.Add((key, false));
        }

        /// <summary>Releases every key and forgets pending changes (for tests).</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                Pending.Clear();
                ReleaseNextFrame.Clear();
                Actions.Clear();
            }
            foreach (var control in Keyboard.allKeys)
            {
                control.pressed = false;
                control.pressedFrame = -1;
                control.releasedFrame = -1;
            }
        }

        internal static void Register(InputAction action)
        {
            lock (Gate) Actions.Add(action);
        }

        internal static void Unregister(InputAction action)
        {
            lock (Gate) Actions.Remove(action);
        }

        private static void BeginFrame()
        {
            FrameNumber++;
            List<(Key key, bool down)> changes;
            lock (Gate)
            {
                changes = new List<(Key, bool)>();
                // Keys pressed on the previous frame are released before this frame's changes.
                var releases = new List<Key>();
                foreach (var key in ReleaseNextFrame)
                {
                    if (Keyboard[key].pressed && Keyboard[key].pressedFrame == FrameNumber - 1)
                        releases.Add(key);
                }
                foreach (var key in releases)
                {
                    ReleaseNextFrame.Remove(key);
                    changes.Add((key, false));
                }
                changes.AddRange(Pending);
                Pending.Clear();
            }

            double now = LowLevel.InputState.currentTime;
            foreach (var (key, down) in changes)
            {
                var control = Keyboard[key];
                if (control.pressed == down) continue;
                control.pressed = down;
                if (down) control.pressedFrame = FrameNumber;
                else control.releasedFrame = FrameNumber;
                InputAction[] actions;
                lock (Gate) actions = Actions.ToArray();
                foreach (var action in actions)
                {
                    if (action.IsBoundTo(control)) action.Raise(down, now);
                }
            }
        }
    }
}
