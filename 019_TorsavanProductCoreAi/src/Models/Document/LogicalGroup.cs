/*
 * Immutable record of a group: id, label, kind, optional parent id, Orient and HdrPos.
 */
namespace Torsavan.Product.Core.Ai.Models.Document;

public sealed record LogicalGroup(
    string Id,
    string Label,
    string Kind,
    string? ParentGroupId = null,
    string? Orient        = null,
    string? HdrPos        = null);
