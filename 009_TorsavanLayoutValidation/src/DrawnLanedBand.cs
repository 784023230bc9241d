/*
 * Immutable laned band record; equality compares Nodes by array reference, not elements.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

public sealed record DrawnLanedBand(long Index, long Sign, string Form, ImmutableArray<string> Nodes);
