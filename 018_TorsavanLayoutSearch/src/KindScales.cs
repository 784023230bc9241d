/*
 * Immutable record holding a shape kind, two integers, and arrays of scales and counts.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;

namespace Torsavan.Layout.Search;

internal sealed record KindScales(ShapeKind Kind, int P, int Q, ImmutableArray<long> Scales, ImmutableArray<int> Counts);
