/*
 * Pairs a route with an optional label placement for one edge, and exposes that edge and its index
 * through the route.
 */
namespace Torsavan.Layout.Routing.Model;

/// <summary>The chosen route and, where needed, label of one edge.</summary>
internal sealed class EdgeChoice
{
    public EdgeChoice(RouteShape route, LabelPlacement? label = null)
    {
        ArgumentNullException.ThrowIfNull(route);
        // Rejecting a mismatched label keeps the route's EdgeIndex valid for the label too.
        if (label is not null && label.EdgeIndex != route.EdgeIndex)
            throw new ArgumentException(
                "A label must belong to the same edge as its route.", nameof(label));
        Route = route;
        Label = label;
    }

    public RouteShape Route { get; }
    public LabelPlacement? Label { get; }

    public SceneEdge Edge => Route.Edge;
    public int EdgeIndex => Route.EdgeIndex;
}
