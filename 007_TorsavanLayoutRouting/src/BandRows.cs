namespace Torsavan.Layout.Routing;

using System.Collections.Immutable;

/// <summary>
/// A fold waist: its band index and its rows as node-id lists, top row
/// first. Across lanes a waist is the column's band of that index — its
/// rows are the column's row block at the column's lane coordinates.
/// </summary>
/// <param name="Band">The fold band index.</param>
/// <param name="Rows">The rows, top row first, each a list of node ids.</param>
public sealed record BandRows(int Band, ImmutableArray<ImmutableArray<string>> Rows);
