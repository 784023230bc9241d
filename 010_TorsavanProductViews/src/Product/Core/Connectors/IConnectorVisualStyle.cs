using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>The diagram's default connector look, used where a connector has no style of its own.</summary>
public interface IConnectorVisualStyle
{
    Color StrokeColor { get; }

    float StrokeWidthPt { get; }

    ConnectorDashStyle Dash { get; }

    ArrowheadSpec StartArrow { get; }

    ArrowheadSpec EndArrow { get; }
}
