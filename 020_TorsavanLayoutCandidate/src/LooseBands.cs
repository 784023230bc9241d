using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Which outer band a loose component sits in. <c>Before</c> is the band ahead of the first lane,
/// <c>After</c> the band behind the last.
/// </summary>
public enum LooseBand
{
    /// <summary>The band ahead of the first lane.</summary>
    Before,

    /// <summary>The band behind the last lane.</summary>
    After,
}

/// <summary>
/// One loose node, with its declared shape and the centre of the place the request hints it.
/// </summary>
/// <param name="Id">The node.</param>
/// <param name="Kind">Its declared shape.</param>
/// <param name="Hint">
/// The centre of its requested place, which picks the band it prefers.
/// </param>
public readonly record struct LooseNode(NodeId Id, ShapeKind Kind, Pt<Slide> Hint);

/// <summary>
/// A maximal path of loose nodes connected by loose links, with how it sits against the lanes.
/// <c>Members</c> is in reading order: along the direction of its links, which all point one way.
/// </summary>
/// <param name="Index">A stable position in the analysis, for diagnostics.</param>
/// <param name="Members">The path, each member linked to its neighbour in the next entry.</param>
/// <param name="Links">The loose links joining members, in edge id order.</param>
/// <param name="Attachments">The links joining the path to its lane node.</param>
/// <param name="Neighbour">The lane node at a node edge, <c>null</c> for a detached component.</param>
/// <param name="AttachedEnd">The index in <c>Members</c> of the member the neighbour is linked to.</param>
/// <param name="Options">
/// The bands the component may use, the one its hint prefers first. An attached component may use
/// only the bands adjacent to its neighbour's lane; a detached one may use both.
/// </param>
public sealed record LooseComponent(
    int Index,
    ImmutableArray<NodeId> Members,
    ImmutableArray<EdgeId> Links,
    ImmutableArray<EdgeId> Attachments,
    NodeId? Neighbour,
    int AttachedEnd,
    ImmutableArray<LooseBand> Options)
{
    /// <summary>True when one end is joined to a lane node (an end of the path, by construction).</summary>
    public bool Attached => Neighbour is not null;
}

/// <summary>
/// The structure of the request's loose nodes and loose edges: maximal components and which
/// band each may use, charged against a stage budget.
/// </summary>
/// <param name="Refusal">
/// The name of the condition the request fails to meet, <c>null</c> when the loose
/// components are well formed. When set, <see cref="Nodes"/>, <see cref="Components"/> and
/// <see cref="Assignments"/> are empty.
/// </param>
/// <param name="Detail">The text behind the refusal, empty when there is none.</param>
/// <param name="Nodes">The loose nodes in node id order with their kinds and hints.</param>
/// <param name="Components">The maximal components, ordered by their first-discovered member.</param>
/// <param name="Assignments">
/// The allowed band assignments: entry <c>i</c> is a band per component, parallel to
/// <paramref name="Components"/>. No two components attached to the same lane node share a band.
/// At most four are kept.
/// </param>
/// <param name="Interrupted">True when the enumeration stopped at the cap on assignments.</param>
/// <param name="BudgetSpent">The budget steps charged by the derivation.</param>
public sealed record LooseAnalysis(
    string? Refusal,
    string Detail,
    ImmutableArray<LooseNode> Nodes,
    ImmutableArray<LooseComponent> Components,
    ImmutableArray<ImmutableArray<LooseBand>> Assignments,
    bool Interrupted,
    long BudgetSpent);
