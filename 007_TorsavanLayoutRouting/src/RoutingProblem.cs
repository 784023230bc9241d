using System.Collections.Immutable;

namespace Torsavan.Layout.Routing;

/// <summary>A closed routing problem: every obstacle, lane, band and edge is in the payload, so
/// preparation needs no outside state.</summary>
public sealed record RoutingProblem(
    string Identity,
    string CaseId,
    FlowDirection Flow,
    float DepartureLength,
    Rect Pool,
    ImmutableArray<Keepout> Keepouts,
    ImmutableArray<RouterLane> Lanes,
    ImmutableArray<HeaderBand> HeaderBands,
    ImmutableArray<FoldBand> Bands,
    ImmutableArray<BandRows> Rows,
    ImmutableArray<RouterNode> Nodes,
    ImmutableArray<RouterEdge> Edges,
    FixedAggregate Fixed);
