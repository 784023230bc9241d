using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Search;

/// <summary>
/// One gap: the rows or columns between a pair of blocks, with the entries that pass through it.
/// </summary>
internal sealed record GapSpec(
    string Name,
    Axis TrackAxis,
    ImmutableArray<ImmutableArray<SegmentRef>> Entries)
{
    /// <summary>
    /// Null when the gap has no band assigned.
    /// </summary>
    public int? Band { get; init; }
}
