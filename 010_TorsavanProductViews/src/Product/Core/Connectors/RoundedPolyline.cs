using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// Turns a connector's polyline into path segments (starting from points[0]): straight, with
/// rounded corners, or as one curve between its ends.
/// </summary>
public static class RoundedPolyline
{
    public static IReadOnlyList<PathSegment> BuildStraightSegments(IReadOnlyList<PointF> points)
    {
        var segments = new List<PathSegment>();
        for (var i = 1; i < points.Count; i++)
            segments.Add(new PathSegment(PathSegmentKind.Line, points[i]));
        return segments;
    }

    /// <summary>
    /// Each inner corner is cut back by the radius along both of its legs (at most half of either
    /// leg, so neighbouring corners never overlap) and joined by a quadratic curve through it.
    /// </summary>
    public static IReadOnlyList<PathSegment> BuildSegments(IReadOnlyList<PointF> points, double radius)
    {
        if (points.Count < 3 || radius <= 0)
            return BuildStraightSegments(points);

        var segments = new List<PathSegment>();
        for (var i = 1; i < points.Count - 1; i++)
        {
            PointF prev = points[i - 1], corner = points[i], next = points[i + 1];
            var inLen = Distance(prev, corner);
            var outLen = Distance(corner, next);
            var r = Math.Min(radius, Math.Min(inLen, outLen) / 2);
            if (r <= 0)
            {
                segments.Add(new PathSegment(PathSegmentKind.Line, corner));
                continue;
            }
            segments.Add(new PathSegment(PathSegmentKind.Line, Toward(corner, prev, r / inLen)));
            segments.Add(new PathSegment(PathSegmentKind.Quadratic, Toward(corner, next, r / outLen), corner));
        }
        segments.Add(new PathSegment(PathSegmentKind.Line, points[^1]));
        return segments;
    }

    /// <summary>
    /// One cubic from the first point to the last, leaving and entering perpendicular to the named
    /// sides ("Top", "Right", "Bottom", "Left"); an unknown side leaves along the longer axis toward
    /// the other end. The handles reach half the larger of the two spans.
    /// </summary>
    public static IReadOnlyList<PathSegment> BuildCurvedSegments(IReadOnlyList<PointF> points, string? sourceSide, string? targetSide)
    {
        if (points.Count < 2)
            return [];
        PointF start = points[0], end = points[^1];
        var reach = Math.Max(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)) / 2f;
        var c1 = Offset(start, Direction(sourceSide, end.X - start.X, end.Y - start.Y), reach);
        var c2 = Offset(end, Direction(targetSide, start.X - end.X, start.Y - end.Y), reach);
        return [new PathSegment(PathSegmentKind.Cubic, end, c1, c2)];
    }

    private static (float X, float Y) Direction(string? side, float towardX, float towardY) => side?.ToLowerInvariant() switch
    {
        "top" => (0f, -1f),
        "bottom" => (0f, 1f),
        "left" => (-1f, 0f),
        "right" => (1f, 0f),
        _ => Math.Abs(towardX) >= Math.Abs(towardY) ? (Math.Sign(towardX), 0f) : (0f, Math.Sign(towardY)),
    };

    private static PointF Offset(PointF p, (float X, float Y) dir, float reach) => new(p.X + dir.X * reach, p.Y + dir.Y * reach);

    private static double Distance(PointF a, PointF b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static PointF Toward(PointF from, PointF to, double t) =>
        new((float)(from.X + (to.X - from.X) * t), (float)(from.Y + (to.Y - from.Y) * t));
}
