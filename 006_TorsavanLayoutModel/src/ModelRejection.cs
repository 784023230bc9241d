/*
 * Reasons a model value is rejected; the default value, zero, is NoOutcome.
 */
namespace Torsavan.Layout.Model;

public enum ModelRejection
{
    NoOutcome = 0,
    NullValue,
    EmptyId,
    WhitespaceOnlyId,
    NegativeIndex,
    UnknownEnumValue,
    NegativeWidth,
    NegativeHeight,
    MinExceedsMaxX,
    MinExceedsMaxY,
    CanonicalFormTooLarge,
}
