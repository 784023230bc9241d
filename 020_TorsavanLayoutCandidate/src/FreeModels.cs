/*
 * Immutable records of a free pass's result: the rule it followed, its runs of members, and the
 * partition choices it made.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Candidate;

public sealed record FreeRun(
    string Id,
    string Direction,
    ImmutableArray<string> Members
);

/// <summary>The rule a free pass followed, with its runs.</summary>
public sealed record FreeRecord(
    string Rule,
    ImmutableArray<FreeRun> Runs
)
{
    /// <summary>
    /// Starts as Empty, not default, so enumerating it works when no initializer sets it.
    /// </summary>
    public ImmutableArray<MultiwayPartitionChoice> Partitions { get; init; } =
        ImmutableArray<MultiwayPartitionChoice>.Empty;

    public ImmutableArray<IncomingPartitionChoice> Incoming { get; init; } =
        ImmutableArray<IncomingPartitionChoice>.Empty;
}
