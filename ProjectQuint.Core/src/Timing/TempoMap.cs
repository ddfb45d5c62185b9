/*
 * Converts between beats and song time through BPM segments. Each segment is anchored at a beat
 * and a time and may open with a STOP during which the beat stays fixed. The constructor checks
 * beat order and STOP overlap and takes each node's time as given. BeatToTime and TimeToBeat both
 * binary-search for the governing node, then measure from its STOP end, or backward from the first
 * node when the input comes before the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectQuint.Core.Timing;

/// <summary>
/// A contiguous BPM segment anchored at an absolute beat and song time. A
/// positive STOP delay is attached to the beginning of this segment before
/// the node's BPM becomes active.
/// </summary>
public readonly struct TempoMapNode
{
    public TempoMapNode(double beat, double time, double bpm, double stopDuration = 0.0)
    {
        if (double.IsNaN(beat) || double.IsInfinity(beat))
        {
            throw new ArgumentOutOfRangeException(nameof(beat));
        }

        if (double.IsNaN(time) || double.IsInfinity(time))
        {
            throw new ArgumentOutOfRangeException(nameof(time));
        }

        if (bpm <= 0.0 || double.IsNaN(bpm) || double.IsInfinity(bpm))
        {
            throw new ArgumentOutOfRangeException(nameof(bpm));
        }

        if (stopDuration < 0.0 || double.IsNaN(stopDuration) || double.IsInfinity(stopDuration))
        {
            throw new ArgumentOutOfRangeException(nameof(stopDuration));
        }

        Beat = beat;
        Time = time;
        Bpm = bpm;
        StopDuration = stopDuration;
    }

    public double Beat { get; }

    public double Time { get; }

    public double Bpm { get; }

    public double StopDuration { get; }

    public double StopEndTime => Time + StopDuration;
}

/// <summary>
/// Converts between normalized BMS beats and song time. The mapping is a
/// hold-previous step function: a node applies over `[node.Beat,
/// nextNode.Beat)` and the last node extends forever.
/// </summary>
public sealed class TempoMap
{
    private const double Epsilon = 1e-9;

    private readonly TempoMapNode[] _nodes;

    public TempoMap(IEnumerable<TempoMapNode> nodes)
    {
        // Nodes keep their given order and are not sorted, so they must arrive in beat order or
        // the checks below throw.
        _nodes = (nodes ?? throw new ArgumentNullException(nameof(nodes))).ToArray();
        if (_nodes.Length == 0)
        {
            throw new ArgumentException("A tempo map requires at least one node.", nameof(nodes));
        }

        for (int index = 1; index < _nodes.Length; index++)
        {
            if (_nodes[index].Beat <= _nodes[index - 1].Beat + Epsilon)
            {
                throw new ArgumentException("Tempo-map beats must be strictly increasing.", nameof(nodes));
            }

            // Together these checks make node times non-decreasing, which the binary search in
            // FindNodeAtOrBeforeTime relies on.
            if (_nodes[index].Time + Epsilon < _nodes[index - 1].StopEndTime)
            {
                throw new ArgumentException("Tempo-map times must not overlap the previous STOP.", nameof(nodes));
            }
        }
    }

    public IReadOnlyList<TempoMapNode> Nodes => _nodes;

    public double InitialBpm => _nodes[0].Bpm;

    public static TempoMap Constant(double bpm) =>
        new TempoMap(new[] { new TempoMapNode(0.0, 0.0, bpm) });

    public double BeatToTime(double beat)
    {
        int nodeIndex = FindNodeAtOrBeforeBeat(beat);
        TempoMapNode node = _nodes[nodeIndex];
        // A beat exactly on a node maps to the node's start time, which is the beginning of its
        // STOP, not the end.
        if (Math.Abs(beat - node.Beat) <= Epsilon)
        {
            return node.Time;
        }

        // Take nodes (beat 0, time 0, 120 BPM) and (beat 4, time 2.0, 60 BPM, stop 1.0). Beat 2
        // gives 1.0, and beat 5 gives 3.0 + 1 * 60 / 60 = 4.0. Beats before the first node
        // extrapolate backward at its BPM.
        return beat < node.Beat
            ? node.Time + (beat - node.Beat) * 60.0 / node.Bpm
            : node.StopEndTime + (beat - node.Beat) * 60.0 / node.Bpm;
    }

    public double TimeToBeat(double time)
    {
        int nodeIndex = FindNodeAtOrBeforeTime(time);
        TempoMapNode node = _nodes[nodeIndex];
        // Only reached before the first node, since the search otherwise returns a node starting
        // at or before this time.
        if (time < node.Time - Epsilon)
        {
            return node.Beat + (time - node.Time) * node.Bpm / 60.0;
        }

        // Throughout a STOP the beat holds at the node's beat. With the nodes above, time 2.5
        // gives beat 4 and time 3.5 gives 4 + 0.5 * 60 / 60 = 4.5.
        if (time <= node.StopEndTime + Epsilon && time >= node.Time - Epsilon)
        {
            return node.Beat;
        }

        return node.Beat + (time - node.StopEndTime) * node.Bpm / 60.0;
    }

    public bool IsStopped(double time)
    {
        TempoMapNode node = _nodes[FindNodeAtOrBeforeTime(time)];
        // The stop interval is half-open, so IsStopped is false at StopEndTime itself, and a
        // zero-length stop never reports stopped.
        return node.StopDuration > 0.0 &&
               time >= node.Time - Epsilon &&
               time < node.StopEndTime - Epsilon;
    }

    /// <summary>
    /// Beats before the first node use node 0 so that callers extrapolate backward. Otherwise this
    /// returns the last node at or before beat + epsilon.
    /// </summary>
    private int FindNodeAtOrBeforeBeat(double beat)
    {
        if (beat < _nodes[0].Beat)
        {
            return 0;
        }

        int low = 0;
        int high = _nodes.Length - 1;
        while (low <= high)
        {
            int middle = low + ((high - low) >> 1);
            if (_nodes[middle].Beat <= beat + Epsilon)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return Math.Max(0, high);
    }

    /// <summary>
    /// When two nodes share a time, the binary search settles on the later one.
    /// </summary>
    private int FindNodeAtOrBeforeTime(double time)
    {
        if (time < _nodes[0].Time)
        {
            return 0;
        }

        int low = 0;
        int high = _nodes.Length - 1;
        while (low <= high)
        {
            int middle = low + ((high - low) >> 1);
            if (_nodes[middle].Time <= time + Epsilon)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return Math.Max(0, high);
    }
}
