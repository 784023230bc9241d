/*
 * Declares how the search reads per-edge candidates. Routes and labels are fetched by ordinal,
 * routes optionally under a segment cap, and a separate probe asks about routes beyond that cap.
 */
using System.Diagnostics.CodeAnalysis;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Search;

/// <summary>Per-edge route and label candidates, materialized on request by ordinal.</summary>
internal interface IEdgeCandidates
{
    int EdgeCount { get; }

    bool HasLabel(int edgeIndex);

    bool TryGetRoute(int edgeIndex, int routeOrdinal, [NotNullWhen(true)] out RouteShape? route);

    bool TryGetRoute(int edgeIndex, int routeOrdinal, int maxSegments, [NotNullWhen(true)] out RouteShape? route);

    bool MayHaveRoutesBeyond(int edgeIndex, int maxSegments);

    /// <summary>
    /// Labels are addressed by their route's ordinal and their own ordinal, so each route has its
    /// own run of label candidates.
    /// </summary>
    bool TryGetLabel(int edgeIndex, int routeOrdinal, int labelOrdinal, [NotNullWhen(true)] out LabelPlacement? label);

    EdgeSearchStats GetStats(int edgeIndex);
}
