using System.Collections.Immutable;

namespace Torsavan.Layout.Routing;

/// <summary>The routed pathway of one edge: its end sides and its points.</summary>
public sealed record RoutedEdge(
    string EdgeId,
    Side FromSide,
    Side ToSide,
    ImmutableArray<Point> Points);
