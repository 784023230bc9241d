/*
 * Runs the structural search for profiles link-compact-lanes/3 and /4 over one admitted context
 * and returns its result. The scope check comes first, then adaptation and the prepass, which
 * together stay within floor(W / 16). After that the phases run in a fixed order, each drawing on
 * one shared credit and each offering its best to a running incumbent through Better. The Run
 * object holds the units, rows and counters that these phases share. Classify then picks the
 * winner, which is sealed from a separate reserve of floor(W / 16). Ended builds the results of
 * the early exits, and Finish builds every result once the phases have started.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    /// <summary>The production allowance of work-ceiling/3.</summary>
    private const long WorkCeiling = 48000000L;

    /// <summary>
    /// The search of profiles link-compact-lanes/3 and /4 over one admitted context: the scope,
    /// the adapted request and the prepass under floor(W / 16), then the declared phases inside W
    /// less the sealing reserve of floor(W / 16) — phase E's existing stages, under /4 phase N's new
    /// families, phase L's laned families and the structural tail — the lending and the replay of
    /// cut units, and last the sealing of the best validated candidate from the reserve.
    /// </summary>
    public static StructuralLayoutResult Search(AdmittedContext context, long budget, CancellationToken token,
        LayoutPolicy policy, StructuralOptions opt, ISizeProvider provider,
        Action<UnitRow>? afterUnit = null, Func<int, string>? breachProbe = null, bool stress = false,
        Action<HeldCandidate>? heldProbe = null, ProtectedFinalization? seal = null,
        Action<RouterAlternatives, RouterMeter>? routerProbe = null, string? mark = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(opt);
        static string N(long value) => value.ToString(CultureInfo.InvariantCulture);
        var clock = Stopwatch.StartNew();
        // Only the exact /4 profile string adds the fourth stage names, four existing stages and
        // phases N, L and the structural tail; any other profile takes the /3 path.
        bool fourth = opt.Profile == "link-compact-lanes/4";
        // A caller's mark wins; otherwise the isolated prefix or an empty mark, which Finish
        // leaves out of the detail.
        mark ??= opt.IsolatedStructural ? IsolatedPrefix : "";

        var scope = StructuralScope.Run(context, budget, token, policy.Family, policy.Version,
            AdmissionCapability.SharedInk, fourth, AdmissionOf(opt));
        if (scope.Outcome != StructuralOutcome.InScope)
            return Ended(StructuralSearchOutcome.OutOfScope, scope.Outcome + ": " + scope.Detail, scope.Spent);

        // A stress run takes the caller's budget as W; otherwise W is capped at the production
        // allowance.
        bool ceilinged = !stress && budget > WorkCeiling;
        // For example, a non-stress budget of 100,000,000 gives W 48,000,000 with ceilinged true,
        // and then sublimit and reserve are 3,000,000 each.
        long w = stress ? budget : Math.Min(budget, WorkCeiling);
        long sublimit = w / 16, reserve = w / 16;
        var adaptBudget = new StageBudget(sublimit, token);
        var adaptation = ContextAdapter.Adapt(context, StructuralScope.Convention, AdmissionCapability.SharedInk,
            AdmissionOf(opt), adaptBudget);
        if (adaptation.Adapted is not { } adapted)
            return Ended(token.IsCancellationRequested ? StructuralSearchOutcome.Cancelled : StructuralSearchOutcome.OutOfScope,
                adaptation.Refusal + ": " + adaptation.Detail, adaptBudget.Spent);
        // The prepass gets only what adaptation left of the sublimit: with sublimit 3,000,000 and
        // 200,000 spent adapting, the prepass may spend 2,800,000.
        var prepassBudget = new StageBudget(sublimit - adaptBudget.Spent, token);
        var prepass4 = Prepass.Run(adapted.Request, prepassBudget, out var prepassStop);
        long prepass = adaptBudget.Spent + prepassBudget.Spent;
        // A stop reason means the prepass ended early; cancellation takes precedence over the
        // sublimit outcome.
        if (prepassStop is not null)
            return Ended(token.IsCancellationRequested ? StructuralSearchOutcome.Cancelled : StructuralSearchOutcome.PrepassSublimitReached,
                "the prepass of " + N(sublimit) + " units ended: " + prepassStop, prepass);

        int arrangements = StructuralProducer.ArrangementCount(adapted.Request, opt.Profile);
        var run = new Run(context, token, opt, provider, adapted, arrangements)
        {
            BreachProbe = breachProbe!,
            HeldProbe = heldProbe!,
            RouterProbe = routerProbe!,
        };
        // The probes pass through as given, null included.
        run.AfterUnit = afterUnit!;
        run.Prepass = prepass4;
        run.Descriptors.AddRange(Descriptors(context, adapted.Request));
        if (fourth)
        {
            run.Names = FourthStageNames;
            run.ExistingStages = 4;
        }
        // Zero when the arrangements fit under the unit ceiling, which leaves beyondKinds empty
        // for the coverage line.
        int beyondCut = Math.Max(0, arrangements - UnitProposalCeiling);
        string beyondKinds = beyondCut == 0 ? "" : N(beyondCut) + " arrangement(s) beyond the unit ceiling of " + N(UnitProposalCeiling);
        // A structural-only or forced-slot run skips the phases below and gets the same budget
        // figures.
        if (opt.IsolatedStructural || opt.DiagnosticSlot is not null)
            return StructuralOnlySearch(run, scope, opt, prepass4, clock, mark, budget, w, ceilinged, stress, sublimit,
                reserve, prepass, beyondCut, beyondKinds, seal!, token);

        // The second schedule is on unless "work-slices/1" is named exactly.
        var schedule = new Schedule(opt.WorkSchedule != "work-slices/1");
        // With W 48,000,000, prepass 1,000,000 and reserve 3,000,000, the credit is 44,000,000; it
        // is floored at zero, and each phase below debits what it spent.
        long credit = Math.Max(0L, w - prepass - reserve);
        long spent = prepass;
        var best = new Result?[run.Names.Length];
        var phases = new List<string>();
        // A tie keeps the earlier result, so the phase order decides ties.
        Result? Better(Result? a, Result? b) => b is not null && (a is null || b.Key.CompareTo(a.Key) < 0) ? b : a;
        Result? incumbent = null;

        // Phase E: S1 at D 14, then under /4 S2 and S3 interleaved, then S4; under /3 S3 after S1.
        (best[0], var work) = run.Stage(0, Convention.DepartureDefault, credit, schedule);
        // Each stage is debited before the next one starts, so no stage can spend what an earlier
        // one used.
        credit -= work;
        if (fourth)
        {
            (best[2], best[1], work) = run.Alternate(credit, schedule);
            credit -= work;
            (best[3], work) = run.Stage(3, Convention.DepartureTight, credit, schedule);
        }
        else
            (best[1], work) = run.Stage(1, Convention.DepartureTight, credit, schedule);
        credit -= work;
        if (schedule.Second)
        {
            // Lending runs only under the second schedule and reaches only stages not yet closed.
            var lent = run.Lend(schedule, credit, s => !schedule.Closed.Contains(s), best);
            credit -= lent.Spent;
            phases.Add(lent.Coverage);
        }
        // The incumbent is taken after lending, so lent work can improve a stage's best before it
        // is compared.
        foreach (var stageBest in best)
            incumbent = Better(incumbent, stageBest);
        // This figure is everything taken from the credit so far, lending included.
        phases.Add("phase E: " + N(w - prepass - reserve - credit) + " units");
        bool newUnsearched = false;
        if (fourth)
        {
            var (phaseN, newWork, newLine, _, unsearched) = run.NewPhase(credit, incumbent, schedule.Second);
            credit -= newWork;
            incumbent = Better(incumbent, phaseN);
            newUnsearched = unsearched;
            phases.Add(newLine);
            // The laned phase runs only when the adapted request has lanes.
            if (adapted.Request.Lanes.Length > 0)
            {
                var (phaseL, laneWork, laneLine, laneUnsearched) = run.LanePhase(credit, incumbent!);
                credit -= laneWork;
                incumbent = Better(incumbent, phaseL);
                newUnsearched |= laneUnsearched;
                phases.Add(laneLine);
            }
            // The structural tail opens only with work left, no cancellation and no incumbent at
            // its units' stop floor.
            if (!opt.WithoutStructuralFrontier && credit > 0 && !run.Latched && !token.IsCancellationRequested
                && !(incumbent is not null && run.Closes(incumbent)))
            {
                var (structural, structuralWork, structuralLine, structuralUnsearched) = run.StructuralPhase(credit, schedule);
                credit -= structuralWork;
                incumbent = Better(incumbent, structural);
                newUnsearched |= structuralUnsearched;
                phases.Add(structuralLine);
            }
        }
        // Replay replaces the incumbent and the credit outright rather than going through Better.
        if (run.Conserving && schedule.Second)
        {
            var (replayed, unspent, replayLine) = run.Replay(credit, schedule, s => !schedule.Closed.Contains(s), incumbent);
            incumbent = replayed;
            credit = unspent;
            phases.Add(replayLine);
        }
        // Spent adds what the phases used of the starting credit; the reserve is not charged yet.
        spent += Math.Max(0L, w - prepass - reserve) - credit;

        // Lost bounds mark the size search as truncated, just as unsearched families do.
        bool boundsLost = run.InvalidateBounds();
        var coverage = Coverage(run, beyondCut, run.Units.Count, newUnsearched || boundsLost)
            with { BeyondCut = beyondKinds, FamilyPhases = string.Join("; ", phases) };
        // A cancellation latches the run before classification, so Classify sees it as stopped.
        if (token.IsCancellationRequested)
            run.Latched = true;
        var (outcome, winner) = Classify(run, incumbent, coverage.SizeSearchTruncated, run.Latched, fourth, run.Units.Count);
        string summary = (ceilinged ? "work-ceiling/3: W " + N(w) + " (the production allowance; " + N(budget) + " requested)"
                : "W " + N(w)) + ", prepass " + N(prepass) + " of " + N(sublimit) + ", sealing reserve " + N(reserve)
            + "; coverage " + coverage;

        // The winner is sealed from the reserve: its scan and the coverage values, and with a
        // protected finalization its price, all within what the reserve admits.
        SealFinalization? finalization = null;
        if (winner is not null)
        {
            // The sealing cost is the winner's scanned geometry values plus the coverage values;
            // without a finalization the whole reserve is admitted and the price is zero.
            var scan = ScanSeal(winner.Leaf.Materialized.GeometryJson);
            long sealing = scan.Values + coverage.Values;
            long admitted = seal?.Admitted(reserve) ?? reserve;
            long price = seal?.Price(new SealedCandidate(winner.Leaf.Validated, winner.Leaf.Materialized, winner.Context,
                winner.Key, DepartureOf(winner), scan)) ?? 0;
            // Sealing is tested alone first, so admitted - sealing cannot go below zero; with
            // 3,000,000 admitted, 2,500,000 sealing and a price of 600,000, the second test
            // refuses because 600,000 > 500,000.
            if (sealing > admitted || price > admitted - sealing)
            {
                finalization = seal is null ? null : SealFinalization.Refused(sealing, price, admitted);
                // A refused seal returns no drawing, and spent leaves out the sealing cost.
                return Finish(StructuralSearchOutcome.SealingReserveExhausted, "SealingReserveExhausted: sealing needs "
                    + N(sealing + price) + " units and the reserve holds " + N(admitted) + "; no drawing", null);
            }
            // The reserve is charged only once the seal fits.
            spent += sealing + price;
            finalization = seal?.Finalize(sealing, price, admitted);
        }
        // With no winner, the detail reports how many proposals were built.
        return Finish(outcome, winner is null ? N(run.Built) + " proposals built" : winner.StageName, winner);

        // Serves the exits taken before the phases; it carries only the scope, the work given and
        // the fingerprint.
        StructuralLayoutResult Ended(StructuralSearchOutcome ended, string detail, long work) => new()
        {
            Scope = scope,
            Outcome = ended,
            Detail = detail,
            ElapsedTicks = clock.ElapsedTicks,
            Spent = work,
            Fingerprint = FingerprintOf(opt),
        };

        // A null winner leaves every drawing field empty and crossings at zero; the rows and units
        // are copied by ToArray and then wrapped without a second copy.
        StructuralLayoutResult Finish(StructuralSearchOutcome ended, string detail, Result? drawn) => new()
        {
            Scope = scope,
            Outcome = ended,
            Detail = (mark.Length == 0 ? "" : mark + "; ") + detail + "; " + summary,
            Drawing = drawn?.Leaf.Validated,
            Materialized = drawn?.Leaf.Materialized,
            Vector = drawn?.Leaf.Vector,
            Envelope = drawn?.Envelope,
            Winner = drawn?.Row,
            DrawingContext = drawn?.Context!,
            DepartureLength = drawn is null ? null : DepartureOf(drawn),
            Crossings = drawn?.Key.Crossings ?? 0,
            Imbalance = drawn?.Imbalance!,
            Router = drawn?.Router,
            RouterSession = drawn?.Session,
            Proposals = ImmutableCollectionsMarshal.AsImmutableArray(run.Rows.ToArray()),
            ProposalsBuilt = run.Built,
            ProposalsRejectedCheaply = run.Cheap,
            CandidatesSolvedAndValidated = run.Solved,
            FirstEligibleTicks = run.FirstEligibleTicks,
            ElapsedTicks = clock.ElapsedTicks,
            Spent = spent,
            Coverage = coverage,
            Units = ImmutableCollectionsMarshal.AsImmutableArray(run.Units.ToArray()),
            Prepass = prepass4,
            Finalization = finalization,
            Fingerprint = FingerprintOf(opt),
        };
    }
}
