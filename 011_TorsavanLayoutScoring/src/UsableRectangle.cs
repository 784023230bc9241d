using System.Globalization;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// A usable rectangle: its index and its exact dyadic bounds,
/// `MinX..MaxX` by `MinY..MaxY`, together with the binary32 pool
/// endpoints that lie within those bounds.
/// </summary>
public sealed record UsableRectangle(
    int Index,
    Dyadic MinX,
    Dyadic MinY,
    Dyadic MaxX,
    Dyadic MaxY)
{
    /// <summary>
    /// The policy identifier of the usable-rectangle computation.
    /// </summary>
    public const string Policy = "usable-rectangle/2";

    /// <summary>
    /// The pool endpoints: MinX and MinY round up to the least binary32
    /// value at or above them, MaxX and MaxY round down to the greatest
    /// binary32 value at or below them, so the pool never admits a
    /// position outside the rectangle's bounds.
    /// </summary>
    public Dyadic PoolMinX => Up(MinX);

    /// <inheritdoc cref="PoolMinX"/>
    public Dyadic PoolMinY => Up(MinY);

    /// <inheritdoc cref="PoolMinX"/>
    public Dyadic PoolMaxX => Down(MaxX);

    /// <inheritdoc cref="PoolMinX"/>
    public Dyadic PoolMaxY => Down(MaxY);

    /// <summary>
    /// The least binary32 value at or above an exact value: the nearest
    /// binary32 value, corrected by bit steps in the edge cases where the
    /// rounding lands just off the true boundary.
    /// </summary>
    public static Dyadic Up(Dyadic v)
    {
        // Near can miss the bound by a step either way, so both loops run: the first lifts the
        // value to at or above v, the second drops it while the next lower value still stays at or
        // above v.
        var initial = Near(v);
        // At most a couple of adjustments each way: Near(v) ~ v within a
        // relative 2^-24.
        while (Dyadic.FromBinary32(initial) < v)
        {
            initial = MathF.BitIncrement(initial);
        }
        // If v is exactly a binary32 value this loop stops at once; without it a value one step
        // high would widen the pool past the least admissible endpoint.
        while (Dyadic.FromBinary32(MathF.BitDecrement(initial)) >= v)
        {
            initial = MathF.BitDecrement(initial);
        }
        return Dyadic.FromBinary32(initial);
    }

    /// <summary>
    /// The greatest binary32 value at or below an exact value: the nearest
    /// binary32 value, corrected by bit steps in the edge cases where the
    /// rounding lands just off the true boundary.
    /// </summary>
    public static Dyadic Down(Dyadic v)
    {
        var initial = Near(v);
        // Mirror of Up: first get at or below v, then climb while the next higher value still
        // stays at or below v.
        while (Dyadic.FromBinary32(initial) > v)
        {
            initial = MathF.BitDecrement(initial);
        }
        while (Dyadic.FromBinary32(MathF.BitIncrement(initial)) <= v)
        {
            initial = MathF.BitIncrement(initial);
        }
        return Dyadic.FromBinary32(initial);
    }

    /// <summary>
    /// The product goes through double, so a mantissa wider than 53 bits is already rounded here;
    /// the correcting loops in Up and Down absorb that error.
    /// </summary>
    private static float Near(Dyadic v)
    {
        var near = (float)((double)v.Mantissa * Math.Pow(2, v.Exponent));
        // Infinity or NaN would make BitIncrement and BitDecrement step meaningless, so an edge
        // beyond the binary32 range fails here rather than yielding an unbounded pool.
        if (!float.IsFinite(near))
        {
            throw new InvalidOperationException(
                "a rectangle edge is outside the binary32 range");
        }
        return near;
    }

    /// <summary>
    /// The report line for this rectangle.
    /// </summary>
    /// <remarks>
    /// The index is written culture-invariantly and the bounds as exact
    /// fractions.
    /// </remarks>
    public string Text =>
        "rectangle " + Index.ToString(CultureInfo.InvariantCulture) +
        " x " + MinX.ToFractionString() + ".." + MaxX.ToFractionString() +
        ", y " + MinY.ToFractionString() + ".." + MaxY.ToFractionString();
}
