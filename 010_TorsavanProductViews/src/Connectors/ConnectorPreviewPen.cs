using System.Windows.Media;
using Torsavan.Product.Core.Connectors;

namespace Torsavan.Product.Views.Connectors;

/// <summary>
/// Shared pen builder for connector preview rendering. Auto Shapes and hyperlink
/// arrows must look identical — same pen path keeps the two in lockstep.
/// </summary>
internal static class ConnectorPreviewPen
{
    /// <summary>1pt in WPF dips (96 DPI ÷ 72).</summary>
    internal const double PtToDip = 96.0 / 72.0;

    /// <summary>
    /// Stroke width is in DIPs; a width given in points must be multiplied by PtToDip first, so
    /// 1.5pt becomes 2.0 DIPs.
    /// </summary>
    internal static Pen Build(Color color, double strokeWidthDip, ConnectorDashStyle dashStyle)
    {
        var brush = new SolidColorBrush(color);
        // Freezing the brush first lets the pen itself be frozen below, which makes the pen
        // read-only and usable from other threads.
        brush.Freeze();
        var pen = new Pen(brush, strokeWidthDip)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };

        var dash = MapDash(dashStyle);
        if (dash is not null)
        {
            pen.DashStyle = dash;
            // A round dash cap is what turns the zero-length "0 2" Dot dashes into visible dots;
            // without it they would not draw.
            pen.DashCap = PenLineCap.Round;
        }

        // Frozen so one pen can be shared across render passes without change notifications.
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Maps a connector dash style to a WPF dash array. Units are ×stroke width:
    /// Dot = "0 2" and RoundDot = "1 2" (both drawn with a round cap), the Dash family
    /// uses "4 3", the LongDash family "8 3", with "1 3" added per dot.
    /// Solid/Empty return null (no dash → solid stroke).
    /// </summary>
    internal static DashStyle? MapDash(ConnectorDashStyle style) => style switch
    {
        ConnectorDashStyle.Solid or ConnectorDashStyle.Empty => null,
        ConnectorDashStyle.Dot => new DashStyle([0, 2], 0),
        ConnectorDashStyle.RoundDot => new DashStyle([1, 2], 0),
        ConnectorDashStyle.Dash => new DashStyle([4, 3], 0),
        ConnectorDashStyle.DashDot => new DashStyle([4, 3, 1, 3], 0),
        ConnectorDashStyle.DashDotDot => new DashStyle([4, 3, 1, 3, 1, 3], 0),
        ConnectorDashStyle.LongDash => new DashStyle([8, 3], 0),
        ConnectorDashStyle.LongDashDot => new DashStyle([8, 3, 1, 3], 0),
        ConnectorDashStyle.LongDashDotDot => new DashStyle([8, 3, 1, 3, 1, 3], 0),
        _ => null,
    };

    /// <summary>
    /// Measures how a slide point (origin of the slide rect) lands in the given visual's
    /// logical units, via the converter. The ratio is the live slide→screen→visual scale —
    /// slide zoom, the presenter's render scale, and the screen's real DPI — without assuming
    /// any particular virtualization model. Falls back to unit WPF scale on failure.
    /// </summary>
    internal static double MeasureSlidePtToDipScale(Visual visual, IPointConverter converter)
    {
        // The cached lookup is tried first, and the direct conversion is used only when the cache
        // returns null.
        var p0 = converter.PointsToScreenViaCache(0f, 0f) ?? converter.PointsToScreen(0f, 0f);
        // A 100pt horizontal probe keeps rounding small; with a span of 133 DIPs the scale is
        // 1.33.
        var p1 = converter.PointsToScreenViaCache(100f, 0f) ?? converter.PointsToScreen(100f, 0f);
        if (p0 is null || p1 is null)
            return PtToDip;

        var v0 = visual.PointFromScreen(new System.Windows.Point(p0.Value.Item1, p0.Value.Item2));
        var v1 = visual.PointFromScreen(new System.Windows.Point(p1.Value.Item1, p1.Value.Item2));
        var span = Math.Abs(v1.X - v0.X);
        // A span under one unit counts as a failed measurement, such as a collapsed or off-screen
        // visual, and falls back to the fixed 96/72 scale instead of a near-zero scale.
        return span < 1.0 ? PtToDip : span / 100.0;
    }

    /// <summary>
    /// Draws the arrowhead at a rendered polyline's endpoint, rotated to the endpoint
    /// tangent. Filled shapes use the stroke brush; the others are drawn with the pen.
    /// </summary>
    internal static void DrawArrowhead(
        DrawingContext dc, ArrowheadSpec spec, System.Drawing.PointF[] localPoints, Pen pen, bool atEnd, double sizeScale)
    {
        if (spec == ArrowheadSpec.None) return;

        // Requires at least one point, because an empty array throws here.
        var tip = localPoints[atEnd ? localPoints.Length - 1 : 0];
        var angle = ArrowheadShape.GetEndpointAngle(localPoints, atEnd);

        var geometry = ArrowheadGeometry.Build(spec, tip, angle, sizeScale);
        if (geometry is null) return;

        if (ArrowheadShape.IsFilled(spec))
            dc.DrawGeometry(pen.Brush, null, geometry);
        else
            dc.DrawGeometry(null, pen, geometry);
    }
}
