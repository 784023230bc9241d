/*
 * Carries one group to add; every member after Kind may be omitted and defaults to null.
 */
namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

public sealed record AddGroupOp(
    string Id,
    string Label,
    string Kind,
    string? ParentGroupId = null,
    string? Reason = null,
    string? Orient = null,
    string? HdrPos = null);
