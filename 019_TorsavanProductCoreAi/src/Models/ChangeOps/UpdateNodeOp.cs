/*
 * Immutable node-update record keyed by Id, with other fields defaulting to null.
 */
namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

public sealed record UpdateNodeOp(
    string Id,
    string? Label = null,
    string? Kind = null,
    string? GroupId = null,
    string? Reason = null);
