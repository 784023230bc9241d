/*
 * Node and edge geometry keyed by string id, with algorithm name and scale factor.
 */
namespace Torsavan.Product.Core.Ai.Models.Document;

public sealed record Layout(
    string Algorithm,
    IReadOnlyDictionary<string, LayoutNodeGeometry> Nodes,
    IReadOnlyDictionary<string, LayoutEdgeGeometry> Edges,
    float ScaleFactor);
