/*
 * Runs one layout search over the usable rectangles of a request, all inside a single work
 * allowance W. Search first derives the lane reading and the return-label authorities if they are
 * still underived. It then discovers the rectangles and has the validator recount them, and walks
 * the rectangles in discovery order. Each rectangle that passes the guards and its bound gets a
 * nested search with an equal share of what is left, and a drawing it binds can replace the best
 * kept so far. Every stage charges the same running total, and the next stage's budget is W minus
 * that total. Classify turns the per-rectangle rows into one outcome with a fixed precedence, and
 * StopResult builds the returned result from the best run.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>Searches every declared usable rectangle within one declared shared allowance.</summary>
internal static class FifthProfileSearch
{
    /// <summary>
    /// Fixed scalar units charged for every comparison, added to the vector lengths in CompareUnits
    /// and exposed unchanged as KeyScalarUnits.
    /// </summary>
    const long ComparedScalarTerms = 23;

    /// <summary>
    /// Walks discovered by position and reports the first pair that differs, or null when every
    /// pair matches. Search only calls it after checking that the recount holds at least as many
    /// rectangles, so recounted[a] stays in range.
    /// </summary>
    static string FirstDifference(ImmutableArray<UsableRectangle> discovered, ImmutableArray<UsableRectangle> recounted)
    {
        for (var a = 0; a < discovered.Length; a++)
        {
            if (discovered[a] != recounted[a]) return "the validator's recount holds " + recounted[a].Text
                + " where the discovery holds " + discovered[a].Text;
        }
        return null;
    }

    /// <summary>
    /// The reasons list gathers every condition that applies, but the returned outcome follows a
    /// fixed precedence: cancellation, independent check failure, missing measurement, work limit,
    /// run ceiling, winner, all skipped by bound, then no drawing. For example, one run cut by the
    /// allowance plus one verification failure gives IndependentCheckFailed with both reasons
    /// joined by "; ".
    /// </summary>
    internal static (StructuralSearchOutcome Outcome, string Detail) Classify(
        IReadOnlyList<UsableRectangleRow> rows, UsableRectangleRow winner, bool cancelled, bool allowanceEnded)
    {
        // Yields the comma-separated indices of the matching rows, and the empty string when none
        // match; the Length > 0 tests below rely on that.
        string Indices(Func<UsableRectangleRow, bool> which)
            => string.Join(", ", rows.Where(which).Select(x => I(x.Rectangle.Index)));
        var winnerExists = winner != null;
        var failure = Indices(x => x.Status == UsableRectangleStatus.VerificationFailed);
        var recountMissed = rows.Any(x => x.Status == UsableRectangleStatus.NotConfirmedByRecount);
        var missing = Indices(x => x.InnerOutcome == StructuralSearchOutcome.MissingMeasurement);
        // A cut covers both rectangles the allowance left unreached and runs whose inner search
        // ended on a work limit (see CutInside).
        var cut = Indices(x => x.Status == UsableRectangleStatus.NotReachedAllowance || CutInside(x.InnerOutcome));
        var ceiling = Indices(x => x.Status == UsableRectangleStatus.NotReachedRunLimit);
        // The search counts as stopped when the token is cancelled at classification time or when
        // any row recorded a cancellation.
        var stopped = cancelled || rows.Any(x => x.Status == UsableRectangleStatus.NotReachedCancelled
            || x.InnerOutcome == StructuralSearchOutcome.Cancelled);
        var reasons = new List<string>();
        if (stopped) reasons.Add("cancelled" + (Indices(x => x.Status == UsableRectangleStatus.NotReachedCancelled
            || x.InnerOutcome == StructuralSearchOutcome.Cancelled) is { Length: > 0 } s ? " (rectangles " + s + ")" : ""));
        if (recountMissed) reasons.Add("IndependentCheckFailed: the validator's recount did not confirm the discovery, engine-defect evidence; no rectangle ran");
        if (failure.Length > 0) reasons.Add("IndependentCheckFailed: the drawing of rectangle(s) " + failure + " could not be bound to its certificate, engine-defect evidence");
        if (missing.Length > 0) reasons.Add("MissingMeasurement: the search of rectangle(s) " + missing + " ended for a missing measurement");
        // With allowanceEnded set and no cut row, the text falls back to "after the discovery". A
        // cancellation suppresses this fallback reason.
        if (cut.Length > 0 || allowanceEnded && !stopped) reasons.Add("WorkLimit: the shared allowance cut or left unreached rectangle(s) " + (cut.Length > 0 ? cut : "after the discovery"));
        if (ceiling.Length > 0) reasons.Add("UsableRectangleCeilingReached: the declared limit of " + I(8) + " runs left rectangle(s) " + ceiling + " unreached");
        if (stopped) return (StructuralSearchOutcome.Cancelled, string.Join("; ", reasons));
        if (recountMissed || failure.Length > 0) return (StructuralSearchOutcome.IndependentCheckFailed, string.Join("; ", reasons));
        if (missing.Length > 0) return (StructuralSearchOutcome.MissingMeasurement, string.Join("; ", reasons));
        // An exhausted allowance still reports success when a winner was kept, as
        // BestFoundAtWorkLimit; without one the outcome is BudgetEnded.
        if (cut.Length > 0 || allowanceEnded) return (winnerExists ? StructuralSearchOutcome.BestFoundAtWorkLimit : StructuralSearchOutcome.BudgetEnded, string.Join("; ", reasons));
        if (ceiling.Length > 0) return (StructuralSearchOutcome.UsableRectangleCeilingReached, string.Join("; ", reasons));
        // The winner's own inner outcome is passed on, and FirstValidInDeclaredOrder is used only
        // when that outcome is null.
        if (winner != null) return (winner.InnerOutcome ?? StructuralSearchOutcome.FirstValidInDeclaredOrder, "");
        // Every rectangle was skipped by its bound, so none of them was searched.
        if (rows.Count > 0 && rows.All(x => x.Status == UsableRectangleStatus.SkippedByBound))
            return (StructuralSearchOutcome.UsableRectangleTooSmall,
                "UsableRectangleTooSmall: every rectangle fails a sound bound: "
                + string.Join("; ", rows.Select(x => x.Rectangle.Text + ": " + x.Detail)));
        return (StructuralSearchOutcome.NoEligibleDrawingInUsableAreas,
            "NoEligibleDrawingInUsableAreas: every eligible rectangle ran its declared search and none gave a checked drawing; each keeps its own refusal; no impossibility is claimed");
    }

    /// <summary>
    /// These inner outcomes count as a cut by the work limit; a null outcome gives false.
    /// </summary>
    internal static bool CutInside(StructuralSearchOutcome? o) => o is StructuralSearchOutcome.BudgetEnded
        or StructuralSearchOutcome.PrepassSublimitReached or StructuralSearchOutcome.SealingReserveExhausted
        or StructuralSearchOutcome.ZeroAllowance or StructuralSearchOutcome.BestFoundAtWorkLimit;

    /// <summary>
    /// Lazily yields the slot's ordinal vectors, whose lengths VectorUnits sums; a missing Regions
    /// is yielded as the default vector.
    /// </summary>
    static IEnumerable<OrdinalVector> ComparedVectors(ProposalSlot s)
    {
        yield return s.Roles; yield return s.Forks; yield return s.Multiway;
        yield return s.Incoming; yield return s.Constructions; yield return s.Regions ?? default;
        yield return s.Rows; yield return s.Attachments; yield return s.Attachments;
        yield return s.BandOrder;
    }

    /// <summary>Scalar terms and compared ordinals for ranking two totals — charged per comparison.</summary>
    internal static long CompareUnits(TotalKey a, TotalKey b)
        => CompareUnits(a.Slot, b.Slot) + (a.Quality?.SizeArea is not null || b.Quality?.SizeArea is not null ? 1 : 0);

    /// <summary>
    /// Example: slots whose vectors total 10 and 12 units cost 23 + 10 + 12 = 45. The TotalKey
    /// overload adds 1 when either side has a SizeArea, which gives 46.
    /// </summary>
    internal static long CompareUnits(ProposalSlot a, ProposalSlot b)
        => ComparedScalarTerms + VectorUnits(a) + VectorUnits(b);

    internal static long VectorUnits(ProposalSlot s) { long t = 0; foreach (var v in ComparedVectors(s)) t += v.Length; return t; }

    internal static long KeyScalarUnits => ComparedScalarTerms;

    /// <summary>
    /// Caps text at 900 characters plus "..."; Search applies it to the Classify detail before it
    /// is stored.
    /// </summary>
    static string Short(string s) => s.Length <= 900 ? s : s[..900] + "...";

    /// <summary>
    /// Binds the rectangle index, so the nested search's one-argument probe reaches the caller's
    /// per-rectangle listener.
    /// </summary>
    static Action<HeldCandidate> HeldFor(Action<int, HeldCandidate> held, int rectangle)
        => h => held(rectangle, h);

    /// <summary>
    /// Returns "" when there is no authority to report. Otherwise it lists each kept authority's
    /// text, or a note when process labels were requested but not kept, and then the label work.
    /// The leading "; " lets the result be appended directly to another line. With two parts the
    /// wording becomes "authorities'".
    /// </summary>
    static string ReturnLabelText(AdmittedContext context, bool processBound, long work)
    {
        if (context.ReturnLabels is null && context.ProcessLabels is null && !processBound) return "";
        var parts = new List<string>();
        if (context.ReturnLabels is { } returns) parts.Add(returns.Text());
        if (context.ProcessLabels is { } process) parts.Add(process.Text());
        else if (processBound) parts.Add("process-return-labels/1: no labelled edge out of another kind than a Decision lies on a cycle; the authority is not kept");
        return "; " + string.Join("; ", parts) + "; the " + (parts.Count > 1 ? "authorities'" : "authority's")
            + " derivation charged " + I(work) + " units inside the discovery";
    }

    /// <summary>
    /// Invariant culture keeps numbers in the detail text free of locale separators.
    /// </summary>
    static string I(long v) => v.ToString(CultureInfo.InvariantCulture);

    static string Prefixed(string text, string prefix, string mark) => prefix + mark + "; " + text;

    /// <summary>
    /// A refusal used as the result's Scope when no best run supplies one.
    /// </summary>
    static Torsavan.Layout.Candidate.StructuralResult MeasurementScope(string detail, LayoutPolicy policy, long budget)
        => new Torsavan.Layout.Candidate.StructuralResult { Outcome = Torsavan.Layout.Candidate.StructuralOutcome.RequestRefused,
            Detail = detail, Policy = policy.ToString(), Budget = budget };

    /// <summary>The production allowance of work-ceiling/3.</summary>
    const long WorkCeiling = 48000000L;

    /// <summary>The declared limit of rectangle runs.</summary>
    const int RunLimit = 8;

    /// <summary>
    /// The search of profile link-compact-lanes/5: one W over the lane reading's and the
    /// return-label authority's derivations, the usable-area discovery, the validator's recount,
    /// the bounds and at most eight rectangle runs, each a link-compact-lanes/4 search inside its
    /// rectangle sharing what is left equally with the rectangles still to run, its winner bound by
    /// protected finalization against the best so far. A stress run (<paramref name="hench"/>)
    /// takes the caller's budget as W; <paramref name="bests"/> hears every held candidate by
    /// rectangle.
    /// </summary>
    internal static StructuralLayoutResult Search(AdmittedContext context, long budget, CancellationToken token,
        LayoutPolicy policy, StructuralOptions opt, ISizeProvider provider, bool hench, Action<int, HeldCandidate>? bests)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(opt);
        var clock = Stopwatch.StartNew();
        // A stress run takes the caller's budget uncapped, and every other run is capped at
        // WorkCeiling. For example, a budget of 60,000,000 gives W = 48,000,000.
        long w = hench ? budget : Math.Min(budget, WorkCeiling);
        // spent totals the work of every stage. labelWork is kept apart only so ReturnLabelText
        // can report it.
        long spent = 0, labelWork = 0;
        var fingerprint = AlgorithmFingerprint.ForRun(opt.Profile, opt.NodeSizing, opt.Router);
        // prefix and mark head the result's Detail through Prefixed.
        const string prefix = "usable-rectangle/2: ";
        var mark = opt.Profile;
        var routerRuns = new List<RouterRunSummary>();
        var rows = new List<UsableRectangleRow>();
        (int R, StructuralLayoutResult Result, SealFinalization F)? best = null;

        // The lane reading and the return-label authorities are derived once, inside W.
        if (context.LaneReading is { Derived: false })
        {
            // Math.Max keeps the stage budget non-negative if earlier stages already used all of
            // W.
            var laneBudget = new StageBudget(Math.Max(0L, w - spent), token);
            // The context is replaced only when derivation yields one, but its work is charged
            // either way.
            if (EffectiveLanes.TryDerive(context, laneBudget, out _)?.Context is { } laned) context = laned;
            spent += laneBudget.Spent;
        }
        // Captured before the derivation replaces the context, because ReturnLabelText needs to
        // know process labels were requested even if none were kept.
        bool processBound = context.ProcessLabels is { Derived: false };
        if (context.ReturnLabels is { Derived: false } || processBound)
        {
            var labelBudget = new StageBudget(Math.Max(0L, w - spent), token);
            if (ReturnLabelAuthority.TryDerive(context, labelBudget, out _) is { } labelled) context = labelled.Context;
            labelWork = labelBudget.Spent;
            spent += labelWork;
        }

        // Discovery runs on the context carrying whatever lanes and labels were derived above.
        var discoveryBudget = new StageBudget(Math.Max(0L, w - spent), token);
        var discovery = UsableArea.Discover(context, discoveryBudget);
        spent += discoveryBudget.Spent;
        // The label text is taken from the final context, so it reflects what derivation actually
        // kept.
        string labels = ReturnLabelText(context, processBound, labelWork);
        if (discovery.Stop != UsableAreaStop.Found)
        {
            // An interrupted discovery reports Cancelled when the token fired, and BudgetEnded
            // otherwise. Any unlisted stop maps to OutOfScope.
            var stop = discovery.Stop switch
            {
                UsableAreaStop.ObstacleLimitExceeded => StructuralSearchOutcome.ObstacleLimitExceeded,
                UsableAreaStop.UsableAreaEmpty => StructuralSearchOutcome.UsableAreaEmpty,
                UsableAreaStop.Interrupted => token.IsCancellationRequested ? StructuralSearchOutcome.Cancelled : StructuralSearchOutcome.BudgetEnded,
                _ => StructuralSearchOutcome.OutOfScope,
            };
            // An early return with no best and no rows, so the result carries only the discovery's
            // stop and the label text.
            return Stopped(stop, discovery.Stop + ": " + discovery.Detail, null, discovery.Stop + labels);
        }

        // The validator recounts the rectangles from the request; a recount that does not
        // confirm the discovery is engine-defect evidence and no rectangle runs.
        var recount = UsableAreaValidator.Recompute(context, Math.Max(0L, w - spent), token);
        // The recount's work is charged even when it refuses.
        spent += recount.Spent;
        // The first applicable source sets the difference: the recount's own refusal, then a
        // recount holding fewer rectangles, then the first mismatch. For example, 3 discovered and
        // 2 recounted gives the count message; null means the discovery is confirmed.
        var difference = recount.Refusal
            ?? (recount.Rectangles.Length < discovery.Rectangles.Length
                ? "the validator's recount holds " + I(recount.Rectangles.Length) + " rectangle(s) where the discovery holds " + I(discovery.Rectangles.Length)
                : FirstDifference(discovery.Rectangles, recount.Rectangles));
        // Each rectangle runs the link-compact-lanes/4 profile with all other options unchanged.
        var inner = opt with { Profile = "link-compact-lanes/4" };
        long boundWork = 0, runWork = 0;
        int runs = 0;
        bool allowanceEnded = false;
        // Guards run in this order: recount difference, cancellation, run limit, allowance. Every
        // rectangle that does not run still gets a row, so Classify can name it.
        for (var i = 0; i < discovery.Rectangles.Length; i++)
        {
            var r = discovery.Rectangles[i];
            // An unconfirmed recount marks every rectangle with the same difference text, and none
            // of them runs.
            if (difference is not null) { rows.Add(Row(r, UsableRectangleStatus.NotConfirmedByRecount, difference)); continue; }
            if (token.IsCancellationRequested) { rows.Add(Row(r, UsableRectangleStatus.NotReachedCancelled, "")); continue; }
            // Once RunLimit runs have happened, every later rectangle is recorded as unreached by
            // the limit.
            if (runs == RunLimit) { rows.Add(Row(r, UsableRectangleStatus.NotReachedRunLimit, "")); continue; }
            if (spent >= w) { allowanceEnded = true; rows.Add(Row(r, UsableRectangleStatus.NotReachedAllowance, "")); continue; }
            var boundBudget = new StageBudget(w - spent, token);
            // The bound check is charged against W; interrupted is set when its budget or the
            // token cut it short.
            var small = UsableArea.TooSmall(context, r, boundBudget, out var interrupted);
            spent += boundBudget.Spent;
            boundWork += boundBudget.Spent;
            if (interrupted)
            {
                // An interrupted bound counts as an ended allowance only when it was not a
                // cancellation.
                allowanceEnded |= !token.IsCancellationRequested;
                rows.Add(Row(r, token.IsCancellationRequested ? UsableRectangleStatus.NotReachedCancelled : UsableRectangleStatus.NotReachedAllowance, "its bound was cut"));
                continue;
            }
            // A non-null result from TooSmall is the text explaining why the bound rules the
            // rectangle out.
            if (small is not null) { rows.Add(Row(r, UsableRectangleStatus.SkippedByBound, small)); continue; }

            // What is left is shared equally by this run and the runs still allowed after it.
            long share = (w - spent) / Math.Min(RunLimit - runs, discovery.Rectangles.Length - i);
            // The share above divides by min(RunLimit - runs, rectangles left including this one)
            // before runs is incremented. For example, 9,000,000 left, runs = 0 and 3 rectangles
            // from i = 0 gives 3,000,000. Unused share stays in W for later rectangles.
            runs++;
            // The finalization receives the current best's chosen drawing so this run's winner is
            // ranked against it; on the first run it gets null.
            var finalization = new ProtectedFinalization(context, r, best?.F.Chosen!, options: inner);
            // The nested search sees a context narrowed to this rectangle and gets only its share
            // as budget.
            var run = ThirdProfileSearch.Search(context.WithUsableRectangle(r), share, token, policy, inner, provider,
                stress: hench, heldProbe: bests is null ? null : HeldFor(bests, r.Index), seal: finalization);
            spent += run.Spent;
            runWork += run.Spent;
            if (run.RouterSummary is { } summary) routerRuns.Add(summary);
            var f = run.Finalization;
            // Drawn needs an admitted finalization with no failure. Any failure gives
            // VerificationFailed, and everything else, including a missing finalization, gives
            // RanNoDrawing.
            var status = f is { Admitted: true, Failure: null } ? UsableRectangleStatus.Drawn
                : f is { Failure: not null } ? UsableRectangleStatus.VerificationFailed
                : UsableRectangleStatus.RanNoDrawing;
            rows.Add(new UsableRectangleRow(r, status, f?.Failure ?? "", run.Spent, run.Outcome, f?.Bound?.RawKey!,
                f?.EffectiveKey!, f?.SlideImbalance)
            {
                Inner = run,
                Seal = f is null ? null : new SealFigures(f.SealCost, f.Price, f.Reserve, f.Admitted),
            });
            // A bound drawing replaces the best only when it ranks strictly ahead of it.
            if (status == UsableRectangleStatus.Drawn && (best is null || f!.Better == true)) best = (r.Index, run, f!);
        }

        // The winner row is found by rectangle index among all rows.
        var winner = best is { } b ? rows.First(x => x.Rectangle.Index == b.R) : null;
        // Cancellation is read once more here, so a token fired after the last run still
        // classifies the search as cancelled.
        var (outcome, detail) = Classify(rows, winner, token.IsCancellationRequested, allowanceEnded);
        // The summary line lists the rectangle and run counts, each row's text, then the label
        // text.
        var line = I(discovery.Rectangles.Length) + " rectangle(s), " + I(runs) + " run(s); "
            + string.Join("; ", rows.Select(x => x.ToString())) + labels;
        var record = new UsableAreaRecord(discovery, [.. rows], best?.R, best?.F.EffectiveKey!, best?.F.Bound?.RawKey!,
            discovery.Spent, 0, recount.Spent, boundWork, runWork, w, line);
        // The detail is empty only when a winner exists and no reason applied; the fallback then
        // names the best rectangle.
        return Stopped(outcome, detail.Length > 0 ? Short(detail) : "the drawing of rectangle " + I(best?.R ?? 0), record, line);

        // A row for a rectangle that did not run: zero work, no inner outcome, no keys.
        UsableRectangleRow Row(UsableRectangle r, UsableRectangleStatus status, string why)
            => new(r, status, why, 0, null, null!, null!, null);

        // Closes over the current best, rows, spent and router runs, so both return paths report
        // the state at the moment they are reached.
        StructuralLayoutResult Stopped(StructuralSearchOutcome ended, string why, UsableAreaRecord? areas, string text)
            => StopResult(ended, why, prefix, mark, policy, budget, best, discovery, null!, text, null!, clock, spent,
                false, areas!, context, null!, [], fingerprint!, opt.DiagnosticSlot is not null, rows, routerRuns);
    }

    /// <summary>
    /// Copies most fields from the best run's result. Drawing, materialization, departure length
    /// and drawing context come from its bound finalization, and each falls back to null, zero or
    /// empty when there is no best.
    /// </summary>
    static StructuralLayoutResult StopResult(StructuralSearchOutcome outcome, string detail, string prefix, string mark,
        LayoutPolicy policy, long budget, (int R, StructuralLayoutResult Result, SealFinalization F)? best,
        UsableAreaDiscovery discovery, RouterRunSummary routerSum, string line, StructuralLayoutResult lastLooseRun,
        Stopwatch clock, long spent, bool provisional, UsableAreaRecord record, AdmittedContext context, LooseTwoRun looseTwo,
        List<string> looseTurns, AlgorithmFingerprint fingerprint, bool diagnostic, List<UsableRectangleRow> rows, List<RouterRunSummary> routerRuns)
    {
        // kept and bound are null when no rectangle produced a drawing.
        var kept = best?.Result;
        var bound = best?.F.Bound;
        return new StructuralLayoutResult
        {
            Scope = kept?.Scope ?? MeasurementScope("usable-rectangle/2: " + discovery.Stop + " (" + discovery.Detail + ")", policy, budget),
            Outcome = outcome, Detail = Prefixed(detail + routerSum?.Suffix() + "; " + line, prefix, mark),
            Drawing = bound?.Certificate, Materialized = bound?.Drawing,
            Vector = kept?.Vector, Envelope = kept?.Envelope,
            DrawingContext = bound?.Context,
            Winner = kept?.Winner, DepartureLength = bound?.DepartureLength, Crossings = kept?.Crossings ?? 0,
            Proposals = kept is { } ? kept.Proposals : (lastLooseRun?.Proposals ?? ImmutableArray<ProposalRow>.Empty),
            ProposalsBuilt = kept?.ProposalsBuilt ?? 0,
            ProposalsRejectedCheaply = kept?.ProposalsRejectedCheaply ?? 0,
            CandidatesSolvedAndValidated = kept?.CandidatesSolvedAndValidated ?? 0,
            ElapsedTicks = clock.ElapsedTicks, Spent = spent,
            Imbalance = kept?.Imbalance, Provisional = provisional,
            Coverage = kept?.Coverage, Units = kept is { }
                ? kept.Units : (lastLooseRun?.Units ?? ImmutableArray<UnitRow>.Empty),
            Prepass = kept?.Prepass,
            FamilyPhases = (kept?.FamilyPhases) is { } recorded ? recorded with { FinalTotal = best!.Value.F.EffectiveKey } : null,
            UsableArea = record,
            LaneReading = context.LaneReading, ReturnLabels = context.ReturnLabels,
            ProcessLabels = context.ProcessLabels,
            LooseTwo = looseTwo is { } lt ? (lt with { Turns = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray<string>(looseTurns.ToArray()) }) : null,
            Fingerprint = fingerprint,
            DrawingIdentity = fingerprint != null && bound?.Certificate is { } certificate ? fingerprint.DrawingIdentity(certificate) : null,
            Diagnostic = diagnostic ? System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray<DiagnosticSlotRecord>([.. rows.Where(x => x.Inner is not null).SelectMany(x => x.Inner!.Diagnostic)]) : ImmutableArray<DiagnosticSlotRecord>.Empty,
            Router = kept?.Router, RouterSession = kept?.RouterSession, RouterSummary = routerSum,
            RouterRuns = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray<RouterRunSummary>(routerRuns.ToArray()) };
    }
}
