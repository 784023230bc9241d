using System.Drawing;

namespace Torsavan.Product.Core.Ai.Models;

using Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Normalized-space conversion. LayoutEdgePoint lives in [0,1] × [0,1] against
/// the current slide; PointF round-trip uses slide dimensions in points.
/// </summary>
public readonly struct DocumentFrame
{
    private readonly float _slideWidthPt;
    private readonly float _slideHeightPt;

    public DocumentFrame(float slideWidthPt, float slideHeightPt) {
        _slideWidthPt = slideWidthPt;
        _slideHeightPt = slideHeightPt;
    }

    /// <summary>
    /// Divides by the slide size, so a frame built with zero width or height yields infinity or
    /// NaN. Example: on a 720×540 slide, point (360, 135) maps to (0.5, 0.25).
    /// </summary>
    public LayoutEdgePoint ToNormalized(PointF slidePoint) {
        var x = slidePoint.X / _slideWidthPt;
        var y = slidePoint.Y / _slideHeightPt;
        return new LayoutEdgePoint(x, y);
    }

    public PointF ToSlidePoint(LayoutEdgePoint p) {
        // Multiplies back by the same dimensions, so a point round-trips only through a frame of
        // matching slide size.
        var x = (float)(p.X * _slideWidthPt);
        var y = (float)(p.Y * _slideHeightPt);
        return new PointF(x, y);
    }
}
