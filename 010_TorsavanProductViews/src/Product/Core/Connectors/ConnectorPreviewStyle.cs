namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// One previewed connector's own look: colour as Office's RGB value (red in the low byte), line
/// weight in points, dash, transparency (0 opaque .. 1 clear) and its two arrowheads.
/// </summary>
public sealed record ConnectorPreviewStyle(
    int ColorRgb,
    float WeightPt,
    ConnectorDashStyle Dash,
    float Transparency,
    ArrowheadSpec StartArrow,
    ArrowheadSpec EndArrow);
