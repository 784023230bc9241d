/*
 * Immutable record placing a set of members at one lane, band and sub-column.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

public sealed record DrawnLanedRegion(string Lane, long Band, long SubColumn, ImmutableArray<string> Members);
