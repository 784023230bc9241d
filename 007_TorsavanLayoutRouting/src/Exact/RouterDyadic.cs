using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Routing.Exact;

/// <summary>
/// The router's exact coordinate: a dyadic rational over the solver's <see cref="Dyadic"/>, with the
/// ring operations, halving and the binary32 roundings the routing geometry needs. Every binary32
/// input is exact here, so sums, products and midpoints of coordinates never round.
/// </summary>
internal readonly struct RouterDyadic : IEquatable<RouterDyadic>, IComparable<RouterDyadic>
{
    private readonly Dyadic _value;

    private RouterDyadic(Dyadic value) => _value = value;

    public static RouterDyadic Zero => default;

    public int Sign => _value.Sign;

    public bool IsZero => _value.IsZero;

    /// <summary>The exponent of the odd-mantissa form <c>m × 2^Exponent</c>.</summary>
    public int Exponent => _value.Exponent;

    /// <summary>The bit length of the mantissa's magnitude.</summary>
    public long MantissaBitLength => (long)BigInteger.Abs(_value.Mantissa).GetBitLength();

    public static RouterDyadic FromInt(long value) => new(Dyadic.FromInteger(value));

    public static RouterDyadic FromFloat(float value) => new(Dyadic.FromBinary32(value));

    public static RouterDyadic FromDouble(double value) => new(Dyadic.FromBinary64(value));

    /// <summary><paramref name="mantissa"/> × 2^<paramref name="exponent"/>.</summary>
    public static RouterDyadic Create(BigInteger mantissa, int exponent) => new(Dyadic.Create(mantissa, exponent));

    public static RouterDyadic Min(RouterDyadic a, RouterDyadic b) => a <= b ? a : b;

    public static RouterDyadic Max(RouterDyadic a, RouterDyadic b) => a >= b ? a : b;

    /// <summary>The greatest integer not above <paramref name="value"/> / <paramref name="divisor"/> (divisor positive).</summary>
    public static BigInteger FloorDivide(RouterDyadic value, BigInteger divisor)
    {
        if (divisor.Sign <= 0) throw new ArgumentOutOfRangeException(nameof(divisor), "The divisor must be positive.");
        // value / d = m / (d·2^-e) for e < 0, and m·2^e / d otherwise.
        BigInteger numerator = value._value.Mantissa;
        int exponent = value._value.Exponent;
        BigInteger denominator = divisor;
        if (exponent >= 0) numerator <<= exponent;
        else denominator <<= -exponent;
        BigInteger quotient = BigInteger.DivRem(numerator, denominator, out BigInteger remainder);
        return remainder.Sign < 0 ? quotient - 1 : quotient;
    }

    /// <summary>The value divided by two, exactly.</summary>
    public RouterDyadic Half() => MulPow2(-1);

    /// <summary>The value multiplied by 2^<paramref name="k"/>, exactly.</summary>
    public RouterDyadic MulPow2(int k) =>
        _value.TryScaleByPowerOfTwo(k, out Dyadic scaled)
            ? new(scaled)
            : throw new OverflowException("The scaled value leaves the exact dyadic domain.");

    /// <summary>The least multiple of 2^<paramref name="k"/> not below the value.</summary>
    public RouterDyadic CeilingToMultipleOfPow2(int k) => Create(-FloorDivide(-MulPow2(-k), BigInteger.One), k);

    public RouterDyadic Abs() => Sign < 0 ? -this : this;

    /// <summary>The binary32 value equal to this one, when there is one.</summary>
    public bool TryToFloatExact(out float value) =>
        TryRoundToFloat(RoundingDirection.NearestEven, out value) && FromFloat(value) == this;

    /// <summary>
    /// The binary32 rounding of the value in <paramref name="direction"/>; <c>false</c> when the
    /// rounded value overflows binary32.
    /// </summary>
    public bool TryRoundToFloat(RoundingDirection direction, out float value)
    {
        value = 0f;
        if (IsZero) return true;
        BigInteger magnitude = BigInteger.Abs(_value.Mantissa);
        int exponent = _value.Exponent;
        long top = (long)magnitude.GetBitLength() - 1 + exponent;
        // A binary32 carries 24 significant bits, down to the denormal quantum 2^-149.
        long quantum = Math.Max(top - 23, -149);
        if (quantum > 127)
        {
            value = 0f;
            return false;
        }
        BigInteger kept;
        if (exponent >= quantum)
        {
            kept = magnitude << (int)(exponent - quantum);
        }
        else
        {
            int shift = (int)(quantum - exponent);
            kept = magnitude >> shift;
            BigInteger dropped = magnitude - (kept << shift);
            if (!dropped.IsZero)
            {
                // Against the half quantum: above rounds up, a tie goes to the even neighbour.
                int half = (dropped << 1).CompareTo(BigInteger.One << shift);
                bool up = direction switch
                {
                    RoundingDirection.TowardPositive => Sign > 0,
                    RoundingDirection.TowardNegative => Sign < 0,
                    _ => half > 0 || (half == 0 && !kept.IsEven),
                };
                if (up) kept += 1;
            }
        }
        // kept is at most 2^24, so the double is exact and the float conversion is too unless it overflows.
        float result = (float)Math.ScaleB((double)kept, (int)quantum);
        if (!float.IsFinite(result)) return false;
        value = Sign < 0 ? -result : result;
        return true;
    }

    /// <summary>The exact decimal expansion.</summary>
    public string ToDecimalString() => _value.ToString();

    public override string ToString() => _value.ToString();

    public static RouterDyadic operator +(RouterDyadic a, RouterDyadic b) =>
        Dyadic.TryAdd(a._value, b._value, out Dyadic sum)
            ? new(sum)
            : throw new OverflowException("The sum leaves the exact dyadic domain.");

    public static RouterDyadic operator -(RouterDyadic a, RouterDyadic b) => a + -b;

    public static RouterDyadic operator -(RouterDyadic a) => new(-a._value);

    public static RouterDyadic operator *(RouterDyadic a, RouterDyadic b) =>
        a.IsZero || b.IsZero
            ? Zero
            : new(Dyadic.Create(a._value.Mantissa * b._value.Mantissa, a._value.Exponent + b._value.Exponent));

    public int CompareTo(RouterDyadic other) => _value.CompareTo(other._value);

    public bool Equals(RouterDyadic other) => _value.Equals(other._value);

    public override bool Equals(object? obj) => obj is RouterDyadic other && Equals(other);

    public override int GetHashCode() => _value.GetHashCode();

    public static bool operator ==(RouterDyadic a, RouterDyadic b) => a.Equals(b);
    public static bool operator !=(RouterDyadic a, RouterDyadic b) => !a.Equals(b);
    public static bool operator <(RouterDyadic a, RouterDyadic b) => a.CompareTo(b) < 0;
    public static bool operator >(RouterDyadic a, RouterDyadic b) => a.CompareTo(b) > 0;
    public static bool operator <=(RouterDyadic a, RouterDyadic b) => a.CompareTo(b) <= 0;
    public static bool operator >=(RouterDyadic a, RouterDyadic b) => a.CompareTo(b) >= 0;
}
