using System.Globalization;
using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// An exact rational number: a BigInteger numerator over a reduced BigInteger denominator.
/// Comparison and equality are exact, so there is no epsilon anywhere in this file.
/// </summary>
public readonly struct Exact : IEquatable<Exact>, IComparable<Exact>
{
    private readonly BigInteger _num;
    private readonly BigInteger _den;   // > 0 and reduced; zero only in a default value

    private Exact(BigInteger num, BigInteger den)
    {
        _num = num;
        _den = den;
    }

    public BigInteger Num => _num;

    /// <summary>
    /// The denominator. A zero denominator is never built anywhere in this class, so only a
    /// `default(Exact)` holds one. A default value is the additive identity, so Den reads it as one
    /// instead of leaving it as 0/0.
    /// </summary>
    public BigInteger Den => _den.IsZero ? BigInteger.One : _den;

    public static Exact Zero => Of(0);
    public static Exact Of(BigInteger v) => new(v, BigInteger.One);
    public static Exact Of(long v) => new(v, BigInteger.One);

    public static Exact Ratio(BigInteger num, BigInteger den)
    {
        if (den.IsZero) throw new DivideByZeroException();
        // Moving the sign into the numerator keeps every built denominator positive. CompareTo
        // relies on this, because cross-multiplying by positive denominators keeps the order.
        if (den.Sign < 0) { num = -num; den = -den; }
        BigInteger g = BigInteger.GreatestCommonDivisor(num, den);
        // The gcd is zero only when both parts are zero, and a zero denominator is already
        // refused. A zero numerator reduces to 0/1. For example, 6/-4 becomes -6/4 and then -3/2.
        if (!g.IsOne && !g.IsZero) { num /= g; den /= g; }
        return new Exact(num, den);
    }

    /// <summary>
    /// The exact value of a finite binary64. A non-finite value is refused.
    /// </summary>
    public static Exact FromBinary64(double v)
    {
        if (!double.IsFinite(v)) throw new ArgumentOutOfRangeException(nameof(v), "not a finite number");
        return FromDyadic(Dyadic.FromBinary64(v));
    }

    public static Exact FromDyadic(Dyadic d)
    {
        // mantissa * 2^exponent: a power-of-two denominator for a negative exponent, a shifted integer otherwise.
        if (d.Exponent < 0) return Ratio(d.Mantissa, BigInteger.One << -d.Exponent);
        return Of(d.Mantissa << d.Exponent);
    }

    /// <summary>
    /// The dyadic form, or null when the number is not dyadic.
    /// An Exact whose denominator is a power of two converts; anything else does not, because that
    /// number genuinely is not representable as m / 2^k and rounding it would be a behaviour change.
    /// </summary>
    public Dyadic? ToDyadic()
    {
        BigInteger d = Den;
        if (!d.IsPowerOfTwo) return null;
        // For a power of two, the exponent is the bit length minus one: 8 has bit length 4, so k
        // is 3.
        int k = (int)d.GetBitLength() - 1;
        return Dyadic.TryCreate(_num, -k, out Dyadic r) ? r : null;
    }

    public static Exact operator +(Exact a, Exact b) => Ratio(a.Num * b.Den + b.Num * a.Den, a.Den * b.Den);
    public static Exact operator -(Exact a, Exact b) => Ratio(a.Num * b.Den - b.Num * a.Den, a.Den * b.Den);
    /// <summary>
    /// Negating a reduced value leaves it reduced, so this skips Ratio.
    /// </summary>
    public static Exact operator -(Exact a) => new(-a.Num, a.Den);
    public static Exact operator *(Exact a, Exact b) => Ratio(a.Num * b.Num, a.Den * b.Den);

    public Exact Abs() => _num.Sign >= 0 ? this : -this;

    /// <summary>
    /// BigInteger.Divide truncates toward zero, so a negative numerator is first lowered by Den - 1
    /// to floor instead. For example, -7/2 gives (-7 - 1) / 2 = -4.
    /// </summary>
    public BigInteger Floor() => BigInteger.Divide(Num - (Num.Sign < 0 ? Den - 1 : 0), Den);
    /// <summary>The least integer at or above this value.</summary>
    public BigInteger Ceiling() => -(-this).Floor();

    /// <summary>
    /// The number of whole cells of width <paramref name="by"/> this value is at or past, the index
    /// of the cell it falls in. It is this value over that width, floored, returned as an exact number
    /// so it composes.
    /// </summary>
    public Exact FloorDivide(Exact by) => Of(Ratio(Num * by.Den, Den * by.Num).Floor());

    /// <summary>
    /// This value past the start of the cell it falls in, for a cell <paramref name="by"/> wide. For a
    /// positive width it lies at or above zero and below that width.
    /// </summary>
    public Exact Modulo(Exact by) => this - (by * FloorDivide(by));

    /// <summary>
    /// The comparison is exact because both denominators are positive. A default value compares as
    /// zero since its Den reads as one.
    /// </summary>
    public int CompareTo(Exact other) => (Num * other.Den).CompareTo(other.Num * Den);
    /// <summary>
    /// Comparing the parts is enough because every built value is reduced with a positive
    /// denominator. A default value equals Zero because both read as 0/1.
    /// </summary>
    public bool Equals(Exact other) => Num == other.Num && Den == other.Den;
    public override bool Equals(object? obj) => obj is Exact o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(Num, Den);
    public static bool operator ==(Exact a, Exact b) => a.Equals(b);
    public static bool operator !=(Exact a, Exact b) => !a.Equals(b);
    public static bool operator <(Exact a, Exact b) => a.CompareTo(b) < 0;
    public static bool operator >(Exact a, Exact b) => a.CompareTo(b) > 0;
    public static bool operator <=(Exact a, Exact b) => a.CompareTo(b) <= 0;
    public static bool operator >=(Exact a, Exact b) => a.CompareTo(b) >= 0;

    public override string ToString() =>
        Den.IsOne ? Num.ToString(CultureInfo.InvariantCulture) : Num.ToString(CultureInfo.InvariantCulture) + "/" + Den.ToString(CultureInfo.InvariantCulture);
}
