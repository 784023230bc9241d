namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Géométrie d'un nœud : position (<c>X</c>, <c>Y</c>) et dimensions (<c>W</c>, <c>H</c>).
/// La rotation et l'ordre d'empilement (<c>Z</c>) sont optionnels.
/// </summary>
public sealed record LayoutNodeGeometry(
    float X,
    float Y,
    float W,
    float H,
    float? Rotation = null,
    int? Z = null);
