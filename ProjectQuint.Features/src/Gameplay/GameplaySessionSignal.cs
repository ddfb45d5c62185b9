/*
 * Bit flags, so one value can report several gameplay events at once.
 */
using System;

namespace ProjectQuint.Features.Gameplay
{
    /// <summary>
    /// Each member is a distinct bit. Combine them with | and test them with HasFlag or &amp;.
    /// </summary>
    [Flags]
    internal enum GameplaySessionSignal
    {
        None = 0,
        ClockFallbackActivated = 1 << 0,
        GaugeFailed = 1 << 1,
        SongFinished = 1 << 2,
        GaugeShifted = 1 << 3
    }
}
