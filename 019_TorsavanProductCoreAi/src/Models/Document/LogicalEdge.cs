using System.Text.Json.Serialization;

namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Arête entre deux nœuds identifiés par leur Id.
/// </summary>
public sealed record LogicalEdge(
    string Id,
    [property: JsonPropertyName("from")] string From,
    string To,
    string? Label = null,
    string? FromAnchor = null,
    string? ToAnchor = null);
