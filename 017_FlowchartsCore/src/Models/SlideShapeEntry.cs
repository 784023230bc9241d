namespace Flowcharts.Core.Models;

/// <summary>
/// One row per addressable shape in <c>FlowchartRenderer._slide.Shapes</c>, in
/// its current top-to-bottom order. Drives
/// <c>FlowchartRenderer.ReorderSlideShapesTo</c>, which needs each row's
/// <c>ShapeId</c> [FC-0219].
/// </summary>
public sealed record SlideShapeEntry(
    string Name,
    int ShapeId,
    int TopLevelIndex,
    int TopLevelShapeId);
