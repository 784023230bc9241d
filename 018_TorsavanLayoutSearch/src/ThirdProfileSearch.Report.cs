/*
 * Runs two search units of the nested Run and turns each into a tuple of outcome, running spend,
 * proposal count, incumbent and a one-line summary. The folded unit certifies once, plans and
 * lists compositions, and pulls each composition's candidate stream. The laned unit walks
 * laned-fold compositions by band count and then the lane-serpentine plans. Each step gets a fresh
 * StageBudget from the slice's remainder, charges its spending to used and latches cancellation,
 * so exit lines can tell a cancel from an ended slice. Every candidate goes to Judge, which
 * updates the shared incumbent by ref. LaneDominationTerm compares a crossing-free laned key term
 * by term against a unit bound.
 */
using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch {
    private sealed partial class Run {
        /// <summary>The folded unit: the global fold certificates are checked once per run,
        /// then every offered composition's candidate stream is judged against the
        /// incumbent until a line ends the unit.</summary>
        private (UnitOutcome Outcome, long Spent, int Attempts, Result? Incumbent,
            string Summary) FoldedUnit(int stage, int index, Dyadic d, long slice, long used,
            Schedule plan) {
            // firstBest is rewritten each time Judge replaces the incumbent, so it holds the
            // composition of the latest improvement and feeds the zero-crossing summary at the
            // end.
            ThirdProfileSearch.Result? incumbent = null;
            string? firstBest = null;
            // attempts counts only candidates whose proposal carries an envelope; failed counts
            // built candidates that the loop moves past after Judge returned no outcome.
            int attempts = 0, failed = 0;
            // The certificates run only on the first call per Run. A blocking result is cached in
            // _foldBlocked and replayed by later calls through the else branch with zero attempts,
            // and a pass sets _foldCertified so later calls go straight to the plan.
            if (_foldBlocked is null && !_foldCertified) {
                // The budget is the slice's remainder: with slice 1000 and used 300 the step may
                // spend 700.
                var certBudget = new StageBudget(slice - used, _token);
                var (certMessage, certEnd) =
                    FoldUnit.DoesNotFitFolded(_ad, _ctx, certBudget);
                // Charged before the interruption check, so spending on a cut-off certificate step
                // is still counted in used.
                AdvanceSpent(certBudget);
                if (certEnd == FoldStepEnd.Interrupted)
                    return TimedOut("in the global fold certificates");
                // The certificate's message is cached as a pruned outcome, so every later call
                // returns it without running the certificates again.
                if (certMessage is not null) {
                    _foldBlocked = (UnitOutcome.PrecheckPruned,
                        certMessage + "; it holds for every cut, form and band layout,"
                        + " so both folded stages are skipped");
                    // The second element carries used, which already includes the certificate
                    // step's spending and what was used before the unit started.
                    return (UnitOutcome.PrecheckPruned, used, 0, null, _foldBlocked.Value.Detail);
                }
                // a laned request stays out of this producer's family, so the line names
                // the family boundary instead of evaluating a comparison
                if (_ad.Request.Lanes.Length > 0) {
                    // Unlike the certificate case, this is cached as Evaluated, not pruned, and it
                    // is checked only after the certificates pass.
                    _foldBlocked = (UnitOutcome.Evaluated,
                        "LanedFoldOutsideFamily: continuous lanes with ordered sub-columns"
                        + " stay in the contract and out of this producer's family; no"
                        + " fold is offered for a laned request");
                    return (UnitOutcome.Evaluated, used, 0, null, _foldBlocked.Value.Detail);
                }
                // Reached only when no certificate message came back and the request has no lanes.
                _foldCertified = true;
            } else if (_foldBlocked is { } blocked)
                return (blocked.Outcome, used, 0, null, blocked.Detail);

            // SpanScreen is on only under profile "link-compact-lanes/4" when the caller did not
            // turn it off; EntrySide is on unless the caller turned it off.
            var unit = new FoldUnit(_ad, _ctx, Prepass, d, _options.Profile) {
                SpanScreen = _options.Profile == "link-compact-lanes/4"
                    && !_options.WithoutFoldSpanScreen,
                EntrySide = !_options.WithoutDecisionEntrySide
            };
            // A new budget from the remainder, after the plan and certificate spending were
            // charged to used.
            var budget = new StageBudget(slice - used, _token);
            var planned = unit.Plan(budget);
            AdvanceSpent(budget);
            if (planned == FoldStepEnd.Interrupted)
                return TimedOut("in the fold plan");
            // A plan limit ends the unit as Evaluated with the limit as its whole summary, before
            // any composition is listed or any Stats are added.
            if (unit.Limit is { } limitMessage)
                return (UnitOutcome.Evaluated, used, 0, null, limitMessage);
            budget = new StageBudget(slice - used, _token);
            // The ceiling is passed to the listing, but the list may be longer; the bounded text
            // below names the entry at index UnitProposalCeiling when it is.
            var (listed, compositions) = unit.Compositions(budget, UnitProposalCeiling);
            AdvanceSpent(budget);
            if (listed == FoldStepEnd.Interrupted)
                return TimedOut("in the fold plan's compositions");

            // each composition's stream offers its candidates in order; a refused budget
            // ends the unit at the line
            var proposals = 0;
            // With a ceiling of 50 and 51 listed compositions, 50 are tried and the one at index
            // 50 is named as the first not offered.
            var n = Math.Min(compositions.Count, UnitProposalCeiling);
            for (var i = 0; i < n; i++) {
                // Cancellation is checked before each composition and latched, so later lines
                // report it as a cancel.
                if (_token.IsCancellationRequested) {
                    Latched = true;
                    return (UnitOutcome.Interrupted, used, proposals, incumbent,
                        $"cancelled at composition {compositions[i]}{Stats()}");
                }

                // An exhausted slice stops before the composition's stream is created, so its
                // first candidate is reported untried.
                if (slice - used <= 0)
                    return (UnitOutcome.Interrupted, used, proposals, incumbent,
                        $"the slice ended at composition {compositions[i]}; first not tried"
                        + $" {compositions[i]} port vector 0, band tuple (0)"
                        + Stats());

                // One stream per composition; the inner loop pulls candidates from it until a
                // judged candidate ends the composition or the unit.
                var stream = unit.Stream(compositions[i]);
                while (true) {
                    // _order advances once per candidate pulled, and the lane unit advances the
                    // same counter.
                    _order++;
                    budget = new StageBudget(slice - used, _token);
                    // When Next returns null the stream's Final candidate is judged instead, so
                    // every pass of the loop judges something.
                    var composed = stream.Next(budget) ?? stream.Final;
                    used += budget.Spent;
                    // A proposal without an envelope is still judged but not counted as an
                    // attempt.
                    attempts += composed.Proposal.Envelope is null ? 0 : 1;
                    // Judge hands back a different Result object when a candidate wins, so a
                    // reference comparison detects the change.
                    var previous = incumbent;
                    var outcome = Judge(stage, index,
                        composed.Proposal.Slot, composed.Proposal, budget.Spent, slice,
                        ref used, ref proposals, ref incumbent,
                        composed.TurnScore, composed.Bands).Outcome;
                    if (!ReferenceEquals(previous, incumbent)) firstBest = $"{compositions[i]}";
                    // a zero-crossing result short of the declared stage stop moves on to
                    // the next composition
                    if (outcome == "ZeroCrossing"
                        && !DeclaredStageStopReached(incumbent, stage,
                            Reachable(plan, stage, index), plan))
                        break;
                    // Any other non-null outcome ends the unit: "Interrupted" maps to Interrupted,
                    // while "Recheck", and a zero-crossing result that reached the declared stage
                    // stop, map to Evaluated with their own lines.
                    if (outcome != null)
                        return (outcome == "Interrupted" ? UnitOutcome.Interrupted : UnitOutcome.Evaluated,
                            used, proposals, incumbent, outcome switch {
                            "Interrupted" => (Latched ? "cancelled" : "the slice ended")
                                + $" at composition {compositions[i]}; first not tried "
                                + stream.NextNotTried,
                            "Recheck" => $"the final-pair recheck re-sized {_recheck}",
                            _ => $"a zero-crossing result at composition {compositions[i]}; {unit.Summary}"
                        } + Stats());
                    // A candidate without an envelope, or any candidate when the search is not
                    // definitive, ends this composition; otherwise it counts as rejected, the
                    // stream is told, and the next candidate is pulled.
                    if (composed.Proposal.Envelope is null || !_definitive) break;
                    failed++;
                    stream.Rejected();
                }
            }
            // Empty when everything listed fit under the ceiling; otherwise it names the first
            // composition left out.
            var bounded = compositions.Count <= UnitProposalCeiling
                ? "" : $"; ProposalCeilingReached: the first composition not offered is {compositions[UnitProposalCeiling]}";
            // The summary has three cases: an incumbent with crossings reports their count, a
            // crossing-free incumbent names firstBest, and no incumbent reports the offered
            // compositions as exhausted.
            return (UnitOutcome.Evaluated, used, proposals, incumbent,
                (incumbent is { Key.Crossings: not 0 } withResult
                    ? $"best with {withResult.Key.Crossings.ToString(CultureInfo.InvariantCulture)} crossing(s)"
                    : incumbent is not null
                        ? $"a zero-crossing result at composition {firstBest}, the"
                            + $" unit's best under {QualityName(_options)} after its"
                            + $" {n.ToString(CultureInfo.InvariantCulture)} offered compositions"
                        : $"OfferedFoldPlansExhausted: {n.ToString(CultureInfo.InvariantCulture)}"
                            + " compositions tried, none eligible")
                + bounded + "; " + unit.Summary + Stats());

            // A step's spending is charged to used, and cancellation is latched, so the exit
            // lines can tell a cancel from an ended slice.
            void AdvanceSpent(StageBudget step) {
                // Captures used from the enclosing method, so the charge is visible to every later
                // exit line.
                used += step.Spent;
                if (_token.IsCancellationRequested) Latched = true;
            }

            // A step stopped by its budget or by cancellation ends the unit as interrupted before
            // any composition is judged.
            (UnitOutcome, long, int, Result?, string) TimedOut(string where)
                => (UnitOutcome.Interrupted, used, 0, incumbent,
                    (Latched ? "cancelled " : "the slice ended ") + where + Stats());

            // The unit's attempts and the built candidates the judge turned down.
            string Stats() => "; " + Dec(attempts) + " attempt(s), " + Dec(failed) + " rejected";
        }

        /// <summary>The laned unit: the laned-fold compositions by ascending band count,
        /// then the lane-serpentine walk, each candidate built once per gap alternative
        /// and judged against the same incumbent.</summary>
        private (UnitOutcome Outcome, long Spent, int Attempts, Result? Incumbent, string Summary)
            LaneUnit(int stage, int index, Dyadic d, long slice, long used, Schedule plan) {
            // Labelled edges double the work: each composition is built once with Gmin and once
            // with Groom; without labels only Gmin is tried.
            var gapAxes = _ad.Request.Edges.Any(e => e.HasLabel)
                ? new[] { GapAlternative.Gmin, GapAlternative.Groom } : [GapAlternative.Gmin];
            // The laned-fold compositions and the serpentine plans judge against this one
            // incumbent.
            ThirdProfileSearch.Result? incumbent = null;
            var proposals = 0;
            var listed = 0;
            int refused = 0;
            // Ordinal ordering keeps the refusal names in the report in the same order from run to
            // run.
            var refusals = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // the serpentine half's line at every exit before its walk starts
            var serpentineLine = "; lane-serpentine/1: not started, its whole walk is unsearched";
            // Each screen or bound is on unless the caller's option turns it off; SpanBound is the
            // one that must be turned on.
            var unit = new LanedFoldUnit(_ad, _ctx, Prepass, d) {
                LanePool = !_options.WithoutLanePoolBound,
                Jogs = !_options.WithoutLanedJogs,
                Stacks = !_options.WithoutLanedStacks,
                LooseScreen = !_options.WithoutLooseClearanceScreen,
                SpanBound = _options.WithSpanBound
            };
            // The same charging and latching as the folded unit's AdvanceSpent, shared by the
            // plan, listing and serpentine steps.
            void Absorb(StageBudget mb) { used += mb.Spent; if (_token.IsCancellationRequested) Latched = true; }
            // Refusals {P: 2, Q: 1} render as " (P x2, Q x1)"; an empty map adds nothing.
            string ReasonNames() => refusals.Count <= 0 ? ""
                : " (" + string.Join(", ", refusals.Select(of => of.Key + " x" + Dec(of.Value))) + ")";
            string Report() => $"laned-fold/1: {Dec(listed)} composition(s) listed, {Dec(proposals)} built, {Dec(refused)} refused by name" + ReasonNames() + "; " + unit.Summary;
            var planBudget = new StageBudget(slice - used, _token);
            // With the laned fold left out the plan is not run and counts as Done, so the method
            // moves straight to the serpentine half.
            var planned = _options.WithoutLanedFold ? FoldStepEnd.Done : unit.Plan(planBudget);
            Absorb(planBudget);
            if (planned == FoldStepEnd.Interrupted)
                return (UnitOutcome.Interrupted, used, 0, null,
                    (Latched ? "cancelled" : "the slice ended") + " in the laned-fold plan" + serpentineLine);
            string fold;
            if (_options.WithoutLanedFold)
                fold = "laned-fold/1: left out by the caller (WithoutLanedFold)";
            else if (unit.Limit is { } foldLimit)
                fold = $"laned-fold/1: {foldLimit}";
            else {
                fold = "";
                // Band counts run from 2 up to the node count, and the loop stops as soon as a
                // bound or full exhaustion fills in fold.
                for (var k = 2; k <= _ad.Request.Nodes.Length && fold.Length == 0; k++) {
                    // a crossing-free best below the floor lifted to k bands closes the pass
                    if (incumbent is { Key: { Crossings: 0 } key }
                        && key.Quality is { } floorBest
                        && AtClassFloor(incumbent)
                        && key.StageClass <= ClassOf(stage)
                        && floorBest.CompareTo(FoldedFloor(stage) with { Bands = k }) < 0) {
                        // The floor stop is recorded in the run's counter and in the unit flag
                        // before the pass closes.
                        FloorStops++;
                        _unitFloorStop = true;
                        fold = "BoundReached: the best has no crossing and lies below"
                            + $" the stage's floor with {Dec(k)} bands, so no composition of"
                            + $" {Dec(k)} or more bands can beat it; " + Report();
                        break;
                    }
                    var compositionsBudget = new StageBudget(slice - used, _token);
                    // listed is passed in so composition numbering continues across band counts
                    // instead of restarting at each k.
                    var (end, compositionsAt) = unit.CompositionsAt(k, listed, compositionsBudget);
                    Absorb(compositionsBudget);
                    if (end == FoldStepEnd.Interrupted)
                        return (UnitOutcome.Interrupted, used, proposals, incumbent,
                            (Latched ? "cancelled" : "the slice ended") + $" while the compositions of"
                            + $" k {Dec(k)} were listed; " + Report() + serpentineLine);
                    listed += compositionsAt.Count;
                    // Each composition is built and judged once per gap alternative, checking
                    // cancellation and the slice before every build.
                    foreach (var composition in compositionsAt)
                        foreach (var axis in gapAxes) {
                            if (_token.IsCancellationRequested) {
                                Latched = true;
                                return (UnitOutcome.Interrupted, used, proposals, incumbent,
                                    $"cancelled at composition {composition}; " + Report() + serpentineLine);
                            }
                            if (slice - used <= 0)
                                return (UnitOutcome.Interrupted, used, proposals, incumbent,
                                    $"the slice ended at composition {composition} {axis};"
                                    + $" first not tried {composition} {axis}; " + Report() + serpentineLine);
                            _order++;
                            var buildBudget = new StageBudget(slice - used, _token);
                            // Each build gets its own budget, and its spending is charged before
                            // Judge sees the candidate.
                            var structure = unit.Build(composition, axis, buildBudget);
                            used += buildBudget.Spent;
                            // never-built refusals are counted by name
                            if (structure.Envelope is null
                                && structure.Outcome is { } buildRefusal
                                && buildRefusal != "Interrupted") {
                                refused++;
                                refusals[buildRefusal] = refusals.GetValueOrDefault(buildRefusal) + 1;
                            }
                            var build = structure.Slot;
                            // Lane candidates carry no turn score, so Dyadic.Zero is passed, with
                            // k as the band count.
                            var laneOutcome = Judge(stage, index, build, structure,
                                buildBudget.Spent, slice, ref used, ref proposals, ref incumbent,
                                Dyadic.Zero, k).Outcome;
                            // a filled destination pool ends the whole unit's run
                            if (_poolEndsUnit) return PoolEnd(slice, used, proposals, incumbent);
                            if (laneOutcome == "Interrupted")
                                return (UnitOutcome.Interrupted, used, proposals, incumbent,
                                    (Latched ? "cancelled" : "the slice ended")
                                    + $" at composition {composition} {axis}; " + Report() + serpentineLine);
                            // A zero-crossing result short of the declared stage stop does not end
                            // the unit here; the next axis or composition is simply judged.
                            if (laneOutcome == "ZeroCrossing"
                                && DeclaredStageStopReached(incumbent, stage,
                                    Reachable(plan, stage, index), plan))
                                return (UnitOutcome.Evaluated, used, proposals, incumbent,
                                    $"a zero-crossing result at composition {composition}"
                                    + " closes the stage under stage-quality/5 over both families; " + Report());
                        }
                }
                // Reached only when no bound fired: every band count was listed and every
                // composition judged.
                if (fold.Length == 0)
                    fold = "every composition of every k was judged; " + Report();
            }
            // Leaving out the serpentine still returns Evaluated with the laned-fold line.
            if (_options.WithoutLaneSerpentine)
                return (UnitOutcome.Evaluated, used, proposals, incumbent,
                    fold + "; lane-serpentine/1: left out by the caller (WithoutLaneSerpentine)");
            var serpentine = new LaneSerpentineUnit(_ad, _ctx, Prepass, d) {
                LanePool = !_options.WithoutLanePoolBound
            };
            var serpentineBudget = new StageBudget(slice - used, _token);
            var laidOut = serpentine.Plan(serpentineBudget);
            Absorb(serpentineBudget);
            if (laidOut == FoldStepEnd.Interrupted)
                return (UnitOutcome.Interrupted, used, proposals, incumbent,
                    (Latched ? "cancelled" : "the slice ended") + " in the lane-serpentine plan; "
                    + fold + "; lane-serpentine/1: its whole walk is unsearched");
            var plans = 0;
            var built = 0;
            var bounded = 0;
            // Serpentine plan numbers are shifted past the laned-fold compositions: with 12 listed
            // and plan index 3, the reported index is 15.
            var serpentineListed = listed;
            // the walk's refusal counts start over here
            refusals.Clear();
            // A plan limit ends the unit as Evaluated before any serpentine plan is pulled.
            if (serpentine.Limit is { } serpentineLimit)
                return (UnitOutcome.Evaluated, used, proposals, incumbent,
                    fold + $"; lane-serpentine/1: {serpentineLimit}");
            // The walk pulls plans until Next returns null, and a bound-covered plan skips
            // straight to the next pull.
            for (;;) {
                if (_token.IsCancellationRequested) {
                    Latched = true;
                    return (UnitOutcome.Interrupted, used, proposals, incumbent,
                        $"cancelled while the lane-serpentine plans were walked; {fold}; "
                        + Walked() + Unsearched());
                }
                var nextBudget = new StageBudget(slice - used, _token);
                var (nextEnd, serpentinePlan) = serpentine.Next(nextBudget);
                Absorb(nextBudget);
                if (nextEnd == FoldStepEnd.Interrupted)
                    return (UnitOutcome.Interrupted, used, proposals, incumbent,
                        (Latched ? "cancelled" : "the slice ended") + " while the lane-serpentine plans were walked; "
                        + fold + "; " + Walked() + Unsearched());
                if (serpentinePlan is null)
                    break;
                plans++;
                // the bound consults the better of this unit's incumbent and the laned one
                var reference = incumbent is null ? _laneIncumbent
                    : _laneIncumbent is null || incumbent.Key.CompareTo(_laneIncumbent.Key) < 0
                        ? incumbent : _laneIncumbent;
                // Unlike the laned-fold pass, this test uses <=, so a best equal to the plan's
                // floor with its against-flow and bands also ends the tier.
                if (reference is { Key: { Crossings: 0 } key }
                    && key.Quality is { } floorBest
                    && AtClassFloor(reference) && reference.Key.StageClass <= ClassOf(stage)
                    && floorBest.CompareTo(LaneFloor(stage) with { AgainstFlow = serpentinePlan.Against,
                        Bands = serpentinePlan.Bands }) <= 0) {
                    // a plan the bound covers ends its tier
                    bounded++;
                    FloorStops++;
                    _unitFloorStop = true;
                    // Ending the tier lets the next pull move past the tier's remaining plans
                    // without building them.
                    serpentine.EndTier();
                    continue;
                }
                // A copy with the shifted index is what gets built and reported.
                var at = serpentinePlan with { Index = serpentineListed + serpentinePlan.Index };
                foreach (var axis in gapAxes) {
                    if (_token.IsCancellationRequested) {
                        Latched = true;
                        return (UnitOutcome.Interrupted, used, proposals, incumbent,
                            $"cancelled at plan {at.Index}; {fold}; {Walked()}{Unsearched()}");
                    }
                    if (slice - used <= 0)
                        return (UnitOutcome.Interrupted, used, proposals, incumbent,
                            $"the slice ended at plan {at.Index} {axis}; first not tried"
                            + $" {at} {axis}; {fold}; {Walked()}{Unsearched()}");
                    _order++;
                    var buildBudget = new StageBudget(slice - used, _token);
                    var structure = serpentine.Build(at, axis, buildBudget);
                    used += buildBudget.Spent;
                    // built counts every build, including those refused without an envelope.
                    built++;
                    // Walk refusals are only counted by name; the refused total stays at its
                    // laned-fold value.
                    if (structure.Envelope is null
                        && structure.Outcome is { } serpentineRefusal
                        && serpentineRefusal != "Interrupted")
                        refusals[serpentineRefusal] =
                            refusals.GetValueOrDefault(serpentineRefusal) + 1;
                    var serpentineOutcome = Judge(stage, index, structure.Slot, structure,
                        buildBudget.Spent, slice, ref used, ref proposals, ref incumbent,
                        Dyadic.Zero, at.Bands).Outcome;
                    if (_poolEndsUnit) return PoolEnd(slice, used, proposals, incumbent);
                    if (serpentineOutcome == "Interrupted")
                        return (UnitOutcome.Interrupted, used, proposals, incumbent,
                            (Latched ? "cancelled" : "the slice ended")
                            + $" at plan {at.Index} {axis}; {fold}; {Walked()}{Unsearched()}");
                    if (serpentineOutcome == "ZeroCrossing"
                        && DeclaredStageStopReached(incumbent, stage,
                            Reachable(plan, stage, index), plan))
                        return (UnitOutcome.Evaluated, used, proposals, incumbent,
                            $"a zero-crossing result at plan {at.Index} closes the stage"
                            + " under stage-quality/5 over both families;"
                            + $" {fold}; {Walked()}");
                }
            }
            // Reached when Next returned null; the line depends only on whether any eligible
            // incumbent was found across both halves.
            return (UnitOutcome.Evaluated, used, proposals, incumbent,
                (incumbent == null
                    ? "OfferedLanePlansExhausted: every laned-fold/1"
                        + " composition and every lane-serpentine/1"
                        + " plan of both tiers, each with its provisional-order"
                        + " crossing gaps, was judged, pruned or bound out and"
                        + " none was eligible"
                    : "DeclaredExhaustion: every laned-fold/1"
                        + " composition and every lane-serpentine/1"
                        + " plan of both tiers, each with its provisional-order"
                        + " crossing gaps, was judged, pruned or bound out; the"
                        + " unit's best under stage-quality/5"
                        + " is its result")
                + "; " + fold + "; " + Walked());
            // Reports the walk's counts, refusal names, position, summary and pruned counts, and
            // is used in every exit after the walk begins.
            string Walked() => $"lane-serpentine/1: {Dec(plans)} plan(s) offered,"
                + $" {Dec(built)} built, {Dec(bounded)} tier(s) ended by the bound" + ReasonNames()
                + "; the walk at " + serpentine.Position + "; "
                + serpentine.Summary + $"; pruned {serpentine.Pruned}"
                + " (place, cycle, span)";
            // Appended only on interrupted exits, naming the walk position the search stopped at.
            string Unsearched() => "; the rest of the walk from " + serpentine.Position
                + " is unsearched";
        }

        /// <summary>The laned stage's folded floor with no against-flow and one band.</summary>
        private StageQuality LaneFloor(int stage) =>
            FoldedFloor(stage) with { AgainstFlow = 0, Bands = 1 };

        /// <summary>Names the first key term in which a crossing-free laned incumbent falls
        /// below the unit bound at descriptor <paramref name="j"/>; null when none does or
        /// the comparison does not apply.</summary>
        private string? LaneDominationTerm(Result? inc, int stage, int j) {
            // A term is named only for a crossing-free incumbent under the "link-compact-lanes/4"
            // profile on a lane stage; otherwise no comparison applies.
            if (!(inc is { Key.Crossings: 0 } && _options.Profile == "link-compact-lanes/4"
                && IsLane(stage))) return null;
            var t = inc.Key;
            // Any bend, join, offset spine, around or run term set to nonzero makes the comparison
            // inapplicable.
            if (t.Bends != 0 || t.Joins != 0 || t.OffsetSpines != 0
                || t.Around != 0 || t.Runs != 0) return null;
            // Terms are compared in order: classes, stage class, stage quality, family group, then
            // descriptor. The first term that differs decides: below the bound names it, above
            // gives null.
            var klass = UnitClasses(j);
            if (t.Classes != klass) return t.Classes < klass ? "classes" : null;
            if (t.StageClass != ClassOf(stage)) return t.StageClass < ClassOf(stage) ? "stage class" : null;
            // An incumbent without a quality skips this term and goes on to the family group.
            if (t.Quality is { } quality && quality.CompareTo(UnitBound(LaneFloor(stage), j)) != 0)
                return quality.CompareTo(UnitBound(LaneFloor(stage), j)) < 0 ? "stage quality" : null;
            if (t.FamilyGroup != 2) return t.FamilyGroup < 2 ? "family group" : null;
            // With every earlier term equal, a descriptor below j names "descriptor"; j or above
            // gives null.
            return t.Descriptor >= j ? null : "descriptor";
        }
    }
}
