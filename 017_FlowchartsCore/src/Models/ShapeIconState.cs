
namespace Flowcharts.Core.Models;

/// <summary>Immutable snapshot of the icon overlay state for a shape.</summary>
/// <param name="IconName">
/// Icon file name (or catalog path). <c>null</c> means no icon is set on the base shape.
/// </param>
/// <param name="Position">Position within the shape's text frame.</param>
/// <param name="Mode">Whether the icon fills the slot or scales proportionally.</param>
/// <param name="SizePt">
/// Optional fixed edge length in points. <c>null</c> auto-sizes to fit the text-frame slot.
/// </param>
public sealed record ShapeIconState(
    string? IconName,
    IconPosition Position,
    ShapeContentMode Mode,
    float? SizePt = null);
