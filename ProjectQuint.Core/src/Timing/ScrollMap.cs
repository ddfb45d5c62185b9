/*
 * Maps beats and song times to a note-travel position by integrating piecewise-constant scroll
 * multipliers over beats. It also maps a forward distance back to the song time at which that
 * distance is reached. The constructor normalizes the nodes and precomputes the position at each
 * node's start. PositionAtBeat adds the partial segment, and TryGetTimeAtForwardDistance walks
 * segments forward. Every beat-time conversion goes through the supplied TempoMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectQuint.Core.Timing;

/// <summary>
/// A contiguous scroll-rate segment anchored in BMS beat. 1.0 is the normal
/// scroll rate; zero stops and negative values reverse the scroll.
/// </summary>
public readonly struct ScrollMapNode
{
    public ScrollMapNode(double beat, double multiplier)
    {
        // Beats must be finite and non-negative, so a normalized map never holds a node before
        // beat zero.
        if (beat < 0.0 || double.IsNaN(beat) || double.IsInfinity(beat))
        {
            throw new ArgumentOutOfRangeException(nameof(beat));
        }

        if (double.IsNaN(multiplier) || double.IsInfinity(multiplier))
        {
            throw new ArgumentOutOfRangeException(nameof(multiplier));
        }

        Beat = beat;
        Multiplier = multiplier;
    }

    public double Beat { get; }

    public double Multiplier { get; }
}

/// <summary>
/// The one shared note-travel transform for variable, zero, and reverse
/// scroll. Positions integrate the scroll multiplier over beats taken from
/// the tempo map.
/// </summary>
public sealed class ScrollMap
{
    private const double Epsilon = 1e-9;

    private readonly ScrollMapNode[] _nodes;
    private readonly double[] _positions;

    public ScrollMap(TempoMap tempoMap)
        : this(tempoMap, Array.Empty<ScrollMapNode>()) { }

    public ScrollMap(TempoMap tempoMap, IEnumerable<ScrollMapNode> nodes)
    {
        TempoMap = tempoMap ?? throw new ArgumentNullException(nameof(tempoMap));
        // OrderBy is stable, so when nodes share a beat, the one supplied later survives the
        // replacement below.
        ScrollMapNode[] supplied = (nodes ?? throw new ArgumentNullException(nameof(nodes)))
            .OrderBy(node => node.Beat)
            .ToArray();
        var normalized = new List<ScrollMapNode>(supplied.Length + 1);
        // A normal-rate node is inserted at beat zero unless the first supplied node already
        // starts there, so index 0 covers beat zero.
        if (supplied.Length == 0 || supplied[0].Beat > Epsilon)
        {
            normalized.Add(new ScrollMapNode(0.0, 1.0));
        }

        foreach (ScrollMapNode node in supplied)
        {
            // A node within 1e-9 of the previous beat replaces that node instead of forming a
            // zero-length segment.
            if (normalized.Count > 0 && Math.Abs(normalized[normalized.Count - 1].Beat - node.Beat) <= Epsilon)
            {
                normalized[normalized.Count - 1] = node;
            }
            else
            {
                normalized.Add(node);
            }
        }

        if (normalized.Count == 0)
        {
            normalized.Add(new ScrollMapNode(0.0, 1.0));
        }

        _nodes = normalized.ToArray();
        _positions = new double[_nodes.Length];
        // Each entry is the integrated distance at its node: nodes (0, 1.0), (4, 0.5), (8, 0) give
        // positions 0, 4 and 6.
        for (int index = 1; index < _nodes.Length; index++)
        {
            _positions[index] = _positions[index - 1] +
                (_nodes[index].Beat - _nodes[index - 1].Beat) * _nodes[index - 1].Multiplier;
        }
    }

    public TempoMap TempoMap { get; }

    public IReadOnlyList<ScrollMapNode> Nodes => _nodes;

    /// <summary>
    /// True when any node departs from rate 1, zero and reverse included.
    /// </summary>
    public bool HasVariableScroll =>
        _nodes.Count(node => Math.Abs(node.Multiplier - 1.0) > Epsilon) > 0;

    public bool HasReverseScroll => _nodes.Any(node => node.Multiplier < -Epsilon);

    public double PositionAtTime(double songTime) => PositionAtBeat(TempoMap.TimeToBeat(songTime));

    public double PositionAtBeat(double beat)
    {
        // Before beat zero the scroll runs at rate 1, so a negative beat is its own position and
        // reaches position 0 at beat 0.
        if (beat < 0.0)
        {
            return beat;
        }

        // With the nodes above, beat 6 gives 4 + 2 * 0.5 = 5 and beat 10 gives 6 + 2 * 0 = 6.
        int index = FindNodeAtOrBeforeBeat(beat);
        return _positions[index] + (beat - _nodes[index].Beat) * _nodes[index].Multiplier;
    }

    /// <summary>
    /// Time at which a note at `position` reaches the judgement line.
    /// Negative positions map directly through the tempo map; positive
    /// positions follow every remaining #SCROLL step forward.
    /// </summary>
    public double TimeAtPosition(double position)
    {
        if (position < 0.0)
        {
            return TempoMap.BeatToTime(position);
        }

        // The search starts from beat zero, where the position is zero, so the distance equals the
        // requested position. A position that is never reached gives positive infinity.
        return TryGetTimeAtForwardDistance(TempoMap.BeatToTime(0.0), position, out double time)
            ? time
            : double.PositiveInfinity;
    }

    /// <summary>
    /// First song time after `songTime` at which the scroll has advanced
    /// `distance` additional positions. Returns false when no future
    /// positive-scroll path reaches that distance.
    /// </summary>
    public bool TryGetTimeAtForwardDistance(double songTime, double distance, out double time)
    {
        if (distance < 0.0 || double.IsNaN(distance) || double.IsInfinity(distance))
        {
            throw new ArgumentOutOfRangeException(nameof(distance));
        }

        double beat = TempoMap.TimeToBeat(songTime);
        double position = PositionAtBeat(beat);
        // The target is an absolute position, so any ground lost on a reverse segment must be made
        // up by later forward scroll before the target can be crossed.
        double target = position + distance;
        if (distance <= Epsilon)
        {
            time = songTime;
            return true;
        }

        // Before beat zero the scroll advances at the normal rate.
        if (beat < 0.0)
        {
            if (CrossesForward(position, 0.0, target, 1.0, out double fraction))
            {
                time = TempoMap.BeatToTime(beat + (0.0 - beat) * fraction);
                return true;
            }

            beat = 0.0;
            position = 0.0;
        }

        // Each step tests the segment from the current beat to the next node. With the nodes
        // above, distance 5 from beat 0 misses segment 0 (positions 0 to 4) and crosses segment 1
        // (4 to 6) at fraction 0.5, so it returns the time of beat 6.
        int index = FindNodeAtOrBeforeBeat(beat);
        for (; index + 1 < _nodes.Length; index++)
        {
            double nextBeat = _nodes[index + 1].Beat;
            double nextPosition = position + (nextBeat - beat) * _nodes[index].Multiplier;
            if (CrossesForward(position, nextPosition, target, _nodes[index].Multiplier, out double crossing))
            {
                time = TempoMap.BeatToTime(beat + (nextBeat - beat) * crossing);
                return true;
            }

            beat = nextBeat;
            position = nextPosition;
        }

        // The last node extends forever, so only a positive final rate can still reach the target.
        // With the nodes above, distance 7 from beat 0 ends on rate 0 and returns false.
        double multiplier = _nodes[index].Multiplier;
        if (multiplier > Epsilon && target >= position - Epsilon)
        {
            double futureBeat = beat + Math.Max(0.0, target - position) / multiplier;
            time = TempoMap.BeatToTime(futureBeat);
            return true;
        }

        time = double.PositiveInfinity;
        return false;
    }

    private static bool CrossesForward(double start, double end, double target, double multiplier, out double fraction)
    {
        // Only forward motion can cross, and the target must lie within the segment's span, give
        // or take epsilon. A zero-length span crosses at its start.
        if (multiplier > Epsilon && target >= start - Epsilon && target <= end + Epsilon)
        {
            fraction = Math.Abs(end - start) <= Epsilon ? 0.0 : (target - start) / (end - start);
            return true;
        }

        fraction = 0.0;
        return false;
    }

    /// <summary>
    /// Binary search for the last node whose beat is at most beat + epsilon, falling back to index
    /// 0 when no node qualifies.
    /// </summary>
    private int FindNodeAtOrBeforeBeat(double beat)
    {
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
}
