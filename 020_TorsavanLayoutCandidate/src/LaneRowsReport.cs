/*
 * Declares immutable report records for a lane-rows layout. A report holds a direction, pool size
 * and folds, and each fold holds lane statistics, hand-offs and sides. A separate internal input
 * class carries the layout data as parallel arrays plus pool bounds and spacing values. The input
 * uses integer types, while the report records use doubles and strings.
 */
namespace Torsavan.Layout.Candidate;

using System.Collections.Generic;
using System.Collections.Immutable;

/// <summary>
/// A default ImmutableArray for Folds throws when enumerated, so readers should check IsDefault if
/// the value may be unset.
/// </summary>
public sealed record LaneRowsReport(string Direction, double PoolWidth, double Height, ImmutableArray<LaneRowsFold> Folds);

public sealed record LaneRowsFold(string Form, bool LabelsAfterRouting, bool Fits, double WidthNeed,
    ImmutableArray<LaneRowsLane> Lanes, ImmutableArray<LaneRowsHandOff> HandOffs, ImmutableArray<string> Sides);

public sealed record LaneRowsLane(string Lane, int Nodes, int Rows, int Runs,
    double RunHeight, bool HeightFits, double OwnWidth, double HeaderMinimum);

public sealed record LaneRowsHandOff(string Edge, string From, string To, string AtSource, string AtTarget);

/// <summary>
/// Every property is required, so an object initializer that leaves any one out fails to compile.
/// </summary>
internal sealed class LaneRowsInput
{
    public required string[] Nodes { get; init; }
    public required string[] Edges { get; init; }
    public required string[] Lanes { get; init; }
    public required int[] LaneOf { get; init; }
    public required long[] Width { get; init; }
    public required long[] Height { get; init; }
    public required int[] From { get; init; }
    public required int[] To { get; init; }
    public required bool[] Return { get; init; }
    public required bool[] Labelled { get; init; }
    public required long[] LabelWidth { get; init; }
    public required long[] LabelHeight { get; init; }
    public required long[] HeaderMinimum { get; init; }
    public required bool HeaderAtEnd { get; init; }
    public required bool HasHeader { get; init; }
    public required long PoolX0 { get; init; }
    public required long PoolY0 { get; init; }
    public required long PoolX1 { get; init; }
    public required long PoolY1 { get; init; }
    public required long AlongStart { get; init; }
    public required long AlongEnd { get; init; }
    public required long Departure { get; init; }
    /// <summary>
    /// Init-only protects only the array reference; the lists inside Order stay mutable after
    /// construction.
    /// </summary>
    public required List<int>[] Order { get; init; }
    public required string Direction { get; init; }
    public required long Unit { get; init; }
    public required long Margin { get; init; }
    public required long Pitch { get; init; }
    public required long OuterEdge { get; init; }
    public required long NodeLane { get; init; }
    public required long BendTrim { get; init; }
}
