/*
 * Immutable records hold a laned fold's family, bands, regions, rows and turns.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

public sealed record DrawnLanedTurn(string EdgeId, long FromBand, long ToBand, string Shape);

/// <summary>
/// Because ImmutableArray compares by its wrapped array, two folds are equal only when they share
/// the same arrays.
/// </summary>
public sealed record DrawnLanedFold(string Family, ImmutableArray<DrawnLanedBand> Bands, ImmutableArray<DrawnLanedRegion> Regions, ImmutableArray<DrawnLanedRow> Rows, ImmutableArray<DrawnLanedTurn> Turns);
