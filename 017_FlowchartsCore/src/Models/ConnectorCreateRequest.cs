using System.Collections.Generic;
using System.Drawing;
using Torsavan.Product.Core.Connectors;

namespace Flowcharts.Core.Models;

/// <summary>
/// Request model for creating a connector shape on a Visio page.
/// </summary>
/// <param name="Name">UniqueID string applied to the shape (empty = no UniqueID).</param>
/// <param name="Points">
/// Waypoints in page coordinates (inches, Y-up from page bottom-left),
/// ordered from source anchor to target anchor.
/// </param>
/// <param name="ColorRgb">Optional line colour. Null = default black.</param>
/// <param name="LineWeight">Line thickness in points.</param>
/// <param name="StartArrowType">
/// Visio ArrowStyleEnum value for the source end:
/// 0=none, 1=open arrow, 4=filled arrow, 5=open circle, 8=filled circle.
/// </param>
/// <param name="EndArrowType">Visio ArrowStyleEnum value for the target end.</param>
/// <param name="ConnectorType">
/// Routing hint persisted in UniqueID: "elbow", "direct", "curved", or "simple".
/// </param>
/// <param name="SourceAnchorSide">Anchor side at source shape: top, right, bottom, left.</param>
/// <param name="TargetAnchorSide">Anchor side at target shape: top, right, bottom, left.</param>
/// <param name="LineStyle">Optional <see cref="ConnectorLineStyle"/> override; null = defaults.</param>
/// <param name="AlternativeText">Optional text for the connector shape's Visio comment (update/show).</param>
/// <param name="RawVertices">
/// True when callers pass connector-local drawing coordinates in <paramref name="Points"/>; skips anchor
/// translation.
/// </param>
public sealed record ConnectorCreateRequest(
    string Name,
    IReadOnlyList<PointF> Points,
    int? ColorRgb,
    float LineWeight,
    int StartArrowType,
    int EndArrowType,
    string ConnectorType = "elbow",
    string SourceAnchorSide = "",
    string TargetAnchorSide = "",
    Torsavan.Product.Core.Connectors.ConnectorLineStyle? LineStyle = null,
    string? AlternativeText = null,
    bool RawVertices = false);
