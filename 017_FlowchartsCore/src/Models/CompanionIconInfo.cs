/*
 * Immutable record holding a name, parent shape id, float bounds, optional SVG and tint hex.
 */
namespace Flowcharts.Core.Models;

public sealed record CompanionIconInfo(
    string Name,
    string ParentShapeId,
    float X,
    float Y,
    float Width,
    float Height,
    string? Svg,
    string TintColorHex);
