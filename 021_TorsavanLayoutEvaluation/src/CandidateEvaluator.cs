using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Evaluation;

/// <summary>Runs one candidate of an admitted context under a stage budget
/// (<see cref="Candidate.StageBudget"/>): the declared comparison policy, the pure
/// <see cref="Candidate.ContextAdapter.Adapt"/>, the checked
/// <see cref="Candidate.GeometryCompiler.Compile"/>, the exact candidate solve of both axes under
/// ONE shared budget, the checked <see cref="Candidate.Materializer.Materialize"/>, the exact
/// validation, then the domain check and <see cref="DrawingScorer.Score"/>. Every returned
/// outcome is closed (<see cref="LeafKind"/>) and carries the stage-unit <see cref="LeafOutcome.Spent"/>
/// this run actually charged. A budget negative at entry runs no stage (<c>NegativeBudget</c>); a
/// null context or candidate answers <c>NullInput</c>. A declared <c>departureLengthPt</c> that does
/// not match the candidate's departure length answers closed <c>DepartureMismatch</c>. The
/// <see cref="Seams"/> parameter of the overload that takes it is the internal test seam;
/// production runs <see cref="Seams.None"/>.</summary>
public static class CandidateEvaluator
{
    /// <summary>Runs ONE candidate at its declared departure length under the default
    /// <see cref="EvaluationOptions"/>.</summary>
    public static LeafOutcome EvaluateCandidate(
        AdmittedContext context, Candidate.Candidate candidate,
        float departureLengthPt, long budget, CancellationToken cancellation) =>
        Evaluate(context, candidate, departureLengthPt, budget, cancellation,
            CandidateEvaluator.Seams.None, EvaluationOptions.Default);

    /// <summary>Runs ONE candidate under the declared scoring
    /// <see cref="EvaluationOptions"/>. An undefined policy throws
    /// <see cref="EvaluationOptionsRefusedException"/> before any stage runs; ReadingForwardDagV2 refuses
    /// an eligibility proof made for another context or domain profile.</summary>
    public static LeafOutcome EvaluateCandidate(
        AdmittedContext context, Candidate.Candidate candidate,
        float departureLengthPt, long budget, CancellationToken cancellation,
        EvaluationOptions options) =>
        Evaluate(context, candidate, departureLengthPt, budget, cancellation,
            CandidateEvaluator.Seams.None, options);

    /// <summary>Runs ONE candidate under <paramref name="seams"/> with the default options;
    /// production runs <see cref="CandidateEvaluator.Seams.None"/>.</summary>
    internal static LeafOutcome Evaluate(
        AdmittedContext context, Candidate.Candidate candidate, float d, long budget,
        CancellationToken cancellation, Seams seams)
    {
        return Evaluate(context, candidate, d, budget, cancellation, seams, EvaluationOptions.Default);
    }

