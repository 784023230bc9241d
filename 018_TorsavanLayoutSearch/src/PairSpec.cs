/*
 * Holds an unordered pair of objects, sizes a list as one slot plus four per pair, and lists the
 * four axis and order combinations a pair can take.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Torsavan.Layout.Candidate;

namespace Torsavan.Layout.Search;

/// <summary>
/// One unordered pair of objects.
/// </summary>
internal sealed record PairSpec(ObjRef A, ObjRef B)
{
    /// <summary>1 + 4 per pair.</summary>
    public static int ListLength(int pairs) => 1 + 4 * pairs;

    /// <summary>
    /// Four entries, in fixed order: Y with A before B, Y with B before A, then the same two on X.
    /// </summary>
    public static readonly ImmutableArray<(Axis Axis, bool ABefore)> Sides =
        ImmutableCollectionsMarshal.AsImmutableArray(((Axis, bool)[])
        [(Axis.Y, true), (Axis.Y, false), (Axis.X, true), (Axis.X, false)]);
}
