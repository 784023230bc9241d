namespace Torsavan.Layout.Routing;

/// <summary>A placed label: the edge it belongs to and its box.</summary>
public sealed record PlacedLabel(
    string EdgeId,
    Box Box);
