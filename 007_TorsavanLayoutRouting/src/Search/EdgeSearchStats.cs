namespace Torsavan.Layout.Routing.Search;

/// <summary>
/// Diagnostic counters gathered while one edge's candidates are
/// enumerated.  They never influence results and exist only to explain a
/// failure: a geometry viewer can show them, and the exhaustion report is
/// built from them.
/// </summary>
/// <remarks>
/// Every field is mutated only by its enumerator and read only after it
/// has finished, which the sequential staged search guarantees, so the
/// mutable state is owned exclusively within one stream and creates no
/// shared write access.  A field that can accumulate without bound is
/// <see cref="long"/>; incrementing past <see cref="long.MaxValue"/> fails
/// with a budget error rather than wrapping, because a wrapped diagnostic
/// would describe the wrong failure.
/// </remarks>
internal sealed class EdgeSearchStats
{
    /// <summary>Distinct (source port, target port) pairs walked.</summary>
    public int PortPairsConsidered { get; set; }

    /// <summary>Pairs where both ports were free.</summary>
    public int PortPairsWithFreePorts { get; set; }

    /// <summary>Pairs skipped because an equivalent pair was already walked.</summary>
    public int DuplicatePortPairs { get; set; }

    /// <summary>Complete route words built.</summary>
    public long RouteWords { get; set; }

    /// <summary>Single-segment words built.</summary>
    public long SingleSegmentWords { get; set; }

    /// <summary>Word prefixes rejected.</summary>
    public long PrefixRejections { get; set; }

    /// <summary>Word prefixes rejected by fixed geometry.</summary>
    public long PrefixRejectionsByFixed { get; set; }

    /// <summary>The greatest segment count any word or port pair was attempted at.</summary>
    public int SegmentCountReached { get; set; }

    /// <summary>Port pairs without a live prefix.</summary>
    public int DeadPortPairs { get; set; }

    /// <summary>
    /// The segment count at which the route domain was proven closed; zero
    /// while it remained open.
    /// </summary>
    public int DomainClosedAtSegmentCount { get; set; }

    /// <summary>Routes that passed every static route rule.</summary>
    public long RoutesStaticallyValid { get; set; }

    /// <summary>Single-segment routes that passed every static route rule.</summary>
    public long SingleSegmentRoutesValid { get; set; }

    /// <summary>Routes whose first violation concerned fixed geometry.</summary>
    public long RoutesBlockedOnlyByFixed { get; set; }

    /// <summary>Label placements handed to the label rules.</summary>
    public long LabelPlacementsTried { get; set; }

    /// <summary>Carriers on which no exactly centred label exists.</summary>
    public long LabelCarriersNotCentrable { get; set; }

    /// <summary>Placements valid after flow and label rules, before coupling.</summary>
    public long LabelPlacementsValid { get; set; }

    /// <summary>Label placements whose first violation concerned fixed geometry.</summary>
    public long LabelsBlockedOnlyByFixed { get; set; }

    /// <summary>Routes for which no label placement passed the rules.</summary>
    public long RoutesWithoutLabelRoom { get; set; }

    /// <summary>
    /// Routes retained as candidates.  Coupled scenes may still reject a
    /// delivered candidate, so this is not a solution count.
    /// </summary>
    public long RouteCandidates { get; set; }

    /// <summary>Delivered candidates carrying labels; the total is label instances.</summary>
    public long LabelCandidates { get; set; }

    /// <summary>The code of the first rejection seen; <c>null</c> when none was seen.</summary>
    public string? FirstRejectionCode { get; set; }
}
