/*
 * Immutable records model a multiway partition: a family and decision identifier holding branches
 * and sites, both of which carry a tree identifier.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model;

namespace Torsavan.Layout.Validation;

public sealed record DrawnMultiwayBranch(
    string EdgeId,
    string NodeId,
    string Site,
    string TreeId,
    string Label);

public sealed record DrawnMultiwaySite(
    string Site,
    string Kind,
    ImmutableArray<string> Members,
    string TreeId);

/// <summary>
/// Branches and Sites are ImmutableArray values, so record equality checks their array references,
/// not their elements.
/// </summary>
public sealed record DrawnMultiwayPartition(
    string Family,
    string DecisionId,
    ImmutableArray<DrawnMultiwayBranch> Branches,
    ImmutableArray<DrawnMultiwaySite> Sites);
