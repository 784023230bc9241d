namespace Flowcharts.Core.Models;

/// <summary>
/// One measurement of a no-wrap shape (wrap off): its frame's left edge and width, the width of
/// its single text line, its horizontal text margins, and the text-area width fraction — all in
/// PowerPoint points except the fraction.
/// </summary>
public readonly record struct NoWrapTextFit(
    float Left,
    float Width,
    float LineWidth,
    float MarginLeft,
    float MarginRight,
    float TextAreaWidthFraction);
