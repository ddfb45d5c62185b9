/*
 * Produces a song time that Sample never moves backward. It follows the audio DSP clock while that
 * clock advances, and extrapolates with real time once the DSP clock has been still for
 * DspStallThresholdSeconds. Reset or Reanchor set the anchor, and Sample calls Reset itself on
 * first use. Across calls the clock keeps the last DSP reading, the real time at which DSP last
 * advanced, and the current song time.
 */
using System;

namespace ProjectQuint.Core.Timing;

/// <summary>
/// Presents a stable local song clock while still respecting DSP clock
/// progression, falling back to real time while the DSP clock stalls.
/// </summary>
public sealed class ResilientSongClock
{
    public const double DspStallThresholdSeconds = 0.25;

    private const double DspAdvanceEpsilonSeconds = 1e-6;

    private const double RecoveryToleranceSeconds = 0.005;

    private bool _initialized;
    private double _currentSongTime;
    private double _lastDspTime;
    private double _lastDspSongTime;
    private double _lastDspAdvanceRealtime;
    private double _lastSampleRealtime;

    public bool IsFallbackActive { get; private set; }

    public double CurrentSongTime => _currentSongTime;

    public void Reset(double currentDspTime, double startDspTime, double currentRealtime)
    {
        _initialized = true;
        _currentSongTime = currentDspTime - startDspTime;
        _lastDspTime = currentDspTime;
        _lastDspSongTime = _currentSongTime;
        _lastDspAdvanceRealtime = currentRealtime;
        _lastSampleRealtime = currentRealtime;
        IsFallbackActive = false;
    }

    /// <summary>
    /// Reanchors the clock after a non-DSP discontinuity, such as STOP.
    /// </summary>
    public void Reanchor(double songTime, double currentDspTime, double currentRealtime)
    {
        _initialized = true;
        _currentSongTime = songTime;
        _lastDspTime = currentDspTime;
        _lastDspSongTime = songTime;
        _lastDspAdvanceRealtime = currentRealtime;
        _lastSampleRealtime = currentRealtime;
        IsFallbackActive = false;
    }

    public double Sample(double currentDspTime, double startDspTime, double currentRealtime)
    {
        if (!_initialized)
        {
            Reset(currentDspTime, startDspTime, currentRealtime);
        }

        // The delta is clamped so that a real-time clock stepping backward cannot subtract from
        // song time.
        double realtimeDelta = Math.Max(0.0, currentRealtime - _lastSampleRealtime);
        _lastSampleRealtime = currentRealtime;
        double dspSongTime = currentDspTime - startDspTime;
        // DSP changes of 1e-6 s or less count as no advance, so a repeated DSP reading does not
        // refresh the stall timer.
        bool dspAdvanced = currentDspTime > _lastDspTime + DspAdvanceEpsilonSeconds;

        // In fallback, song time runs on real time and only rejoins DSP once DSP is within 5 ms of
        // it or ahead. With fallback at 10.32, a DSP song time of 10.33 ends fallback at 10.33,
        // while 10.30 keeps fallback running.
        if (IsFallbackActive)
        {
            _currentSongTime += realtimeDelta;
            if (dspAdvanced && dspSongTime >= _currentSongTime - RecoveryToleranceSeconds)
            {
                _currentSongTime = Math.Max(_currentSongTime, dspSongTime);
                IsFallbackActive = false;
            }
        }
        else if (dspAdvanced)
        {
            _currentSongTime = Math.Max(_currentSongTime, dspSongTime);
        }
        else
        {
            // Song time is held until the stall threshold passes, then extrapolated from the last
            // DSP song time. If DSP has been idle since real time 100.0 at song time 10.0, then at
            // real time 100.3 song time becomes 10.3 and fallback starts.
            double realtimeSinceDspAdvance = Math.Max(0.0, currentRealtime - _lastDspAdvanceRealtime);
            if (realtimeSinceDspAdvance >= DspStallThresholdSeconds)
            {
                _currentSongTime = Math.Max(
                    _currentSongTime,
                    _lastDspSongTime + realtimeSinceDspAdvance);
                IsFallbackActive = true;
            }
        }

        // The DSP anchor only moves on a real advance, so stall time is measured from the last
        // time DSP moved.
        if (dspAdvanced)
        {
            _lastDspTime = currentDspTime;
            _lastDspSongTime = dspSongTime;
            _lastDspAdvanceRealtime = currentRealtime;
        }

        return _currentSongTime;
    }

    /// <summary>
    /// Converts an input event timestamp to the local song clock, given the
    /// current input time and the current song time.
    /// </summary>
    public static double ResolveInputEventSongTime(
        double inputEventTime,
        double currentInputTime,
        double currentSongTime) =>
        currentSongTime + inputEventTime - currentInputTime;
}
