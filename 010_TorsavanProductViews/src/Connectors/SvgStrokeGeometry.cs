/*
 * Converts parsed SVG stroke elements into one frozen GeometryGroup, or null when nothing can be
 * drawn. Path data is parsed as WPF path markup. Circles, ellipses, rects and lines map to the
 * matching WPF geometry, and polylines become a StreamGeometry. Each element is converted inside
 * its own try block, so an element that throws is logged at debug level and skipped while the rest
 * are kept.
 */
using System.Windows;
using System.Windows.Media;
using Torsavan.Product.Core.Helpers;
using Serilog;

namespace Torsavan.Product.Views.Connectors;

/// <summary>
/// Builds one frozen WPF geometry from parsed stroke icon elements; each parseable
/// element becomes a child of one GeometryGroup.
/// </summary>
public static class SvgStrokeGeometry
{
    /// <summary>
    /// Frozen geometry for the stroke elements, or null when none is parseable.
    /// </summary>
    public static Geometry? Build(IReadOnlyList<SvgStrokeElement> elements)
    {
        if (elements.Count == 0)
            return null;

        var group = new GeometryGroup();
        foreach (var element in elements)
        {
            try
            {
                // Element types not listed here are ignored silently, with no log entry.
                switch (element)
                {
                    case SvgPathElement path:
                        group.Children.Add(Geometry.Parse(path.Data));
                        break;
                    case SvgCircleElement circle:
                        // A circle uses R for both the X and Y radius.
                        group.Children.Add(new EllipseGeometry(new Point(circle.Cx, circle.Cy), circle.R, circle.R));
                        break;
                    case SvgEllipseElement ellipse:
                        group.Children.Add(new EllipseGeometry(new Point(ellipse.Cx, ellipse.Cy), ellipse.Rx, ellipse.Ry));
                        break;
                    case SvgRectElement rect:
                        // Rx and Ry round the rectangle's corners.
                        group.Children.Add(new RectangleGeometry(
                            new Rect(rect.X, rect.Y, rect.Width, rect.Height), rect.Rx, rect.Ry));
                        break;
                    case SvgLineElement line:
                        group.Children.Add(new LineGeometry(new Point(line.X1, line.Y1), new Point(line.X2, line.Y2)));
                        break;
                    case SvgPolylineElement poly:
                        group.Children.Add(BuildPolyline(poly));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the element's type name is logged, not its data.
                Log.Debug(ex, "[SvgStrokeGeometry] skipped unparsable {Element}", element.GetType().Name);
            }
        }

        // Returns null rather than an empty group when every element was skipped or unmatched.
        if (group.Children.Count == 0)
            return null;
        group.Freeze();
        return group;
    }

    private static Geometry BuildPolyline(SvgPolylineElement poly)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // An empty Points list throws here, and the catch in Build skips that element. Closed
            // joins the last point back to the first one.
            ctx.BeginFigure(new Point(poly.Points[0].X, poly.Points[0].Y), isFilled: false, isClosed: poly.Closed);
            for (var i = 1; i < poly.Points.Count; i++)
                ctx.LineTo(new Point(poly.Points[i].X, poly.Points[i].Y), isStroked: true, isSmoothJoin: false);
        }
        geo.Freeze();
        return geo;
    }
}
