namespace Flowcharts.Core.Models;

/// <summary>
/// Top-left and size of an auto-placed slide shape, as read by
/// <c>FlowchartRenderer.ReadAutoLayoutBounds</c>. Drives the seeded
/// <c>FlowchartRect</c> when adopting an external presentation.
/// </summary>
public readonly record struct SlideShapeBounds(string Name, float X, float Y, float Width, float Height);
