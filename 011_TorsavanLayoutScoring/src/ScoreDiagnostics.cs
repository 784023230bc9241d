using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The diagnostic byproducts of scoring, materialized in the solution's sorted node and edge order
/// (the same order <see cref="ScoreVector.ToString"/> and <c>scorevector/1</c> use). A diagnostic, not
/// a score key: total, no gating of its own; any disagreement with an independent recomputation by the
/// conformance item's frozen shape is a failure of the item.
/// </summary>
public sealed class ScoreDiagnostics
{
    /// <summary>The count of crossing events for which either heavy-axis test reported a non-heavy axis the documented way.</summary>
    public required int EitherAxisUnaligned { get; init; }

    /// <summary>The pairs of those crossing events, ordered.</summary>
    public required ImmutableArray<(NodeId, NodeId)> EitherAxisPairs { get; init; }

    /// <summary>The total path-forward length shed summed over all edges, in points.</summary>
    public required Dyadic AllEdgeBackwardTravel { get; init; }

    /// <summary>The per-edge route classification summands, in the solution's sorted edge order.</summary>
    public required ImmutableArray<RouteDiagnostic> PerRoute { get; init; }

    /// <summary>The claim-1 v2 content extent.</summary>
    public required ContentExtent Extent { get; init; }

    /// <summary>The claim-1 eligible edges, in sorted order.</summary>
    public required ImmutableArray<EdgeId> R1Edges { get; init; }

    /// <summary>The lifted claim-1 v2 R2 pairs, lower node first, ordered.</summary>
    public required ImmutableArray<(NodeId, NodeId)> R2Pairs { get; init; }

    /// <summary>The claim-1 v2 R3 ends, ordered.</summary>
    public required ImmutableArray<TerminalEnd> R3Ends { get; init; }

    /// <summary>The components that contributed at least one R4 pair, ordered (empty but recorded for an acyclic solution; <c>aggregate-region-cycle/1</c> declares it).</summary>
    public required ImmutableArray<ImmutableArray<NodeId>> Components { get; init; }

    /// <summary>The claim-1 v2 R4 entry sinks, the earliest form of each, ordered; provisional, the left-open lane-entry-sinks question.</summary>
    public required ImmutableArray<(NodeId, NodeId)> R4Pairs { get; init; }

    /// <summary>The raw offset of every R4 pair where at least one form is an entry off its immediate predecessor's path, ordered.</summary>
    public required ImmutableArray<PairOffset> RawOffsets { get; init; }

    /// <summary>The ordered pairs that induce at least one missing entry.</summary>
    public required ImmutableArray<(NodeId, NodeId)> EntryPairs { get; init; }

    /// <summary>The ordered pairs that are same-lane seated.</summary>
    public required ImmutableArray<(NodeId, NodeId)> SameLanePairs { get; init; }

    /// <summary>The corrected classification of the adjacent-root-averaged crossing events, one entry per event, in event order.</summary>
    public required ImmutableArray<CrossingEvent> CrossingEvents { get; init; }

    /// <summary>Events where either heavy axis test requires touch (infinite tangency).</summary>
    public required ImmutableArray<CrossingEvent> Touches { get; init; }

    /// <summary>Events where either heavy axis test requires overlap (positive-length common section).</summary>
    public required ImmutableArray<CrossingEvent> Overlaps { get; init; }

    /// <summary>One record per truth-table glyph run, ordered by (Node, Run); provenance, total, charges no owner (`score-diagnostics/2`, audit item M).</summary>
    public required ImmutableArray<FontRecord> Fonts { get; init; }
}
