using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

public enum PathSegmentKind
{
    Line,
    Quadratic,
    Cubic,
}

/// <summary>
/// One segment of a connector path, from the previous segment's end: a line to EndPoint, a
/// quadratic through ControlPoint, or a cubic through ControlPoint and ControlPoint2.
/// </summary>
public readonly record struct PathSegment(PathSegmentKind Kind, PointF EndPoint, PointF ControlPoint = default, PointF ControlPoint2 = default);
