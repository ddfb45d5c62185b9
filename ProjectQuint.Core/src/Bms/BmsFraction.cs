/*
 * Holds an immutable fraction reduced to lowest terms with a positive denominator, so equality and
 * hashing can compare the stored parts directly and 2/4 equals 1/2.
 */
using System;

namespace ProjectQuint.Core.Bms;

public readonly struct BmsFraction : IEquatable<BmsFraction>, IComparable<BmsFraction>
{
    public BmsFraction(long numerator, long denominator)
    {
        if (denominator <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(denominator));
        }

        // Reduces by the gcd: for 6/8 the gcd is 2, giving 3/4, and a zero numerator gives gcd 8,
        // so 0/8 becomes 0/1.
        var gcd = GreatestCommonDivisor(Math.Abs(numerator), denominator);
        Numerator = numerator / gcd;
        Denominator = denominator / gcd;
    }

    public long Numerator { get; }

    public long Denominator { get; }

    public double Value => (double)Numerator / Denominator;

    public int CompareTo(BmsFraction other)
    {
        // Cross-multiplies in decimal so the product of two large longs does not overflow, and
        // positive denominators keep the comparison's sign correct.
        var left = (decimal)Numerator * other.Denominator;
        var right = (decimal)other.Numerator * Denominator;
        return left.CompareTo(right);
    }

    public bool Equals(BmsFraction other)
    {
        return Numerator == other.Numerator && Denominator == other.Denominator;
    }

    public override bool Equals(object? obj)
    {
        return obj is BmsFraction other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Numerator, Denominator);
    }

    private static long GreatestCommonDivisor(long left, long right)
    {
        while (right != 0)
        {
            var remainder = left % right;
            left = right;
            right = remainder;
        }

        return left == 0 ? 1 : left;
    }
}
