using System.Globalization;
using System.Numerics;
using System.Text;

namespace Torsavan.Layout.Solver;

/// <summary>
/// An exact real number, a dyadic rational: an integer times a power of two.
///
/// A dyadic is carried as the pair the binary floating point representation
/// carries, an exact integer and the exponent it is to be multiplied by:
/// <c>Mantissa × 2^Exponent</c>.  Addition, subtraction, and comparison of
/// two dyadics are exact integer operations at a common exponent; no
/// rounding is needed.  Every value is kept in its normal form (odd
/// mantissa, or zero), so two equal numbers have the same representation.
///
/// A submitted double or float widens to the single value it names
/// (<see cref="FromBinary64"/>, <see cref="FromBinary32"/>, denormals
/// included).  Multiplication by a power of two only moves the exponent
/// (<see cref="TryScaleByPowerOfTwo"/>).
///
/// An operation whose result is not representable within
/// <see cref="MaxMagnitudeBits"/> bits is refused rather than rounded:
/// <see cref="TryAdd"/>, <see cref="TrySubtract"/>, and
/// <see cref="TryScaleByPowerOfTwo"/> return <c>false</c>.
///
/// The expansion of a dyadic as a decimal is finite, so the exact digits
/// are always producible (<see cref="ToString"/>).
/// </summary>
public readonly struct Dyadic : IEquatable<Dyadic>, IComparable<Dyadic> {
    /// <summary>
    /// The smallest exponent kept.  Every binary64 value is an integer times
    /// 2^-1074, the least denormal.
    /// </summary>
    public const int MinExponent = -1074;

    /// <summary>
    /// The greatest magnitude, as the number of binary digits, a value may have.
    /// A computation that would pass it is refused by the operation
    /// (<see cref="TryAdd"/>, <see cref="TrySubtract"/>, <see cref="TryScaleByPowerOfTwo"/>,
    /// <see cref="TryCreate(System.Numerics.BigInteger, int, out Dyadic)"/>)
    /// rather than growing without bound.
    /// </summary>
    public const int MaxMagnitudeBits = 1100;
    // The value, carried small when it fits, and in the wider
    // representation otherwise; both are exact and identical in value.
    private readonly long _small;
    private readonly BigInteger _big;
    private readonly bool _isBig;
    private readonly int _exponent;

    private Dyadic(long small, int exponent) {
        _small = small; _big = default; _isBig = false; _exponent = exponent;
    }

    private Dyadic(BigInteger big, int exponent) {
        _small = 0; _big = big; _isBig = true; _exponent = exponent;
    }

    /// <summary>The number zero.</summary>
    public static Dyadic Zero { get; } = default;

    /// <summary>Unity.</summary>
    public static Dyadic One { get; } = new(1, 0);

    /// <summary>The integer of <c>Mantissa × 2^Exponent</c>, odd unless the value is zero.</summary>
    public BigInteger Mantissa => _isBig ? _big : new BigInteger(_small);

    /// <summary>The exponent of <c>Mantissa × 2^Exponent</c>.</summary>
    public int Exponent => _exponent;

    /// <summary>true when the value is zero.</summary>
    public bool IsZero => !_isBig && _small == 0;

    /// <summary>-1, 0, or 1.</summary>
    public int Sign => _isBig ? _big.Sign : Math.Sign(_small);

    /// <summary>The number of binary digits after the point; 0 for an integer.</summary>
    public int FractionBits => _exponent >= 0 ? 0 : -_exponent;

    /// <summary>The dyadic of an integer.</summary>
    public static Dyadic FromInteger(long value) => NormalizeRaw(value, 0);

    /// <summary>
    /// The dyadic of an integer and a dyadic exponent, when the result is inside the value domain
    /// <c>-2^MaxMagnitudeBits &lt; x &lt; 2^MaxMagnitudeBits</c> with an exponent of at least
    /// <see cref="MinExponent"/>.  The <c>false</c>-returning companion to
    /// <see cref="Create(System.Numerics.BigInteger, int)"/>.
    /// </summary>
    public static bool TryCreate(BigInteger mantissa, int exponent, out Dyadic value) {
        // The value is normalised before the domain check, so trailing zeros in the mantissa raise
        // the exponent first. For example, mantissa 4 with exponent -1075 becomes 1×2^-1073 and is
        // accepted.
        value = NormalizeRaw(mantissa, exponent);
        if (value.InDomain()) return true;
        value = default;
        return false;
    }

    /// <summary>
    /// The dyadic of an integer and a dyadic exponent, exactly, when it is
    /// representable within <see cref="MaxMagnitudeBits"/> bits; otherwise
    /// an <see cref="ArgumentOutOfRangeException"/>.
    /// </summary>
    public static Dyadic Create(BigInteger mantissa, int exponent) {
        if (!TryCreate(mantissa, exponent, out var result))
            throw new ArgumentOutOfRangeException(nameof(mantissa),
                $"The value lies outside the supported domain (exponent >= {MinExponent}, magnitude below 2^{MaxMagnitudeBits}).");
        return result;
    }

    /// <summary>
    /// Every finite binary32 value as a dyadic exactly, denormals included.
    /// </summary>
    public static Dyadic FromBinary32(float value) {
        int bits = BitConverter.SingleToInt32Bits(value);
        int raw = (bits >> 23) & 0xff;
        int frac = bits & 0x7fffff;
        if (raw == 0xff)
            throw new ArgumentException(frac == 0
                                            ? "A binary32 infinity is not a finite value and has no exact dyadic form."
                                            : "A binary32 NaN is not a number and has no exact dyadic form.", nameof(value));
        // A normal binary32 gets its hidden leading 1 at bit 23. A denormal has none and is scaled
        // at 2^-149.
        long mantissa = raw == 0 ? frac : frac | 0x800000L;
        // A biased exponent of 127 with a 24-bit integer mantissa gives 2^(raw-127-23). For
        // example, 1.0f becomes 2^23×2^-23.
        int exponent = raw == 0 ? -149 : raw - 150;
        if (bits < 0) mantissa = -mantissa;
        return NormalizeRaw(mantissa, exponent);
    }

    /// <summary>
    /// Every finite binary64 value as a dyadic exactly, denormals included.
    /// </summary>
    public static Dyadic FromBinary64(double value) {
        long bits = BitConverter.DoubleToInt64Bits(value);
        int raw = (int)((bits >> 52) & 0x7ff);
        long frac = bits & 0xfffffffffffffL;
        if (raw == 0x7ff)
            throw new ArgumentException(frac == 0
                                            ? "A binary64 infinity is not a finite value and has no exact dyadic form."
                                            : "A binary64 NaN is not a number and has no exact dyadic form.", nameof(value));
        // A normal binary64 gets its hidden leading 1 at bit 52. A denormal uses the least
        // exponent 2^-1074.
        long mantissa = raw == 0 ? frac : frac | 0x10000000000000L;
        // For example, 1.0 has raw 1023 and mantissa 2^52, so the exponent is -52, normalised to
        // 1×2^0.
        int exponent = raw == 0 ? MinExponent : raw - 1075;
        // The sign bit is the top bit, so a negative bit pattern means a negative value, and -0.0
        // collapses to Zero.
        if (bits < 0) mantissa = -mantissa;
        return NormalizeRaw(mantissa, exponent);
    }

    /// <summary>
    /// The dyadic of a binary32 value, or <c>false</c> where the value is
    /// an infinity or a NaN.
    /// </summary>
    public static bool TryFromBinary32(float value, out Dyadic result) {
        if (!float.IsFinite(value)) {
            result = default;
            return false;
        }
        result = FromBinary32(value);
        return true;
    }

    /// <summary>
    /// <see cref="TryFromBinary32"/> for binary64.
    /// </summary>
    public static bool TryFromBinary64(double value, out Dyadic result) {
        if (!double.IsFinite(value)) {
            result = default;
            return false;
        }
        result = FromBinary64(value);
        return true;
    }

    /// <summary>
    /// The value multiplied by 2^k, exactly, when the result remains inside the value domain.
    /// Only the exponent moves; k of either sign.
    /// </summary>
    public bool TryScaleByPowerOfTwo(int k, out Dyadic result) {
        // Zero keeps exponent 0 under any scaling, so it always succeeds.
        if (IsZero) {
            result = this;
            return true;
        }
        // The sum is taken in long so that an extreme k cannot wrap the int exponent before the
        // bounds check.
        long exponent = (long)_exponent + k;
        // The result's magnitude bits are the mantissa's bit length plus the exponent. Because the
        // mantissa stays odd, only the exponent needs checking.
        if (exponent < MinExponent || MantissaBitLength() + exponent > MaxMagnitudeBits) {
            result = default;
            return false;
        }
        // Only the exponent changes, and an odd mantissa stays odd, so no renormalising is needed.
        result = _isBig ? new Dyadic(_big, (int)exponent) : new Dyadic(_small, (int)exponent);
        return true;
    }

    /// <summary>a + b exactly, false when the result is outside the value domain.</summary>
    public static bool TryAdd(Dyadic a, Dyadic b, out Dyadic sum) {
        sum = AddRaw(a, b);
        if (sum.InDomain()) return true;
        sum = default;
        return false;
    }

    /// <summary>a − b exactly, false when the result is outside the value domain.</summary>
    public static bool TrySubtract(Dyadic a, Dyadic b, out Dyadic difference) =>
        TryAdd(a, -b, out difference);

    /// <summary>
    /// The mantissa is odd in normal form, so a small one is never long.MinValue and negating it
    /// cannot overflow. The sign flip leaves the trailing zeros as they are, so the small path
    /// needs no renormalising.
    /// </summary>
    public static Dyadic operator -(Dyadic a) => a._isBig ? NormalizeRaw(-a._big, a._exponent)
                                                          : new(-a._small, a._exponent);

    /// <summary>
    /// The comparison of a with b + c.  The sum is formed in its normal form
    /// without a domain check before it is compared.
    /// </summary>
    internal static int CompareToSum(Dyadic a, Dyadic b, Dyadic c) => a.CompareTo(AddUnchecked(b, c));

    /// <summary>
    /// The exact sum, without the domain check of <see cref="TryAdd"/>.
    /// </summary>
    internal static Dyadic AddUnchecked(Dyadic a, Dyadic b) => AddRaw(a, b);

    /// <summary>
    /// Whether the value is inside the value domain: zero, or an exponent of at least
    /// <see cref="MinExponent"/> and a magnitude of at most <see cref="MaxMagnitudeBits"/> bits.
    /// </summary>
    internal bool IsInDomain => InDomain();

    /// <summary>
    /// Values are ordered by sign first. Only when the signs match are both mantissas shifted to
    /// the lower exponent and compared as integers. For example, 3×2^-1 against 1×2^1 compares 3
    /// with 4.
    /// </summary>
    public int CompareTo(Dyadic other) {
        int sa = Sign, sb = other.Sign;
        if (sa != sb) return sa.CompareTo(sb);
        if (sa == 0) return 0;
        // The lower exponent keeps both shifts non-negative, so neither mantissa loses bits.
        int low = Math.Min(_exponent, other._exponent);
        if (!_isBig && !other._isBig && TryShiftLeft(_small, _exponent - low, out long x)
                && TryShiftLeft(other._small, other._exponent - low, out long y))
            return x.CompareTo(y);
        // Big-integer operands, or a shift that leaves the machine range: the comparison
        // stays exact.
        return (Mantissa << (_exponent - low)).CompareTo(other.Mantissa << (other._exponent - low));
    }

    /// <summary>Structural equality.  <c>default(Dyadic)</c> compares equal to
    /// <see cref="Zero"/>.</summary>
    public bool Equals(Dyadic other) =>
        _exponent == other._exponent && _isBig == other._isBig && (_isBig ? _big == other._big : _small == other._small);
    /// <summary>
    /// Equality is structural, so it matches numeric equality only because every value is built in
    /// normal form and a mantissa that fits a long is always carried small.
    /// </summary>
    public override bool Equals(object obj) => obj is Dyadic d && Equals(d);
    public override int GetHashCode() => HashCode.Combine(_exponent, _isBig ? _big.GetHashCode() : _small.GetHashCode());
    public static bool operator ==(Dyadic a, Dyadic b) => a.Equals(b);
    public static bool operator !=(Dyadic a, Dyadic b) => !a.Equals(b);
    public static bool operator <(Dyadic a, Dyadic b) => a.CompareTo(b) < 0;
    public static bool operator >(Dyadic a, Dyadic b) => a.CompareTo(b) > 0;
    public static bool operator <=(Dyadic a, Dyadic b) => a.CompareTo(b) <= 0;
    public static bool operator >=(Dyadic a, Dyadic b) => a.CompareTo(b) >= 0;

    /// <summary>
    /// The exact value as an integer, or as a numerator over a power of two.
    /// </summary>
    public string ToFractionString() {
        if (_exponent >= 0) return (Mantissa << _exponent).ToString(CultureInfo.InvariantCulture);
        return $"{Mantissa.ToString(CultureInfo.InvariantCulture)}/{(BigInteger.One << -_exponent).ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// The exact value as a finite decimal, since the denominator is a
    /// power of two: the decimal expansion terminates, and all its digits
    /// are produced.
    /// </summary>
    public override string ToString() {
        // A non-negative exponent is an integer, so there are no fraction digits.
        if (_exponent >= 0) return (Mantissa << _exponent).ToString(CultureInfo.InvariantCulture);
        int fraction = -_exponent;
        // m/2^f equals m·5^f/10^f, so the digits of m·5^f with the point moved f places give the
        // exact decimal. For example, 3×2^-2 gives 3·25 = 75, padded to "075", giving "0.75".
        BigInteger scaled = BigInteger.Abs(Mantissa) * BigInteger.Pow(5, fraction);
        // Padding to f+1 digits leaves at least one digit before the point.
        string digits = scaled.ToString(CultureInfo.InvariantCulture).PadLeft(fraction + 1, '0');
        var sb = new StringBuilder();
        if (Sign < 0) sb.Append('-');
        sb.Append(digits, 0, digits.Length - fraction).Append('.').Append(digits, digits.Length - fraction, fraction);
        return sb.ToString();
    }

    /// <summary>The magnitude's bit length.</summary>
    private long MantissaBitLength() {
        if (_isBig) return BigInteger.Abs(_big).GetBitLength();
        // The magnitude is formed as -(m+1)+1 so that long.MinValue wraps to 2^63 in the ulong
        // cast, not to a negative magnitude.
        ulong magnitude = (ulong)(_small < 0 ? -(_small + 1) + 1 : _small);
        return 64 - System.Numerics.BitOperations.LeadingZeroCount(magnitude);
    }

    /// <summary>
    /// Zero is accepted whatever its exponent, since default has exponent 0 and no bits.
    /// </summary>
    private bool InDomain() =>
        IsZero || (_exponent >= MinExponent && MantissaBitLength() + _exponent <= MaxMagnitudeBits);

    private static Dyadic AddRaw(Dyadic a, Dyadic b) {
        // Zero must be returned as is. Shifting it would not run, and its exponent 0 would
        // otherwise pull low down.
        if (a.IsZero) return b;
        if (b.IsZero) return a;
        int low = Math.Min(a._exponent, b._exponent);
        // The fast path is taken only when both shifts and the sum stay inside a long. Any
        // overflow falls through to BigInteger, so the result is the same either way.
        if (!a._isBig && !b._isBig && TryShiftLeft(a._small, a._exponent - low, out long x)
                && TryShiftLeft(b._small, b._exponent - low, out long y) && TryAddLong(x, y, out long sum))
            return NormalizeRaw(sum, low);
        // The sum does not fit a long: it is formed exactly in the wider representation.
        return NormalizeRaw((a.Mantissa << a._exponent - low) + (b.Mantissa << b._exponent - low), low);
    }

    /// <summary>m·2^shift where the result stays inside a long.</summary>
    private static bool TryShiftLeft(long m, int shift, out long result) {
        // A zero shift is accepted for any m, long.MinValue included.
        if (shift == 0) { result = m; return true; }
        // A shift of 63 or more cannot hold any nonzero m, so it is refused. At 62 the limit is 1,
        // so only -1, 0 and 1 pass.
        if (shift < 63) {
            long limit = long.MaxValue >> shift;
            if (m <= limit && m >= -limit) { result = m << shift; return true; }
        }
        result = 0;
        return false;
    }

    private static bool TryAddLong(long a, long b, out long result) {
        // With b > 0 the sum can overflow only upward, and otherwise only downward. Each bound is
        // computed without itself overflowing.
        if (b > 0 ? a > long.MaxValue - b : a < long.MinValue - b) {
            result = 0;
            return false;
        }
        result = a + b;
        return true;
    }

    /// <summary>
    /// Stripping trailing zeros into the exponent gives the unique odd-mantissa form. For example,
    /// 12×2^0 becomes 3×2^2.
    /// </summary>
    private static Dyadic NormalizeRaw(long m, int e) {
        // Every zero collapses to default, so it equals Zero whatever exponent was passed.
        if (m == 0) return default;
        int trailing = System.Numerics.BitOperations.TrailingZeroCount(m);
        return new Dyadic(m >> trailing, e + trailing);
    }

    private static Dyadic NormalizeRaw(BigInteger m, int e) {
        if (m.IsZero) return default;
        long trailing = (long)BigInteger.TrailingZeroCount(m);
        // An exponent beyond the int range yields an out-of-domain result,
        // which the callers check.
        long exponent = e + trailing;
        // 1×2^int.MaxValue lies far outside the domain, so the callers' domain check refuses it.
        if (exponent > int.MaxValue) return new(1, int.MaxValue);
        BigInteger odd = m >> (int)trailing;
        // A result that fits a long is stored small, which keeps one representation per value for
        // Equals and GetHashCode.
        return odd >= long.MinValue && odd <= long.MaxValue ? new((long)odd, (int)exponent) : new(odd, (int)exponent);
    }
}
