namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// The look of a connector's line apart from its arrow kinds and RGB colour: weight, dash,
/// transparency, arrowhead sizes, and the theme colour slot (1..10) with its brightness
/// (-1..1), when the line follows the theme.
/// </summary>
public sealed record ConnectorLineStyle(
    float WeightPt,
    ConnectorDashStyle Dash,
    float Transparency,
    ArrowheadLength BeginLength,
    ArrowheadWidth BeginWidth,
    ArrowheadLength EndLength,
    ArrowheadWidth EndWidth,
    int? ThemeColorIndex,
    float? ThemeColorBrightness);
