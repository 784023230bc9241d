using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Evaluation;

/// <summary>
/// A10 — the one routine that turns a proposal into its leaf outcome
/// (:contract §M8EvaluatorDomainBoundary). It runs exactly what the
/// envelope declares — validator × size profile, the generator's own
/// <c>D</c>, the generator's own derived rules (NodeIcons — step P1-A1)
/// — and then compiles, both-axis solves, materializes, and validates.
/// Scoring is reached only on a <c>ValidationSucceeded</c> seam; a
/// validator that says yes and scoring that says no is an engine defect
/// (:contract §M8SearchSemantics).
/// </summary>
public static class ProposalEvaluator
{
    public static LeafOutcome EvaluateProposal(
        AdmittedContext context,
        ProposalEnvelope envelope,
        float departureLengthPt,
        long budget,
        System.Threading.CancellationToken cancellation)
        => EvaluateProposal(context, envelope, departureLengthPt,
            RuleRelaxations.None, budget, cancellation, out _);

    /// <summary>
    /// The proposal stage's evaluation with no rule relaxation, handing the
    /// seam out when a drawing exists.
    /// </summary>
    public static LeafOutcome EvaluateProposal(
        AdmittedContext context,
        ProposalEnvelope envelope,
        float departureLengthPt,
        long budget,
        System.Threading.CancellationToken cancellation,
        out ProposalSeam? seam)
        => EvaluateProposal(context, envelope, departureLengthPt,
            RuleRelaxations.None, budget, cancellation, out seam);

