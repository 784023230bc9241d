/*
 * Immutable record tying an edge identifier to from-band, to-band indices and a shape.
 */
namespace Torsavan.Layout.Validation;

public sealed record DrawnTurn(string EdgeId, long FromBand, long ToBand, string Shape);
