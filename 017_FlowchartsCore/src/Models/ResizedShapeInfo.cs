using System.Drawing;

namespace Flowcharts.Core.Models;

/// <summary>
/// One shape that was resized by a <see cref="RtOperationKind.ResizeShape"/>
/// operation. The renderer applies these to find the matching slide shape and
/// reshape it in place via <c>IShape.SetBounds</c>.
/// </summary>
public sealed record ResizedShapeInfo
{
    /// <summary>Stable Mermaid node id of the resized shape.</summary>
    public required string Id { get; init; }

    /// <summary>Which slide shape was resized.</summary>
    public required ResizedShapePart Part { get; init; }

    /// <summary>
    /// Bounds before the resize, in slide points. Informational — the renderer
    /// keys the slide shape by <see cref="Id"/> + <see cref="Part"/>.
    /// </summary>
    public RectangleF? OldBounds { get; init; }

    /// <summary>Bounds after the resize, in slide points. The renderer applies these.</summary>
    public required RectangleF NewBounds { get; init; }

    /// <summary>
    /// Per-axis width factor (<c>NewBounds.Width / OldBounds.Width</c>). The
    /// renderer uses this to also resize text-label placeholders, which are not
    /// part of the Mermaid diff and so are derived rather than stated. Absent
    /// when <see cref="OldBounds"/> is absent or zero-width. See [FC-0051].
    /// </summary>
    public float? WidthRatio { get; init; }

    /// <summary>Per-axis height factor; see <see cref="WidthRatio"/> and [FC-0051].</summary>
    public float? HeightRatio { get; init; }
}
