using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The size lattice that sizes are settled on: the quarter point.</summary>
public static class SizePolicy
{
    /// <summary>
    /// The least quarter point at or above <paramref name="v"/>; a value already on the lattice
    /// (exponent -2 or above) is returned unchanged. 13/8 gives 7/4.
    /// </summary>
    public static Dyadic RoundUpToQuarter(Dyadic v)
    {
        if (v.Exponent >= -2) return v;
        var q = BigInteger.DivRem(v.Mantissa, BigInteger.One << (-2 - v.Exponent), out var r);
        // Only a positive remainder rounds up; a negative one already rounds toward zero, upward.
        if (r.Sign > 0) q += 1;
        return Dyadic.Create(q, -2);
    }

    /// <summary>
    /// One size per kind (structural/one-size-per-kind-largest-floor-quarter-grid/1): every node of a
    /// kind takes the kind's largest floor width and largest floor height, each rounded up to the
    /// quarter point.
    /// </summary>
    public static IReadOnlyDictionary<string, (Dyadic Width, Dyadic Height)> Assign(
        IEnumerable<(string Kind, Dyadic Width, Dyadic Height)> floors) =>
        floors.GroupBy(f => f.Kind, StringComparer.Ordinal).ToDictionary(g => g.Key,
            g => (RoundUpToQuarter(g.Select(f => f.Width).Max()), RoundUpToQuarter(g.Select(f => f.Height).Max())),
            StringComparer.Ordinal);
}
