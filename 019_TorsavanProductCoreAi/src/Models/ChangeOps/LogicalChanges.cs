namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

/// <summary>
/// World mutations that must not change visual style or choreography.
/// </summary>
public sealed record LogicalChanges(
    IReadOnlyList<AddNodeOp>? AddNodes = null,
    IReadOnlyList<UpdateNodeOp>? UpdateNodes = null,
    IReadOnlyList<RemoveOp>? RemoveNodes = null,
    IReadOnlyList<AddEdgeOp>? AddEdges = null,
    IReadOnlyList<UpdateEdgeOp>? UpdateEdges = null,
    IReadOnlyList<RemoveOp>? RemoveEdges = null,
    IReadOnlyList<AddGroupOp>? AddGroups = null,
    IReadOnlyList<UpdateGroupOp>? UpdateGroups = null,
    IReadOnlyList<RemoveOp>? RemoveGroups = null);
