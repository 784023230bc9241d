using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Evaluation;

/// <summary>Runs one candidate folded by a <see cref="FoldPlan"/>: the
/// <see cref="CandidateEvaluator"/> run with the folded compile
/// (<see cref="GeometryCompiler.CompileFolded"/>), and in place of the plan scorer the fold binding
/// (<see cref="FoldBindingCheck.Check"/>, on the per-lane, per-band sub-columns read off the drawing)
/// and <see cref="FoldScorer.Score"/> under the plan's fold eligibility proof. A scored leaf carries
/// the binding and the fold reading as its <see cref="LeafOutcome.Fold"/>.</summary>
public static class FoldEvaluator
{
    /// <summary>The scoring side's bands of a fold plan: every node's band, the band count, the
    /// reading order, and serpentine when the plan's form is.</summary>
    public static FoldBands BandsOf(FoldPlan plan) =>
        new(plan.Bands, plan.BandCount, plan.Form == FoldForm.Serpentine, plan.BandOrder);

    /// <summary>Runs ONE candidate folded by <paramref name="plan"/> at its declared departure length
    /// under the default <see cref="EvaluationOptions"/>; <paramref name="proof"/> is the plan's fold
    /// eligibility for this context, refused at scoring (<see cref="LeafKind.UnsupportedPolicyDomain"/>)
    /// when it is missing, foreign or of another domain profile.</summary>
    public static LeafOutcome EvaluateFolded(
        AdmittedContext context, Candidate.Candidate candidate, FoldPlan plan, FoldEligibility proof,
        float departureLengthPt, long budget, CancellationToken cancellation) =>
        CandidateEvaluator.Evaluate(context, candidate, departureLengthPt, budget, cancellation,
            CandidateEvaluator.Seams.None, EvaluationOptions.Default, (plan, proof));

    /// <summary>The scoring step of a folded run, after validation and the domain check: binds the
    /// drawing to the plan's bands and scores it under the fold policy. A drawing that validated but
    /// does not bind, or that the fold scorer refuses for anything but its proof, is an engine
    /// defect.</summary>
    internal static LeafOutcome ScoreFolded(
        AdmittedContext context, DomainCheckedDrawing drawing, (FoldPlan Plan, FoldEligibility Proof) fold,
        ValidatedDrawing? validated, MaterializedDrawing geometric, StageBudget b,
        CandidateEvaluator.Seams seams)
    {
        var bands = BandsOf(fold.Plan);
        var columns = SubColumnsOf(context, drawing, bands);
        // One step per sub-column read off the drawing.
        b.Charge(columns.Length);
        var bound = FoldBindingCheck.Check(context, drawing, bands, columns);
        if (bound.Binding is null)
            return new LeafOutcome(LeafKind.EngineDefect, "FoldBinding." + bound.Refusal,
                "the validator accepted a folded drawing that does not bind to its plan: " + bound.Detail, b.Spent);
        var scored = FoldScorer.Score(context, drawing, fold.Proof, bound.Binding);
        var cause = scored.Refusal switch
        {
            FoldScoreRefusal.NoEligibilityProof => PolicyDomainCause.NoEligibilityProof,
            FoldScoreRefusal.ForeignEligibilityProof => PolicyDomainCause.ForeignEligibilityProof,
            FoldScoreRefusal.DomainProfileMismatch => PolicyDomainCause.DomainProfileMismatch,
            _ => PolicyDomainCause.None
        };
        if (cause != PolicyDomainCause.None)
            return new LeafOutcome(LeafKind.UnsupportedPolicyDomain, "UnsupportedPolicyDomain." + cause,
                scored.Detail, b.Spent) { Cause = cause };
        if (!scored.IsAccepted)
            return new LeafOutcome(LeafKind.EngineDefect, "ScoringDisagrees",
                "the fold scorer refused a validated drawing: " + scored, b.Spent);
        seams.AfterScoring?.Invoke();
        b.Charge(1);
        return new LeafOutcome(LeafKind.Scored, "Scored", "", b.Spent)
        {
            Validated = validated,
            Vector = scored.Vector,
            Materialized = geometric,
            Fold = new FoldEvidence(bound.Binding, scored.Reading!)
        };
    }

    /// <summary>The drawing's sub-columns: for each lane (or the inner rectangle outside lanes), the
    /// bands in reading order from the lane's left edge, each ending the inset after the rightmost
    /// block of its band in that lane (where it starts, when the band has none there), the next
    /// starting the channel later, and the last ending at the lane's right edge: each band is cut
    /// as early as its blocks allow, leaving the later bands the most room.</summary>
    internal static ImmutableArray<FoldSubColumn> SubColumnsOf(
        AdmittedContext context, DomainCheckedDrawing drawing, FoldBands bands)
    {
        // The binding's own spacing: inside lanes an inset of 8 and touching bands, outside lanes
        // no inset and a channel of 16.
        var laned = context.Request.Lanes.Count > 0;
        var inset = laned ? Convention.NodeToLane : Dyadic.Zero;
        var channel = laned ? Dyadic.Zero : Convention.InLayerGap;
        var columns = ImmutableArray.CreateBuilder<FoldSubColumn>();
        foreach (var span in FoldBindingCheck.OneBandColumns(drawing))
        {
            var lo = span.Lo;
            for (var p = 0; p < bands.BandOrder.Length; p++)
            {
                var band = bands.BandOrder[p];
                var hi = span.Hi;
                if (p + 1 < bands.BandOrder.Length)
                {
                    hi = lo;
                    foreach (var node in drawing.Plan.Nodes.Values)
                        if (bands.Bands[node.Id] == band && FoldBindingCheck.LaneKey(context.Request.Nodes[node.Id].Lane)
                                == FoldBindingCheck.LaneKey(span.Lane))
                            hi = Max(hi, Add(node.Box.MaxX, inset));
                }
                columns.Add(new FoldSubColumn(span.Lane, band, lo, hi));
                lo = Add(hi, channel);
            }
        }
        return columns.ToImmutable();
    }

    private static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;

    private static Dyadic Add(Dyadic a, Dyadic b) =>
        Dyadic.TryAdd(a, b, out var sum) ? sum : throw new InvalidOperationException("an exact sum left the Dyadic domain");
}
