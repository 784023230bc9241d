namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// A vertex in the logical graph. <c>GroupId</c> links a node to its
/// parent group.
/// </summary>
public sealed record LogicalNode(
    string Id,
    string Kind,
    string Label,
    string? GroupId = null);
