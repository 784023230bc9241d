/*
 * Immutable group-update record keyed by Id, with every other field defaulting to null.
 */
namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

public sealed record UpdateGroupOp(
    string Id,
    string? Label = null,
    string? Kind = null,
    string? ParentGroupId = null,
    string? Reason = null,
    string? Orient = null,
    string? HdrPos = null);
