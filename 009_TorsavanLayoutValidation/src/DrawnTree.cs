/*
 * Immutable records describing a drawn tree: its identifiers, member names, junctions, segments
 * and an optional arrowhead count, plus optional init-only details and split points whose arms
 * each carry a side and a First/Last pair.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Validation;

public sealed record DrawnTree(
    string TreeId,
    string Kind,
    string NodeId,
    string Place,
    ImmutableArray<string> Members,
    ImmutableArray<DrawnJunction> Junctions,
    ImmutableArray<DrawnTreeSegment> Segments,
    long? Arrowheads)
{
    public string? Bundle { get; init; }
    public string? SharedSide { get; init; }
    public string? Family { get; init; }
    public DrawnSharedLabel? SharedLabel { get; init; }
    public string? LastResort { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than a default ImmutableArray, so an omitted value
    /// enumerates as zero items instead of throwing.
    /// </summary>
    public ImmutableArray<DrawnForkTarget> Targets { get; init; } = ImmutableArray<DrawnForkTarget>.Empty;
    public string? Construction { get; init; }
    public string? Topology { get; init; }
    public string? TrackFamily { get; init; }
    public ImmutableArray<DrawnSplitPoint> SplitPoints { get; init; } = ImmutableArray<DrawnSplitPoint>.Empty;
}

public sealed record DrawnSplitArm(string Side, long First, long Last);
public sealed record DrawnSplitPoint(string PointId, float X, float Y, string In,
    ImmutableArray<DrawnSplitArm> Arms);
