/*
 * Immutable records describe a family's lane columns and its edges, each edge holding one corridor
 * and a list of crossings.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

public sealed record DrawnLaneColumn(string Lane, long Index, long Sign, ImmutableArray<string> Members);
public sealed record DrawnLaneCrossing(string Lane, long Column, long Gap);
public sealed record DrawnLaneCorridor(string Lane, long Column, string Side);
public sealed record DrawnLaneEdge(string EdgeId, string Construction, DrawnLaneCorridor Corridor, ImmutableArray<DrawnLaneCrossing> Crossings);
/// <summary>
/// Equality compares Columns and Edges by array reference, not by their contents.
/// </summary>
public sealed record DrawnLaneColumns(string Family, ImmutableArray<DrawnLaneColumn> Columns, ImmutableArray<DrawnLaneEdge> Edges);