    /// <summary>
    /// The exposing overload: the proposal stage's evaluation, and — before
    /// validation is reached — the one durable seam the alternatives
    /// generator (:contract §M8FirstSolution) consumes. Leaf outcomes stay
    /// reason codes (:contract §M8EvaluationRefusalEnumeration); the seam
    /// rides out of band, handed only when a drawing exists.
    /// </summary>
    /// <param name="relaxations">the alternates stage's rule disposition
    /// (:contract §R7RuleRelaxation) — rides into the seam; NodeIcons stay
    /// enforced either way</param>
    public static LeafOutcome EvaluateProposal(
        AdmittedContext context,
        ProposalEnvelope envelope,
        float departureLengthPt,
        RuleRelaxations relaxations,
        long budget,
        System.Threading.CancellationToken cancellation,
        out ProposalSeam? seam)
    {
        ArgumentNullException.ThrowIfNull(relaxations);
        seam = null;
        var stageBudget = new StageBudget(budget, cancellation);
        try
        {
            stageBudget.Enter(StagePhase.Evaluation);
            // INV-04 — a stage allowance cannot go below zero (Optimizer
            // Plan §2.2): a negative budget is the generator's defect,
            // reported before anything runs and before a null-input check
            // could poll a negative allowance away.
            if (budget < 0)
                return Outcome(LeafKind.Interrupted, "NegativeBudget",
                    "the budget is negative; nothing was run");
            if (context is null || envelope is null)
                return Outcome(LeafKind.GeneratorDefect, "NullInput", "a null context or proposal");
            // The candidate is read only after the null check above, so a null envelope reaches
            // NullInput and never throws here.
            var candidate = envelope.Candidate;
            // The profile set is not subdivided by domain, so the envelope's
            // profile can name a domain no caller holds: compile that double-
            // admits DOMAIN_DIVERGENCE instead of ever validating — an
            // instrument behavior the alternates stage relies on being gone.
            if (ConventionProfiles.DomainOf(candidate.Profile) != context.Profile)
                return Outcome(LeafKind.GeneratorDefect, "DomainProfileMismatch",
                    "the proposal's profile does not run on the context's domain");
            // The generator's admission maximum is its OWN capability history
            // (:contract §ProductionAdmissionDecision) — of the proposal's
            // request, not of the engine that adapted it.
            var capability = candidate.Request.Capability;
            // INV-49 — an admission degeneracy was admitted with no
            // alternate: only the opening (root) proposal may carry it.
            var adapt = ContextAdapter.Adapt(context, candidate.Profile, capability,
                new StructuralAdmission(candidate.Request.OpenDegree, false), stageBudget);
            if (adapt.Refusal == AdaptRefusal.Interrupted)
                return Interrupted(null, "Adapter");
            if (adapt.Refusal is { } adaptRefusal)
                return Outcome(LeafKind.GeneratorDefect, "Adapter." + adaptRefusal, adapt.Detail);
            var adapted = adapt.Adapted!;
            // The generator's request must be the one this evaluator adapts
            // from the context — the same petiole pinning
            // SearchSession.ExecuteChild enforces on the session-issued path
            // (INV-10): a forged request at another petiole, another layout
            // choice, or another degree would otherwise compile and validate
            // as this context's proposal.
            if (!CandidateEvaluator.SameRequest(adapted.Request, candidate.Request, stageBudget))
                return Outcome(LeafKind.GeneratorDefect, "CandidateNotOfContext",
                    "the proposal's request is not the request adapted from this context");
            // Identity is compared ordinally, and the size maps are compared only once the
            // identity matches, so a mismatched context is refused without metering a size walk.
            if (!string.Equals(envelope.ContextIdentity, adapted.ContextIdentity, StringComparison.Ordinal)
                || !SameSizes(envelope.Sizes, adapted.Sizes, stageBudget))
                return Outcome(LeafKind.GeneratorDefect, "SizesNotOfContext",
                    "the proposal's size assignment is not the one adapted from this context");
            // The departure edge is the generator's own input (:contract
            // §R6BaseRadiusInput / §LD5BaseRadiusConstraint): the
            // evaluation's departure edge must be the generator's solved D.
            if (!float.IsFinite(departureLengthPt)
                || Dyadic.FromBinary32(departureLengthPt) != candidate.DepartureLength)
                return Outcome(LeafKind.GeneratorDefect, "DepartureMismatch",
                    "the proposal's D is not the D the evaluation was asked for");
            // Compilation reads the envelope, not the adapted request; the checks above are what
            // tie the envelope to this context before anything is compiled.
            var compile = GeometryCompiler.CompileProposal(envelope, stageBudget);
            if (compile.Refusal == CompileRefusal.Interrupted)
                return Interrupted(null, "Compilation");
            if (compile.Refusal is { } refusal)
                return Outcome(CandidateEvaluator.Classify(refusal),
                    "Compile." + refusal, compile.Detail);
            var compiled = compile.Compiled!;
            // X is solved before Y, and a failed X returns before Y runs, so a Y failure always
            // comes with a solved X.
            var solveX = CandidateSolver.SolveAxis(compiled, Axis.X, stageBudget);
            if (solveX.Solved is null)
                return CandidateEvaluator.SolveFailed(
                    solveX, compiled, Axis.X, Outcome, Interrupted, stageBudget);
            var solveY = CandidateSolver.SolveAxis(compiled, Axis.Y, stageBudget);
            if (solveY.Solved is null)
                return CandidateEvaluator.SolveFailed(
                    solveY, compiled, Axis.Y, Outcome, Interrupted, stageBudget);
            var materialize = Materializer.Materialize(
                compiled, solveX.Solved, solveY.Solved, envelope.Sizes, adapted.Facts, stageBudget);
            if (materialize.Refusal == MaterializeRefusal.Interrupted)
                return Interrupted(materialize.Stop, "Materialization");
            // Only an unschedulable materialization is a proper leaf failure; any other
            // materialize refusal is reported as an engine defect.
            if (materialize.Refusal == MaterializeRefusal.MaterializationFailed)
                return Outcome(LeafKind.MaterializationFailed,
                    "MaterializationFailed", materialize.Detail);
            if (materialize.Refusal is { } mRefusal)
                return Outcome(LeafKind.EngineDefect,
                    "Materialize." + mRefusal, materialize.Detail);
            var drawing = materialize.Drawing!;
            // This poll lets a stop land between materialization and validation; it throws
            // StopException, which is caught below and mapped by phase.
            stageBudget.Poll();
            // A08: the toggle set is exactly the envelope's checker — no
            // domain inference, no broadest-default rule. An identity outside
            // the frozen evidence set has no convention rule: a typed
            // reason, never an unnamed leaf.
            var convention = candidate.Profile switch
            {
                ConventionProfile.R7 => DrawingConvention.V45R7,
                ConventionProfile.R8 => DrawingConvention.V45R8,
                ConventionProfile.R9 => DrawingConvention.V45R9,
                _ => DrawingConvention.V45R4,
            };
            // The checker string is matched exactly and ordinally, so a version or a suffix it
            // does not list falls through to the default capability.
            var validation = envelope.Checker switch
            {
                "link-compact-lanes/1" => ValidationCapability.LinkCompactLanes,
                "link-compact-lanes/2" => ValidationCapability.LinkCompactLanes2,
                "link-compact-lanes/3" => ValidationCapability.LinkCompactLanes3,
                "link-compact-lanes/4" => ValidationCapability.LinkCompactLanes4,
                "link-compact-lanes/4+structural/1" => ValidationCapability.LinkCompactLanes4Structural,
                "natural-returns/1" => ValidationCapability.NaturalReturns,
                _ => ValidationCapability.FirstDomain,
            };
            // The pre-A afterlife: the accepted handoff's first drawing,
            // validated against A's context under the captured relaxations —
            // the Staging-P ruling (P1-A2) on advisory rule output.
            seam = new ProposalSeam(context, envelope, adapted, compiled, drawing,
                departureLengthPt, convention, validation, relaxations);
            // Validation gets whatever allowance is left after compile, solve and materialize, on
            // the same stage budget.
            return ValidateDrawing(seam, drawing, stageBudget.Remaining, stageBudget);
        }
        catch (StageBudget.StopException stop)
        {
            // A stop thrown from any phase reaches this handler, and the handler names the phase
            // it was thrown in.
            return Interrupted(stop.Stop, stop.Phase.ToString());
        }

        LeafOutcome Outcome(LeafKind kind, string name, string detail)
            => new LeafOutcome(kind, name, detail, stageBudget.Spent);

        // Budget exhaustion becomes Interrupted only when neither the stop nor the token reports
        // cancellation; if the token was cancelled, the leaf is Cancelled even when the budget ran
        // out first.
        LeafOutcome Interrupted(StageStop? stop, string where)
            => stop != StageStop.Cancelled && !cancellation.IsCancellationRequested
                ? Outcome(LeafKind.Interrupted, where, "budget exhausted")
                : Outcome(LeafKind.Cancelled, where, "cancelled");
    }

