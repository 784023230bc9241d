/*
 * Wraps exact dyadic arithmetic so that a failing step records the failure and yields zero instead
 * of stopping. A caller can run a whole calculation and then test Failed once at the end.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>Internal exact helpers whose failures the callers reject with a domain refusal
/// (§S3.5, §S7.2).</summary>
internal sealed class Exact
{
    /// <summary>
    /// Only ever set to true, so one instance records a failure from any operation in a sequence.
    /// </summary>
    public bool Failed { get; private set; }

    /// <summary>
    /// Mantissa 1 and exponent -2 give 1 × 2^-2 = 0.25.
    /// </summary>
    public static readonly Dyadic Quarter = Make(1, -2);

    public Dyadic Add(Dyadic a, Dyadic b) { if (Dyadic.TryAdd(a, b, out var r)) return r; Failed = true; return Dyadic.Zero; }
    public Dyadic Sub(Dyadic a, Dyadic b) { if (Dyadic.TrySubtract(a, b, out var r)) return r; Failed = true; return Dyadic.Zero; }
    public Dyadic Half(Dyadic a) { if (a.TryScaleByPowerOfTwo(-1, out var r)) return r; Failed = true; return Dyadic.Zero; }
    /// <summary>
    /// Multiplies mantissas and adds exponents: (3, -1) times (5, -2) gives (15, -3), that is 1.5 ×
    /// 1.25 = 1.875.
    /// </summary>
    public Dyadic Mul(Dyadic a, Dyadic b) { if (Dyadic.TryCreate(a.Mantissa * b.Mantissa, checked(a.Exponent + b.Exponent), out var r)) return r; Failed = true; return Dyadic.Zero; }
    public Dyadic AbsDiff(Dyadic a, Dyadic b) { return Abs(Sub(a, b)); }
    public static Dyadic Abs(Dyadic a) { return a.Sign < 0 ? -a : a; }
    public static Dyadic Min(Dyadic a, Dyadic b) { return a <= b ? a : b; }
    public static Dyadic Max(Dyadic a, Dyadic b) { return a >= b ? a : b; }

    private static Dyadic Make(long mantissa, int exponent)
    {
        Dyadic.TryCreate(new System.Numerics.BigInteger(mantissa), exponent, out var result);
        return result;
    }
}
