/*
 * Two mutable data holders: a split point with a position, a distance, In/First/Last integers and
 * two four-slot arm arrays, and a piece with start and end points, a From value and a First/Last
 * pair.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed class MultiwaySplitPoint
{
    public int[] ArmFirst { get; } = new int[4];

    public int[] ArmLast { get; } = new int[4];

    public P At { get; init; }

    public Dyadic Distance { get; init; }

    public int InDx { get; set; }

    public int InDy { get; set; }

    public int First { get; set; }

    public int Last { get; set; }
}

internal sealed class MultiwayPiece
{
    public P End { get; init; }

    public Dyadic From { get; init; }

    public int First { get; set; }

    public int Last { get; set; }

    public P Start { get; init; }
}
