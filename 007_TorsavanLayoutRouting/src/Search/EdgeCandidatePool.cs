using System.Diagnostics.CodeAnalysis;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

/// <summary>
/// A concrete candidate stream for every scene edge, created on first request.
///
/// The pool is deliberately not an enumerator.  It materializes a candidate,
/// lets the caller reject it for any reason outside this component, and asks
/// for the next one later.  Reopening an edge therefore cannot replay the
/// rejected prefix: the same stream enumerator continues from the current
/// word.  Typed streams are still per edge, because an edge without a label is
/// never asked for labels while a labelled edge may alternate routes and
/// labels freely.
/// </summary>
internal sealed class EdgeCandidatePool : IEdgeCandidates
{
    private readonly RuleContext _ctx;
    private readonly SearchSpace _space;
    private readonly EdgeCandidateStream[] _streams;

    public EdgeCandidatePool(RuleContext ctx, SearchSpace space)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(space);

        _ctx = ctx;
        _space = space;

        // The stream table is charged before any walking begins.
        int edgeCount = ctx.Scene.Edges.Length;
        // Charged with a per-item cost of one for the array of edgeCount slots, even though each
        // stream is created lazily; an empty scene charges zero.
        ctx.Gate.Charge(edgeCount, 1);
        // Slots stay null until Stream first asks for that edge, so an edge that is never queried
        // never builds a word enumerator.
        _streams = new EdgeCandidateStream[edgeCount];
    }

    public int EdgeCount => _streams.Length;

    public bool HasLabel(int edgeIndex)
        => _ctx.Scene.Edges[edgeIndex].HasLabel;

    public bool TryGetRoute(
        int edgeIndex, int routeOrdinal, [NotNullWhen(true)] out RouteShape? route)
        => Stream(edgeIndex).TryGetRoute(routeOrdinal, out route);

    public bool TryGetRoute(
        int edgeIndex, int routeOrdinal, int maxSegments, [NotNullWhen(true)] out RouteShape? route)
        => Stream(edgeIndex).TryGetRoute(routeOrdinal, maxSegments, out route);

    public bool MayHaveRoutesBeyond(int edgeIndex, int maxSegments)
        => Stream(edgeIndex).MayHaveRoutesBeyond(maxSegments);

    public bool TryGetLabel(
        int edgeIndex, int routeOrdinal, int labelOrdinal,
        [NotNullWhen(true)] out LabelPlacement? label)
        => Stream(edgeIndex).TryGetLabel(routeOrdinal, labelOrdinal, out label);

    public EdgeSearchStats GetStats(int edgeIndex)
        => Stream(edgeIndex).Stats;

    private EdgeCandidateStream Stream(int edgeIndex)
    {
        // The unsigned cast folds negative indexes and indexes past the end into a single
        // comparison.
        if ((uint)edgeIndex >= (uint)_streams.Length)
            throw new ArgumentOutOfRangeException(nameof(edgeIndex));

        // Once created, a stream is reused for every later call, so both the ordinals it has
        // already materialized and its stats carry across re-entries.
        return _streams[edgeIndex] ??=
            new EdgeCandidateStream(_ctx, _space, _ctx.Scene.Edges[edgeIndex]);
    }
}
