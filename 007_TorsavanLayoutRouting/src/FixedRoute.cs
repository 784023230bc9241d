namespace Torsavan.Layout.Routing;

using System.Collections.Immutable;

/// <summary>
/// A fixed route: an immutable carried route the optimizer anchors at a
/// neighbouring node's port and holds invariant. A fixed route is itself a route
/// from the routing pass's point of view — the one exception being that its
/// port designation is an assumed starting value the optimizer may rewrite. The
/// points are a side-agnostic presentation fact: only the ports pin the side a
/// port attaches to.<br/>
/// Positions: immutable carried route. Parent: torsavan-carry-forward.
/// </summary>
/// <param name="EdgeId">The edge the route belongs to.</param>
/// <param name="From">The source node.</param>
/// <param name="To">The target node.</param>
/// <param name="FromSide">The side <c>From</c>'s port is on (the assumed starting designation).</param>
/// <param name="ToSide">The side <c>To</c>'s port is on (the assumed starting designation).</param>
/// <param name="NaturalReturn">Whether the route is a natural return leg.</param>
/// <param name="TreeMember">Whether the edge is a containment-tree edge.</param>
/// <param name="FoldTurn">Whether the route has a fold-turn.</param>
/// <param name="Points">The route's points in order — the carried baked points for a fixed route.</param>
public sealed record FixedRoute(
    string EdgeId,
    string From,
    string To,
    Side FromSide,
    Side ToSide,
    bool NaturalReturn,
    bool TreeMember,
    bool FoldTurn,
    ImmutableArray<Point> Points);
