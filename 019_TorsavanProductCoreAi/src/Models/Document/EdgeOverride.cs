/*
 * Optional edge styling, arrows, label colour and waypoints; every field defaults to null.
 */
namespace Torsavan.Product.Core.Ai.Models.Document;

public sealed record EdgeOverride(
    string? Color = null,
    float? StrokeWidth = null,
    string? Style = null,
    string? ArrowStart = null,
    string? ArrowEnd = null,
    string? LabelColor = null,
    IReadOnlyList<LayoutEdgePoint>? Waypoints = null);
