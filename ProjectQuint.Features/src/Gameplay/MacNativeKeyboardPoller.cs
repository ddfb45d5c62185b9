/*
 * Runs keyboard polling through a native library and turns its queued key events into lane press
 * and release calls on the caller's clock. TryStart maps each lane's configured keys to native key
 * codes, rejects unsupported or duplicated keys, starts the native poller with those codes and
 * records the offset between the native clock and the caller's realtime. Drain is then called
 * repeatedly to empty the native queue; per-binding and per-lane held state merges several keys on
 * one lane into single transitions. Suspend and ResumeAndCaptureHeldLanes pause event delivery and
 * resynchronise held state, CaptureSnapshot reads the native counters, and Stop or Dispose shuts
 * polling down.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ProjectQuint.Settings;
using UnityEngine.InputSystem;

namespace ProjectQuint.Features.Gameplay
{
    internal readonly struct NativePollingSnapshot
    {
        public NativePollingSnapshot(
            int targetHz,
            long sampleCount,
            long droppedEventCount,
            long lateWakeupCount,
            double elapsedSeconds)
        {
            TargetHz = targetHz;
            SampleCount = sampleCount;
            DroppedEventCount = droppedEventCount;
            LateWakeupCount = lateWakeupCount;
            ElapsedSeconds = elapsedSeconds;
        }

        public int TargetHz { get; }
        public long SampleCount { get; }
        public long DroppedEventCount { get; }
        public long LateWakeupCount { get; }
        public double ElapsedSeconds { get; }
        /// <summary>
        /// Samples per elapsed second; for example, 8,000 samples over 8 s give 1,000 Hz. It is 0
        /// while no time has elapsed.
        /// </summary>
        public double EffectiveHz => ElapsedSeconds > 0.0 ? SampleCount / ElapsedSeconds : 0.0;
    }

    internal sealed class MacNativeKeyboardPoller : IDisposable
    {
        private readonly struct Binding
        {
            public Binding(int lane, Key key, int nativeKeyCode)
            {
                Lane = lane;
                Key = key;
                NativeKeyCode = nativeKeyCode;
            }

            public int Lane { get; }
            public Key Key { get; }
            public int NativeKeyCode { get; }
        }

        /// <summary>
        /// Sequential layout keeps the fields in declared order when the struct is marshalled from
        /// the native call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeEvent
        {
            public int BindingIndex;
            public int Pressed;
            public double TimestampSeconds;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSnapshot
        {
            public int TargetHz;
            public int BindingCount;
            public ulong SampleCount;
            public ulong DroppedEventCount;
            public ulong LateWakeupCount;
            public double ElapsedSeconds;
        }

        private const string NativeLibrary = "ProjectQuintInput";

        private Binding[] _bindings = Array.Empty<Binding>();
        private bool[] _bindingHeld = Array.Empty<bool>();
        private int[] _laneHeldCounts = Array.Empty<int>();
        /// <summary>
        /// Added to native timestamps to place them on the realtime clock passed to TryStart.
        /// </summary>
        private double _nativeToRealtimeOffset;
        private bool _disposed;

        public bool IsRunning { get; private set; }

        public bool TryStart(
            GameSettings settings,
            int keyCount,
            bool hasScratch,
            InputPollingRate rate,
            double currentRealtime,
            out string error)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(MacNativeKeyboardPoller));

            // Any earlier run is stopped and its binding arrays cleared first, so a failed start
            // leaves the poller stopped.
            Stop();
            if (settings == null)
            {
                error = "GAME SETTINGS ARE UNAVAILABLE";
                return false;
            }

            // Bindings are collected lane by lane, and each binding's index here equals its key
            // code's index in the array sent to PQInputStart; Drain relies on this to map a native
            // BindingIndex back to a lane.
            var bindings = new List<Binding>(GameSettings.BindingCount);
            var nativeKeyCodes = new List<int>(GameSettings.BindingCount);
            int laneCount = keyCount + (hasScratch ? 1 : 0);
            for (int lane = 0; lane < laneCount; lane++)
            {
                foreach (var key in settings.GameplayKeysForLane(keyCount, hasScratch, lane))
                {
                    int nativeKeyCode;
                    if (!MacVirtualKeyCode.TryFromUnityKey(key, out nativeKeyCode))
                    {
                        error = GameSettings.FormatLaneKeyLabel(key)
                            + " IS NOT SUPPORTED BY THE macOS NATIVE INPUT BACKEND";
                        return false;
                    }
                    // A native key code may appear only once across all lanes, even within one
                    // lane; a duplicate rejects the whole start.
                    if (nativeKeyCodes.Contains(nativeKeyCode))
                    {
                        error = GameSettings.FormatLaneKeyLabel(key)
                            + " IS BOUND TO MORE THAN ONE GAMEPLAY LANE";
                        return false;
                    }
                    nativeKeyCodes.Add(nativeKeyCode);
                    bindings.Add(new Binding(lane, key, nativeKeyCode));
                }
            }

            try
            {
                int started = PQInputStart(
                    GameSettings.InputPollingRateHz(rate),
                    nativeKeyCodes.ToArray(),
                    nativeKeyCodes.Count);
                // A zero result means the native start failed; the message comes from the library,
                // or is fixed text when the library returns a null pointer.
                if (started == 0)
                {
                    error = Marshal.PtrToStringAnsi(PQInputGetLastError())
                        ?? "NATIVE INPUT START FAILED";
                    return false;
                }

                // State is replaced only after a successful start, and the arrays must exist
                // before RebaseHeldState fills them from the keys currently down.
                _bindings = bindings.ToArray();
                _bindingHeld = new bool[_bindings.Length];
                _laneHeldCounts = new int[Math.Max(1, laneCount)];
                // For example, a realtime of 120.0 s and a native time of 5,000.0 s give an offset
                // of -4,880.0, so a native event at 5,000.25 s is reported at 120.25 s.
                _nativeToRealtimeOffset = currentRealtime - PQInputNowSeconds();
                RebaseHeldState();
                IsRunning = true;
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
                when (exception is DllNotFoundException
                      || exception is EntryPointNotFoundException
                      || exception is BadImageFormatException)
            {
                // Only failures to load or bind the native library become an error message; other
                // exceptions propagate.
                error = "NATIVE INPUT PLUGIN UNAVAILABLE  //  " + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Empties the native queue. Events with an unknown binding index, or that repeat the
        /// binding's current state, are skipped. With keys A and S on one lane, pressing A
        /// dispatches a press, pressing S and then releasing A dispatch nothing, and releasing S
        /// dispatches the release, with the event time converted to realtime.
        /// </summary>
        public void Drain(Action<int, bool, double, double> dispatch, double currentRealtime)
        {
            if (!IsRunning || dispatch == null)
                return;

            while (PQInputTryDequeue(out var input) != 0)
            {
                if (input.BindingIndex < 0
                    || input.BindingIndex >= _bindings.Length)
                    continue;

                int bindingIndex = input.BindingIndex;
                bool pressed = input.Pressed != 0;
                if (_bindingHeld[bindingIndex] == pressed)
                    continue;

                _bindingHeld[bindingIndex] = pressed;
                int lane = _bindings[bindingIndex].Lane;
                int heldBefore = _laneHeldCounts[lane];
                _laneHeldCounts[lane] = Math.Max(0, heldBefore + (pressed ? 1 : -1));

                // Keep aliased bindings independent: releasing one key cannot
                // erase the lane state owned by another held key.
                if ((pressed && heldBefore == 0)
                    || (!pressed && _laneHeldCounts[lane] == 0))
                    dispatch(lane, pressed,
                        input.TimestampSeconds + _nativeToRealtimeOffset,
                        currentRealtime);
            }
        }

        /// <summary>
        /// Turns native delivery off; held state is left as it is and is rebuilt on resume.
        /// </summary>
        public void Suspend()
        {
            if (!IsRunning)
                return;
            PQInputSetEnabled(0);
        }

        /// <summary>
        /// Rebuilds held state from the keys that are down at this moment before re-enabling
        /// delivery, so changes missed while suspended do not leave lanes stuck. Returns one flag
        /// per lane, or null when not running.
        /// </summary>
        public bool[] ResumeAndCaptureHeldLanes()
        {
            if (!IsRunning)
                return null;

            RebaseHeldState();
            PQInputSetEnabled(1);
            var held = new bool[_laneHeldCounts.Length];
            for (int i = 0; i < held.Length; i++)
                held[i] = _laneHeldCounts[i] > 0;
            return held;
        }

        /// <summary>
        /// Returns default when not running; the checked casts throw OverflowException if a native
        /// counter exceeds long.MaxValue.
        /// </summary>
        public NativePollingSnapshot CaptureSnapshot()
        {
            if (!IsRunning)
                return default(NativePollingSnapshot);

            PQInputGetSnapshot(out var native);
            return new NativePollingSnapshot(
                native.TargetHz,
                checked((long)native.SampleCount),
                checked((long)native.DroppedEventCount),
                checked((long)native.LateWakeupCount),
                native.ElapsedSeconds);
        }

        /// <summary>
        /// Clears the binding arrays even when not running, so Drain and RebaseHeldState then see
        /// no bindings.
        /// </summary>
        public void Stop()
        {
            if (IsRunning)
            {
                PQInputStop();
                IsRunning = false;
            }
            _bindings = Array.Empty<Binding>();
            _bindingHeld = Array.Empty<bool>();
            _laneHeldCounts = Array.Empty<int>();
        }

        /// <summary>
        /// Repeated calls do nothing; after disposal, TryStart throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            Stop();
            _disposed = true;
        }

        /// <summary>
        /// Sets each binding's held flag from the native key query and counts held bindings per
        /// lane; the counts are cleared first, and the flags are overwritten.
        /// </summary>
        private void RebaseHeldState()
        {
            Array.Clear(_laneHeldCounts, 0, _laneHeldCounts.Length);
            for (int i = 0; i < _bindings.Length; i++)
            {
                bool held = PQInputIsKeyDown(_bindings[i].NativeKeyCode) != 0;
                _bindingHeld[i] = held;
                if (held)
                    _laneHeldCounts[_bindings[i].Lane]++;
            }
        }

        /// <summary>
        /// Native entry points use the C calling convention; callers read int results as flags,
        /// with nonzero meaning true.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PQInputStart(
            int frequency,
            [In] int[] bindings,
            int bindingCount);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PQInputStop();

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PQInputSetEnabled(int enabled);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PQInputTryDequeue(out NativeEvent inputEvent);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int PQInputIsKeyDown(int keyCode);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern double PQInputNowSeconds();

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PQInputGetSnapshot(out NativeSnapshot snapshot);

        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr PQInputGetLastError();
    }
}