    internal static LeafOutcome Evaluate(
        AdmittedContext context, Candidate.Candidate candidate, float d, long budget,
        CancellationToken cancellation, Seams seams, EvaluationOptions options,
        (FoldPlan Plan, FoldEligibility Proof)? fold = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!ComparisonPolicies.IsDefined(options.Policy))
            throw new EvaluationOptionsRefusedException(EvaluationOptionsRefusal.UndefinedPolicy,
                ComparisonPolicies.NameOf(options.Policy) + " is not a defined comparison policy");
        // Every spend from here on goes through this one budget; OnBudget sees it before any stage
        // runs, so a seam can shrink or cancel it and each early return still reports b.Spent.
        var b = new StageBudget(budget, cancellation);
        seams.OnBudget?.Invoke(b);
        LeafOutcome Out(LeafKind k, string name, string detail) => new(k, name, detail, b.Spent);
        // A stop that is not flagged as Cancelled still counts as cancellation when the token has
        // fired, so a budget stop racing a cancel always reports Cancelled.
        LeafOutcome StageStopped(StageStop? stop, string @where) =>
            stop == StageStop.Cancelled || cancellation.IsCancellationRequested
                ? Out(LeafKind.Cancelled, @where, "cancelled")
                : Out(LeafKind.Interrupted, @where, "budget exhausted");
        try
        {
            // Entering the phase comes before the negative-budget check, so the NegativeBudget
            // outcome is built from a live budget that has run no stage.
            b.Enter(StagePhase.Evaluation);
            if (budget < 0)
                return Out(LeafKind.Interrupted, "NegativeBudget", $"the budget {budget} is negative; nothing was run");
            if (context is null || candidate is null)
                return Out(LeafKind.GeneratorDefect, "NullInput", "a null context or candidate");
            // The domain profile is derived from the candidate's convention profile; a candidate
            // whose domain differs from the one the context was admitted under stops here, before
            // the policy, adapter or solver spends anything.
            var evalProfile = ConventionProfiles.DomainOf(candidate.Profile);
            if (evalProfile != context.Profile)
                return Out(LeafKind.Incompatible, "DomainProfileMismatch",
                    $"the candidate's {candidate.Profile} runs on {DomainProfiles.NameOf(evalProfile)}, " +
                    $"but the context was admitted under {DomainProfiles.NameOf(context.Profile)}");
            // the comparison policy is consumed once, before any adapter, solver, materializer,
            // validator or scorer effect. ReadingForwardDagV2 needs an eligibility proof for this context.
            FirstDomainEligibility? verifier = null;
            if (options.Policy == ComparisonPolicy.ReadingForwardDagV2)
            {
                var eligibility = options.Eligibility;
                if (eligibility is not null)
                {
                    verifier = eligibility;
                    // A supplied proof is kept as the verifier before it is checked against this
                    // context object and profile; the checks return early, so a proof that fails
                    // either one never reaches the scorer.
                    if (!eligibility.Binds(context))
                        return new LeafOutcome(LeafKind.UnsupportedPolicyDomain,
                            "UnsupportedPolicyDomain." + PolicyDomainCause.ForeignEligibilityProof,
                            "the eligibility proof was made for context " + eligibility.ContextIdentity +
                                ", not for this context object", b.Spent)
                        { Cause = PolicyDomainCause.ForeignEligibilityProof };
                    if (eligibility.Profile != evalProfile)
                        return new LeafOutcome(LeafKind.UnsupportedPolicyDomain,
                            "UnsupportedPolicyDomain." + PolicyDomainCause.DomainProfileMismatch,
                            "the eligibility proof was made under " + DomainProfiles.NameOf(eligibility.Profile) +
                                ", not " + DomainProfiles.NameOf(evalProfile), b.Spent)
                        { Cause = PolicyDomainCause.DomainProfileMismatch };
                }
                else
                {
                    // With no proof supplied, the check runs on what remains of this run's budget;
                    // its spending is absorbed right after, whatever the outcome, so Spent
                    // includes units used before a refusal.
                    var checked_ = FirstDomainEligibilityCheck.Check(
                        context, evalProfile, b.Remaining, cancellation);
                    b.Absorb(checked_.Spent);
                    switch (checked_.Kind)
                    {
                        case EligibilityKind.Eligible:
                            verifier = checked_.Proof;
                            break;
                        case EligibilityKind.Refused:
                            return new LeafOutcome(LeafKind.UnsupportedPolicyDomain,
                                "UnsupportedPolicyDomain." + checked_.Cause, checked_.Detail, b.Spent)
                                { Cause = checked_.Cause };
                        case EligibilityKind.Cancelled:
                            return Out(LeafKind.Cancelled, "Eligibility", "cancelled");
                        case EligibilityKind.BudgetExhausted:
                            return Out(LeafKind.Interrupted, "Eligibility", "budget exhausted");
                        default:
                            return Out(LeafKind.GeneratorDefect, "Eligibility." + checked_.Kind, checked_.Detail);
                    }
                }
            }
            // the pure adapter.
            var adapted = ContextAdapter.Adapt(context, candidate.Profile, b);
            if (adapted.Refusal == AdaptRefusal.Interrupted)
                return StageStopped(null, "Adapter");
            if (adapted.Refusal is { } badMap)
                return Out(LeafKind.GeneratorDefect, "Adapter." + badMap, adapted.Detail);
            var request = adapted.Adapted!.Request;
            // The candidate must carry the very request adapted from this context, compared item
            // by item at one step each; a candidate built from another context is a generator
            // defect, not an input mismatch.
            if (!SameRequest(request, candidate.Request, b))
                return Out(LeafKind.GeneratorDefect, "CandidateNotOfContext",
                    "the candidate's request is not the request adapted from this context");
            // a MISMATCH between the declared length and the candidate's own departure length is
            // an input defect (Incompatible), never a hidden rewrite.
            if (!float.IsFinite(d) || Dyadic.FromBinary32(d) != candidate.DepartureLength)
                return Out(LeafKind.Incompatible, "DepartureMismatch",
                    "the candidate carries D = " + candidate.DepartureLength.ToFractionString() +
                    ", the evaluation was asked for " + d.ToString("R", CultureInfo.InvariantCulture));
            var c = fold is { } folded
                ? GeometryCompiler.CompileFolded(adapted.Adapted.Sizes, candidate, folded.Plan, seams.Controls, b)
                : GeometryCompiler.Compile(adapted.Adapted.Sizes, candidate, seams.Controls, b);
            if (c.Refusal == CompileRefusal.Interrupted)
                return StageStopped(null, "Compilation");
            if (c.Refusal is { } badC)
                return Out(Classify(badC), "Compile." + badC, c.Detail);
            var compiled = c.Compiled!;
            // both axes are solved against the same shared StageBudget instance, x first.
            var sx = CandidateSolver.SolveAxis(compiled, Axis.X, b, seams.Limits);
            if (sx.Solved is null)
                return SolveFailed(sx, compiled, Axis.X, Out, StageStopped, b);
            var sy = CandidateSolver.SolveAxis(compiled, Axis.Y, b, seams.Limits);
            if (sy.Solved is null)
                return SolveFailed(sy, compiled, Axis.Y, Out, StageStopped, b);
            // the exchanged-axes test seam yields a wrongly-sized drawing for the validator to reject.
            var located = seams.ExchangeAxes
                ? Materializer.Materialize(compiled, sy.Solved, sx.Solved, adapted.Adapted.Sizes,
                    adapted.Adapted.Facts, b)
                : Materializer.Materialize(compiled, sx.Solved, sy.Solved, adapted.Adapted.Sizes,
                    adapted.Adapted.Facts, b);
            if (located.Refusal == MaterializeRefusal.Interrupted)
                return StageStopped(located.Stop, "Materialization");
            if (located.Refusal == MaterializeRefusal.MaterializationFailed)
                return Out(LeafKind.MaterializationFailed, "MaterializationFailed", located.Detail);
            if (located.Refusal is { } badL)
                return Out(LeafKind.EngineDefect, "Materialize." + badL, located.Detail);
            // node-icon presentation declared over the materialized drawing.
            var geometric = NodeIconLayout.Declare(located.Drawing!, context);
            // Icon declaration is not charged per item, so a poll here gives a cancel or an
            // exhausted budget its chance to stop the run before validation.
            b.Poll();
            var json = seams.EditGeometry is null
                ? geometric.GeometryJson
                : seams.EditGeometry(geometric.GeometryJson);
            // the exact validation: the evaluation's OWN context, the drawing's own JSON text, the
            // declared token as the expected length; the validator's own spending is absorbed.
            var convention = candidate.Profile switch
            {
                ConventionProfile.R7 => DrawingConvention.V45R7,
                ConventionProfile.R8 => DrawingConvention.V45R8,
                ConventionProfile.R9 => DrawingConvention.V45R9,
                _ => default(DrawingConvention)
            };
            // The declared d is passed as the expected length rather than the candidate's; the two
            // are already known to be equal at this point.
            var result = AdomainValidator.Validate(
                context, json, d, convention, b.Remaining, cancellation);
            // Exactly one of Validated or Failure is set, and either way the validator's own
            // spending is folded into this run's budget.
            b.Absorb(result.Validated?.Spent ?? result.Failure!.Spent);
            var failure = result.Failure;
            if (failure is not null)
                return failure.Kind switch
                {
                    FailureKind.BudgetExhausted => Out(LeafKind.Interrupted, "Validation", "budget exhausted"),
                    FailureKind.Cancelled => Out(LeafKind.Cancelled, "Validation", "cancelled"),
                    FailureKind.NegativeBudget => Out(LeafKind.EngineDefect, "Validation.NegativeBudget", failure.ToString()),
                    _ => new LeafOutcome(LeafKind.ValidationFailed, "Validation." + failure.Kind, failure.ToString(), b.Spent)
                    {
                        ValidationFailure = failure,
                        // the drawing the failing validation was checked against.
                        Materialized = geometric
                    }
                };
            // the scoring charge: one step per drawn node, lane, label and route plus one, and one
            // per route point, charged before the domain check and the scoring pass.
            b.Enter(StagePhase.Scoring);
            // Worked example: 3 nodes, 1 lane, 2 labels and 2 routes give 3+1+2+2+1 = 9 steps,
            // then one step per route point; the sum is checked so an overflow throws instead of
            // wrapping.
            var nDrawn = checked(geometric.Nodes.Length + geometric.Lanes.Length +
                geometric.Labels.Length + geometric.Routes.Length + 1L);
            b.Charge(nDrawn);
            foreach (var r in geometric.Routes) b.Charge(r.Points.Length);
            // This re-checks the unedited GeometryJson, not json, which may come from
            // EditGeometry; a refusal after validation has passed means the two checks disagree,
            // so it is an engine defect.
            var checkedD = DomainChecker.Check(context, geometric.GeometryJson);
            if (!checkedD.TryGetValue(out var drawing))
                return Out(LeafKind.EngineDefect, "ScoringDisagrees",
                    "the validator accepted a drawing C's domain check refuses: " + checkedD);
            // A folded run is bound to its plan's bands and scored under the fold policy instead.
            if (fold is not null)
                return FoldEvaluator.ScoreFolded(context, drawing, fold.Value, result.Validated, geometric, b, seams);
            var scored = DrawingScorer.Score(context, drawing, options.Policy, verifier);
            if (!scored.TryGetValue(out var vector))
                return Out(LeafKind.EngineDefect, "ScoringDisagrees",
                    "C refused a validated drawing: " + scored);
            // the explicit post-scoring interruption window: a cancel or shrink after the
            // drawing's own units are spent.
            seams.AfterScoring?.Invoke();
            b.Charge(1);
            return new LeafOutcome(LeafKind.Scored, "Scored", "", b.Spent)
            {
                Validated = result.Validated,
                Vector = vector,
                Materialized = geometric
            };
        }
        catch (StageBudget.StopException stop)
        {
            // Any stage that throws a stop is reported under its phase name, with Spent as charged
            // up to the throw.
            return StageStopped(stop.Stop, stop.Phase.ToString());
        }
    }

    /// <summary>Maps a failed axis solve onto the closed leaf taxonomy: a stage stop is an
    /// interruption or cancellation; a certificate mismatch is an engine defect; a rejected system
    /// is <see cref="LeafKind.Rejected"/> with its witness; a kernel engine defect is an engine
    /// defect; a kernel refusal, an exceeded domain or capacity, or an unbounded variable is
    /// <see cref="LeafKind.BRefused"/>; anything else is a generator defect.</summary>
    internal static LeafOutcome SolveFailed(
        SolveOutcome o, CompiledCandidate compiled, Axis axis, Func<LeafKind, string, string, LeafOutcome> @out,
        Func<StageStop?, string, LeafOutcome> stop, StageBudget b)
    {
        // Solver stops keep their own Stop value, so a cancel reported by the solver is not
        // relabelled as exhaustion.
        if (o.Refusal == SolveRefusal.Interrupted) return stop(o.Stop, "Solve." + axis);
        if (o.Refusal == SolveRefusal.CertificateMismatch)
            return @out(LeafKind.EngineDefect, "Solve.CertificateMismatch", o.Detail);
        // Rejection is the only kernel result that carries a witness; every other failing kernel
        // result maps to a flat outcome without one.
        return o.Kernel switch
        {
            Rejected r => WithWitness(@out(LeafKind.Rejected, "Rejected." + axis, string.Join(", ", r.WitnessConstraintIds)),
                compiled, axis, r, b),
            EngineDefect e => @out(LeafKind.EngineDefect, "B.EngineDefect", e.Phase + " " + e.Detail),
            Refused x => @out(LeafKind.BRefused, "B.Refused." + x.Reason, x.Detail),
            KernelDomainExceeded de => @out(LeafKind.BRefused, "B.DomainExceeded." + de.Limit, de.Detail),
            KernelCapacityExceeded ce => @out(LeafKind.BRefused, "B.CapacityExceeded." + ce.Kind,
                ce.Requested + " requested, " + ce.Maximum + " allowed"),
            UnboundedVariable u => @out(LeafKind.BRefused, "B.UnboundedVariable", u.Variable + " " + u.Direction),
            _ => @out(LeafKind.GeneratorDefect, "Solve." + o.Refusal, o.Detail)
        };
    }

    /// <summary>Freezes a rejected system's witness (charged per copy): the constraint ids and the
    /// matching provenance read off the compiled axis.</summary>
    private static LeafOutcome WithWitness(
        LeafOutcome o, CompiledCandidate compiled, Axis axis, Rejected r, StageBudget b)
    {
        var system = compiled.Axis(axis);
        // one step per witness constraint.
        var n = r.WitnessConstraintIds.Count;
        // Both builders are sized to the witness count up front, and each id adds one step
        // together with its provenance, so ids and provenance line up index for index.
        var ids = InputSized.Builder<string>(b, n, "Evaluation.witness.ids");
        var prov = InputSized.Builder<Provenance>(b, n, "Evaluation.witness.provenance");
        for (var i = 0; i < n; i++)
        {
            b.Step();
            var id = r.WitnessConstraintIds[i];
            InputSized.Append(ids, id);
            InputSized.Append(prov, system.ProvenanceOf(id));
        }
        // The outcome is rebuilt so Spent includes the witness steps charged above, not the
        // smaller amount recorded when the original outcome was made.
        return new LeafOutcome(o.Kind, o.Name, o.Detail, b.Spent)
        {
            RejectedAxis = axis,
            WitnessConstraintIds = InputSized.Freeze(ids),
            WitnessProvenance = InputSized.Freeze(prov)
        };
    }

    /// <summary>The compile refusals onto the closed leaf taxonomy: the listed refusals are
    /// incompatible carriage; every other refusal is a generator defect.</summary>
    internal static LeafKind Classify(CompileRefusal r) => r switch
    {
        CompileRefusal.DomainExceeded or
            CompileRefusal.UnsupportedDepartureLength => LeafKind.Incompatible,
        _ => LeafKind.GeneratorDefect
    };

    /// <summary>Borrowed request equality: the candidate's request must be the request adapted
    /// from the context — same map direction, open degree, and index-for-index equal nodes, lanes
    /// and edges, each compared item charged one step.</summary>
    internal static bool SameRequest(Candidate.DomainRequest a, Candidate.DomainRequest c, StageBudget b)
    {
        // Counts and scalar fields are compared first at no cost; a difference in shape refuses
        // without charging any steps.
        if (a.Map.Direction != c.Map.Direction ||
            a.Nodes.Length != c.Nodes.Length || a.Lanes.Length != c.Lanes.Length ||
            a.Edges.Length != c.Edges.Length || a.OpenDegree != c.OpenDegree) return false;
        // The loop stops at the first differing node, so a mismatch costs only the steps taken up
        // to that item.
        for (var i = 0; i < a.Nodes.Length; i++)
        {
            b.Step();
            if (a.Nodes[i] != c.Nodes[i]) return false;
        }
        for (var i = 0; i < a.Lanes.Length; i++)
        {
            b.Step();
            if (a.Lanes[i] != c.Lanes[i]) return false;
        }
        for (var i = 0; i < a.Edges.Length; i++)
        {
            b.Step();
            if (a.Edges[i] != c.Edges[i]) return false;
        }
        return true;
    }
    /// <summary>The evaluation-only test seams. None is the identity set.</summary>
    internal sealed record Seams(
        IReadOnlyList<ControlRestriction>? Controls,
        KernelLimits? Limits,
        bool ExchangeAxes,
        Func<string, string>? EditGeometry,
        Action<StageBudget>? OnBudget = null,
        Action? AfterScoring = null)
    {
        /// <summary>
        /// The two trailing seams default to null, so None leaves controls, limits, geometry and
        /// the budget untouched and invokes no callbacks.
        /// </summary>
        public static Seams None { get; } = new(null, null, false, null);
    }
}
