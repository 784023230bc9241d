namespace Torsavan.Product.Core.Connectors;

/// <summary>The dash pattern of a connector's line. Solid is zero, so an unset dash is a plain line.</summary>
public enum ConnectorDashStyle
{
    Solid,
    Empty,
    Dot,
    RoundDot,
    Dash,
    DashDot,
    DashDotDot,
    LongDash,
    LongDashDot,
    LongDashDotDot,
}
