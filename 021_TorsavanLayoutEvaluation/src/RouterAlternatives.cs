using System.Security.Cryptography;
using Torsavan.Layout.Routing;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Evaluation;
/// <summary>
/// The unchanged-forbidden-extension alternative router
/// (:contract §M8FirstSolution) as the alternatives stage drives it
/// (:contract §M8AlternativeEnumeration). One instance serves one accepted
/// handoff's first drawing; the stage opens it lazily and calls Next once per
/// wanted alternative. Enumeration order is the router's own ranking —
/// solvability, SegmentCount ascending, placement index. Every graph edge
/// lens and the self lens's return height ride forbidden as the handoff
/// seam's geometric extremes (:contract §AF3RouterPolicy).
/// </summary>
public sealed class RouterAlternatives
{
    private readonly ProposalSeam _seam;
    private readonly RouterMeter _meter;
    private RoutingProblem? _problem;
    private RoutingSession? _session;
    private RouterStep? _terminal;

    private RouterAlternatives(ProposalSeam seam, RouterMeter meter)
    {
        _seam = seam;
        _meter = meter;
    }

    /// <summary>
    /// A new, not-yet-started alternative router for one seam. The stage
    /// calls <see cref="Next"/> once per wanted alternative; every 'no' is
    /// terminal for the handoff, and the seam carries no router state
    /// forward (:contract §M8FirstSolution, §M8AlternativeEnumeration).
    /// </summary>
    public static RouterAlternatives Open(ProposalSeam seam, RouterMeter meter)
    {
        ArgumentNullException.ThrowIfNull(seam);
        ArgumentNullException.ThrowIfNull(meter);
        return new RouterAlternatives(seam, meter);
    }

    public ProposalSeam Seam => _seam;
    /// <summary>The handed problem's identity (<c>null</c> until the
    /// problem step has run) — the documented stage input the enumeration
    /// record persists (:contract §M8AlternativeEnumeration).</summary>
    public string? ProblemIdentity => _problem?.Identity;
    /// <summary>Alternatives emitted by the router so far.</summary>
    public int Emitted { get; private set; }
    /// <summary>Emitted alternatives that survived whole validation as
    /// finalists (ValidationSucceeded — never contour-policy).</summary>
    public int WholeValid { get; private set; }
    /// <summary>Emitted alternatives rejected by the validator.</summary>
    public int Rejected { get; private set; }
    /// <summary>The stop this router ended with (<c>null</c> while still
    /// open).</summary>
    public RouterStep? Terminal => _terminal;

    /// <summary>
    /// Test seam (ordinary internal state, never scratch): when set, the
    /// search session advance is this function over the live session —
    /// one synthetic faulted / overflowing / invalid output for the
    /// evaluation's own probes (P1-R1-5), without a real search being able
    /// to fail. Production never sets it.
    /// </summary>
    internal Func<RoutingSession, (bool, RoutingSolution?, RoutingStop?)>? TryNextSeam { get; set; }

    /// <summary>
    /// The next alternative, under the handed allowance bounded by the
    /// cancellation token — the prepared ceiling may lower it
    /// (:contract §SearchBudget).
    /// </summary>
    public RouterStep Next(long allowance, System.Threading.CancellationToken cancellation)
    {
        var terminal = _terminal;
        // Once the router has ended, every later call replays its verdict through Again and does
        // no new work.
        if (terminal is not null) return terminal.Again();
        var budget = new StageBudget(allowance, cancellation);
        // The meter is checked before the try block; a refusal here never reaches the finally, so
        // EndStep is not called for it.
        if (!_meter.BeginStep(budget))
            return End(new RouterStep(RouterStepKind.MeterDefect, budget.Spent, false)
            {
                Defect = _meter.Defect,
            });
        try
        {
            // The problem and session are built lazily on the first call; building the problem can
            // end the router as ineligible before any search starts.
            if (_problem is null)
            {
                var built = RouterProblemBuilder.Build(_seam, _meter);
                if (built.Stopped) return End(MeterEnd(budget, false));
                if (built.Problem is null)
                    return End(new RouterStep(RouterStepKind.Ineligible, budget.Spent, false)
                    {
                        Gate = built.Gate,
                        Detail = built.Detail,
                    });
                _problem = built.Problem;
                _session = new OrthogonalRouter().Start(_problem, _meter);
            }
            bool found;
            RoutingSolution? solution;
            RoutingStop? stop;
            try
            {
                var seam = TryNextSeam;
                if (seam is not null)
                    (found, solution, stop) = seam(_session!);
                else
                    found = _session!.TryNext(out solution, out stop);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return End(new RouterStep(RouterStepKind.Faulted, budget.Spent, false)
                {
                    Detail = ex.GetType().FullName + ": " + ex.Message,
                });
            }
            if (!found || solution is null) return End(Stopped(stop, budget));
            // Emitted is counted before judging, so a solution that is later refused as a defect
            // is still counted as emitted.
            Emitted++;
            // Outputs in the typed field order: its guards first, then the
            // merge's typed stops outranking its own invariants
            // (:contract §OutputChecks).
            return Judge(solution, budget, cancellation);
        }
        finally
        {
            _meter.EndStep();
        }
    }

