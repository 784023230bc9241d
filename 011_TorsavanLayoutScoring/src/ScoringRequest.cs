using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The Intent-side request to score a Layout (spec/Scoring.tex §2.1). It may also be taken
/// as the <see cref="LanePart"/> of an existing request.
/// </summary>
/// <param name="Map">The target Frame (§2.13 — a request is always for a named Frame).</param>
/// <param name="Nodes">The target nodes, including any <see cref="RequestNode.Loose"/>.</param>
/// <param name="Edges">The edges.</param>
/// <param name="Lanes">The lanes, by name.</param>
/// <param name="Pins">The pins, keyed by node.</param>
/// <param name="HasPinTransitions">Whether the request declares pin transitions.</param>
/// <param name="Obstacles">The proper obstacles.</param>
/// <param name="IntentCanvas">The admitted intent.canvas VALUES (un-absorbed), or absent.</param>
/// <param name="FloorPt">The floor-pt in the Frame's unit, or absent (§4.3.2.1).</param>
/// <param name="Canvas">The admitted canvas options (floor-pt in the session unit).</param>
/// <param name="Options">The admitted request options.</param>
/// <param name="References">The slot's two self-evaluating references, or absent.</param>
internal sealed record ScoringRequest(
    FrameMap Map,
    IReadOnlyDictionary<NodeId, RequestNode> Nodes,
    IReadOnlyDictionary<EdgeId, RequestEdge> Edges,
    IReadOnlyDictionary<LaneId, RequestLane> Lanes,
    IReadOnlyDictionary<NodeId, RequestPin> Pins,
    bool HasPinTransitions,
    IReadOnlyDictionary<ObstacleId, RequestObstacle> Obstacles,
    AdmittedCanvas? IntentCanvas,
    Dyadic? FloorPt,
    AdmittedCanvas Canvas,
    AdmittedOptions Options,
    AdmittedReferences? References)
{
    /// <summary>
    /// The GENERATING reading of the exploration order — the named version that produces
    /// the <see cref="Ordering"/> edges (R14). A cross-version request comparison is
    /// unsound. [Torsavan.16] §2.6
    /// </summary>
    public string OrderingReading { get; init; }

    /// <summary>
    /// The admitted ordering (§2.5.7), already expanded to the sources and targets the
    /// scorer reads — a DERIVED view, letting the score reverse from one direction of the
    /// equivalence (R15). Empty when absent.
    /// </summary>
    public ImmutableArray<OrderingEntry> Ordering { get; init; } = [];

    /// <summary>The §10.2 supporting record for this request. [Torsavan.16] §2.6</summary>
    public RunProvenance Provenance { get; } = new(
        Options?.BudgetUnits, Options?.Seed, Options?.ExplorationOrderVersion,
        Options?.EngineVersion, Options?.FontSource);

    /// <summary>The comparison context of this request under the given conventions.</summary>
    public ComparisonContext ContextUnder(RequestConventions conventions) =>
        new(RequestIdentity.Of(this, "c1-fresh-first-domain/1; reading-forward-v1-provisional", ScoreVector.ScorePolicy, conventions),
            "c1-fresh-first-domain/1; reading-forward-v1-provisional", ScoreVector.ScorePolicy, conventions);

    /// <summary>
    /// This request without its loose nodes, and without the edges and ordering entries
    /// that touch them.
    /// </summary>
    public ScoringRequest LanePart()
    {
        // A node counts as loose exactly when its Loose value is non-null; the ordinal comparer
        // keeps key matching the same as the lookups below.
        Dictionary<NodeId, RequestNode> nodes = Nodes
            .Where(kv => kv.Value.Loose is null)
            .ToDictionary(kv => kv.Key, kv => kv.Value, NodeId.Ordinal);
        // An edge is kept only when both ends are non-loose nodes. An edge whose end is absent
        // from Nodes altogether is dropped too, not only one touching a loose node.
        Dictionary<EdgeId, RequestEdge> edges = Edges
            .Where(kv => nodes.ContainsKey(kv.Value.From) && nodes.ContainsKey(kv.Value.To))
            .ToDictionary(kv => kv.Key, kv => kv.Value, EdgeId.Ordinal);
        // An entry survives only when both its target and its anchor remain, so an entry naming a
        // loose node on either side is dropped. An empty ordering is returned as is, skipping the
        // filter.
        ImmutableArray<OrderingEntry> ordering = Ordering.IsEmpty
            ? Ordering
            : ImmutableCollectionsMarshal.AsImmutableArray(
                Ordering.Where(o => nodes.ContainsKey(o.Target) && nodes.ContainsKey(o.Anchor)).ToArray());
        // With-expression copies every other member unchanged, including Provenance,
        // OrderingReading, Pins, Lanes and Obstacles; pins and lanes of dropped loose nodes stay
        // in the reduced request.
        return this with { Nodes = nodes.AsReadOnly(), Edges = edges.AsReadOnly(), Ordering = ordering };
    }
}
