/*
 * Carries one node to add; GroupId, Reason and IconName may be omitted.
 */
namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

public sealed record AddNodeOp(
    string Id,
    string Kind,
    string Label,
    string? GroupId = null,
    string? Reason = null,
    string? IconName = null);
