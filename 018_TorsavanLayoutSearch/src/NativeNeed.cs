/*
 * Records pairing native sizes with a line count; the header reading adds an Unusable text.
 */
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

public sealed record NativeNeed(Dyadic Width, Dyadic Height, int Lines, Dyadic Block);

public sealed record NativeHeaderReading(Dyadic LineLength, Dyadic BlockHeight, int Lines, string Unusable);
