/*
 * Holds optional lists of style and layout operations; either list may be null.
 */
namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

public sealed record PresentationChanges(
    IReadOnlyList<SetStyleOp>? SetStyle = null,
    IReadOnlyList<SetLayoutOp>? SetLayout = null);
