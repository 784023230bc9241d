/*
 * Immutable pair of a relation string and the id of its anchor.
 */
namespace Torsavan.Product.Core.Ai.Models.Document;

public sealed record LayoutConstraint(string Relation, string AnchorId);