    /// <summary>
    /// Validate one materialized drawing against the seam's convention and
    /// validator, score the survivor (attaching the drawing), or map every
    /// validator failure to its own leaf. Shared by the staging evaluation
    /// above and the alternative router's per-alternative validation
    /// (:contract §M8FirstSolution) — the same two A08 negatives bind both.
    /// </summary>
    /// <param name="allowance">the ValidateGeometry call's remaining settle
    /// allowance (the validator charges its recorded steps into it)</param>
    internal static LeafOutcome ValidateDrawing(
        ProposalSeam seam, MaterializedDrawing drawing, long allowance, StageBudget budget)
    {
        var context = seam.Context;
        var validation = seam.Validation;
        // NODE_ICON_MODEL1 — the bounded icon streak rides the drawing the
        // Validator and its scorer both see (P1-A1)
        drawing = NodeIconLayout.Declare(drawing, context);
        var validated = AdomainValidator.Validate(
            context, drawing.GeometryJson, seam.DepartureLengthPt, seam.Convention, validation,
            seam.Relaxations, allowance, budget.Cancellation);
        // The validator meters its work on its own ledger (P1-A4):
        // fold spend and end in however it ended — settled or failed.
        budget.Absorb(validated.Validated?.Spent ?? validated.Failure.Spent);
        switch (validated.Failure?.Kind)
        {
            case null:
                break;
            case FailureKind.BudgetExhausted:
                // Validation ran out of allowance: the same floor the leaf's
                // downstream mapping assigns (:contract A10).
                return new LeafOutcome(LeafKind.Interrupted, "Validation",
                    "budget exhausted", budget.Spent);
            case FailureKind.Cancelled:
                return new LeafOutcome(LeafKind.Cancelled, "Validation",
                    "cancelled", budget.Spent);
            default:
                return new LeafOutcome(LeafKind.ValidationFailed,
                    "Validation." + validated.Failure.Kind, validated.Failure.ToString(),
                    budget.Spent)
                { ValidationFailure = validated.Failure, Materialized = drawing };
        }
        // INV-46 — a contour-policy seam stops at ValidationSucceeded until
        // contract C scores fresh contour metrics (contract
        // downstream-drawing-metrics): FailureCount 0, Admissible false.
        if (validation is ValidationCapability.LinkCompactLanes3
            or ValidationCapability.LinkCompactLanes4
            or ValidationCapability.LinkCompactLanes4Structural)
        {
            // Each contour-policy capability records which checker version validated it;
            // LinkCompactLanes3 takes the fallback note.
            string? note = validation switch
            {
                ValidationCapability.LinkCompactLanes4Structural =>
                    "validated under link-compact-lanes/4+structural/1; contract C not run",
                ValidationCapability.LinkCompactLanes4 =>
                    "validated under link-compact-lanes/4; contract C not run",
                _ => "validated under link-compact-lanes/3; contract C not run",
            };
            return new LeafOutcome(
                LeafKind.ValidationSucceeded, "Scored", note,
                budget.Spent)
            { Validated = validated.Validated, Materialized = drawing };
        }
        // The scoring charge is one step per node, lane, label and route plus one, then one per
        // route point. For example, 3 nodes, 1 lane, 2 labels and 2 routes of 4 and 5 points cost
        // 9 + 9 = 18.
        budget.Enter(StagePhase.Scoring);
        budget.Charge(drawing.Nodes.Length + drawing.Lanes.Length + drawing.Labels.Length
            + drawing.Routes.Length + 1);
        foreach (var route in drawing.Routes) budget.Charge(route.Points.Length);
        var checkedDrawing = DomainChecker.Check(context, drawing.GeometryJson);
        // The validator has already accepted this drawing, so a refusal from the domain check is
        // reported as an engine defect, not as a validation failure.
        if (!checkedDrawing.TryGetValue(out var checkedValue))
            return new LeafOutcome(LeafKind.EngineDefect, "ScoringDisagrees",
                "the validator accepted a drawing C's domain check refuses: " + checkedDrawing, budget.Spent);
        var scored = DrawingScorer.Score(context, checkedValue);
        if (!scored.TryGetValue(out var vector))
            return new LeafOutcome(LeafKind.EngineDefect, "ScoringDisagrees",
                "C refused a validated drawing: " + scored, budget.Spent);
        // C scoring's own charge lands after the scoring phase is entered,
        // on the same trail as the rest of scoring (INV-04 / P1-A4).
        budget.Charge(1);
        return new LeafOutcome(LeafKind.Scored, "Scored", "", budget.Spent)
        { Validated = validated.Validated, Vector = vector, Materialized = drawing };
    }