    private RouterStep Judge(
        RoutingSolution solution,
        StageBudget budget,
        System.Threading.CancellationToken cancellation)
    {
        var problem = _problem!;
        var outputs = RouterOutputChecks.Check(problem, solution, _meter);
        if (outputs.Stopped) return End(MeterEnd(budget, true));
        if (!outputs.Passed)
            return End(new RouterStep(RouterStepKind.OutputDefect, budget.Spent, true)
            {
                Fault = outputs.Fault,
                Detail = outputs.Detail,
            });
        var drawing = RouterOutputChecks.Merge(_seam, problem, solution, _meter, out var merge);
        if (merge.Stopped) return End(MeterEnd(budget, true));
        if (drawing is null)
            return End(new RouterStep(RouterStepKind.MergeDefect, budget.Spent, true)
            {
                Fault = merge.Fault,
                Detail = merge.Detail,
            });
        var callee = _meter.Callee();
        // Validation runs on its own sub-budget, sized from the meter's callee allowance; its
        // spend goes back to the meter through Absorb.
        var sub = new StageBudget(callee.Allowance, cancellation);
        LeafOutcome leaf;
        try
        {
            leaf = ProposalEvaluator.ValidateDrawing(_seam, drawing, callee.Allowance, sub);
        }
        catch (StageBudget.StopException stop)
        {
            leaf = new LeafOutcome(
                stop.Stop == StageStop.Cancelled ? LeafKind.Cancelled : LeafKind.Interrupted,
                "Validation", "", sub.Spent);
        }
        var callEnd = leaf.Kind switch
        {
            LeafKind.Interrupted => RouterCalleeEnd.BudgetExhausted,
            LeafKind.Cancelled => RouterCalleeEnd.Cancelled,
            _ => RouterCalleeEnd.Completed,
        };
        if (!_meter.Absorb(callee, sub.Spent, callEnd)) return End(MeterEnd(budget, true));
        var provenance = new RouterProvenance(
            problem.Identity,
            solution.AlternativeIdentity,
            solution.SearchSpaceIdentity,
            Emitted,
            solution.Metrics.Segments,
            solution.Metrics.Bends,
            solution.Metrics.TotalLength);
        // Only a Scored leaf counts as whole-valid; a contour-policy ValidationSucceeded leaf
        // falls through to ValidatorDefect below.
        if (leaf.Kind == LeafKind.Scored)
        {
            WholeValid++;
            return new RouterStep(RouterStepKind.Alternative, budget.Spent, true)
            {
                Leaf = leaf,
                Provenance = provenance,
            };
        }
        if (leaf.Kind == LeafKind.ValidationFailed)
        {
            Rejected++;
            // A rejection is not terminal, so later calls to Next keep enumerating.
            return new RouterStep(RouterStepKind.Rejected, budget.Spent, true)
            {
                Leaf = leaf,
                Provenance = provenance,
                Detail = leaf.Name,
            };
        }
        return End(new RouterStep(RouterStepKind.ValidatorDefect, budget.Spent, true)
        {
            Leaf = leaf,
            Provenance = provenance,
            Detail = leaf.Name,
        });
    }

    private RouterStep Stopped(RoutingStop? stop, StageBudget budget)
    {
        // A search that reports no result and gives no stop reason is treated as faulted.
        if (stop is null) return new RouterStep(RouterStepKind.Faulted, budget.Spent, false);
        return stop.Kind switch
        {
            RoutingStopKind.Exhausted => new RouterStep(RouterStepKind.Exhausted, budget.Spent, false)
            {
                Detail = stop.Reason,
            },
            RoutingStopKind.InvalidProblem => new RouterStep(RouterStepKind.InvalidProblem, budget.Spent, false)
            {
                Detail = stop.Reason,
            },
            _ => _meter.Defect == RouterMeterDefect.None && _meter.Cause == RouterMeterCause.None
                ? new RouterStep(RouterStepKind.Overflow, budget.Spent, false)
                {
                    Detail = stop.Reason,
                }
                : MeterEnd(budget, false),
        };
    }

    private RouterStep MeterEnd(StageBudget budget, bool emitted)
    {
        if (_meter.Defect == RouterMeterDefect.None)
            return new RouterStep(RouterStepKind.Stopped, budget.Spent, emitted)
            {
                Cause = _meter.Cause,
            };
        return new RouterStep(RouterStepKind.MeterDefect, budget.Spent, emitted)
        {
            Defect = _meter.Defect,
            Cause = _meter.Cause,
        };
    }

    /// <summary>Terminal for this router: the verdict is returned and every
    /// later Next answers it (:contract §M8AlternativeEnumeration). The
    /// session is released — its frames are transient budgeted working
    /// representation, not durable state.</summary>
    private RouterStep End(RouterStep step)
    {
        _terminal = step;
        // Dropping the session releases its frames; after this only the stored terminal step is
        // ever answered.
        _session = null;
        return step;
    }
}
