using System.Collections.Immutable;
using System.Numerics;

using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Decision sites found inside one diagram, with their ordered branch lists
/// and site masks; offered only when no outside projection remains.
/// </summary>
public sealed class MultiwayDiscovery
{
    public required ImmutableArray<NodeId> Decisions { init; get; }
    public required ImmutableArray<ImmutableArray<EdgeId>> Branches { init; get; }
    public required ImmutableArray<int> SiteMasks { init; get; }
    public required ImmutableArray<bool> CrossLane { init; get; }
    public BigInteger? SiteVectors { init; get; }
    public int Floor { init; get; }
    public required ImmutableArray<string> OutsideProjection { init; get; }
    public int BranchCount => SiteMasks.Length;
    public bool IncomingLaned { init; get; }
    /// <summary>
    /// The discovery is offered only when it found a decision and left no outside projection.
    /// </summary>
    public bool Offered => !Decisions.IsEmpty && OutsideProjection.IsEmpty;
    public ImmutableArray<int> IncomingSizes { init; get; } = ImmutableArray<int>.Empty;
    public ImmutableArray<NodeId> Shared { init; get; } = ImmutableArray<NodeId>.Empty;
}
