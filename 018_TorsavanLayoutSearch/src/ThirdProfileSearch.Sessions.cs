/*
 * Runs the lane phase of a search run and the per-proposal pipeline beneath it. LanePhase splits a
 * transferred budget across laned-fold and lane-serpentine units. Propose builds structural
 * proposals for a slot, consulting a grid-nogood cache keyed without gap and spacing. Judge
 * evaluates each built proposal and hands validated ones to Hold, and RunSessions drives router
 * alternatives under a metered grant. Spending is threaded through `ref used` against `slice`, and
 * cancellation sets Latched, which later units and sessions check. Rows and Units collect report
 * rows, and _tally gathers router counts in a finally block so every started session is counted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    private sealed partial class Run
    {
        /// <summary>
        /// Returns the best result, the units spent, a summary, and a flag that is true only when
        /// cancellation or an unfunded registration leaves the laned scope unsearched. The early
        /// exits are checked in a fixed order: both families left out, pool refusal, loose-bands/2
        /// binding, cancellation, whole-phase domination, then registration funding.
        /// </summary>
        public (Result, long, string, bool) LanePhase(long transfer, Result incumbent)
        {
            if (_options.WithoutLanedFold && _options.WithoutLaneSerpentine)
                return (incumbent, 0L, "phase L (lane-phase/1) not started: the caller left out both laned families (WithoutLanedFold, WithoutLaneSerpentine)", false);

            string refusal = PoolRefusal;
            if (refusal != null)
                return (incumbent, 0L, "phase L (lane-phase/1) not started: LaneHeadersExceedPool (" + refusal + "), so nothing is registered or charged", false);

            if (LooseTwoSizes.Of(_request.Sizes) is not null)
                return (incumbent, 0L, "phase L (lane-phase/1) not started: the run is bound to a loose-bands/2 band assignment, and loose-bands/2 is built only on an unfolded laned proposal, so laned-fold/1 and lane-serpentine/1 are outside its declared family (LooseBandOutsideFamily)", false);

            if (Latched || _token.IsCancellationRequested)
            {
                Latched = true;
                return (incumbent, 0L, "phase L (lane-phase/1) not started: cancellation latched; its laned-fold/1 and lane-serpentine/1 scope is unsearched", true);
            }

            // dominated stays true only if the incumbent bound-dominates both the stage 6 and the
            // stage 7 unit of every descriptor. With zero descriptors the loop never runs, so the
            // phase is reported as skipped by bound.
            bool dominated = true;
            for (int k = 0; k < Descriptors.Count && dominated; k++)
            {
                if (LaneDominationTerm(incumbent, 6, k) == null || LaneDominationTerm(incumbent, 7, k) == null)
                    dominated = false;
            }

            if (dominated)
            {
                PhaseLSkippedByBound = true;
                return (incumbent, 0L, "phase L (lane-phase/1) not started: the incumbent " + incumbent.StageName
                    + " dominates every phase L unit (laned-fold/1 and lane-serpentine/1) under its complete key bound (deciding term "
                    + string.Join(", ", Enumerable.Range(0, Descriptors.Count).Select(k => LaneDominationTerm(incumbent, 6, k)).Distinct())
                    + "), which is not a finding that the family is out of scope", false);
            }

            // Registration costs one unit per stage 6 unit and one per stage 7 unit, so 3
            // descriptors cost 6. Because the comparison is `<=`, the transfer must then be at
            // least 7, which leaves at least one unit for execution.
            long registration = 2L * Descriptors.Count;
            if (transfer <= registration)
                return (incumbent, 0L, "phase L (lane-phase/1) not started: " + FormatCount(transfer) + " unit(s) left after phase N cannot fund its registration of " + FormatCount(registration) + "; its laned-fold/1 and lane-serpentine/1 scope is unsearched", true);

            long left = transfer - registration;
            Result best = incumbent;
            int rowsBefore = Units.Count;

            // Units are ordered with every stage 6 unit first and every stage 7 unit after, each
            // group by descriptor index, so lane-serpentine units run against whatever best the
            // fold units produced.
            var units = new List<(int Stage, int Index)>();
            foreach (int stage in new[] { 6, 7 })
            {
                for (int index = 0; index < Descriptors.Count; index++)
                    units.Add((stage, index));
            }

            for (int p = 0; p < units.Count; p++)
            {
                (int stage, int index) = units[p];
                SizeDescriptor descriptor = Descriptors[index];

                if (Latched || _token.IsCancellationRequested)
                {
                    Latched = true;
                    Units.Add(new UnitRow(Names[stage], index, descriptor, UnitOutcome.Unreached, 0L, 0L, 0, "cancellation latched before the unit opened"));
                    continue;
                }

                // Domination is tested against the running best rather than the original
                // incumbent, so an improvement found by an earlier unit can make later units
                // dominated.
                string term = LaneDominationTerm(best, stage, index);
                if (term != null)
                {
                    Units.Add(new UnitRow(Names[stage], index, descriptor, UnitOutcome.SkippedByDesign, 0L, 0L, 0,
                        "lane-phase/1: bound-dominated, not out of scope; the incumbent " + best.StageName + " wins every candidate of the unit at the " + term + " term"));
                    BoundRows.Add(Units.Count - 1);
                    continue;
                }

                // Counts the undominated units from the current one onward, so the remaining
                // budget is divided only among units that will actually run. The current unit
                // passed the check above, so open is at least 1.
                int open = 0;
                for (int x = p; x < units.Count; x++)
                {
                    if (LaneDominationTerm(best, units[x].Stage, units[x].Index) == null)
                        open++;
                }

                long unitSlice = SliceOf(left, open);
                if (unitSlice == 0L)
                {
                    // A zero slice is recorded as Exhausted when the phase budget is used up, and
                    // as UnitUnfunded when budget remains but is too small to split.
                    Units.Add(new UnitRow(Names[stage], index, descriptor, left <= 0L ? UnitOutcome.Exhausted : UnitOutcome.UnitUnfunded, 0L, 0L, 0,
                        left <= 0L ? "phase L's work ended" : "a slice of 0 units"));
                    continue;
                }

                _laneIncumbent = best;
                // RunUnit lowers left through the ref parameter, which shrinks the slices given to
                // later units.
                Result result = RunUnit(stage, index, descriptor, DOf(stage), unitSlice, open, ref left, null);
                // A lower key is better. On equal keys the earlier result is kept.
                if (result != null && (best is null || result.Key.CompareTo(best.Key) < 0))
                    best = result;
            }

            // spent includes the registration, because left started at transfer minus
            // registration. For example, transfer 100, registration 6 and left 30 give spent 70
            // and execution 64.
            long spent = transfer - left;
            string outcome;
            // A reference comparison tells whether any unit replaced the incumbent, even when keys
            // compare equal.
            if (!ReferenceEquals(best, incumbent))
            {
                StageQuality quality = best.Key.Quality;
                outcome = "the best is phase L's, " + best.StageName
                    + (quality is null ? "" : " (" + quality + ")")
                    + ", classes " + FormatCount(best.Key.Classes);
            }
            else
            {
                outcome = "no laned-fold/1 or lane-serpentine/1 result beats the incumbent";
            }

            string summary = "phase L (lane-phase/1, laned-fold/1 under lane-columns/1 and lane-serpentine/1): registration "
                + FormatCount(registration) + "; " + StageSummary(6) + "; " + StageSummary(7)
                + "; execution " + FormatCount(spent - registration) + ", left " + FormatCount(left) + "; " + outcome;
            return (best, spent, summary, false);

            // Counts every row this phase added for the stage, including unreached, skipped and
            // unfunded rows, not only the units that ran.
            string StageSummary(int stage)
            {
                int rows = 0;
                for (int row = rowsBefore; row < Units.Count; row++)
                {
                    if (Units[row].Stage == Names[stage])
                        rows++;
                }
                return Names[stage] + " " + FormatCount(rows) + " unit(s)";
            }
        }

        /// <summary>
        /// Returns (null, null) when the proposal ceiling is reached. Otherwise it returns
        /// "Interrupted" or the outcome and proposal from Judge, or, when a grid nogood is
        /// replayed, a null outcome with the cached proposal.
        /// </summary>
        private (string, StructuralProposal) Propose(int stage, int index, ProposalSlot slot, long slice, ref long used, ref int proposals, ref Result best,
            List<Result> group = null, bool ceiling = true, bool captureHeld = false, IReadOnlyDictionary<(NodeId, Side), EdgeId> held = null)
        {
            // Proposals counted in _placementBuilt are subtracted, so placement proposals built on
            // new stages do not use up the ceiling.
            if (ceiling && proposals - _placementBuilt >= (IsNew(stage) ? NewCeiling : UnitCeiling))
                return (null, null);

            // Arrangements are recorded as reached before the cancellation and budget checks, so a
            // slot counts as reached even if it is then interrupted.
            if (slot.Arrangement >= PairWaveStart)
                PairReached.Add(slot.Arrangement);
            if (slot.Arrangement >= TreeWaveStart)
                TreeReached.Add(slot.Arrangement);

            if (_token.IsCancellationRequested)
            {
                Latched = true;
                return ("Interrupted", null);
            }
            // An exhausted slice returns Interrupted without latching, unlike cancellation.
            if (slice - used <= 0L)
                return ("Interrupted", null);

            // The cache key clears Gap and Spacing, so a refusal learned at one gap or spacing is
            // applied to the same slot at every other gap or spacing.
            ProposalSlot key = slot with { Gap = default, Spacing = default };
            string predicted = null;
            if (!_options.WithoutGridNogoods && _nogoods.TryGetValue(key, out var known))
            {
                // Outside shadow mode a cached refusal is replayed: one unit is charged, a row is
                // written and nothing is built. In shadow mode the prediction is only remembered,
                // and the proposal is still built so the two can be compared.
                if (!_options.GridNogoodShadow)
                {
                    _order++;
                    used++;
                    NogoodSkips++;
                    Rows.Add(new ProposalRow(_order, slot, Names[stage] + " Construction", known.Item1,
                        "grid-nogood/1: the unit refused the same choices as " + known.Item1 + " at another gap or spacing",
                        0, false, ImmutableSortedDictionary<string, string>.Empty, 1L));
                    return (null, known.Item2);
                }
                predicted = known.Item1;
            }

            List<OrderingEntry> honoured = Honoured();
            StructuralProposal proposal;
            (string, StructuralProposal) judged;
            // Each pass takes a new order number and charges its budget's spend. The loop rebuilds
            // only while DropOne returns true and cancellation and the remaining slice allow it.
            do
            {
                _order++;
                var budget = new StageBudget(slice - used, _token);
                proposal = StructuralProducer.Build(_ad, _ctx, slot, budget, _options.Profile, IsNew(stage), true, true, true, true, true,
                    !_options.WithoutLanePoolBound, !_options.WithoutReturnAssignmentScreen, captureHeld, held,
                    !_options.WithoutDecisionEntrySide, !_options.WithoutForcedBends, !_options.WithoutLaneSides, !_options.WithoutDecisionBends,
                    _options.WithBranchBends, _options.WithSpanBound, _options.SpanBoundShadow, _solveMemo,
                    !_options.WithoutMergeArrival, !_options.WithoutReturnAround, !_options.WithoutCrossLaneJogs, !_options.WithoutReturnJoin,
                    !_options.WithoutSharedStretches, !_options.WithoutSidewaysTail, !_options.WithoutForwardAround, honoured);
                used += budget.Spent;

                if (!proposal.OrderingShaped)
                {
                    // Only unshaped, non-duplicate proposals that named an outcome and built no
                    // envelope are cached or compared with a prediction.
                    if (!_options.WithoutGridNogoods && proposal.Outcome != null && !proposal.Duplicate && proposal.Envelope is null)
                    {
                        string met = proposal.Outcome;
                        if (predicted != null)
                        {
                            // A hit counts the units the cache would have saved. An Interrupted
                            // outcome is not counted as a miss, because running out of budget does
                            // not contradict the prediction.
                            if (met == predicted)
                            {
                                NogoodShadowHits++;
                                NogoodShadowWork += budget.Spent;
                            }
                            else if (met != "Interrupted")
                            {
                                NogoodShadowMisses++;
                                if (NogoodShadowFirstMiss == null)
                                    NogoodShadowFirstMiss = slot + ": " + predicted + " predicted, " + met + " met";
                            }
                        }
                        else if (GridNogoods.Proven.Contains(met))
                        {
                            // Only outcomes listed in GridNogoods.Proven are learned, and TryAdd
                            // keeps the first entry stored for a key.
                            _nogoods.TryAdd(key, (met, proposal));
                        }
                    }
                    else if (predicted != null && !proposal.Duplicate && proposal.Outcome != "Interrupted")
                    {
                        NogoodShadowMisses++;
                        if (NogoodShadowFirstMiss == null)
                            NogoodShadowFirstMiss = slot + ": " + predicted + " predicted, " + (proposal.Outcome ?? "built") + " met";
                    }
                }

                // The group size before judging lets DropOne tell which results this pass added.
                int groupBefore = group?.Count ?? 0;
                judged = Judge(stage, index, slot, proposal, budget.Spent, slice, ref used, ref proposals, ref best, null, 1, group);
                if (!DropOne(proposal, judged.Item1, group, groupBefore, honoured))
                    break;
            }
            while (!_token.IsCancellationRequested && slice - used > 0L);

            return judged;
        }

        /// <summary>
        /// Acts only in span-bound shadow mode and when the proposal reports where the bound was
        /// exceeded. A proposal that still built an envelope is a miss. Otherwise a FlowSpanGate
        /// outcome is a hit and any other outcome counts under another name, and the work after the
        /// exceed point is added, clamped at zero.
        /// </summary>
        private void TallySpanBound(ProposalSlot slot, StructuralProposal proposal, long built)
        {
            if (!_options.SpanBoundShadow || proposal.SpanBoundExceededAt is not long exceededAt)
                return;

            if (proposal.Envelope is not null)
            {
                SpanBoundMisses++;
                if (SpanBoundFirstMiss == null)
                    SpanBoundFirstMiss = slot + ": built with the least node flow span above the body";
                return;
            }

            if (proposal.Outcome == "FlowSpanGate")
                SpanBoundHits++;
            else
                SpanBoundOtherName++;
            SpanBoundWork += Math.Max(0L, built - exceededAt);
        }

        private (string Outcome, StructuralProposal Proposal) Judge(int stage, int index, ProposalSlot slot, StructuralProposal proposal, long built, long slice,
            ref long used, ref int proposals, ref Result best, Dyadic? turnScore = null, int bands = 1, List<Result> group = null)
        {
            string[] names = Names;
            // Resets the definitive flag for each proposal. Within Judge it is set true only when
            // evaluation ends without validation.
            _definitive = false;

            // Duplicates return before the proposal and Built counters, so they never count
            // against the ceiling.
            if (proposal.Duplicate)
            {
                Rows.Add(new ProposalRow(_order, slot, names[stage] + " Arrangement", "Duplicate", proposal.Detail, 0, false, proposal.Diagnostics, built));
                return (null, proposal);
            }

            if (proposal.Outcome == "Interrupted")
            {
                if (_token.IsCancellationRequested)
                    Latched = true;
                return ("Interrupted", proposal);
            }

            TallySpanBound(slot, proposal, built);
            proposals++;
            Built++;
            // Placement proposals on new stages are counted separately, and Propose subtracts this
            // count from its ceiling check.
            if (IsNew(stage) && slot.Arrangement >= PlacementStart)
                _placementBuilt++;

            if (proposal.Envelope is null)
            {
                Cheap++;
                if (_routerOn)
                    _tally.NotSearched++;
                Rows.Add(new ProposalRow(_order, slot, names[stage] + " Construction", proposal.Outcome, proposal.Detail, 0, false, proposal.Diagnostics, built));
                LearnPool(proposal);
                return (null, proposal);
            }

            string mismatch = StructuralLayout.ProfileMismatch(proposal.Envelope, _options.Profile,
                IsStructuralStage(stage) && !PlainTail(slot) && !PlainJoin(slot) && !PlainAround(slot));
            if (mismatch != null)
            {
                Cheap++;
                if (_routerOn)
                    _tally.NotSearched++;
                Rows.Add(new ProposalRow(_order, slot, names[stage] + " Construction", "ProfileMismatch", mismatch, 0, false, proposal.Diagnostics, built));
                return (null, proposal);
            }

            // Clearance is 14 for the default departure and 8 for any other.
            float clearance = slot.D == Convention.DepartureDefault ? 14f : 8f;
            LeafOutcome leaf = ProposalEvaluator.EvaluateProposal(_ctx, proposal.Envelope, clearance, _options.Relaxations, slice - used, _token, out ProposalSeam seam);
            // Dropping the seam when the router is off guarantees that RunSessions is never
            // reached below.
            if (!_routerOn)
                seam = null;
            used += leaf.Spent;
            if (IsStructuralStage(stage))
                _structuralLeaf = leaf;

            bool solved = leaf.Kind is LeafKind.Rejected or LeafKind.ValidationSucceeded;
            // For the slot with arrangement int.MaxValue, RegionValidationBound keeps the largest
            // spend of any solved evaluation.
            if (solved && slot.Arrangement == int.MaxValue)
                RegionValidationBound = Math.Max(RegionValidationBound, leaf.Spent);

            if (leaf.Kind is LeafKind.Interrupted or LeafKind.Cancelled)
            {
                // An Interrupted leaf latches only if the token is cancelled, while a Cancelled
                // leaf always latches.
                if (leaf.Kind == LeafKind.Cancelled || _token.IsCancellationRequested)
                    Latched = true;
                return ("Interrupted", proposal);
            }

            if (solved)
                Solved++;

            if (leaf.Kind != LeafKind.ValidationSucceeded)
            {
                // Leaf details longer than 600 characters are cut to 600 and end with "...".
                Rows.Add(new ProposalRow(_order, slot, names[stage] + " Evaluation", leaf.Kind + " " + leaf.Name,
                    leaf.Detail.Length > 600 ? leaf.Detail.Substring(0, 600) + "..." : leaf.Detail,
                    0, false, proposal.Diagnostics, built + leaf.Spent));
                if (_routerOn)
                    _tally.NotSearched++;
                _definitive = true;
                return (null, proposal);
            }

            if (_routerOn)
                _lastHeld = null;
            string heldOutcome = Hold(stage, index, slot, proposal, proposal.Envelope, leaf, built, slice - used, ref used, ref best, turnScore, bands, group, null, null, 0L, null);

            // Router sessions run only with the router on, a seam present, and a held outcome of
            // null or ZeroCrossing. Any other Hold outcome is returned as it is.
            if (!_routerOn || seam is null || !(heldOutcome == null || heldOutcome == "ZeroCrossing"))
                return (heldOutcome, proposal);

            // _definitive is saved and restored around RunSessions, so the caller sees the value
            // set while judging this proposal rather than one left by the session's Hold calls.
            bool definitive = _definitive;
            string session = RunSessions(stage, index, slot, proposal, seam, slice, ref used, ref best, turnScore, bands, group, _lastHeld);
            _definitive = definitive;
            // A session outcome replaces the held outcome only when it is Interrupted or Recheck.
            return (session == "Interrupted" || session == "Recheck" ? session : heldOutcome, proposal);
        }

        public RouterRunSummary RouterTally => _routerOn ? _tally : null;

        /// <summary>
        /// Returns null, Interrupted, Recheck, or the value of MeterExit. Every spend from the
        /// grant is also added to used.
        /// </summary>
        private string RunSessions(int stage, int index, ProposalSlot slot, StructuralProposal proposal, ProposalSeam seam, long slice, ref long used,
            ref Result best, Dyadic? turnScore, int bands, List<Result> group, Result own)
        {
            string[] names = Names;
            bool repair = _options.Router.Mode == RouterMode.Repair;

            _tally.Attempts++;
            // In repair mode, grouped proposals count as OutsideBound and get no session.
            if (repair && group != null)
            {
                _tally.OutsideBound++;
                return null;
            }

            RoutingGrant grant = RoutingGrant.For(_options.Router, slice, used);
            if (!grant.Started)
            {
                _tally.NotStarted++;
                return null;
            }

            _tally.Sessions++;
            _tally.Granted += grant.Units;
            var meter = new RouterMeter(grant.Units);
            RouterAlternatives alternatives = RouterAlternatives.Open(seam, meter);
            var facts = new RouterSessionFacts(grant.ToString(), grant.Units);
            RouterProbe?.Invoke(alternatives, meter);

            int heldCount = 0;
            string terminal = "Open";
            string note = "";
            bool charged = false;
            Result representative = null;
            ReturnRank rank = default;
            long[] groupNote = group == null ? null : GroupNote(group);
            TotalKey boundKey = null;
            bool breached = false;

            // The finally block always tallies the session and adds any admitted representative to
            // the group. It writes the session row only if the reserve was charged, so sessions
            // that could not pay leave no row.
            try
            {
                // The reserve is 15 units, or 20 when a group is being collected.
                if (!PayOnMeter(meter, SessionReserve(group != null), slice, ref used))
                {
                    terminal = MeterLabel(meter);
                    return MeterExit(meter);
                }
                charged = true;

                // In repair mode with this placement's own held result, the key bound is paid for
                // and built up front.
                if (repair && own != null)
                {
                    if (!PayOnMeter(meter, RetentionBound.KeyUnits(slot), slice, ref used))
                    {
                        terminal = MeterLabel(meter);
                        return MeterExit(meter);
                    }
                    boundKey = RetentionBound.Key(own.Key);
                }

                do
                {
                    // Before each step the running best is compared with the bound key. When the
                    // best already holds under the retention bound, no alternative of this
                    // placement can win, so the session ends.
                    if (boundKey is not null && best != null)
                    {
                        if (!PayOnMeter(meter, FifthProfileSearch.CompareUnits(best.Key, boundKey), slice, ref used))
                        {
                            terminal = MeterLabel(meter);
                            return MeterExit(meter);
                        }
                        if (RetentionBound.Holds(best.Key, boundKey))
                        {
                            terminal = "RetentionBound";
                            note = "retention-bound/1: the unit's best " + best.Row.Slot?.ToString() + " is at or ahead of every key this placement can reach";
                            return null;
                        }
                    }

                    RouterStep step = alternatives.Next(slice - used, _token);
                    used += step.Spent;
                    // groupNote slots count, in order: emitted alternatives, held alternatives,
                    // representatives added, and sessions that did not end as Exhausted.
                    if (groupNote != null && step.Emitted)
                        groupNote[0]++;

                    if (step.Kind == RouterStepKind.Alternative)
                    {
                        LeafOutcome leaf = step.Leaf;
                        var budget = new StageBudget(slice - used, _token);
                        string outcome = "Unfunded";
                        List<Result> admitted = group == null ? null : new List<Result>(1);
                        _lastHeld = null;

                        // If the meter refuses the step, Hold never runs and the outcome stays
                        // Unfunded, which ends the session. EndStep runs in finally whatever Hold
                        // does.
                        if (meter.BeginStep(budget))
                        {
                            try
                            {
                                long stepUsed = 0L;
                                // An admission cost of -1 means the meter refused the charge, so
                                // the outcome stays Unfunded.
                                long admission = admitted == null ? 0L : AdmissionUnits(leaf.Materialized, representative != null, meter);
                                if (admission >= 0L)
                                {
                                    // The built cost is the step's spend beyond the leaf's own,
                                    // clamped at zero. Hold gets a zero slice because its spending
                                    // is charged through the meter.
                                    outcome = Hold(stage, index, slot, proposal, seam.Envelope, leaf, Math.Max(0L, step.Spent - leaf.Spent), 0L, ref stepUsed, ref best,
                                        turnScore, bands, admitted, step.Provenance, meter, admission, facts);
                                    // A representative is considered only when Hold admitted
                                    // exactly one result.
                                    if (outcome == null && admitted != null && admitted.Count == 1)
                                        Admit(admitted[0], ref representative, ref rank);
                                }
                            }
                            finally
                            {
                                meter.EndStep();
                            }
                        }
                        used += budget.Spent;

                        if (outcome == "Unfunded")
                        {
                            terminal = "Unfunded " + MeterLabel(meter);
                            return MeterExit(meter);
                        }

                        // A held alternative is recognised from the last row: it must be eligible
                        // and carry the router.drawing diagnostic.
                        if (Rows.Count > 0)
                        {
                            ProposalRow last = Rows[Rows.Count - 1];
                            if (last is not null && last.Eligible && last.Diagnostics.ContainsKey("router.drawing"))
                            {
                                heldCount++;
                                if (groupNote != null)
                                    groupNote[1]++;
                            }
                        }

                        if (outcome == "Interrupted" || outcome == "Recheck")
                        {
                            terminal = outcome;
                            return outcome;
                        }

                        // In ungrouped repair sessions the first held alternative sets the bound
                        // key, and each later one must match its premise. A mismatch records a
                        // breach and clears the key, and bound checks stop for the rest of the
                        // session.
                        if (repair && !breached && group == null)
                        {
                            Result heldResult = _lastHeld;
                            if (heldResult != null)
                            {
                                long units = boundKey is null ? RetentionBound.KeyUnits(slot) : FifthProfileSearch.CompareUnits(heldResult.Key, boundKey);
                                if (!PayOnMeter(meter, units, slice, ref used))
                                {
                                    terminal = MeterLabel(meter);
                                    return MeterExit(meter);
                                }
                                if (boundKey is null)
                                {
                                    boundKey = RetentionBound.Key(heldResult.Key);
                                }
                                else
                                {
                                    string premise = RetentionBound.Premise(heldResult.Key, boundKey);
                                    if (premise != null)
                                    {
                                        breached = true;
                                        boundKey = null;
                                        Breach("retention-bound/1: the held router alternative " + heldResult.Row.Slot?.ToString() + " of " + names[stage]
                                            + " differs from its placement's bound key in " + premise);
                                    }
                                }
                            }
                        }
                    }
                    else if (step.Kind == RouterStepKind.Rejected)
                    {
                        LeafOutcome rejected = step.Leaf;
                        bool longDetail = rejected.Detail.Length > 600;
                        // The charge covers the row text: the detail capped at 603 characters (600
                        // plus "..."), 2 for "; ", and the provenance note.
                        if (!PayOnMeter(meter, TextUnits((longDetail ? 603 : rejected.Detail.Length) + 2 + NoteChars(step.Provenance)), slice, ref used))
                        {
                            terminal = "Unfunded " + MeterLabel(meter);
                            return MeterExit(meter);
                        }
                        string detail = (longDetail ? rejected.Detail.Substring(0, 600) + "..." : rejected.Detail) + "; " + RouterNote(step.Provenance);
                        Rows.Add(new ProposalRow(_order, slot, names[stage] + " Router Evaluation", rejected.Kind + " " + rejected.Name, detail, 0, false, proposal.Diagnostics, step.Spent));
                    }
                    else
                    {
                        // Any other step kind ends the session, and only Stopped goes through
                        // MeterExit.
                        terminal = StepLabel(step);
                        note = step.Detail;
                        return step.Kind == RouterStepKind.Stopped ? MeterExit(meter) : null;
                    }
                }
                while (repair || alternatives.WholeValid <= 0 && alternatives.Emitted < 8);

                terminal = "EvidenceQuota";
                return null;
            }
            finally
            {
                if (representative != null)
                {
                    group.Add(representative);
                    groupNote[2]++;
                    _tally.Representatives++;
                }

                _tally.Ended(terminal);
                facts.Spent = meter.SessionSpent;
                facts.Terminal = terminal;
                _tally.Emitted += alternatives.Emitted;
                _tally.WholeValid += alternatives.WholeValid;
                _tally.Rejected += alternatives.Rejected;
                _tally.Held += heldCount;
                _tally.Spent += meter.SessionSpent;
                // Sessions ending Exhausted are left out of the fourth group count.
                if (groupNote != null && terminal != "Exhausted")
                    groupNote[3]++;

                string record = "router-adapter/1 session: " + grant
                    + "; problem " + (alternatives.ProblemIdentity ?? "not built")
                    + "; emitted " + alternatives.Emitted.ToString(CultureInfo.InvariantCulture)
                    + ", whole-valid " + alternatives.WholeValid.ToString(CultureInfo.InvariantCulture)
                    + ", rejected " + alternatives.Rejected.ToString(CultureInfo.InvariantCulture)
                    + ", held " + heldCount.ToString(CultureInfo.InvariantCulture)
                    + "; spent " + meter.SessionSpent.ToString(CultureInfo.InvariantCulture)
                    + " of the grant"
                    + (note.Length > 0 ? "; " + note : "");
                // The session record is cut to SessionRecordChars, with its last three characters
                // replaced by "...".
                if (record.Length > SessionRecordChars)
                    record = record.Substring(0, SessionRecordChars - 3) + "...";

                if (charged)
                    Rows.Add(new ProposalRow(_order, slot, names[stage] + " Router Session", terminal, record, 0, false, proposal.Diagnostics, meter.SessionSpent));
            }
        }

        private static long SessionReserve(bool grouped) => 15L + (grouped ? 5L : 0L);

        /// <summary>
        /// Charges the meter one unit per natural return, one per route and one more, and returns
        /// -1 if the meter refuses. Otherwise it returns the return-key units, plus 4 when a
        /// representative is already pending comparison.
        /// </summary>
        private long AdmissionUnits(MaterializedDrawing d, bool pending, RouterMeter meter)
        {
            ImmutableArray<NaturalReturn> returns = _ad.Request.Analysis?.Returns ?? ImmutableArray<NaturalReturn>.Empty;
            if (!meter.TryCharge(returns.Length + d.Routes.Length + 1))
                return -1L;
            return ReturnKeyUnits(d, returns) + (pending ? 4L : 0L);
        }
    }
}
