using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// The outline of each arrowhead kind in a local frame: the tip at the origin and the line running
/// back along negative x, sized for scale 1. Callers rotate it to the line's end angle and scale it.
/// </summary>
public static class ArrowheadShape
{
    /// <summary>Arrowhead length along the line at scale 1.</summary>
    private const float Length = 8f;

    /// <summary>Half the arrowhead's width across the line at scale 1.</summary>
    private const float HalfWidth = 4f;

    private static readonly PointF[] NoPoints = [];

    /// <summary>
    /// The outline points; filled kinds are closed by the caller, Open is a stroked polyline.
    /// None and Oval (drawn as an ellipse) have no points.
    /// </summary>
    public static IReadOnlyList<PointF> GetLocalPoints(ArrowheadSpec spec) => spec switch
    {
        ArrowheadSpec.Triangle => [new(0f, 0f), new(-Length, -HalfWidth), new(-Length, HalfWidth)],
        ArrowheadSpec.Open => [new(-Length, -HalfWidth), new(0f, 0f), new(-Length, HalfWidth)],
        ArrowheadSpec.Stealth => [new(0f, 0f), new(-Length, -HalfWidth), new(-Length * 0.6f, 0f), new(-Length, HalfWidth)],
        ArrowheadSpec.Diamond => [new(0f, 0f), new(-Length / 2f, -HalfWidth), new(-Length, 0f), new(-Length / 2f, HalfWidth)],
        _ => NoPoints,
    };

    /// <summary>The oval's centre (offset from the tip, local frame) and radii; null for every other kind.</summary>
    public static (PointF Center, float Rx, float Ry)? GetOvalParams(ArrowheadSpec spec) =>
        spec == ArrowheadSpec.Oval ? (new PointF(-Length / 2f, 0f), Length / 2f, HalfWidth) : null;

    /// <summary>True for the kinds drawn as filled shapes; Open (and None) are stroked.</summary>
    public static bool IsFilled(ArrowheadSpec spec) =>
        spec is ArrowheadSpec.Triangle or ArrowheadSpec.Stealth or ArrowheadSpec.Diamond or ArrowheadSpec.Oval;

    /// <summary>Scales the local points, rotates them by the line angle and moves them to the endpoint.</summary>
    public static PointF[] TransformToEndpoint(IReadOnlyList<PointF> localPoints, PointF endpoint, float angleRadians, double sizeScale)
    {
        float cos = MathF.Cos(angleRadians), sin = MathF.Sin(angleRadians);
        var result = new PointF[localPoints.Count];
        for (var i = 0; i < localPoints.Count; i++)
        {
            double x = localPoints[i].X * sizeScale, y = localPoints[i].Y * sizeScale;
            result[i] = new PointF((float)(endpoint.X + x * cos - y * sin), (float)(endpoint.Y + x * sin + y * cos));
        }
        return result;
    }

    /// <summary>
    /// The direction (radians) the line points at its end (atEnd) or start, outward: from the
    /// nearest distinct neighbour to the tip. Zero when every point coincides.
    /// </summary>
    public static float GetEndpointAngle(IReadOnlyList<PointF> points, bool atEnd)
    {
        var tip = points[atEnd ? points.Count - 1 : 0];
        for (var k = 1; k < points.Count; k++)
        {
            var from = points[atEnd ? points.Count - 1 - k : k];
            float dx = tip.X - from.X, dy = tip.Y - from.Y;
            if (dx != 0f || dy != 0f)
                return MathF.Atan2(dy, dx);
        }
        return 0f;
    }
}
