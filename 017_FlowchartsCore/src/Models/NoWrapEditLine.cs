namespace Flowcharts.Core.Models;

/// <summary>
/// The line being edited in a no-wrap node, frame-aligned: the frame's left edge and width and
/// the measured width of the one text line, PowerPoint points.
/// </summary>
public sealed record NoWrapEditLine(float Left, float Width, float LineWidth);
