/*
 * Runs one layout search synchronously. It first requires that the convention's domain match the
 * profile the context was admitted under. It then runs a fold eligibility check and a context
 * adaptation. Next it tries a stage at departure length 14 under a sub-quota and, only if that
 * yields no incumbent and ends neither by cancellation nor by total-budget end, a stage at length
 * 8. One SearchMeter is shared by every step, and each step's spending is absorbed before the next
 * reads what is available. Every returned result is built by the local Finish from the stages,
 * runs and word counts gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>The search algorithm as one synchronous run on admitted context and a fold plan. It does not accept <c>Lmax</c> or <c>K</c> — they are derived from the fold plan and the options.</summary>
public static class FoldLayout {
    /// <summary>
    /// Reported as WordCounts when neither stage run prepared a space that carried word counts.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>
    /// Forwards to the internal overload with no afterCharge hook.
    /// </summary>
    public static FoldLayoutResult Run(AdmittedContext context, FoldPlan plan, long budget,
                                            CancellationToken cancellation, SearchOptions options) =>
        Run(context, plan, budget, cancellation, options, afterCharge: null);

    /// <summary>
    /// afterCharge becomes the meter's AfterCharge hook. A refused options value or a domain
    /// mismatch throws before any budget is spent.
    /// </summary>
    internal static FoldLayoutResult Run(AdmittedContext context, FoldPlan plan, long budget,
                                              CancellationToken cancellation, SearchOptions options,
                                              Action<long>? afterCharge) {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(options);
        if (SearchOptions.Check(options) is { } refused)
            throw new SearchOptionsRefusedException(refused, $"the search options hold an undefined value: {options.Provenance}");

        var clock = Stopwatch.StartNew();
        // The one meter for the run: the eligibility check, the adaptation and both stage runs all
        // charge against it.
        var m = new SearchMeter(budget, cancellation) { AfterCharge = afterCharge };
        var stages = new List<StageRecord>();
        // The same dictionary instance, keyed ordinally, is handed to both stage runs.
        var evaluated = new Dictionary<string, Evaluated>(StringComparer.Ordinal);
        var runs = new List<StageRun>();
        var bands = FoldEvaluator.BandsOf(plan);
        string? words = null;

        // The domain is checked here, before anything else; a context admitted under a different
        // domain is refused with that cause.
        var domain = ConventionProfiles.DomainOf(options.Convention);
        if (domain != context.Profile)
            throw new DomainProfileMismatchException(
                $"the search runs {options.Convention} on {DomainProfiles.NameOf(domain)}, but the context was admitted under {DomainProfiles.NameOf(context.Profile)}");

        // The fold eligibility check spends from the search budget before Stage 1; what the check
        // cost is read from its return value.
        var fold = FoldEligibilityCheck.Check(context, domain, bands, m.Available, cancellation);
        // The check does not charge the meter itself, so its spending is added here before the
        // adaptation reads m.Available.
        m.Absorb(fold.Spent);
        // Arm order matters: because the guarded arm precedes "Refused", a refused check that
        // carries a PlanRefusal returns NoValidDrawing with the outcome attached instead of
        // throwing.
        if (fold.Proof is null)
            return fold.Kind switch {
                "Cancelled"       => Finish(SearchStatus.Cancelled, null, null, null, null),
                "BudgetExhausted" => Finish(SearchStatus.NoValidDrawing, NoValidReason.BudgetEnded, null, null, null),
                _ when fold.PlanRefusal is not null
                    => Finish(SearchStatus.NoValidDrawing, null, null, null, refusedPlan: fold),
                "Refused"          => throw new UnsupportedPolicyDomainException(fold.Cause!, fold.Detail!),
                _                  => throw new InvalidOperationException($"the fold eligibility check ended {fold}"),
            };

        var proof = fold.Proof;
        AdaptedRequest adapted;
        try {
            // A separate StageBudget capped at what the meter still has; its Spent is absorbed
            // only when Adapt returns.
            var adaptBudget = new StageBudget(m.Available, cancellation);
            var outcome = ContextAdapter.Adapt(context, options.Convention, adaptBudget);
            m.Absorb(adaptBudget.Spent);
            if (outcome.Refusal == AdaptRefusal.Interrupted)
                throw new SearchStopException(m.StopKind);
            if (outcome.Refusal is { } refusal)
                throw new ArgumentException($"the admitted context is outside the first domain: {refusal} {outcome.Detail}", nameof(context));
            adapted = outcome.Adapted!;
        } catch (SearchStopException stop) {
            return stop.Kind == MeterStop.Cancelled
                ? Finish(SearchStatus.Cancelled, null, null, null, null)
                : Finish(SearchStatus.NoValidDrawing, NoValidReason.BudgetEnded, null, null, null);
        }

        // The preferred departure runs under a per-stage sub-quota. The quota is a sub-limit on
        // the whole budget, so a quota end falls through to the next stage while a total-budget end
        // ends the attempt.
        long quota = (long)(m.Total * (decimal)options.QuotaPercent / 100m);
        m.Limit = Math.Min(m.Total, m.Spent + quota);
        var primary = new StageRun(context, adapted, 14f, Convention.DepartureDefault, options, m, evaluated, quota,
            isFirstStage: true, eligibility: null, plan, proof).Run();
        stages.Add(primary.Record);
        runs.Add(primary);
        // Stays null when the stage prepared no space or the space had no word counts.
        words = primary.PreparedSpace?.WordCounts?.ToString();
        // An incumbent is returned even when the stage stopped on budget or cancellation; StatusOf
        // turns that end into the reported status.
        if (primary.Incumbent is not null)
            return Finish(StatusOf(primary.Record.End), null, primary.Incumbent, 14f);
        if (primary.Record.End == StageEnd.Cancelled)
            return Finish(SearchStatus.Cancelled, null, null, null, null);
        if (primary.Record.End == StageEnd.TotalBudgetEnded)
            return Finish(SearchStatus.NoValidDrawing, NoValidReason.BudgetEnded, null, null, null);

        // Stage 2: the tight fallback runs on the whole remaining budget.
        m.Limit = m.Total;
        var primary8 = new StageRun(context, adapted, 8f, Convention.DepartureTight, options, m, evaluated, null, isFirstStage: false, eligibility: null, plan, proof).Run();
        stages.Add(primary8.Record);
        runs.Add(primary8);
        // The first stage's word counts take precedence; this stage only fills them when none were
        // recorded.
        if (words is null)
            words = primary8.PreparedSpace?.WordCounts?.ToString();
        if (primary8.Incumbent is not null)
            return Finish(StatusOf(primary8.Record.End), null, primary8.Incumbent, 8f);
        // Any end not listed here, including a total-budget end, is reported as BudgetEnded.
        return primary8.Record.End switch {
            StageEnd.Cancelled             => Finish(SearchStatus.Cancelled, null, null, null, null),
            StageEnd.OfferedSpaceExhausted => Finish(SearchStatus.NoValidDrawing, NoValidReason.OfferedSpaceExhausted, null, null, null),
            StageEnd.RestartsExhaustedWithoutIncumbent => Finish(SearchStatus.NoValidDrawing, NoValidReason.RestartsExhaustedWithoutIncumbent, null, null, null),
            _ => Finish(SearchStatus.NoValidDrawing, NoValidReason.BudgetEnded, null, null, null),
        };

        // Exhausted, LocalOptimum and Cancelled map directly; every other stage end becomes
        // BudgetEnded.
        static SearchStatus StatusOf(StageEnd end) => end switch {
            StageEnd.Exhausted     => SearchStatus.Exhausted,
            StageEnd.LocalOptimum  => SearchStatus.LocalOptimum,
            StageEnd.Cancelled     => SearchStatus.Cancelled,
            _                      => SearchStatus.BudgetEnded,
        };

        // DepartureLength and WinnerFoundAt are set only when there is a winner. The winner's run
        // is found by reference identity, taking the last matching run. Counts are summed across
        // stage records with SearchCounts' + operator, starting from a default instance.
        FoldLayoutResult Finish(SearchStatus status, NoValidReason? reason, Evaluated? winner, float? d,
                                FoldEligibilityOutcome? refusedPlan = null) {
            var outcome = new FoldLayoutResult {
                Status = status, NoValidReason = reason,
                Refused = refusedPlan,
                Plan = plan, Bands = bands,
                Drawing = winner?.Outcome.Validated, Vector = winner?.Outcome.Vector,
                Materialized = winner?.Outcome.Materialized, Fold = winner?.Outcome.Fold,
                DepartureLength = winner is null ? null : d,
                WinnerFoundAt = winner is null ? null : runs.Last(r => ReferenceEquals(r.Incumbent, winner)).IncumbentAt,
                Stages = ImmutableCollectionsMarshal.AsImmutableArray(stages.ToArray()),
                Counts = stages.Aggregate(new SearchCounts(), (g, s) => g + s.Counts),
                WordCounts = words ?? Unknown,
                // Whether each stage run prepared a space.
                SpaceBuilt = ImmutableCollectionsMarshal.AsImmutableArray(runs.Select(r => r.PreparedSpace is not null).ToArray()),
                Budget = m.Total, Spent = m.Spent, ElapsedMs = clock.ElapsedMilliseconds,
                Options = options,
            };
            return outcome;
        }
    }
}
