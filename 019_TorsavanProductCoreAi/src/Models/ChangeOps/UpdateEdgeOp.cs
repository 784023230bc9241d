/*
 * Immutable edge-update record keyed by Id, whose other fields default to null and whose From
 * serializes as "from".
 */
using System.Text.Json.Serialization;

namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

public sealed record UpdateEdgeOp(
    string Id,
    [property: JsonPropertyName("from")] string? From = null,
    string? To = null,
    string? Label = null,
    string? FromAnchor = null,
    string? ToAnchor = null,
    string? Reason = null);
