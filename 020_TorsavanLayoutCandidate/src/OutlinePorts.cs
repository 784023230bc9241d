using System.Numerics;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// outline-port/inward-eighth/1: where a kind's outline lies inside its box at a place, the port is
/// the outline's exact rational point on the side's midline, moved inward along the normal to the
/// next 1/8 pt grid point. The fractions are those of preset-outline-table/1 and
/// preset-kinds-table/2.
/// </summary>
internal static class OutlinePorts
{
    /// <summary>Ports are refused at a coordinate of magnitude 2^20 or more.</summary>
    private const int DomainBits = 20;

    /// <summary>Whether the kind's outline lies inside its box at the place: Data on its left and
    /// right, the Document's wave at its bottom, and the preset kinds where their table says so.</summary>
    public static bool Inside(ShapeKind kind, PhysicalPlace place) => Fraction(kind, place) is not null;

    /// <summary>
    /// The port of a box at <paramref name="x"/>, <paramref name="y"/> of size <paramref name="w"/>
    /// by <paramref name="h"/>, on the 1/8 grid; <c>null</c> with the reason when the place has no
    /// outline port or the port leaves the representation domain.
    /// </summary>
    public static (Dyadic, Dyadic)? Port(ShapeKind kind, Dyadic x, Dyadic y, Dyadic w, Dyadic h, PhysicalPlace place, out string? why)
    {
        why = null;
        if (Fraction(kind, place) is not var (n, d))
        {
            why = "the " + kind + " kind has no outline port at its " + place + " place";
            return null;
        }
        var horizontal = place is PhysicalPlace.Left or PhysicalPlace.Right;
        var (start, extent) = horizontal ? (x, w) : (y, h);
        var (sn, sd) = Rat(start);
        var (en, ed) = Rat(extent);
        // start + extent * n / d, as one fraction scaled by 8 for the 1/8 grid.
        var num = (sn * ed * d + en * n * sd) * 8;
        var den = sd * ed * d;
        var q = BigInteger.DivRem(num, den, out var r);
        // Floor first; the left and top ports then round up and the right and bottom ports stay
        // down, so the snap always moves into the shape.
        if (r.Sign < 0) q -= 1;
        if (r.Sign != 0 && place is PhysicalPlace.Left or PhysicalPlace.Top) q += 1;
        var along = Dyadic.Create(q, -3);
        var limit = BigInteger.One << (DomainBits + 3);
        // The midline is the other coordinate: the box's start plus half its extent.
        if (!(horizontal ? h : w).TryScaleByPowerOfTwo(-1, out var half) || !Dyadic.TryAdd(horizontal ? y : x, half, out var mid)
            || BigInteger.Abs(q) >= limit || BigInteger.Abs(Rat(mid).N * 8) >= limit * Rat(mid).D)
        {
            why = "the " + place + " port lies outside the representation domain of magnitude below 2^" + DomainBits;
            return null;
        }
        return horizontal ? (along, mid) : (mid, along);
    }

    /// <summary>The port's share along its side from the box's left or top, or null where the
    /// kind's outline meets the box at the place.</summary>
    private static (long N, long D)? Fraction(ShapeKind kind, PhysicalPlace place)
    {
        static (long, long) F(PresetOutlineTable.Fraction f) => (f.Numerator, f.Denominator);
        // Half an inset, or one less a share: each is exact over the table's denominators.
        static (long, long) HalfOf(PresetOutlineTable.Fraction f) => (f.Numerator, 2 * f.Denominator);
        static (long, long) Rest((long N, long D) f) => (f.D - f.N, f.D);
        return (kind, place) switch
        {
            (ShapeKind.Data, PhysicalPlace.Left) => F(PresetOutlineTable.DataLeftPortX.Value),
            (ShapeKind.Data, PhysicalPlace.Right) => F(PresetOutlineTable.DataRightPortX.Value),
            (ShapeKind.Document, PhysicalPlace.Bottom) => F(PresetOutlineTable.DocumentBottomPortY.Value),
            (ShapeKind.ManualInput, PhysicalPlace.Top) => HalfOf(PresetKindsTable.ManualInputTopLeftY),
            (ShapeKind.ManualOperation, PhysicalPlace.Left) => HalfOf(PresetKindsTable.ManualOperationInset),
            (ShapeKind.ManualOperation, PhysicalPlace.Right) => Rest(HalfOf(PresetKindsTable.ManualOperationInset)),
            (ShapeKind.PunchedTape, PhysicalPlace.Top) => F(PresetKindsTable.PunchedTapeWaveDepth),
            (ShapeKind.PunchedTape, PhysicalPlace.Bottom) => Rest(F(PresetKindsTable.PunchedTapeWaveDepth)),
            (ShapeKind.StoredData, PhysicalPlace.Right) => Rest(F(PresetKindsTable.StoredDataArcDepth)),
            _ => null,
        };
    }

    private static (BigInteger N, BigInteger D) Rat(Dyadic v) => v.Exponent >= 0
        ? (v.Mantissa << v.Exponent, BigInteger.One)
        : (v.Mantissa, BigInteger.One << -v.Exponent);
}
