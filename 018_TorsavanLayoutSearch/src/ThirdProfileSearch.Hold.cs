/*
 * Screens one built candidate, writes its row and keeps its result, charging unit budgets for the
 * work as it goes. Hold charges the optional router meter and then runs the mandatory checks and
 * the native text gate. It writes a ProposalRow and builds the TotalKey from the enabled key
 * groups. The result then joins a return group or competes with the stage's best result. Grouped
 * results are ranked through ReturnRank: Admit keeps the better of two, ChooseReturns picks among
 * a whole set and notes the choice, and Held compares that pick with the ungrouped best. Cost
 * helpers such as TextUnits, NoteChars, EnvelopeUnits and HeldUnits count the units of a piece of
 * work without doing it, so it can be paid for first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    /// <summary>
    /// One search run under one budget. Rows accumulate in [Rows] and the run's
    /// best keyed result is the winner. A return-bearing candidate is not held
    /// the moment it arrives: every return assignment — the arrangement's own and
    /// each place alternative, one leaf each — is priced, and the best kept.
    /// </summary>
    private sealed partial class Run
    {
        /// <summary>Keeps <paramref name="alternative"/> if it outranks the pending one, replacing the pending result when it does.</summary>
        private void Admit(Result alternative, ref Result pending, ref ReturnRank pendingRank)
        {
            // The return key is computed once here and cached on the copy as Return, so
            // ChooseReturns can reuse it instead of calling ReturnKey again.
            var (nearest, length) = ReturnKey(alternative);
            // Ranks order by a 0/1 crossing flag first, so any crossing-free result outranks every
            // result with crossings; crossing count, route bends, nearest lane visits and return
            // length follow.
            var rank = new ReturnRank(alternative.Key.Crossings != 0 ? 1 : 0, alternative.Key.Crossings, alternative.Key.RouteBends, nearest, length);
            // A tie (Compare == 0) keeps the pending result, so among equal ranks the first one
            // admitted stays.
            if (pending != null && ReturnRank.Compare(rank, pendingRank) >= 0)
            {
                return;
            }

            pending = new Result
            {
                Row = alternative.Row,
                Leaf = alternative.Leaf,
                Envelope = alternative.Envelope,
                Imbalance = alternative.Imbalance,
                Key = alternative.Key,
                Pending = alternative.Pending,
                GateDetail = alternative.GateDetail,
                Context = alternative.Context,
                StageName = alternative.StageName,
                Router = alternative.Router,
                Session = alternative.Session,
                Return = (nearest, length),
            };
            pendingRank = rank;
        }

        /// <summary>The unit cost of keying a drawing's returns: the natural returns, the routes, a lane sort, and each natural return's route against every lane.</summary>
        private static long ReturnKeyUnits(MaterializedDrawing d, ImmutableArray<NaturalReturn> natural)
        {
            // Natural return edges are put in a set, so duplicate entries count once both in the
            // total and in the per-route membership test below.
            var nat = natural.Select(x => x.Edge).ToHashSet();
            var lanes = (long)d.Lanes.Length;
            // A fixed part: one unit per distinct natural return, one per route, and lanes·⌈log2
            // lanes⌉ for sorting the lanes, which is zero for zero or one lane. For 4 lanes the
            // sort term is 4·2 = 8.
            var parent = nat.Count + d.Routes.Length + lanes * (lanes > 1 ? (long)Math.Ceiling(Math.Log2(lanes)) : 0L);
            foreach (var r in d.Routes)
            {
                if (nat.Contains(r.Id))
                {
                    // Each natural return's route pays, per segment, one unit plus two per lane,
                    // plus two per lane once. A route with 3 points over 4 lanes costs 2·(1+8) + 8
                    // = 26.
                    parent += Math.Max(0, r.Points.Length - 1) * (1L + 2L * lanes) + 2L * lanes;
                }
            }
            return parent;
        }

        /// <summary>The router counters kept for <paramref name="group"/>, created on first use.</summary>
        private long[] GroupNote(List<Result> group)
        {
            // The counters are keyed by the group list itself. RouterGroupText reads slot 0 as
            // router alternatives emitted, slot 1 as held, and slot 3 as sessions that ended
            // early.
            if (!_groupNotes.TryGetValue(group, out var note))
            {
                _groupNotes[group] = note = new long[4];
            }

            return note;
        }

        /// <summary>The reason a stopped meter ends the stage, or null when it does not.</summary>
        private string MeterExit(RouterMeter meter)
        {
            // A defective meter does not end the stage through this check; the defect shows only
            // in MeterLabel and StepLabel.
            if (meter.Defect != RouterMeterDefect.None)
            {
                return null;
            }

            // Cancellation, whether seen by the meter or on the token, latches the run. A spent
            // unit slice interrupts only this stage and does not latch.
            if (meter.Cause == RouterMeterCause.Cancelled || _token.IsCancellationRequested)
            {
                Latched = true;
                return "Interrupted";
            }

            return meter.Cause == RouterMeterCause.UnitSlice ? "Interrupted" : null;
        }

        private static string MeterLabel(RouterMeter meter) =>
            meter.Defect == RouterMeterDefect.None ? meter.Cause.ToString() : "MeterDefect " + meter.Defect;

        private static string StepLabel(RouterStep step) => step.Kind switch
        {
            RouterStepKind.Stopped => step.Cause.ToString(),
            RouterStepKind.Ineligible => "Ineligible " + step.Gate,
            RouterStepKind.Faulted => step.Kind + " " + step.Fault,
            RouterStepKind.MeterDefect => "MeterDefect " + step.Defect,
            _ => step.Kind.ToString(),
        };

        /// <summary>Charges <paramref name="units"/> on the meter within one step funded by what is left of <paramref name="slice"/>.</summary>
        private bool PayOnMeter(RouterMeter meter, long units, long slice, ref long used)
        {
            // The step is funded only with what is left of the slice after earlier spending.
            var budget = new StageBudget(slice - used, _token);
            if (!meter.BeginStep(budget))
            {
                // A refused step charges nothing and leaves used unchanged.
                return false;
            }

            var paid = meter.TryCharge(units);
            // EndStep runs whether or not the charge succeeded, and used then grows by whatever
            // the step's budget recorded as spent.
            meter.EndStep();
            used += budget.Spent;
            return paid;
        }

        private static long TextUnits(string text) => TextUnits((long)text.Length);

        /// <summary>Unit cost of <paramref name="chars"/> UTF-16 chars.</summary>
        private static long TextUnits(long chars) => 1L + (chars + 63L) / ProviderCallUnits;

        /// <summary>The router provenance note appended to a row's detail.</summary>
        private static string RouterNote(RouterProvenance p) =>
            "router-adapter/1" + NoteOrdinal + p.Ordinal.ToString(CultureInfo.InvariantCulture)
            + NoteProblem + p.ProblemIdentity
            + NoteAlternative + p.AlternativeIdentity
            + NoteSegments + p.Segments.ToString(CultureInfo.InvariantCulture)
            + NoteBends + p.Bends.ToString(CultureInfo.InvariantCulture)
            + NoteLength + p.TotalLength;

        /// <summary>The length of <see cref="RouterNote"/>, counted without building it.</summary>
        private static long NoteChars(RouterProvenance p) =>
            "router-adapter/1".Length + NoteOrdinal.Length + Digits(p.Ordinal)
            + NoteProblem.Length + p.ProblemIdentity.Length
            + NoteAlternative.Length + p.AlternativeIdentity.Length
            + NoteSegments.Length + Digits(p.Segments)
            + NoteBends.Length + Digits(p.Bends)
            + NoteLength.Length + p.TotalLength.Length;

        /// <summary>The decimal length of <paramref name="v"/>, a minus sign counted.</summary>
        private static int Digits(long v)
        {
            // A negative value starts at two, for the sign and the last digit. Dividing before
            // negating keeps long.MinValue from overflowing. For −305: n=2, then r=30 makes 3, r=3
            // makes 4, and r=0 stops, matching "-305".
            var n = v < 0 ? 2 : 1;
            for (var r = v < 0 ? -(v / 10) : v / 10; r > 0; r /= 10)
            {
                n++;
            }
            return (int)n;
        }

        private static long EnvelopeUnits(LeafOutcome leaf, long points)
        {
            var d = leaf.Materialized;
            // One unit for each node, label, route point and route of the drawing.
            return d.Nodes.Length + d.Labels.Length + points + d.Routes.Length;
        }

        private static long PointsOf(MaterializedDrawing d)
        {
            var points = 0L;
            foreach (var r in d.Routes)
            {
                points += r.Points.Length;
            }
            return points;
        }

        /// <summary>The units of holding an eligible result: its points and nodes, its key and slot vector, and the compare against the best.</summary>
        private static long HeldUnits(LeafOutcome leaf, long points, ProposalSlot slot, Result best, List<Result> group)
        {
            var d = leaf.Materialized;
            // The fixed 1 + 8 are added as they stand. The compare cost is counted only when Hold
            // will actually compare, that is when the result is ungrouped and a best exists.
            return points + d.Nodes.Length + FifthProfileSearch.KeyScalarUnits + FifthProfileSearch.VectorUnits(slot) + 1L + 8L + (group == null && best != null ? FifthProfileSearch.CompareUnits(slot, best.Key.Slot) : 0L);
        }

        /// <summary>
        /// Writes one screened-candidate row and holds its result when eligible;
        /// returns the reason the stage stops, or null to go on.
        /// </summary>
        private string Hold(
            int stage, int index, ProposalSlot slot, StructuralProposal proposal,
            ProposalEnvelope envelope, LeafOutcome leaf, long built, long textAllowance, ref long used, ref Result best,
            Dyadic? turnScore, int bands, List<Result> group,
            RouterProvenance router, RouterMeter meter = null, long admission = 0, RouterSessionFacts session = null)
        {
            // The slice limit is fixed before the gate spends anything and is later handed to
            // StructuralScoring.
            var slice = used + textAllowance;
            // The candidate's routes and envelope are charged before the gate.
            if (meter != null && !meter.TryCharge(leaf.Materialized.Routes.Length + 1L))
            {
                return "Unfunded";
            }

            var points = PointsOf(leaf.Materialized);
            if (meter != null && !meter.TryCharge(EnvelopeUnits(leaf, points)))
            {
                return "Unfunded";
            }

            var (mandatory, detail, imbalance, spread, rectified) = StructuralLayout.MandatoryWithImbalance(_ad, leaf, proposal, _options);
            var crossings = leaf.Validated.Crossings.Length;
            NativeGate gate = null;
            // The text gate runs only for results that pass the mandatory checks, and only when
            // the size source can measure native text.
            if (mandatory && _sizes is INativeSizeSource source)
            {
                // The gate pays from the flat text allowance, or from the
                // candidate's own meter when one is given.
                var room = textAllowance;
                var gateUsed = 0L;
                Func<long, bool> pay = k =>
                {
                    if (_token.IsCancellationRequested)
                    {
                        Latched = true;
                        return false;
                    }

                    // Refuses a charge larger than what remains of the flat allowance, so gateUsed
                    // never exceeds textAllowance.
                    if (k > room - gateUsed)
                    {
                        return false;
                    }

                    gateUsed += k;
                    return true;
                };
                if (meter != null)
                {
                    // With a meter, the gate pays the meter directly; gateUsed stays zero and used
                    // is not advanced by the gate.
                    pay = meter.TryCharge;
                }
                try
                {
                    gate = source.TextGate(_ctx, _ad, leaf.Validated, new UnitMeter(pay));
                }
                catch (UnitMeter.Ended) when (meter != null)
                {
                    return "Unfunded";
                }
                catch (UnitMeter.Ended)
                {
                    // Units spent before the gate ended are still recorded in used before the
                    // stage stops.
                    used += gateUsed;
                    return "Interrupted";
                }

                used += gateUsed;
            }

            // When the gate asks for new sizes, a non-eligible SizingRecheck row is written, the
            // new sizes are stored in _recheck, and the stage stops.
            if (gate != null && Recheck(gate) is { } resized)
            {
                var refused = $"{detail}; {gate}; re-sized {resized}";
                if (meter != null && !meter.TryCharge(TextUnits(refused)))
                {
                    return "Unfunded";
                }

                Rows.Add(new ProposalRow(_order, slot, Names[stage] + " Eligibility",
                    "SizingRecheck", refused, crossings, false, proposal.Diagnostics, built + leaf.Spent));
                _recheck = resized;
                return "Recheck";
            }

            var result = _sizes is ISyntheticSizeProvider ? "; text gate not run: synthetic sizes" : gate != null ? $"; {gate}" : "; text gate not run: ineligible";
            var failed = gate?.Failed is { Count: > 0 };
            // Ineligible first, then a gate with failures. A gate that is missing or passed gives
            // Eligible or EligibleWithCrossings, and a gate that ran without passing or failing
            // gives EligiblePendingTextGate.
            var status = !mandatory ? "Ineligible" : failed ? "TextGateFailed" : gate == null || gate.Passed ? crossings == 0 ? "Eligible" : "EligibleWithCrossings" : "EligiblePendingTextGate";
            // A pending gate still counts as eligible; the result is marked Pending further down.
            var rowEligible = mandatory && !failed;
            // Structural stages are not metered here, so an eligible structural result arriving
            // with a meter ends the stage as Unfunded.
            if (rowEligible && IsStructuralStage(stage) && meter != null)
            {
                return "Unfunded";
            }

            if (rowEligible && IsStructuralStage(stage))
            {
                // The ungrouped best is passed only when no group is used. A non-null frame means
                // scoring stopped partway and is kept in StructuralStep.
                var framed = StructuralScoring(stage, index, slot, leaf, crossings, group == null ? best : null, slice, ref used);
                if (framed != null)
                {
                    StructuralStep = framed;
                    return "Interrupted";
                }
            }

            // Prices the row text before building it. The 12 is the length of the "; imbalance "
            // literal and 2 is the "; " before the router note. Eligible rows also pay the held
            // units and the caller's admission.
            if (meter != null && !meter.TryCharge(TextUnits(detail.Length + 12L + imbalance.Length + result.Length + (router == null ? 0L : 2L + NoteChars(router))) + 1L + (rowEligible ? HeldUnits(leaf, points, slot, best, group) + admission : 0L)))
            {
                return "Unfunded";
            }

            var eligibility = detail + "; imbalance " + imbalance + result + (router == null ? "" : "; " + RouterNote(router));
            var row = new ProposalRow(
                _order, slot,
                Names[stage] + (router == null ? " Eligibility" : " Router Eligibility"),
                status, eligibility, crossings,
                rowEligible,
                router == null ? proposal.Diagnostics : proposal.Diagnostics.SetItem("router.drawing", leaf.Materialized.GeometryJson),
                built + leaf.Spent);
            Rows.Add(row);
            // Overwritten on every row, so it reflects only the latest row written.
            _definitive = status == "TextGateFailed";
            if (!rowEligible)
            {
                return null;
            }

            // Records the clock only at the first eligible result of the run.
            FirstEligibleTicks ??= Clock.ElapsedTicks;
            // Adds the magnitudes: spread −3/2 and rectified 1/4 give 7/4. If the sum cannot be
            // formed, the signed spread is used unchanged.
            var adjusted = Dyadic.TryAdd(spread.Sign < 0 ? -spread : spread, rectified.Sign < 0 ? -rectified : rectified, out var wide) ? wide : spread;
            var key = new TotalKey(
                crossings, ClassOf(stage), index, slot, adjusted, 0)
            {
                Quality = QualityOf(stage, slot, proposal, leaf, turnScore, bands),
                Composition = Folded(stage) || IsLane(stage) ? slot.Arrangement : -1,
                Classes = _ratio ? ClassesOf(leaf) : 0,
                Wave = IsLane(stage) ? 2 : IsNew(stage) ? 1 : 0,
                FamilyGroup = GroupOf(stage),
            };
            // The framing knobs: each disables one key group.
            if (!_options.WithoutDecisionBends && key.Quality != null)
            {
                key = key with { Bends = DecisionBendsOf(leaf.Materialized, proposal.Envelope.Candidate) };
            }

            if (!_options.WithoutMergeArrival && key.Quality != null)
            {
                // Merged arrivals replace Joins, and the return joins and shared stretches below
                // add to it, so this assignment has to come first. With 2, 1 and 3 the total is 6.
                key = key with { Joins = proposal.MergedArrivals };
            }

            if (!_options.WithoutReturnJoin && key.Quality != null && proposal.ReturnJoins > 0)
            {
                key = key with { Joins = key.Joins + proposal.ReturnJoins };
            }

            if (!_options.WithoutSharedStretches && key.Quality != null && proposal.SharedStretches > 0)
            {
                key = key with { Joins = key.Joins + proposal.SharedStretches };
            }

            // Offset spines share the shared-stretches switch.
            if (!_options.WithoutSharedStretches && key.Quality != null && proposal.OffsetSpines > 0)
            {
                key = key with { OffsetSpines = proposal.OffsetSpines };
            }

            if (!_options.WithoutSidewaysTail && key.Quality != null && proposal.SidewaysTails > 0)
            {
                key = key with { Runs = proposal.SidewaysTails };
            }

            // Around counts are set when either around switch is on.
            if (!_options.WithoutReturnAround || !_options.WithoutForwardAround)
            {
                if (key.Quality != null)
                {
                    if (!proposal.AroundReturns.IsEmpty)
                    {
                        key = key with { Around = proposal.AroundReturns.Length, AroundLength = InkLength(leaf.Materialized, proposal.AroundReturns) };
                    }
                }
            }

            if (!_options.WithoutReadingDirection && leaf.Materialized is { } placed && _request.Request.Analysis is { } premises)
            {
                // Built once per request, read-only.
                _forwardEnds ??= premises.Forward.Select(id => _request.Request.Edges.First(e => e.Id.Equals(id))).Select(e => (e.From, e.To)).ToList();
                // Turning orientation off gives a neutral pair of not backwards and zero starts
                // off.
                var (backwards, startsOff) = _options.WithoutOrientation ? (false, 0) : PlacementRules.Orientation(placed, _forwardEnds, _request.Request.Map.Direction);
                key = key with
                {
                    AgainstReading = PlacementRules.AgainstReading(placed, _forwardEnds, _request.Request.Map.Direction, _options.WithLinesAgainstFlow, !_options.WithoutReadingKinds),
                    Lines = placed.Routes.Length,
                    StrictReading = !_options.WithoutStrictReading,
                    Backwards = backwards,
                    StartsOff = startsOff,
                };
                if (!_options.WithoutReadingKinds)
                {
                    var (turned, turns) = PlacementRules.TurnedRuns(placed, _request.Request.Map.Direction);
                    key = key with { ReadingKinds = true, Turned = turned, Turns = turns, TurnAllowance = _options.ReadingTurnAllowance };
                }
            }

            if (!_options.WithoutRouteTerms && leaf.Materialized is { } routed)
            {
                var (bends, over, off) = PlacementRules.RouteTerms(routed);
                key = key with { RouteBends = bends, OverMinimum = over, LabelsOff = off };
            }

            if (_options.WithClearanceEight && leaf.Materialized is { } cleared)
            {
                key = key with { UnderFourteen = PlacementRules.UnderFourteen(cleared) };
            }

            // The breach checks below only set flags and report; none of them changes the key or
            // the choice.
            if (_ratio && AssignmentClasses(index) is int held && held != key.Classes)
            {
                _classPremiseBroken = true;
                Breach($"the held result {slot} of {Names[stage]} draws {key.Classes.ToString(CultureInfo.InvariantCulture)} classes, and its size assignment holds {held.ToString(CultureInfo.InvariantCulture)}");
            }

            // A size area that differs from the assignment's unit area is a breach.
            if (_textBox && UnitArea(index) is { } unit && key.Quality?.SizeArea is { } area && area != unit)
            {
                _classPremiseBroken = true;
                Breach($"the held result {slot} of {Names[stage]} draws a size area of {area.ToFractionString()}, and its size assignment holds {unit.ToFractionString()}");
            }

            // The return-floor premise: a held key's against-flow count below
            // the floor is a breach — checking aid only, never decision input.
            if (key.Quality is { } premiseQuality && premiseQuality.AgainstFlow < AgainstFlowFloor)
            {
                var floor = AgainstFlowFloor;
                _afPremiseBroken = true;
                Breach($"the held result {slot} of {Names[stage]} has against-flow {premiseQuality.AgainstFlow.ToString(CultureInfo.InvariantCulture)}, below the return floor {floor.ToString(CultureInfo.InvariantCulture)}");
            }

            // Checking aid only: the probe's answer on the result just held.
            if (BreachProbe is { } probe && probe(Rows.Count) is { } broke)
            {
                _afPremiseBroken = true;
                Breach(broke);
            }

            var keyed = new Result
            {
                Row = row,
                Leaf = leaf,
                Envelope = envelope,
                Imbalance = imbalance,
                Key = key,
                Pending = gate != null && !gate.Passed,
                GateDetail = gate?.ToString() ?? "",
                Context = _ctx,
                StageName = Names[stage],
                Router = router,
                Session = session,
            };
            HeldProbe?.Invoke(new HeldCandidate(row, key, leaf.Materialized, leaf.Validated, proposal.Envelope, _ctx));
            // With the router on, the last held result is kept even when it does not become best.
            if (_routerOn) { _lastHeld = keyed; }
            if (group != null)
            {
                // Grouped results are only gathered here and ranked later, so the zero-crossing
                // stop does not apply to them.
                group.Add(keyed);
                return null;
            }

            // RetentionBound decides replacement; a null best is passed as a null key.
            if (RetentionBound.Replaces(keyed.Key, best?.Key))
            {
                best = keyed;
            }

            // Any eligible zero-crossing result ends the stage, whether or not it replaced best.
            return crossings != 0 ? null : "ZeroCrossing";
        }

        /// <summary>The single held candidate of a stage with nothing to price, or the retained minimum of one with.</summary>
        private Result Held(Result best, List<Result> group)
        {
            // The group's pick wins only when its key is strictly lower than best's, or when there
            // is no best; exhausted false marks the note as partial.
            if (group != null && ChooseReturns(group, exhausted: false) is { } held && (best == null || held.Key.CompareTo(best.Key) < 0))
            {
                return held;
            }

            return best;
        }

        /// <summary>The count of complete return assignments, computed once.</summary>
        private long ReturnFamily => _returnFamily ??= StructuralProducer.ReturnAlternatives(_request.Request, _options.Profile, !_options.WithoutReturnAround);

        /// <summary>The lexicographic best of a held set via [ChooseReturns], honoring its exhaustion note.</summary>
        private Result ChooseReturns(List<Result> group, bool exhausted = true)
        {
            if (group.Count == 0)
            {
                return null;
            }

            var ranks = new List<ReturnRank>(group.Count);
            var alts = new List<string>();
            foreach (var r in group)
            {
                // Uses the key cached by Admit when present, and computes it otherwise.
                var (nearest, length) = r.Return ?? ReturnKey(r);
                ranks.Add(new ReturnRank(r.Key.Crossings != 0 ? 1 : 0, r.Key.Crossings, r.Key.RouteBends, nearest, length));
                // Every member is listed in the note with its slot, lane visits and return length.
                alts.Add($"{r.Row.Slot} visits {nearest.ToString(CultureInfo.InvariantCulture)} length {length.ToFractionString()}");
            }

            var index = ReturnRank.Choose(ranks);
            var best = group[index];
            var rank = ranks[index];
            // The note records the member count, the size of the return family, whether the search
            // was exhausted, the chosen slot with its rank, and every alternative.
            var note = $"return-choice/1: {group.Count.ToString(CultureInfo.InvariantCulture)} held of the arrangement's place 0, its place alternatives and {ReturnFamily.ToString(CultureInfo.InvariantCulture)} complete return assignments, "
                + (exhausted ? "every one explored (family exhausted); chosen " : "the slice ending before every one was explored; best found within the explored ones, chosen ")
                + $"{best.Row.Slot} with avoidable lane visits {rank.Visits.ToString(CultureInfo.InvariantCulture)} and return length {rank.Length.ToFractionString()} ({string.Join("; ", alts)})"
                + RouterGroupText(group);
            return new Result
            {
                Row = best.Row with { Detail = best.Row.Detail + "; " + note },
                Leaf = best.Leaf,
                Envelope = best.Envelope,
                Imbalance = best.Imbalance,
                Key = best.Key,
                Pending = best.Pending,
                GateDetail = best.GateDetail,
                Context = best.Context,
                StageName = best.StageName,
                Router = best.Router,
                Session = best.Session,
            };
        }

        /// <summary>The return-choice note alone, for the close line's histogram.</summary>
        private string RouterGroupText(List<Result> group)
        {
            // No text when the router is off or when no counters were ever created for this group.
            if (!_routerOn || !_groupNotes.TryGetValue(group, out var t))
            {
                return "";
            }

            // Members that carry router provenance are the stored representatives; the rest are
            // counted as baseline members.
            var kept = group.Count(r => r.Router != null);
            return $"; router-adapter/1: {(group.Count - kept).ToString(CultureInfo.InvariantCulture)} baseline member(s) held, {t[0].ToString(CultureInfo.InvariantCulture)} router alternative(s) emitted and {t[1].ToString(CultureInfo.InvariantCulture)} held, stored as {kept.ToString(CultureInfo.InvariantCulture)} group representative(s), one per session" + (t[3] > 0 ? $"; {t[3].ToString(CultureInfo.InvariantCulture)} session(s) ended before their declared routing domain was exhausted, so no router domain is claimed explored" : "");
        }

        /// <summary>The return-choice note inside a held row's detail.</summary>
        private static string ReturnNote(Result r)
        {
            var detail = r.Row.Detail;
            // Ordinal search for the marker that ChooseReturns writes; the note runs to the end of
            // the detail, and an empty string means no choice was noted.
            var at = detail.IndexOf("return-choice/1: ", StringComparison.Ordinal);
            return at < 0 ? "" : detail[at..];
        }
    }
}
