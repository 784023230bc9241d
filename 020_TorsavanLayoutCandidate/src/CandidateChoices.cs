using System.Collections.Immutable;

using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>A chosen pair of nodes, each with its normal flag.</summary>
public sealed record PairChoice(NodeId First, bool FirstNormal, NodeId Second, bool SecondNormal);

/// <summary>One role port: an edge and its side.</summary>
public sealed record RolePort(EdgeId Edge, Side Side);

/// <summary>One decision node's roles: its sideways edges, incoming and branch ports.</summary>
public sealed record RoleChoice(
    NodeId Decision,
    ImmutableArray<EdgeId> Sideways)
{
    /// <summary>
    /// Starts empty rather than default, so a role built without setting this property can still be
    /// enumerated safely.
    /// </summary>
    public ImmutableArray<RolePort> Incoming { get; init; } = ImmutableArray<RolePort>.Empty;

    /// <summary>
    /// Also starts empty rather than default; a decision with no branch ports set has zero
    /// branches.
    /// </summary>
    public ImmutableArray<RolePort> Branches { get; init; } = ImmutableArray<RolePort>.Empty;

    /// <summary>
    /// Stays false unless an initializer sets it, so a role built with only its constructor counts
    /// as incomplete.
    /// </summary>
    public bool Complete { get; init; }
}

/// <summary>One columns-lane sub-column.</summary>
public sealed record SubColumnChoice(LaneId Lane, EdgeId Creator, int Position, ImmutableArray<NodeId> Members);

/// <summary>One sink's grid row and choice number.</summary>
public sealed record SinkRowChoice(NodeId Sink, int Choice, int Row);

/// <summary>A choice of the placement axes: sub-columns, sink rows and sink arrivals.</summary>
public sealed record PlacementChoice(
    ImmutableArray<SubColumnChoice> SubColumns,
    ImmutableArray<SinkRowChoice> SinkRows,
    ImmutableArray<EdgeId> SinkArrivals)
{
    /// <summary>
    /// Every placement choice carries this rule tag unless an initializer replaces it.
    /// </summary>
    public string Rule { get; init; } = "laned-roles/1";
}
