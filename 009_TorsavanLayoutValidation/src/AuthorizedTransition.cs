/*
 * Immutable record whose instances compare equal when all ten fields match.
 */
namespace Torsavan.Layout.Validation;

public sealed record AuthorizedTransition(
    string TreeId, string Edge, int First, int Last,
    float X, float Y, int InX, int InY, int OutX, int OutY);
