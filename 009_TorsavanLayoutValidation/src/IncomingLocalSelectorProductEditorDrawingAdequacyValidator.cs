/*
 * Immutable records model an incoming partition: a family and target identifier holding arrivals
 * and groups, each tagged with a site string.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model;

namespace Torsavan.Layout.Validation;

public sealed record DrawnIncomingArrival(
    string EdgeId,
    string NodeId,
    string Site,
    string Label);

public sealed record DrawnIncomingGroup(
    string Site,
    string Construction,
    ImmutableArray<string> Members,
    string TreeId);

/// <summary>
/// Record equality compares the two ImmutableArray fields by underlying array reference, so
/// partitions with equal contents in separate arrays are unequal.
/// </summary>
public sealed record DrawnIncomingPartition(
    string Family,
    string TargetId,
    ImmutableArray<DrawnIncomingArrival> Arrivals,
    ImmutableArray<DrawnIncomingGroup> Groups);
