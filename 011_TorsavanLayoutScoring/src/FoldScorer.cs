using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>The band structure the fold rests on: the pure accounting.</summary>
/// <remarks>
/// Carries the all-edge backward travel of the scored drawing, the transition edges
/// in ordinal order, the summed route length of those transitions, the number of
/// bands they skip, and the plan scorer's own global-frame R1 and R3.
/// </remarks>
public sealed record FoldReading(Dyadic BackwardTravel, ImmutableArray<EdgeId> Transitions,
    Dyadic TransitionLength, int SkippedBands, int GlobalR1, int GlobalR3)
{
    /// <summary>The number of transition edges.</summary>
    public int TransitionCount => Transitions.Length;

    /// <summary>A one-line rendering.</summary>
    public override string ToString() =>
        $"backward travel {BackwardTravel.ToFractionString()}, transitions {TransitionCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} "
        + $"({string.Join(",", Transitions.Select(t => t.Value))}), transition length {TransitionLength.ToFractionString()}, "
        + $"skipped bands {SkippedBands.ToString(System.Globalization.CultureInfo.InvariantCulture)}, global-frame R1 {GlobalR1.ToString(System.Globalization.CultureInfo.InvariantCulture)}, "
        + $"global-frame R3 {GlobalR3.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
}

/// <summary>
/// The outcome of scoring under <c>reading-forward-dag-fold-v1-provisional</c>:
/// either the score vector and its fold reading, or a refusal.
/// </summary>
/// <param name="Vector">The score vector, or <see langword="null"/> when refused.</param>
/// <param name="Reading">The reading of the vector under the fold policy, or <see langword="null"/> when refused.</param>
/// <param name="Refusal">Why no fold score exists; <see langword="null"/> when one does.</param>
/// <param name="Detail">Human-readable detail for a refusal; empty when accepted.</param>
public sealed record FoldScoreOutcome(ScoreVector? Vector, FoldReading? Reading, FoldScoreRefusal? Refusal, string Detail)
{
    /// <summary><see langword="true"/> iff a fold score exists.</summary>
    public bool IsAccepted => Vector is not null;

    /// <summary>A one-line rendering.</summary>
    public override string ToString() => IsAccepted
        ? $"accepted {Vector}; {Reading}"
        : $"{Refusal}: {Detail}";
}

/// <summary>
/// Scoring under <c>reading-forward-dag-fold-v1-provisional</c>. Composes the plan
/// scorer's terms unchanged and recomputes R1, R2 and R3 for the fold, leaving the
/// transition edges out of them.
/// </summary>
/// <remarks>
/// <para>The drawing, proof and binding are checked in that order, each against its
/// own reason; the proof's profile must equal the context's.</para>
/// </remarks>
public static class FoldScorer
{
    /// <summary>The fold policy's name.</summary>
    public const string PolicyName = "reading-forward-dag-fold-v1-provisional";

    /// <summary>The policy stamp a fold score rests under.</summary>
    public const string PolicyId = "c1-fresh-first-domain/1; reading-forward-dag-fold-v1-provisional";

