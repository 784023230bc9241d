namespace Flowcharts.Core.Models;

/// <summary>
/// The font a shape's text resolved to, for the chart-level font picker — [FC-0181].
/// Family, size, bold and italic are each nullable and read independently: each is
/// inherited through a chain (the run, then its paragraph, then the text body, then
/// the placeholder's layout/master) and a presentation can fill any one and leave
/// another absent. Literal values are unioned across paragraphs, with
/// <see cref="Mixed"/> naming the case where paragraphs disagree.
/// </summary>
/// <remarks>
/// The drawn font and these values stay in step only because the renderer keeps
/// inheritance off: <c>FlowchartRenderer.SuppressInheritedParagraphFormatting</c>
/// clears <c>FontSize</c> / <c>LatinFont</c> / <c>IsBold</c> / <c>IsItalic</c> on
/// every paragraph and run after each refresh.
/// </remarks>
public sealed record ShapeTextFont(
    string? Family,
    float? SizePt,
    bool? Bold,
    bool? Italic,
    bool Mixed = false)
{
    /// <summary>
    /// <c>true</c> when the shape's text shrinks to fit the shape — the picker's readout [FC-0182].
    /// </summary>
    public bool ShrinksToFit { get; init; }
}
