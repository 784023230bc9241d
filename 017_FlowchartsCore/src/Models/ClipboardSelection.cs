namespace Flowcharts.Core.Models;

using System.Collections.Generic;

/// <summary>
/// What the current canvas selection is, shaped for clipboard scope decisions: whether it is text, whether it holds a
/// child shape range, and the ids and names of the selected top-level shapes. The host app maps its native selection
/// objects to this shape.
/// </summary>
public sealed record ClipboardSelection(
    bool IsText,
    bool HasChildShapeRange,
    IReadOnlyList<int> TopLevelShapeIds,
    IReadOnlyList<string> TopLevelNames);
