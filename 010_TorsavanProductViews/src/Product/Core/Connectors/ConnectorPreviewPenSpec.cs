using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// What a pen looks like, as a cache key: two polylines with equal identities share one pen.
/// </summary>
public readonly record struct ConnectorPreviewPenIdentity(int Argb, double StrokeWidthDip, ConnectorDashStyle Dash);

/// <summary>
/// A previewed connector's pen at the current slide-pt→DIP scale: stroke colour, width, dash,
/// the corner rounding of its path and the scale of its arrowheads.
/// </summary>
public sealed record ConnectorPreviewPenSpec(
    Color Stroke,
    double StrokeWidthDip,
    ConnectorDashStyle Dash,
    double CornerRadiusDip,
    double ArrowheadScale)
{
    public ConnectorPreviewPenIdentity PenIdentity => new(Stroke.ToArgb(), StrokeWidthDip, Dash);
}
