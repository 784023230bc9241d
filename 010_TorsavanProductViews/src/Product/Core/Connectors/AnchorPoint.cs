using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// A connection point on a shape's edge: its side ("Top", "Right", "Bottom", "Left"), where it
/// sits on the slide (points, y-down), and whether it is a floating anchor rather than a fixed one.
/// Compared by value, so an unchanged anchor list is recognised between shows.
/// </summary>
public sealed record AnchorPoint(string Side, PointF SlidePosition, bool IsFloating);
