/*
 * Names the two edges that cross and the point where they cross.
 */
namespace Torsavan.Layout.Validation;

public sealed record RealizedCrossing(string EdgeA, string EdgeB, float X, float Y);
