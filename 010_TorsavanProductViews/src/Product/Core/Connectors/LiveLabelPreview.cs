using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// A connector label's ghost during a live preview: centre, text and font, box size (slide
/// points), colours as <c>#RRGGBB</c> (null takes the default palette) and optional border
/// width, corner radius and text insets in points.
/// </summary>
public sealed record LiveLabelPreview(
    PointF SlideCenter,
    string Text,
    string FontName,
    float Width,
    float Height,
    float FontSizePt,
    string? FillColorHex,
    string? BorderColorHex,
    string? TextColorHex,
    double? BorderWidthPt,
    double? CornerRadiusPt,
    double? TextMarginLeftPt,
    double? TextMarginRightPt,
    double? TextMarginTopPt,
    double? TextMarginBottomPt);
