/*
 * Immutable records describe routing results: a stop with an optional edge, counted metrics, and a
 * solution grouping routes, labels and metrics under identity strings.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Routing;

public sealed record RoutingStop(
    RoutingStopKind Kind,
    string? EdgeId,
    string Reason,
    string SearchSpaceIdentity);

public sealed record RoutingMetrics(
    long Segments,
    long Bends,
    long MaxBendsOnOneEdge,
    long AgainstFlowSegments,
    string TotalLength);

/// <summary>
/// Record equality compares Routes and Labels by underlying array reference, not by contents.
/// </summary>
public sealed record RoutingSolution(
    string ProblemIdentity,
    string SearchSpaceIdentity,
    string AlternativeIdentity,
    ImmutableArray<RoutedEdge> Routes,
    ImmutableArray<PlacedLabel> Labels,
    RoutingMetrics Metrics);
