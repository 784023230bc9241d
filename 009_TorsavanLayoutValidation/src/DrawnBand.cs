/*
 * Immutable band record; record equality compares Nodes by underlying array, not contents.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

public sealed record DrawnBand(long Index, ImmutableArray<string> Nodes, long Sign, string Form, float OriginX, float OriginY, string Transform);
