using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>A structural candidate proposal and its provenance.</summary>
public sealed class StructuralProposal
{
    /// <summary>
    /// The candidate point this proposal was built from; required, so every proposal is created
    /// with one.
    /// </summary>
    public required ProposalSlot Slot { get; init; }
    /// <summary>The acceptance envelope for this slot.</summary>
    public ProposalEnvelope? Envelope { get; init; }
    /// <summary>The outcome of the slot's build; null reads as built.</summary>
    public string? Outcome { get; init; }
    /// <summary>Whether the slot built the same graph as an earlier slot.</summary>
    public bool Duplicate { get; init; }
    /// <summary>Whether the slot was refused in its own arrangement rather than built.</summary>
    public bool RefusedInArrangement { get; init; }
    /// <summary>Where the placement's span arithmetic exceeded its bound; null when the bound held.</summary>
    public long? SpanBoundExceededAt { get; set; }
    /// <summary>Whether the placing leg ordered the arrangement's seats.</summary>
    public bool OrderingShaped { get; internal set; }

    /// <summary>The arrangement seats the placing leg took.</summary>
    public ImmutableArray<int> OrderingTaken { get; internal set; } = ImmutableArray<int>.Empty;
    /// <summary>Whether the placing pass moved this slot's edges' translations to the zero bound.</summary>
    public bool TranslationClamped { get; init; }
    /// <summary>How many placement alternatives this proposal stands for.</summary>
    public int PlaceAlternatives { get; init; }
    /// <summary>Whether the slot counts among baseline candidates.</summary>
    public bool Counted { get; init; }
    /// <summary>The conflict met before the return pass, if any.</summary>
    public string? ConflictBeforeReturns { get; init; }
    /// <summary>The edge held at each node side by the return pass.</summary>
    public IReadOnlyDictionary<(NodeId, Side), EdgeId>? HeldAtReturns { get; internal set; }
    /// <summary>How many arrivals were merged.</summary>
    public int MergedArrivals { get; internal set; }
    /// <summary>How many return joins were made.</summary>
    public int ReturnJoins { get; internal set; }
    /// <summary>How many shared stretches were made.</summary>
    public int SharedStretches { get; internal set; }
    /// <summary>How many spines were offset.</summary>
    public int OffsetSpines { get; internal set; }
    /// <summary>How many sideways tails were made.</summary>
    public int SidewaysTails { get; internal set; }
    /// <summary>The edges the return pre-pass had no margin to move.</summary>
    public ImmutableArray<EdgeId> AroundReturns { get; internal set; } = ImmutableArray<EdgeId>.Empty;
    /// <summary>What the return pre-pass reports; empty on a slot without a return pass.</summary>
    public ImmutableSortedDictionary<string, string> Diagnostics { get; init; } = ImmutableSortedDictionary<string, string>.Empty;
    /// <summary>How many sink-row alternatives the row alignment pass retained.</summary>
    public int SinkRowAlternatives { get; init; }
    /// <summary>Which regions were seen.</summary>
    public IReadOnlyList<bool>? RegionSeen { get; init; }
    /// <summary>Further detail on the outcome; empty when there is none.</summary>
    public string Detail { get; init; } = "";
    /// <summary>
    /// Internal to the assembly and left out of ToString; defaults to an empty list so readers need
    /// no null check.
    /// </summary>
    internal IReadOnlyList<ClearanceRow> GeneratedRows { get; init; } = Array.Empty<ClearanceRow>();
    /// <summary>The domains of the sink rows.</summary>
    public ImmutableArray<int> SinkRowDomains { get; init; } = ImmutableArray<int>.Empty;
    /// <summary>The region role held; -1 when none.</summary>
    public int RegionRoleHeld { get; init; } = -1;

    /// <inheritdoc />
    public override string ToString()
        => Slot?.ToString() + ": " + (Duplicate ? "duplicate" : Outcome ?? "built")
        + (Detail.Length > 0 ? " (" + Detail + ")" : "");
}
