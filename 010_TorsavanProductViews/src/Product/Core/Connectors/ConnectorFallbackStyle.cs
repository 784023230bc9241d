using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// The look a previewed connector takes when it has no style of its own: the diagram's visual
/// style when one is given, else a plain grey 1.5pt line with an end triangle.
/// </summary>
public sealed class ConnectorFallbackStyle
{
    private ConnectorFallbackStyle(Color stroke, float strokeWidthPt, ConnectorDashStyle dash, ArrowheadSpec start, ArrowheadSpec end)
    {
        Stroke = stroke;
        StrokeWidthPt = strokeWidthPt;
        Dash = dash;
        DefaultStartArrow = start;
        DefaultEndArrow = end;
    }

    public Color Stroke { get; }

    public float StrokeWidthPt { get; }

    public ConnectorDashStyle Dash { get; }

    public ArrowheadSpec DefaultStartArrow { get; }

    public ArrowheadSpec DefaultEndArrow { get; }

    public static ConnectorFallbackStyle From(IConnectorVisualStyle? style) => style is null
        ? new ConnectorFallbackStyle(Color.FromArgb(0x7F, 0x7F, 0x7F), 1.5f, ConnectorDashStyle.Solid, ArrowheadSpec.None, ArrowheadSpec.Triangle)
        : new ConnectorFallbackStyle(style.StrokeColor, style.StrokeWidthPt, style.Dash, style.StartArrow, style.EndArrow);
}
