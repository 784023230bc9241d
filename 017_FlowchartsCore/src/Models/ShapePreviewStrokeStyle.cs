using System.Drawing;

namespace Flowcharts.Core.Models;

/// <summary>Stroke color and width for a shape's real preview image.</summary>
public sealed record ShapePreviewStrokeStyle(Color StrokeColor, float StrokeWidth);
