/*
 * Immutable records and classes that describe candidate layout choices: tree groupings of edges at
 * a node's place, partitions of incoming edges into single arrivals and groups, and partitions of
 * a decision node's branches into sites. TreeChoice derives its Id, its side alignment and its
 * segment indices from its own fields. The other types only hold values.
 */
namespace Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Model.Frames;
using System.Collections.Immutable;

public sealed record TreeChoice(bool Join, NodeId Node, PhysicalPlace Place, ImmutableArray<EdgeId> Members)
{
    public bool Bus { get; init; }
    public bool Bundle { get; init; }
    public bool SharedSide { get; init; }
    public string? Family { get; init; }
    public EdgeId Straight { get; init; }
    public bool ProcessFork { get; init; }
    public bool Incoming { get; init; }
    public string? Construction { get; init; }
    /// <summary>
    /// True only when Construction exactly matches "side-aligned" under ordinal comparison; a null
    /// Construction gives false.
    /// </summary>
    public bool SideAligned => string.Equals(Construction, "side-aligned", StringComparison.Ordinal);
    /// <summary>
    /// The prefix comes from the first matching test, so Multiway outranks Family, then Incoming,
    /// Bus, ProcessFork and Join. For example, a choice with both Join and Bus set gets "Bus:".
    /// </summary>
    public string Id => (Multiway ? "MultiwaySplit:" : Family == "decision-split/1" ? "Split:" : Family == "laned-fan-in/1" ? "FanIn:" : Incoming ? "IncomingGroup:" : Bus ? "Bus:" : ProcessFork ? "ProcessFork:" : Join ? "Join:" : "Fork:") + Node.Value + ":" + Place;
    /// <summary>
    /// For a join, the anchor is the edge's last segment (a word of 4 segments gives 3); otherwise
    /// it is segment 0.
    /// </summary>
    public int AnchorSegment(EdgeChoice e) => Join ? e.Word.Segments - 1 : 0;
    /// <summary>
    /// Picks the segment next to the anchor: Segments - 2 for a join and 1 otherwise. A word with
    /// fewer than two segments gives -1.
    /// </summary>
    public int PeelSegment(EdgeChoice e) => e.Word.Segments >= 2 ? Join ? e.Word.Segments - 2 : 1 : -1;
    public bool Multiway { get; init; }
    public string? Topology { get; init; }
    public bool SharedLabel { get; init; }
    public string? LastResort { get; init; }
}
public sealed record IncomingArrivalChoice(EdgeId Edge, PhysicalPlace Site);
public sealed record IncomingGroupChoice(PhysicalPlace Site, string Construction, ImmutableArray<EdgeId> Members, bool Tree);
public sealed record IncomingPartitionChoice(NodeId Target, ImmutableArray<IncomingArrivalChoice> Arrivals, ImmutableArray<IncomingGroupChoice> Groups);
public sealed class MultiwayBranchChoice
{
    public MultiwayBranchChoice(EdgeId edge, PhysicalPlace site) { Edge = edge; Site = site; }
    public EdgeId Edge { get; }
    public PhysicalPlace Site { get; }
    public EdgeId Caption { get; init; }
}
public sealed class MultiwaySiteChoice
{
    public MultiwaySiteChoice(PhysicalPlace site, bool tree, ImmutableArray<EdgeId> members)
    { Site = site; Tree = tree; Members = members; }
    public PhysicalPlace Site { get; }
    public bool Tree { get; }
    public ImmutableArray<EdgeId> Members { get; }
}
public sealed class MultiwayPartitionChoice
{
    public MultiwayPartitionChoice(NodeId decision, ImmutableArray<MultiwayBranchChoice> branches, ImmutableArray<MultiwaySiteChoice> sites)
    { Decision = decision; Branches = branches; Sites = sites; }
    public NodeId Decision { get; }
    public ImmutableArray<MultiwayBranchChoice> Branches { get; }
    public ImmutableArray<MultiwaySiteChoice> Sites { get; }
}
