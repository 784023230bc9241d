using System;
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

/// <summary>
/// The immutable description of one rendered picture. Every element carries
/// its normalised geometry and its identity through to the picture. Every list
/// is <see cref="ImmutableArray{T}"/>, there is no builder and no mutation, and
/// nothing throws while building.
/// </summary>
public sealed record FinalDrawing(
    ImmutableArray<DrawnNode> Nodes,
    ImmutableArray<DrawnLane> Lanes,
    ImmutableArray<DrawnRoute> Routes,
    ImmutableArray<DrawnLabel> Labels)
{
    /// <summary>
    /// The sovereign trees. Empty for a picture that has none.
    /// </summary>
    public ImmutableArray<DrawnTree> Trees { get; init; } = ImmutableArray<DrawnTree>.Empty;

    /// <summary>
    /// The licences. Empty for a picture that has none.
    /// </summary>
    public ImmutableArray<DrawnLicence> Licences { get; init; } = ImmutableArray<DrawnLicence>.Empty;

    /// <summary>
    /// The picture's fold, or <c>null</c> for one not made to braid.
    /// </summary>
    public DrawnFold? Fold { get; init; }

    /// <summary>
    /// The resolutions of the pairs that had one. Empty for a picture that is
    /// not made to braid and for a pair that did not arise.
    /// </summary>
    public ImmutableArray<DrawnPairChoice> PairChoices { get; init; } = ImmutableArray<DrawnPairChoice>.Empty;

    /// <summary>
    /// The resolutions of the nodes whose lane was undetermined. Empty whenever
    /// no lane came out undetermined.
    /// </summary>
    public ImmutableArray<DrawnRoleChoice> RoleChoices { get; init; } = ImmutableArray<DrawnRoleChoice>.Empty;

    /// <summary>
    /// The placement choices made, or <c>null</c> for a picture whose problem fixes
    /// its own geometry.
    /// </summary>
    public DrawnPlacement? Placement { get; init; }

    /// <summary>
    /// The many-to-one partitions of the incoming pull. Empty for a picture
    /// with no such junction.
    /// </summary>
    public ImmutableArray<DrawnIncomingPartition> IncomingPartitions { get; init; } = ImmutableArray<DrawnIncomingPartition>.Empty;

    /// <summary>
    /// The laned fold's prefix columns and its lanes' tips.
    /// <c>null</c> for a picture with no laned fold.
    /// </summary>
    public DrawnLanedFold? LanedFold { get; init; }

    /// <summary>
    /// The lane columns of every recursive fold whose prefix lane is taken by a
    /// non-opener sibling. <c>null</c> for a picture with no such fold.
    /// </summary>
    public DrawnLaneColumns? LaneColumns { get; init; }

    /// <summary>
    /// The non-fold many-to-one partitions. Empty for any picture with no such
    /// junction.
    /// </summary>
    public ImmutableArray<DrawnMultiwayPartition> MultiwayPartitions { get; init; } = ImmutableArray<DrawnMultiwayPartition>.Empty;

    /// <summary>
    /// The nested-region placement. <c>null</c> for a picture with no nested
    /// region.
    /// </summary>
    public DrawnRegionPlacement? RegionPlacement { get; init; }

    /// <summary>
    /// Names of the routes drawn around something; internal, so only this assembly sets or reads
    /// them. Empty when there are none, never a default array.
    /// </summary>
    internal ImmutableArray<string> AroundRoutes { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>
    /// The free contours' placement, or null for a picture with no free run. Internal, unlike the
    /// other placement records.
    /// </summary>
    internal DrawnFreePlacement? FreePlacement { get; init; }

    /// <summary>
    /// The ordering record kept for this picture, or null when none is kept. Internal, so callers
    /// outside this assembly never see it.
    /// </summary>
    internal DrawnOrderingRecord? BrokenOrdering { get; init; }
}

/// <summary>
/// One free contour — a run of members with an identifier and a standing
/// direction.
/// </summary>
public sealed class DrawnFreeRun
{
    /// <summary>
    /// Stores its arguments as given, with no checks, so a null id or a default members array
    /// passes straight through.
    /// </summary>
    public DrawnFreeRun(string id, string direction, ImmutableArray<string> members)
    {
        Id = id;
        Direction = direction;
        Members = members;
    }

    /// <summary>
    /// The run's identifier, kept as given.
    /// </summary>
    public string Id { get; }

    /// <summary>The run's standing direction.</summary>
    public string Direction { get; }

    /// <summary>The run's members, by node id.</summary>
    public ImmutableArray<string> Members { get; }
}

/// <summary>
/// The free contours' placement — the rule applied and the runs it placed.
/// </summary>
public sealed class DrawnFreePlacement
{
    /// <summary>
    /// Stores the rule and runs as given; an empty runs array is accepted.
    /// </summary>
    public DrawnFreePlacement(string rule, ImmutableArray<DrawnFreeRun> runs)
    {
        Rule = rule;
        Runs = runs;
    }

    /// <summary>
    /// The name of the rule that placed the runs, kept as given.
    /// </summary>
    public string Rule { get; }

    public ImmutableArray<DrawnFreeRun> Runs { get; }
}

/// <summary>
/// One nested region — its parent, its entry, its root merge and its members.
/// </summary>
public sealed class DrawnRegion
{
    /// <summary>
    /// Every argument is stored unchecked, so Parent, Entry and RootMerge are only as consistent
    /// with Members as the caller makes them.
    /// </summary>
    public DrawnRegion(
        string id,
        string parent,
        string entry,
        string rootMerge,
        ImmutableArray<string> members)
    {
        Id = id;
        Parent = parent;
        Entry = entry;
        RootMerge = rootMerge;
        Members = members;
    }

    /// <summary>
    /// The region's identifier, as referenced by DrawnRegionColumn.Region.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// The parent's identifier, kept as given.
    /// </summary>
    public string Parent { get; }

    /// <summary>
    /// The entry's identifier, kept as given.
    /// </summary>
    public string Entry { get; }

    /// <summary>
    /// The through-head's root merge.
    /// </summary>
    public string RootMerge { get; }

    /// <summary>
    /// The region's members, by node id.
    /// </summary>
    public ImmutableArray<string> Members { get; }
}

/// <summary>
/// One column of a nested region, with its index and its nodes in order.
/// </summary>
public sealed class DrawnRegionColumn
{
    /// <summary>
    /// Lane defaults to null, so a column built without one is not tied to any lane.
    /// </summary>
    public DrawnRegionColumn(
        string region,
        long index,
        ImmutableArray<string> nodes,
        string? lane = null)
    {
        Region = region;
        // Index is a long and is not range-checked; a negative value is kept as given.
        Index = index;
        Nodes = nodes;
        Lane = lane;
    }

    /// <summary>
    /// The identifier of the region this column belongs to.
    /// </summary>
    public string Region { get; }

    /// <summary>Index of this column in its region.</summary>
    public long Index { get; }

    /// <summary>
    /// The column's nodes by id, in drawing order.
    /// </summary>
    public ImmutableArray<string> Nodes { get; }

    /// <summary>
    /// Which lane this column is drawn on, or <c>null</c> when it is not drawn
    /// on a particular lane.
    /// </summary>
    public string? Lane { get; }
}

/// <summary>
/// The nested-region placement — the rule and family applied, the nested
/// regions drawn and their columns.
/// </summary>
public sealed class DrawnRegionPlacement
{
    /// <summary>
    /// Columns are held flat beside the regions; each column names its region by id, not by
    /// position in Regions.
    /// </summary>
    public DrawnRegionPlacement(
        string rule,
        string family,
        ImmutableArray<DrawnRegion> regions,
        ImmutableArray<DrawnRegionColumn> columns)
    {
        Rule = rule;
        Family = family;
        Regions = regions;
        Columns = columns;
    }

    /// <summary>
    /// The name of the rule applied, kept as given.
    /// </summary>
    public string Rule { get; }

    /// <summary>
    /// The name of the family applied, kept as given.
    /// </summary>
    public string Family { get; }

    /// <summary>Every nested region drawn.</summary>
    public ImmutableArray<DrawnRegion> Regions { get; }

    /// <summary>
    /// Every column of every region, flat; group by Region and order by Index to rebuild a region's
    /// columns.
    /// </summary>
    public ImmutableArray<DrawnRegionColumn> Columns { get; }
}

/// <summary>
/// A drawing that cannot be computed, with the validation rule it breaks.
/// </summary>
internal sealed class MalformedDrawing : Exception
{
    /// <summary>
    /// The detail becomes the exception message, and the broken rule travels separately in Rule.
    /// </summary>
    public MalformedDrawing(ValidationRule rule, string detail)
        : base(detail)
    {
        Rule = rule;
    }

    public ValidationRule Rule { get; }
}
