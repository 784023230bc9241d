using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>Required ratio grids for the six shipped node kinds. Rectangular kinds are width:height
/// 7:4; the diamond decision is width:height 63:32.</summary>
public static class KindRatio
{
    public const string Version = "kind-ratio/1";
    public const string Grid = "ratio-grid/1";
    public const string ProductRevision = "origin/main 056b3de9fda21df49573afc5f379735c0846b219";
    /// <summary>
    /// Any edit to this text changes TableSha256 and Binding, so a recorded fingerprint only
    /// matches the exact same table.
    /// </summary>
    public const string Table = $"{Version} {ProductRevision}; 1 Process 7:4; 2 Decision 63:32; 3 Terminator 7:4; 4 Document 7:4; 5 Data 7:4; 17 MagneticDisk 7:4; {Grid} box(k) = (p k / 4, q k / 4), k >= 1";
    public static string TableSha256 { get; } = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Table)));
    public static string Binding { get; } = $"{Version} sha256:{TableSha256} {Grid}";
    /// <summary>Sizing provenance binding: the ratio-grid binding plus the size-policy origin identifier.</summary>
    public static string SizingBinding { get; } = $"{Binding} size-origin/1";

    /// <summary>The configured aspect when one is given and the kind's own ratio is the default aspect;
    /// otherwise the kind's ratio.</summary>
    public static (int P, int Q) Of(ShapeKind kind, (int P, int Q)? aspect)
        => aspect is { } configured && Of(kind) == BoxAspects.Default ? configured : Of(kind);

    /// <summary>
    /// Every kind but Decision shares 7:4, so a configured aspect replaces the ratio of every
    /// non-decision kind.
    /// </summary>
    public static (int P, int Q) Of(ShapeKind kind) => kind == ShapeKind.Decision ? (63, 32) : (7, 4);
    /// <summary>The ratio of one module type code (1 Process, 2 Decision, 3 Terminator, 4 Document,
    /// 5 Data, 17 MagneticDisk), else the preset's aspect, or null for an unknown code.</summary>
    public static (int P, int Q)? OfCode(string kind) => kind switch
    {
        "1" or "3" or "4" or "5" or "17" => (7, 4),
        "2" => (63, 32),
        _ => OfPreset(kind),           // a non-shipped preset kind code
    };
    /// <summary>The preset's P:Q target aspect, or null for a non-preset kind.</summary>
    private static (int P, int Q)? OfPreset(string kind)
    {
        var preset = PresetKindsTable.Of(kind);
        return preset is null ? null : (preset.P, preset.Q);
    }

    /// <summary>The exact box for multiplier k: (p k/4, q k/4). Q4 mantissas are p k and q k.</summary>
    public static (Dyadic Width, Dyadic Height) Box(ShapeKind kind, long k, (int P, int Q)? aspect = null)
    {
        var (p, q) = Of(kind, aspect);
        // An exponent of -2 divides the mantissa by 4. For a Process box with k = 3, this gives a
        // box of 21/4 × 12/4, which is 5.25 × 3.
        return (Dyadic.Create(new BigInteger(p) * k, -2), Dyadic.Create(new BigInteger(q) * k, -2));
    }

    /// <summary>Least integer k ≥ 1 containing the floor: k ≥ ⌈4w/p⌉ and k ≥ ⌈4h/q⌉ with 4w and 4h
    /// scaled exactly first.</summary>
    public static long Least(ShapeKind kind, Dyadic w, Dyadic h, (int P, int Q)? aspect = null)
    {
        var (p, q) = Of(kind, aspect);
        // For a Process floor of 10 × 3, the width needs ⌈40/7⌉ = 6 and the height needs ⌈12/4⌉ =
        // 3, so k = 6.
        long cw = CeilRatio(w, p), ch = CeilRatio(h, q);
        // Zero or negative floors still give k = 1, the smallest box.
        return Math.Max(1L, Math.Max(cw, ch));
    }

    public static long Floor(ShapeKind kind, Dyadic floorWidth, Dyadic floorHeight) =>
        Least(kind, floorWidth, floorHeight);

    /// <summary>Lower sizing scale: an explicit user floor must be a valid whole-module box; mutual-floor-only
    /// growth keeps the ordinary k = 1 minimum box.</summary>
    public static long LowerScale(ShapeKind kind, bool userMinimum, Dyadic floorWidth, Dyadic floorHeight) =>
        userMinimum ? Floor(kind, floorWidth, floorHeight) : 1L;

    /// <summary>True iff (w,h) is exactly (p k, q k)/4 for an integer k ≥ 1; emits k.</summary>
    public static bool OnGrid(int p, int q, Dyadic w, Dyadic h, out long k)
    {
        k = 0;
        if (w.Sign <= 0 || h.Sign <= 0) return false;
        if (!Integer(Scale4(w), out var fourW) || !Integer(Scale4(h), out var fourH)) return false;
        // Both sides must divide evenly and agree on one k. A 7:4 width fitting k = 2 with a
        // height fitting k = 3 is off-grid.
        if (fourW % p != 0 || fourH % q != 0) return false;
        var kw = fourW / p;
        if (kw != fourH / q || kw < 1 || kw > long.MaxValue) return false;
        k = (long)kw;
        return true;
    }

    private static long CeilRatio(Dyadic v, int d)
    {
        var scaled = Scale4(v);
        // With a negative exponent, 2^-e moves into the denominator so that one exact integer
        // division gives the ceiling.
        BigInteger numerator = scaled.Exponent >= 0 ? scaled.Mantissa << scaled.Exponent : scaled.Mantissa;
        BigInteger denominator = scaled.Exponent >= 0 ? d : new BigInteger(d) << -scaled.Exponent;
        var quotient = BigInteger.DivRem(numerator, denominator, out var remainder);
        // Only a positive remainder rounds up. A negative value truncates toward zero, and Least
        // clamps it to 1.
        if (remainder.Sign > 0) quotient += 1;
        return (long)quotient;
    }
    private static Dyadic Scale4(Dyadic v)
    {
        // This throws instead of returning false, so Least and OnGrid fail loudly when the input
        // is too large to scale.
        if (!v.TryScaleByPowerOfTwo(2, out var scaled)) throw new ArithmeticException($"4 x {v.ToFractionString()} is outside the dyadic domain");
        return scaled;
    }
    private static bool Integer(Dyadic v, out BigInteger value)
    {
        value = BigInteger.Zero;
        // A non-negative exponent is always a whole number, so no remainder check is needed.
        if (v.Exponent >= 0) { value = v.Mantissa << v.Exponent; return true; }
        var denominator = BigInteger.One << -v.Exponent;
        var quotient = BigInteger.DivRem(v.Mantissa, denominator, out var remainder);
        if (!remainder.IsZero) return false;
        value = quotient;
        return true;
    }
}
