namespace Flowcharts.Core.Models;

/// <summary>
/// Where a no-wrap node's frame lands when editing ends, PowerPoint points, and its flowchart
/// preset when known.
/// </summary>
public sealed record NoWrapEditOutline(
    float Left,
    float Top,
    float Width,
    float Height,
    FlowchartShapeType? ShapeType);
