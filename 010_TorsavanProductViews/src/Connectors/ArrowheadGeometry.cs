/*
 * Turns an arrowhead spec into WPF geometry at a connector end: an oval becomes an ellipse placed
 * by its rotated center offset, and other shapes become a polyline of transformed points, closed
 * and filled only for filled specs.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using Torsavan.Product.Core.Connectors;

namespace Torsavan.Product.Views.Connectors;

/// <summary>
/// Builds frozen WPF geometry for connector arrowheads.
/// </summary>
public static class ArrowheadGeometry {
    /// <summary>
    /// Returns null for None, for an oval without parameters, and for shapes with fewer than two
    /// points.
    /// </summary>
    public static Geometry? Build(ArrowheadSpec spec, PointF endpoint, float angleRadians, double sizeScale = 1d) {
        if(spec == ArrowheadSpec.None)
            return null;

        // Oval → EllipseGeometry
        if(spec == ArrowheadSpec.Oval) {
            var oval = Torsavan.Product.Core.Connectors.ArrowheadShape.GetOvalParams(spec);
            if(!oval.HasValue) return null;
            var (center, rx, ry) = oval.Value;

            // Rotates the scaled center offset by the angle; at π/2 an offset of (4, 0) lands at
            // endpoint plus (0, 4). The radii are only scaled, so the ellipse axes stay
            // screen-aligned.
            float cos = MathF.Cos(angleRadians), sin = MathF.Sin(angleRadians);
            double cx = center.X * sizeScale, cy = center.Y * sizeScale;
            var ellipse = new EllipseGeometry(
                new System.Windows.Point(endpoint.X + cx * cos - cy * sin, endpoint.Y + cx * sin + cy * cos),
                rx * sizeScale, ry * sizeScale);
            ellipse.Freeze();
            return ellipse;
        }

        var localPts = Torsavan.Product.Core.Connectors.ArrowheadShape.GetLocalPoints(spec);
        if(localPts.Count < 2)
            return null;

        var pts = Torsavan.Product.Core.Connectors.ArrowheadShape.TransformToEndpoint(localPts, endpoint, angleRadians, sizeScale);
        bool closed = Torsavan.Product.Core.Connectors.ArrowheadShape.IsFilled(spec);

        var geom = new StreamGeometry();
        using(var ctx = geom.Open()) {
            // Open shapes stay stroke-only lines.
            ctx.BeginFigure(new System.Windows.Point(pts[0].X, pts[0].Y), isFilled: closed, isClosed: closed);
            for(int i = 1; i < pts.Length; i++)
                ctx.LineTo(new System.Windows.Point(pts[i].X, pts[i].Y), isStroked: true, isSmoothJoin: false);
        }
        // Freezing makes the geometry read-only and usable across threads.
        geom.Freeze();
        return geom;
    }
}
