namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Every field defaults to null, so new NodeOverride() sets no style, position, size or icon.
/// </summary>
public sealed record NodeOverride(
    string? Fill         = null,
    string? Stroke       = null,
    float?  StrokeWidth  = null,
    string? FontColor    = null,
    float?  FontSize     = null,
    string? FontFamily   = null,
    float?  BorderRadius = null,
    LayoutEdgePoint? Position = null,
    LayoutSize?      Size     = null,
    NodeIcon?        Icon     = null);
