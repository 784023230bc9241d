namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

/// <summary>
/// Adds an edge with the given Id from one node to another; the anchors pin the sides it leaves
/// and enters, and null anchors leave them to the layout.
/// </summary>
public sealed record AddEdgeOp(
    string Id,
    string From,
    string To,
    string? Label = null,
    string? FromAnchor = null,
    string? ToAnchor = null,
    string? Reason = null);
