using System.Drawing;

namespace Flowcharts.Core.Models;

/// <summary>
/// A non-flowchart shape (connector, label, freeform) on a page that the active flowchart does
/// not own — surfaced for the dialog's Foreign objects panel. Lets the operator distinguish the
/// bayesian-node placeholder connectors sharing a page with this flowchart, and click one to
/// inspect.
/// </summary>
public sealed record ForeignShapeInfo
{
    /// <summary>Page shape id within the host integration's notation.</summary>
    public required string Id { get; init; }

    /// <summary>Master name when available (e.g. "Dynamic connector"); otherwise shape name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Frozen classification computed at enumeration time.</summary>
    public required ForeignShapeKind Kind { get; init; }

    /// <summary>Trimmed text content, possibly truncated for display.</summary>
    public string? Text { get; init; }

    /// <summary>Page-coordinate bounds. Zero-width / zero-height shapes are still enumerated.</summary>
    public required RectangleF Bounds { get; init; }

    /// <summary>
    /// Convenience: zero or whitespace-only text on a placeholder connector. The
    /// bayesian-node populate-subnet flow leaves several such connectors hanging around.
    /// </summary>
    public bool IsEmptyPlaceholder => IsPlaceholder && string.IsNullOrWhiteSpace(Text);

    /// <summary>True when the classifier thought this looks like a leftover scaffolding connector.</summary>
    public bool IsPlaceholder { get; init; }
}
