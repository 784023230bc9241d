/*
 * Holds mutable memo state: string-keyed solve entries and interruption counts, both matched by
 * exact ordinal comparison, a work bank, a switch and counters for probes, and probe tables
 * grouped per adapted request.
 */
using System;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Torsavan.Layout.Candidate;

public sealed class SideSolveMemo
{
    /// <summary>
    /// Solution may be null; Outcome, Detail and Note are strings carried alongside it.
    /// </summary>
    internal sealed record Entry(
        Dictionary<(NodeId Node, EdgeId Edge), Side>? Solution,
        string Outcome,
        string Detail,
        string Note);

    internal Dictionary<string, Entry> Entries { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, long> Interrupted { get; } = new(StringComparer.Ordinal);
    internal long InterruptedReads { get; set; }

    public WorkBank Bank { get; init; } = new();
    public bool ProbesOff { get; init; }
    public long ProbeSkips { get; internal set; }
    public long ProbeBanked { get; internal set; }

    // The outer key compares the adapted input record by reference identity.
    internal Dictionary<AdaptedRequest, Dictionary<StructuralProducer.ProbeKey, StructuralProducer.ProbeEntry>> Probes { get; }
        = new(ReferenceEqualityComparer.Instance);
}
