/*
 * Immutable record listing the members placed in one row of a band.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

public sealed record DrawnLanedRow(long Band, long Row, ImmutableArray<string> Members);