    /// <summary>
    /// Score a drawing under the fold policy, from its validated geometry, the
    /// request's context (<see cref="AdmittedContext.FoldComparison"/>), the
    /// eligibility proof and the band binding. A refusal leaves no partial fold score.
    /// </summary>
    public static FoldScoreOutcome Score(AdmittedContext context, DomainCheckedDrawing drawing, FoldEligibility proof, FoldBinding binding)
    {
        // Every refusal carries null vector and reading, so IsAccepted is false and no partial
        // score escapes.
        static FoldScoreOutcome No(FoldScoreRefusal refusal, string detail) => new(null, null, refusal, detail);

        // Null and identity first, before anything is read.
        if (context == null || drawing == null) return No(FoldScoreRefusal.NullInput, "a null context or drawing");
        // Reference identity is required, not equal content: a drawing checked under an equal but
        // separate context is refused.
        if (!ReferenceEquals(drawing.Context, context))
            return No(FoldScoreRefusal.ForeignDomainCheck,
                "the drawing was domain-checked in another context object");

        // The proof next, each check against its own reason.
        if (proof is null)
            return No(FoldScoreRefusal.NoEligibilityProof,
                $"{PolicyName} needs a fold eligibility proof bound to this request and plan; none was given");
        // Binds decides the proof's tie to this context. The detail message names the proof's
        // context identity to help trace where it came from.
        if (!proof.Binds(context))
            return No(FoldScoreRefusal.ForeignEligibilityProof,
                $"the fold eligibility proof was made for context {proof.Context.Identity}, not for this context object");
        // The proof must share the context's domain profile even when it binds the context, since
        // the checks run in order and each has its own refusal.
        if (proof.Profile != context.Profile)
            return No(FoldScoreRefusal.DomainProfileMismatch,
                $"the proof was made under {DomainProfiles.NameOf(proof.Profile)}, the context was admitted under {DomainProfiles.NameOf(context.Profile)}");
        if (binding is null) return No(FoldScoreRefusal.NoBinding, "no validated band binding was given");
        if (!ReferenceEquals(binding.Context, context))
            return No(FoldScoreRefusal.ForeignBinding, "the band binding was made for another context object");

        // The binding must name the proof's plan and the drawing's geometry.
        if (!string.Equals(binding.Plan.Identity, proof.PlanIdentity, StringComparison.Ordinal))
            return No(FoldScoreRefusal.FoldPlanMismatch,
                $"the binding's plan ({binding.Plan}) is not the proof's plan ({proof.Plan})");
        // Ordinal comparison of the geometry hash ties the bands to exactly this drawing. Any
        // change in geometry invalidates the binding.
        if (!string.Equals(binding.GeometryHash, drawing.GeometryHash, StringComparison.Ordinal))
            return No(FoldScoreRefusal.BindingDrawingMismatch,
                $"the binding was made for drawing {binding.GeometryHash}, not {drawing.GeometryHash}");

        // Score the terms with the plan scorer, unchanged.
        var terms = DrawingScorer.ScorePlan(context.Request, drawing.Plan, context.FoldComparison(),
                                            context.Provenance, drawing.Profile);
        // A refusal by the plan scorer is passed through with its own rendering as detail, and no
        // fold terms are computed.
        if (!terms.TryGetValue(out var vector))
            return No(FoldScoreRefusal.ScoringRefused, terms.ToString());

        // Partitions from the request and the bands: a transition edge is left out of
        // R1 and R3. Read from the model, not from the route report.
        var plan = binding.Plan;
        var exact = new Exact();
        var structure = RequestStructure.Of(context.Request);
        // A set makes membership tests constant-time and tolerates a transition listed twice.
        var transitions = new HashSet<EdgeId>(binding.Transitions, EdgeId.Ordinal);
        // Reversed = the fold's sources and sinks.
        static bool Reversed(FoldBands b, NodeId n) => b.IsReversed(b.Bands[n]);
        var nodes = drawing.Plan.Nodes;
        // The outgoing reading-axis travel of one edge: position comparison for the ordinary
        // orientation, the negated comparison for a reversed band.
        Dyadic ReadingAxisTravel(NodeId node, Dyadic fromY, Dyadic toY)
            => Reversed(plan, node) ? exact.Sub(toY, fromY) : exact.Sub(fromY, toY);
        // A travel must exceed a quarter of a unit to count. Travel of exactly a quarter is
        // tolerated.
        var t = Exact.Quarter;

        // R1: intercomponent edges that travel backwards along the reading axis by more than a quarter.
        var r1Edges = structure.InterComponentEdges
            .Where(e => !transitions.Contains(e.Id)
                     && ReadingAxisTravel(e.From, nodes[e.From].CentreY, nodes[e.To].CentreY) > t)
            .Select(e => e.Id).ToList();
        // An entry pair counts toward R2 only when both nodes sit in the same band. Pairs split
        // across bands are governed by the fold, not by reading-axis order.
        var r2Pairs = structure.EntryPairs
            .Where(p => plan.Bands[p.Item1] == plan.Bands[p.Item2]
                     && ReadingAxisTravel(p.Item1, nodes[p.Item1].CentreY, nodes[p.Item2].CentreY) > t)
            .ToList();
        // ToDictionary throws on duplicate route ids, so the plan must carry each edge at most
        // once.
        var plannedRoutes = drawing.Plan.Routes.ToDictionary(r => r.Id, r => r, EdgeId.Ordinal);
        var r3Ends = new List<TerminalEnd>();
        foreach (var edge in structure.InterComponentEdges)
        {
            if (transitions.Contains(edge.Id)) continue;
            // The indexer throws if an intercomponent edge has no planned route. Points must hold
            // at least two entries for the exit and approach steps.
            var points = plannedRoutes[edge.Id].Points;
            var reversed = Reversed(plan, edge.From) ? -1 : 1;
            // Multiplying the vertical step by -1 under a reversed band makes "negative" always
            // mean "against the reading direction", so one test at lines 145 and 146 serves both
            // orientations. The band is taken from the edge's source node, and the same factor is
            // applied to both ends.
            var exitStep = Geometry.Direction(points[0], points[1]).Item2 * reversed;
            var approachStep = Geometry.Direction(points[^2], points[^1]).Item2 * reversed;
            if (exitStep < 0) r3Ends.Add(new TerminalEnd(edge.Id, "exit"));
            if (approachStep < 0) r3Ends.Add(new TerminalEnd(edge.Id, "approach"));
        }

        // This sums the per-route lengths of the transition edges only. The reading reports it as
        // the transition length, while the all-edge backward travel comes from the plan scorer's
        // diagnostics.
        var backwardTravel = Dyadic.Zero;
        foreach (var route in vector.Diagnostics.PerRoute)
            if (transitions.Contains(route.Edge)) backwardTravel = exact.Add(backwardTravel, route.Length);
        var skipped = 0;
        foreach (var e in context.Request.Edges.Values)
            if (transitions.Contains(e.Id)) skipped += Math.Max(0, plan.Bands[e.To] - plan.Bands[e.From] - 1);
        // Every exact sum and difference above goes through the same Exact instance, so one check
        // here covers the travel comparisons, the length sum and the R1/R2 filters together.
        if (exact.Failed) return No(FoldScoreRefusal.ScoringRefused, "an exact sum left the Dyadic domain");

        // R1, R2 and R3 are recomputed into a fresh diagnostics record; the plan scorer's
        // global-frame R1 and R3 ride along in the reading.
        var source = vector.Diagnostics;
        var diagnostics = new ScoreDiagnostics
        {
            EitherAxisUnaligned = source.EitherAxisUnaligned,
            EitherAxisPairs = source.EitherAxisPairs,
            AllEdgeBackwardTravel = source.AllEdgeBackwardTravel,
            PerRoute = source.PerRoute,
            Extent = source.Extent,
            R1Edges = r1Edges.ToImmutableArray(),
            R2Pairs = r2Pairs.ToImmutableArray(),
            R3Ends = r3Ends.ToImmutableArray(),
            R4Pairs = source.R4Pairs,
            RawOffsets = source.RawOffsets,
            Components = source.Components,
            EntryPairs = source.EntryPairs,
            SameLanePairs = source.SameLanePairs,
            CrossingEvents = source.CrossingEvents,
            Touches = source.Touches,
            Overlaps = source.Overlaps,
            Fonts = source.Fonts,
        };
        // Only R1, R2 and R3 are replaced with the fold counts. Every other term and the canonical
        // geometry are carried over from the plan scorer, so SameTerms against it differs only
        // there.
        var reported = new ScoreVector(vector.Context, vector.Provenance, vector.Validation,
                                       vector.Crossings, r1Edges.Count, r2Pairs.Count, r3Ends.Count,
                                       vector.R4, vector.RawBends, vector.ActualLength,
                                       vector.CanonicalGeometry, diagnostics);
        // Sorting ordinally gives the reading and its rendering a stable order whatever order the
        // binding holds. The plan scorer's own R1 and R3 are kept so both frames can be compared.
        var reading = new FoldReading(source.AllEdgeBackwardTravel,
            binding.Transitions.OrderBy(x => x, EdgeId.Ordinal).ToImmutableArray(),
            backwardTravel, skipped, vector.R1, vector.R3);
        return new FoldScoreOutcome(reported, reading, null, "");
    }

