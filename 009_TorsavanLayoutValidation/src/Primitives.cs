using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

/// <summary>
/// Exact dyadic arithmetic helpers. A result that leaves the
/// <see cref="Dyadic"/> domain raises a <see cref="NumericDomainException"/>.
/// </summary>
internal static class X
{
    public static readonly Dyadic Zero = Dyadic.Zero;

    public static Dyadic Of(long v) => Dyadic.FromInteger(v);
    /// <summary>n/2^k.</summary>
    public static Dyadic Frac(long n, int k)
    {
        // The exponent is passed as -k, so Frac(3, 2) is 3/4.
        if (!Dyadic.TryCreate(n, -k, out var d)) throw new NumericDomainException($"{n}/2^{k}");
        return d;
    }
    /// <summary>Binary32 widened exactly.</summary>
    public static Dyadic F(float f) => Dyadic.FromBinary32(f);

    public static Dyadic Add(Dyadic a, Dyadic b)
    { if (!Dyadic.TryAdd(a, b, out var r)) throw new NumericDomainException("sum"); return r; }
    public static Dyadic Sub(Dyadic a, Dyadic b)
    { if (!Dyadic.TrySubtract(a, b, out var r)) throw new NumericDomainException("difference"); return r; }
    public static Dyadic Half(Dyadic a)
    { if (!a.TryScaleByPowerOfTwo(-1, out var r)) throw new NumericDomainException("half"); return r; }
    public static Dyadic Mul(Dyadic a, Dyadic b)
    {
        // The mantissas are BigIntegers, multiplied exactly, and TryCreate decides whether that
        // product lies in the Dyadic domain.
        if (!Dyadic.TryCreate(a.Mantissa * b.Mantissa, a.Exponent + b.Exponent, out var r))
            throw new NumericDomainException("product");
        return r;
    }
    /// <summary>
    /// When the values are equal, the first argument is returned.
    /// </summary>
    public static Dyadic Min(Dyadic a, Dyadic b) => a <= b ? a : b;
    public static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;
    public static Dyadic Abs(Dyadic a) => a.Sign < 0 ? -a : a;

    /// <summary>Rendering for detail strings; printing is not arithmetic.</summary>
    public static string S(this Dyadic d) => d.ToString();
}

/// <summary>
/// A value left the <see cref="Dyadic"/> domain; the message names the operation.
/// </summary>
internal sealed class NumericDomainException(string what)
    : Exception("a value left the Dyadic domain: " + what);
