using System.Collections.Immutable;

using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>One placed column inside one region: its ordered member nodes and, optionally,
/// the lane the column belongs to.</summary>
public sealed class RegionColumnChoice(
    string region,
    int index,
    ImmutableArray<NodeId> nodes,
    LaneId lane = null)
{
    /// <summary>The containing region's id.</summary>
    public string Region { get; } = region;

    /// <summary>The column's index within its region.</summary>
    public int Index { get; } = index;

    /// <summary>The column's members, in order.</summary>
    public ImmutableArray<NodeId> Nodes { get; } = nodes;

    /// <summary>The lane of the column, or <c>null</c>.</summary>
    public LaneId Lane { get; } = lane;
}

/// <summary>One full placement candidate: every region's columns, labeled with its rule and
/// family.</summary>
public sealed class RegionPlacementChoice(
    string rule,
    string family,
    ImmutableArray<RegionNode> regions,
    ImmutableArray<RegionColumnChoice> columns)
{
    /// <summary>The placement rule.</summary>
    public string Rule { get; } = rule;

    /// <summary>The placement family's label.</summary>
    public string Family { get; } = family;

    /// <summary>The region tree the placement runs over.</summary>
    public ImmutableArray<RegionNode> Regions { get; } = regions;

    /// <summary>Every region's columns.</summary>
    public ImmutableArray<RegionColumnChoice> Columns { get; } = columns;
}
