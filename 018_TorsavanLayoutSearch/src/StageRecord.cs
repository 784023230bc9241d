using System.Collections.Immutable;

namespace Torsavan.Layout.Search;

/// <summary>What one stage of the search did: its departure and quota, the mode it ran in over
/// how large an offered space, how it ended, its leaf counts and its spending.</summary>
public sealed class StageRecord
{
    public required float DepartureLength { get; init; }
    public long? Quota { get; init; }
    public required SearchMode Mode { get; init; }
    public required long OfferedSize { get; init; }
    public required bool OfferedSizeExact { get; init; }
    public required StageEnd End { get; init; }
    public required SearchCounts Counts { get; init; }
    /// <summary>Work spent before the stage started.</summary>
    public required long SpentBefore { get; init; }
    /// <summary>Work the stage spent.</summary>
    public required long Spent { get; init; }
    /// <summary>Where the first incumbent released the unspent reserve, if it did.</summary>
    public long? ReserveReleasedAt { get; init; }
    public ImmutableArray<(string Kind, long Count)> FallbackKinds { get; init; } = ImmutableArray<(string, long)>.Empty;
}