    /// <summary>
    /// Termwise equality of two score vectors: every term, canonical geometry included.
    /// Throws on a null vector.
    /// </summary>
    public static bool SameTerms(ScoreVector a, ScoreVector b)
    {
        // Unlike Score, which returns refusals, this throws on null.
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        return a.Crossings == b.Crossings && a.AuthoredFontLoss == b.AuthoredFontLoss
            && a.R1 == b.R1 && a.R2 == b.R2 && a.R3 == b.R3 && a.R4 == b.R4
            && a.RawBends == b.RawBends && a.ActualLength == b.ActualLength
            && a.ChargedGrowth == b.ChargedGrowth && a.Joins == b.Joins
            && CanonicalAtom.CompareSequences(a.CanonicalGeometry, b.CanonicalGeometry) == 0;
    }
}

/// <summary>
/// A band binding: the bands, sub-columns and transition edges fixed for one drawing
/// in one context.
/// </summary>
public sealed class FoldBinding
{
    /// <summary>
    /// This is internal so that bindings are built only inside this assembly. The constructor
    /// stores its arguments without checking them.
    /// </summary>
    internal FoldBinding(AdmittedContext context, FoldBands plan, string geometryHash,
        ImmutableArray<FoldSubColumn> subColumns, ImmutableArray<EdgeId> transitions)
    {
        Context = context;
        Plan = plan;
        GeometryHash = geometryHash;
        SubColumns = subColumns;
        Transitions = transitions;
    }

    /// <summary>The context this binding was made for. Identity only.</summary>
    public AdmittedContext Context { get; }

    /// <summary>The plan fixing the bands.</summary>
    public FoldBands Plan { get; }

    /// <summary>The drawing the bands were made for.</summary>
    public string GeometryHash { get; }

    /// <summary>The sub-columns in force.</summary>
    public ImmutableArray<FoldSubColumn> SubColumns { get; }

    /// <summary>The edges the plan declares transitions.</summary>
    public ImmutableArray<EdgeId> Transitions { get; }
}
