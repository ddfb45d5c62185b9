/*
 * Pairs a measure number with a fraction and orders positions by measure first, using the fraction
 * only on a tie, so measure 2 at 3/4 sorts before measure 3 at 0/1.
 */
using System;

namespace ProjectQuint.Core.Bms;

public readonly struct BmsPosition : IEquatable<BmsPosition>, IComparable<BmsPosition>
{
    public BmsPosition(int measure, BmsFraction fraction)
    {
        Measure = measure;
        Fraction = fraction;
    }

    public int Measure { get; }

    public BmsFraction Fraction { get; }

    public int CompareTo(BmsPosition other)
    {
        var measureComparison = Measure.CompareTo(other.Measure);
        return measureComparison != 0 ? measureComparison : Fraction.CompareTo(other.Fraction);
    }

    public bool Equals(BmsPosition other)
    {
        // Comparing the parts matches comparing values because each fraction is stored reduced.
        return Measure == other.Measure && Fraction.Equals(other.Fraction);
    }

    public override bool Equals(object? obj)
    {
        return obj is BmsPosition other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Measure, Fraction);
    }
}
