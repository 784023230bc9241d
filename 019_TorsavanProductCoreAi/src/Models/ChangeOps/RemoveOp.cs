/*
 * Identifies a node, edge or group to remove by Id, with an optional Reason.
 */
namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

public sealed record RemoveOp(string Id, string? Reason = null);
