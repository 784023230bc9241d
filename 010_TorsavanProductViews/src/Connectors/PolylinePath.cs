/*
 * Turns connector polyline points into one frozen, open, unfilled WPF StreamGeometry. The three
 * public builders differ only in which RoundedPolyline method supplies the segment list: corners
 * rounded to a radius (8 by default), straight segments, or curves shaped by the source and target
 * side strings. All of them go through BuildFromSegments. It starts the figure at points[0] and
 * appends only each segment's end and control points, so a segment list must continue from the
 * first point.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Torsavan.Product.Core.Connectors;
using PathSegment = Torsavan.Product.Core.Connectors.PathSegment;

namespace Torsavan.Product.Views.Connectors;

/// <summary>
/// Builds a WPF StreamGeometry from connector polyline points with rounded corners.
/// Segments are lines, quadratic or cubic Bézier curves.
/// Thin adapter over <see cref="RoundedPolyline"/> so the Core-side corner geometry can
/// be asserted in pure unit tests.
/// </summary>
public static class PolylinePath
{
    public static Geometry BuildGeometry(IReadOnlyList<System.Drawing.PointF> points, double radius = 8.0) =>
        BuildFromSegments(points, RoundedPolyline.BuildSegments(points, radius));

    public static Geometry BuildStraightGeometry(IReadOnlyList<System.Drawing.PointF> points) =>
        BuildFromSegments(points, RoundedPolyline.BuildStraightSegments(points));

    public static Geometry BuildCurvedGeometry(
        IReadOnlyList<System.Drawing.PointF> points, string? sourceSide, string? targetSide) =>
        BuildFromSegments(points, RoundedPolyline.BuildCurvedSegments(points, sourceSide, targetSide));

    private static Geometry BuildFromSegments(
        IReadOnlyList<System.Drawing.PointF> points, IReadOnlyList<PathSegment> segments)
    {
        // The segment list has already been built as the call's argument; with fewer than two
        // points it is simply discarded and an empty geometry is returned.
        if (points.Count < 2)
            return Geometry.Empty;

        var geo = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var ctx = geo.Open())
        {
            var start = points[0];
            // Connectors are strokes only, so the figure is neither filled nor closed.
            ctx.BeginFigure(new Point(start.X, start.Y), isFilled: false, isClosed: false);

            foreach (var seg in segments)
            {
                // There is no default case, so a segment of any other kind adds nothing and the
                // next segment continues from the last point reached.
                switch (seg.Kind)
                {
                    case PathSegmentKind.Line:
                        // Every segment is stroked (true) and joins its neighbour without
                        // smoothing (false).
                        ctx.LineTo(new Point(seg.EndPoint.X, seg.EndPoint.Y), true, false);
                        break;
                    case PathSegmentKind.Quadratic:
                        ctx.QuadraticBezierTo(
                            new Point(seg.ControlPoint.X, seg.ControlPoint.Y),
                            new Point(seg.EndPoint.X, seg.EndPoint.Y),
                            true, false);
                        break;
                    case PathSegmentKind.Cubic:
                        ctx.BezierTo(
                            new Point(seg.ControlPoint.X, seg.ControlPoint.Y),
                            new Point(seg.ControlPoint2.X, seg.ControlPoint2.Y),
                            new Point(seg.EndPoint.X, seg.EndPoint.Y),
                            true, false);
                        break;
                }
            }
        }

        // Freezing makes the geometry immutable, so WPF can share it and use it across threads.
        geo.Freeze();
        return geo;
    }
}
