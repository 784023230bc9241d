using System.Collections.Immutable;

using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One component of the show: a connected component of links and attachments among
/// its members, with the support bands placeable on it.
/// </summary>
public sealed record LooseComponent(
    int Index,
    ImmutableArray<NodeId> Members,
    ImmutableArray<EdgeId> Links,
    ImmutableArray<EdgeId> Attachments,
    NodeId? Neighbour,
    int AttachedEnd,
    ImmutableArray<LooseBand> Options)
{
    /// <summary>
    /// Whether this component is tied to a neighbouring member through an attachment.
    /// </summary>
    public bool Attached => Neighbour is not null;
}
