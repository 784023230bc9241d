namespace Flowcharts.Core.Models;

/// <summary>Proposed canonical geometry for one shape, expressed in slide coordinates (points).</summary>
public readonly record struct ShapeGeometryOp(
    /// <summary>Name (or family key for Family shapes) of the shape to move.</summary>
    string Name,
    /// <summary>New X coordinate on the slide, in points.</summary>
    float X,
    /// <summary>New Y coordinate on the slide, in points.</summary>
    float Y,
    /// <summary>Optional new width, in points. <c>null</c> leaves the width unchanged.</summary>
    float? Width = null,
    /// <summary>Optional new height, in points. <c>null</c> leaves the height unchanged.</summary>
    float? Height = null);