    /// <summary>The admitted-size comparison: the generator's sizes against
    /// the evaluator's own re-adaptation — every size pair met meters one
    /// step, every loose-scene key its length (INV-04).</summary>
    static bool SameSizes(AdmittedSizes a, AdmittedSizes b, StageBudget budget)
    {
        // Comparing counts first lets the walk below test only a's keys: equal counts plus every
        // key of a present in b means the two maps hold the same keys.
        if (a.Nodes.Count != b.Nodes.Count
            || a.Labels.Count != b.Labels.Count
            || a.HeaderThickness.Count != b.HeaderThickness.Count
            || a.HeaderMinimumCross.Count != b.HeaderMinimumCross.Count
            || a.Inner != b.Inner)
            return false;
        // The loose scenes must be both present or both absent; a key's length is charged only
        // when one is present.
        if ((a.Loose is null) != (b.Loose is null))
            return false;
        if (a.Loose is { } looseScene)
        {
            budget.Charge(looseScene.Key.Length);
            if (!string.Equals(looseScene.Key, b.Loose!.Key, StringComparison.Ordinal))
                return false;
        }
        if ((a.LooseTwo is null) != (b.LooseTwo is null))
            return false;
        if (a.LooseTwo is { } looseTwoScene)
        {
            budget.Charge(looseTwoScene.Key.Length);
            if (!string.Equals(looseTwoScene.Key, b.LooseTwo!.Key, StringComparison.Ordinal))
                return false;
        }
        // Each pair met costs one step before its comparison, so a mismatch charges only the pairs
        // visited so far.
        foreach (var (node, size) in a.Nodes)
        {
            budget.Step();
            if (!b.Nodes.TryGetValue(node, out var other) || other != size)
                return false;
        }
        foreach (var (edge, size) in a.Labels)
        {
            budget.Step();
            if (!b.Labels.TryGetValue(edge, out var other) || other != size)
                return false;
        }
        foreach (var (lane, thickness) in a.HeaderThickness)
        {
            budget.Step();
            if (!b.HeaderThickness.TryGetValue(lane, out var other) || other != thickness)
                return false;
        }
        foreach (var (lane, cross) in a.HeaderMinimumCross)
        {
            budget.Step();
            if (!b.HeaderMinimumCross.TryGetValue(lane, out var other) || other != cross)
                return false;
        }
        return true;
    }
}
