/*
 * Edge geometry as a list of float points, with optional Z defaulting to null.
 */
namespace Torsavan.Product.Core.Ai.Models.Document;

public sealed record LayoutEdgeGeometry(IReadOnlyList<LayoutEdgePoint> Points, int? Z = null);

public sealed record LayoutEdgePoint(float X, float Y);
