using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;

namespace Torsavan.Layout.Search;

/// <summary>One admitted edge's working data.</summary>
internal sealed class RouteInfo
{
    public required int Edge { get; init; }
    public required EdgeChoice Choice { get; init; }
    public required int Source { get; init; }
    public required int Target { get; init; }
    public required Side FromSide { get; init; }
    public required Side ToSide { get; init; }
    /// <summary>
    /// Band and Track are indexed per route segment, so both should hold one slot per segment of
    /// the chosen word.
    /// </summary>
    public required int?[] Band { get; init; }
    public required double[] Track { get; init; }

    /// <summary>
    /// Segment count comes from the chosen word, so it always matches the steps that Step(k) can
    /// read.
    /// </summary>
    public int Segments => Choice.Word.Segments;
    /// <summary>
    /// k runs from zero to Segments minus one; any other index throws from the steps collection.
    /// </summary>
    public Torsavan.Layout.Candidate.Step Step(int k) => Choice.Word.Steps[k];
}

/// <summary>
/// One routing frame: its routes, gaps and pairs, with the bare candidate, node positions
/// and block ranks.
/// </summary>
internal sealed class Frame
{
    public required ImmutableArray<RouteInfo> Routes { get; init; }
    public required ImmutableArray<GapSpec> Gaps { get; init; }
    public required ImmutableArray<PairSpec> Pairs { get; init; }
    /// <summary>The gap each route segment enters through.</summary>
    public required Dictionary<SegmentRef, string> GapOf { get; init; }
    public required Torsavan.Layout.Candidate.Candidate Bare { get; init; }
    /// <summary>
    /// One x position per node, indexed by node number as used in Source and Target.
    /// </summary>
    public required double[] NodeX { get; init; }
    /// <summary>Block rank per block.</summary>
    public required ImmutableArray<int> Ranks { get; init; }
    /// <summary>
    /// Highest value found in Ranks, kept so callers need not scan the ranks again.
    /// </summary>
    public required int MaxRank { get; init; }
}
