namespace Torsavan.Layout.Host;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>An obstacle is any occupied region on the slide outside the chart node
/// set the analysis engine lays out itself.</summary>
public sealed record HostObstacle(
    string                 Id,
    HostRect               Bounds,
    HostPlaceholderKind?   Placeholder        = null,
    bool                   PlaceholderHasText = false);

/// <summary>Cross-slide ordering constraint: places <c>Target</c> relative to
/// <c>Anchor</c> by <c>Relation</c>, with the given <c>Weight</c>.</summary>
public sealed record HostOrdering(
    string  Target,
    string  Relation,
    string  Anchor,
    int     Weight);

/// <summary>Reproduction ground truth captured before <c>apply</c> ran (§7.7).
/// <c>LineCount</c> is the wrap count the current engine produced at the node's
/// actual width (§10)—the authority for the reference-verification wrap count.</summary>
public sealed record HostCurrentNode(
    string   Id,
    HostRect Box,
    float?   FontPt    = null,
    int?     LineCount = null);

/// <summary>Lane geometry in the read-back frame, with the header band the engine
/// builds internally before any polarity transform (§7.7, §9.6).</summary>
public sealed record HostCurrentLane(
    string    Id,
    HostRect  Bounds,
    HostRect? HeaderBand   = null,
    float?    HeaderFontPt = null);

/// <summary>The complete host input contract; immutable once constructed
/// (§7.7). Consumed by value; never mutated by the host.</summary>
public sealed record HostChart(
    HostDirection Direction,
    float SlideWidth,
    float SlideHeight,
    HostRect InnerRect,
    float FloorPt,
    System.Collections.Generic.IReadOnlyList<HostNode> Nodes,
    System.Collections.Generic.IReadOnlyList<HostEdge> Edges,
    System.Collections.Generic.IReadOnlyList<HostLane> Lanes,
    System.Collections.Generic.IReadOnlyList<HostObstacle> Obstacles,
    string MeasurementConvention,
    HostCurrentGeometry? Current = null,
    System.Collections.Generic.IReadOnlyList<HostOrdering>? Ordering = null);
