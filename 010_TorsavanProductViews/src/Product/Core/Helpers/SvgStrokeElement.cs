using System.Drawing;

namespace Torsavan.Product.Core.Helpers;

/// <summary>One drawable element of a stroke icon's SVG, in the icon's view-box coordinates.</summary>
public abstract record SvgStrokeElement;

public sealed record SvgPathElement(string Data) : SvgStrokeElement;

public sealed record SvgCircleElement(double Cx, double Cy, double R) : SvgStrokeElement;

public sealed record SvgEllipseElement(double Cx, double Cy, double Rx, double Ry) : SvgStrokeElement;

public sealed record SvgRectElement(double X, double Y, double Width, double Height, double Rx, double Ry) : SvgStrokeElement;

public sealed record SvgLineElement(double X1, double Y1, double X2, double Y2) : SvgStrokeElement;

/// <summary>A polyline, or a polygon when Closed.</summary>
public sealed record SvgPolylineElement(IReadOnlyList<PointF> Points, bool Closed) : SvgStrokeElement;
