using System.Collections.Immutable;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// A diagnostic trace of a fold-and-place placement: the marker widths
/// and the block placements a folded layout used.
/// </summary>
public sealed record FreeFoldTrace(
    // The cell the layout describes.
    string Site,
    int Variant,
    int Sweep,
    string Rung,
    int K,
    int Pass,
    int Attempt,
    int Round,          // the annealing round the layout was allowed
    int Failed,         // failed blocks
    string Why,         // why the block failed
    string NoFit,       // why the layout itself found no fit
    long Spent,
    // The box and the lane header minima.
    long LayoutWidth,
    long LayoutHeight,
    long InnerWidth,
    long InnerHeight,
    long Header,
    ImmutableArray<long> LaneHeaderMinima,
    ImmutableArray<FreeFoldNode> Nodes,
    ImmutableArray<FreeFoldLine> Lines);

/// <summary>One folded block: its rank, run, row, column, measured
/// size, lane and kind.</summary>
public sealed record FreeFoldNode(
    string Id,
    int Rank,
    int Run,
    int Row,
    int Column,
    long Width,
    long Height,
    int Lane,
    string Kind);

/// <summary>One placed line: its ends, the sides it leaves and enters,
/// and the size of its label.</summary>
public sealed record FreeFoldLine(
    string Id,
    string From,
    string To,
    bool Return,
    string FromSide,
    string ToSide,
    long LabelWidth,
    long LabelHeight);
