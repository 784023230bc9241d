/*
 * Runs the new-family phase ("phase N") of a layout search and the per-unit execution that it
 * shares with other stages. NewPhase checks stop conditions, pays a discovery prepass and a
 * registration charge from the transferred allowance, and publishes the discovered offers into the
 * run's shared state. It then spends the rest over stages 4 and 5 through NewFirstPass, or through
 * SharePass when structural stages fold in. On a second schedule, NewLend spends what is left on
 * units that were deferred. Stage is the general per-descriptor loop. Both paths run units through
 * RunUnit, which retries sizing rechecks, records UnitRows and marks carried units.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Model;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    private sealed partial class Run
    {
        /// <summary>
        /// Returns the best result (the incumbent when nothing beats it), the units actually
        /// charged, a report line, the offered family names, and whether the scope was left
        /// unsearched. Early exits charge 0. A failed registration charges only discovery.
        /// </summary>
        public (Result?, long, string, List<(int, string)>, bool) NewPhase(long transfer, Result? incumbent,
            bool second, bool shareStructural = false)
        {
            // Report text for the exits that leave the new-family scope unsearched. Each exit that
            // uses it returns true as the last tuple element.
            string Unsearched(string why) =>
                "phase N " + why + "; its new-family scope is unsearched, and no offer or unit count is claimed for it";
            // Cancellation is checked first and latched, so later phases and units see it without
            // reading the token again.
            if (Latched || _token.IsCancellationRequested)
            {
                Latched = true;
                return (incumbent, 0, Unsearched("not started: cancellation latched"),
                    new List<(int, string)>(), true);
            }
            // Checked before discovery is paid, so a fully dominated phase costs 0 units. The
            // detail lists the distinct deciding terms across descriptors for stages 4 and 5. The
            // flag returned is false, because the scope is bounded rather than unsearched.
            if (DominatesNew(incumbent))
            {
                PhaseNSkippedByBound = true;
                return (incumbent, 0, "phase N not started: every new-family unit is bound-dominated by phase E's "
                        + "incumbent, which is not a finding that the families are out of scope (deciding term for S1 "
                        + "new units: " + string.Join(", ", Enumerable.Range(0, Descriptors.Count).Select(
                            j => this.DominatedDetail(incumbent, 4, j)).Distinct())
                        + "; for S3 new units: " + string.Join(", ", Enumerable.Range(0, Descriptors.Count).Select(
                            j => this.DominatedDetail(incumbent, 5, j)).Distinct()) + "), "
                    + "so nothing is discovered or charged", new List<(int, string)>(), false);
            }
            // A non-positive allowance cannot fund even the discovery prepass.
            if (transfer <= 0)
                return (incumbent, 0, Unsearched("not started: no allowance left"), new List<(int, string)>(), true);
            if (PoolRefusal is { } poolReason)
                return (incumbent, 0, "phase N not started: LaneHeadersExceedPool (" + poolReason + "), so "
                        + "nothing is discovered or charged", new List<(int, string)>(), false);

            // The prepass budget is capped at the whole transfer. Its Spent value is charged
            // whether or not discovery finishes.
            var prepass = new StageBudget(transfer, _token);
            var offers = StructuralProducer.DiscoverNewFamilies(_request!, _context!, prepass);
            var discoveryCharge = prepass.Spent;
            // Null offers means discovery stopped on cancellation or on budget. The units it spent
            // are still charged and the scope is reported unsearched.
            if (offers is null)
            {
                if (_token.IsCancellationRequested)
                    Latched = true;
                return (incumbent, discoveryCharge, Unsearched("discovery ended after " + Plural(discoveryCharge)
                        + " units (" + (_token.IsCancellationRequested ? "cancellation" : "the transferred "
                        + Plural(transfer) + " ended") + ")"), new List<(int, string)>(), true);
            }

            // Groups held offers by fork and side hash and sums Extra per group. For example, two
            // holds on the same fork and side with Extra 1 and 2 give one entry ending in 3.
            var occupied = offers.Held.Count == 0
                ? "none"
                : Plural(offers.HeldOffers) + " laned-fan-in/1 offer(s) not made at sides a three-way "
                    + "decision's own branches hold (" + string.Join(", ", offers.Held
                        .GroupBy(h => (h.Fork, h.SideHash))
                        .Select(g => g.Key.Fork + " " + g.Key.SideHash + " " + Plural(g.Sum(h => h.Extra)))) + ")";
            // Registration costs two units per descriptor and must fit in what discovery left.
            // With 5 descriptors, a transfer of 30 and a discovery of 25, the needed 10 exceeds
            // the 5 left, so only the 25 discovery units are charged.
            long registration = 2L * Descriptors.Count;
            if (registration > transfer - discoveryCharge)
                return (incumbent, discoveryCharge, Unsearched("registration needs " + Plural(registration)
                        + " units after a discovery of " + Plural(discoveryCharge) + " and the transfer holds "
                        + Plural(transfer)), new List<(int, string)>(), true);
            long charge;
            string unsupportedNote = offers.RoleReport is { } roleDetail ? "; " + roleDetail : "";
            unsupportedNote += offers.ForkUnsupported is { } forkDetail ? "; " + forkDetail : "";
            unsupportedNote += offers.IncomingUnsupported is { } incomingDetail ? "; " + incomingDetail : "";
            // The unsupported fork and incoming details are stored on the run before the no-offer
            // check, so they are kept even when nothing is offered.
            ForkUnsupported = offers.ForkUnsupported;
            IncomingUnsupported = offers.IncomingUnsupported;
            charge = discoveryCharge + registration;
            // With no offer of any kind, discovery and registration are still charged. The scope
            // counts as searched (false), because there was nothing to search.
            if (offers.Names.Count == 0 && offers.Placements == 0 && offers.RoleCounts.IsEmpty
                && offers.ForkRoots.Count == 0 && offers.IncomingTargets.Count == 0)
                return (incumbent, charge, "phase N: prepass " + Plural(charge) + " (discovery and registration), "
                        + "no new-family offer (occupied-side filter: " + occupied + ")" + unsupportedNote
                        + "; nothing to search", new List<(int, string)>(), false);
            // From here the offers become shared run state that later units read. Arrangement
            // indices run consecutively: Start 10 with 3 names and 2 placements gives
            // PlacementStart 13 and RolesStart 15.
            TreeWaveStart = offers.Start;
            TreeProofCovered = offers.ProofCovered;
            TreeWaveEnd = offers.End;
            // The ceiling is 24 per offered name, so 3 names give 72.
            NewCeiling = 24 * offers.Names.Count;
            PlacementStart = offers.Start + offers.Names.Count;
            PlacementOffers = offers.Placements;
            PlacementName = offers.PlacementName;
            // A new set is built from the offer's sinks, so role sinks merged in below do not
            // change the offer's own collection.
            PlacementSinks = [.. offers.PlacementSinks];
            RoleReport = offers.RoleReport;
            // Role fields are assigned only when role offers exist; otherwise they keep whatever
            // values they already held.
            if (!offers.RoleCounts.IsEmpty)
            {
                RolesStart = PlacementStart + PlacementOffers;
                RoleCounts = offers.RoleCounts;
                RoleVectors = offers.RoleVectors;
                RoleName = offers.RoleName;
                RoleSinkCount = offers.RoleSinks.Count;
                PlacementSinks.UnionWith(offers.RoleSinks);
            }
            // The fork and incoming fields are likewise assigned only when at least one root or
            // target was offered.
            if (offers.ForkRoots.Count > 0 || offers.IncomingTargets.Count > 0)
            {
                ForkStart = offers.ForkStart;
                ForkRoots = offers.ForkRoots;
                ForkVectors = offers.ForkVectors;
                IncomingTargets = offers.IncomingTargets;
                IncomingSizes = offers.IncomingSizes;
                IncomingLaned = offers.IncomingLaned;
                IncomingCounts = offers.IncomingCounts;
                IncomingJoint = offers.IncomingJoint;
                ForkOverCapacity = offers.ForkOverCapacity;
                IncomingEdges = offers.IncomingEdges;
            }

            long shareCharge = 0;
            long regionCharge = 0;
            bool regionUnsearched = false;
            bool folding = false;
            string? regionLine = null;
            string? regionClose = null;
            // Structural sharing runs only when it is requested and no incumbent already stops the
            // search. Its discovery is paid from what the prepass left.
            if (shareStructural && (incumbent is null || !StopsSearch(incumbent)))
            {
                ShareApplied = true;
                SharedLadderOpen = incumbent is null;
                var d = StructuralDiscovery(transfer - charge);
                shareCharge = d.Charged;
                regionUnsearched = d.Unsearched;
                // Folding, which runs stages 8 and 9 together with 4 and 5, happens only when
                // structural discovery finished and offered a slot.
                folding = !d.Unsearched && StructuralOffers;
                regionLine = "structural-share/1: " + d.Line + (d.Unsearched
                    ? "; the structural scope is unsearched"
                    : folding ? "" : "; no structural slot is offered, so no structural unit runs");
            }
            // This is the budget for the stage passes after the prepass and the structural
            // discovery have been paid.
            long remaining = transfer - charge - shareCharge;
            var schedule = new Schedule(second);
            var best = incumbent;
            int rowsBefore = Units.Count;
            // Each folded stage's units recorded in this pass, by outcome.
            string StageFold(int st) => new StageTally { run = this, incumbent = incumbent, rowsBefore = rowsBefore }.Outcomes(st);
            // Stage 4 gets the first slice. Stage 5 then receives all that stage 4 did not spend,
            // so stage 4's underspend carries over instead of being dropped.
            long firstSlice = WorkSlices.FirstStage(remaining);
            long stage1 = folding
                ? SharePass(4, 8, firstSlice, schedule, ref best)
                : NewFirstPass(4, firstSlice, schedule, ref best);
            long stage3 = folding
                ? SharePass(5, 9, remaining - stage1, schedule, ref best)
                : NewFirstPass(5, remaining - stage1, schedule, ref best);
            long firstPass = stage1 + stage3;
            long bookkeeping = schedule.Bookkeeping;
            long lendCharge = 0;
            long left = remaining - firstPass;
            string lendLine = "no lending under work-slices/1";
            // Lending runs only on a second schedule, where zero-slice units are deferred rather
            // than written as rows.
            if (second)
            {
                (lendCharge, left, lendLine) = NewLend(schedule, left, ref best);
            }
            // Structural lending draws on what new-family lending left in the pool.
            if (folding && second)
            {
                (regionCharge, left, regionClose) = StructuralLend(schedule, left, ref best);
            }
            // Adds the tallies for stages 8 and 9, names stages 10 and 11 as not run, and appends
            // the structural lending result when there is one.
            if (folding)
            {
                regionLine += "; " + StageFold(8) + "; " + StageFold(9) + "; " + Names[10] + " and "
                    + Names[11] + " not run (named boundary: the folded structural stages S2 regions and "
                    + "S4 regions wait for the fold composition contract); region validation bound at the end "
                    + Plural(RegionValidationBound)
                    + (regionClose is null ? "" : "; " + regionClose + ", charged " + Plural(regionCharge));
            }
            // The region charge is merged into lendCharge after the region line has reported it
            // separately, so both the phase line and the returned charge include it.
            lendCharge += regionCharge;
            // Execution is reported as first pass plus lending minus bookkeeping. It reads
            // schedule.Bookkeeping after lending, so the sweep overhead that NewLend added is
            // subtracted as well.
            string phaseLine = "phase N: prepass " + Plural(charge) + " (discovery " + Plural(prepass.Spent)
                + " with " + Plural(offers.Names.Count)
                + " offer(s)" + (offers.Placements > 0 ? " and " + Plural(offers.Placements)
                    + " laned-roles/1 role combination(s)" : "")
                + (offers.RoleCounts.IsEmpty ? "" : " and the laned-roles/2 wave-11 arrangement")
                + (offers.ForkRoots.Count == 0 ? "" : " and the process-bus-fork/1 wave-12 arrangement over "
                    + Plural(offers.ForkRoots.Count) + " eligible root(s)")
                + (offers.IncomingTargets.Count == 0 ? ""
                    : (offers.ForkRoots.Count == 0 ? " and the wave-12 arrangement" : ",")
                        + " with incoming-groups/2 over " + Plural(offers.IncomingTargets.Count)
                        + " offered participant(s)")
                + " registered at arrangements " + Plural(offers.Start) + " to "
                + Plural(offers.End - 1) + ", registration of " + Plural(registration) + " unit(s)); occupied-side "
                + "filter: " + occupied + unsupportedNote + "; " + StageFold(4) + "; " + StageFold(5)
                + "; first pass " + Plural(firstPass) + " (S1 new " + Plural(stage1) + " of " + Plural(firstSlice)
                + ", S3 new " + Plural(stage3) + "; bookkeeping " + Plural(bookkeeping) + ", "
                + Plural(schedule.Proved) + " descriptor count(s) left out on proof, " + Plural(schedule.Dominated)
                + " as bound-dominated); " + lendLine + "; phase N execution "
                + Plural(firstPass + lendCharge - schedule.Bookkeeping) + ", bookkeeping "
                + Plural(schedule.Bookkeeping) + ", left " + Plural(left) + "; "
                + (!ReferenceEquals(best, incumbent)
                    ? "the best is phase N's, " + best!.StageName + (best.Key.Quality is null ? ""
                        : " (" + best.Key.Quality + ")") + ", classes " + Plural(best.Key.Classes)
                    : "no new-family result beats phase E's")
                + (regionLine is null ? "" : "; " + regionLine + "; structural discovery "
                    + Plural(shareCharge) + " charged from phase N's share");
            // The total charge is prepass plus structural discovery plus first pass plus lending.
            // The last element reports only whether the structural scope went unsearched.
            return (best, charge + shareCharge + firstPass + lendCharge, phaseLine, offers.Names, regionUnsearched);
        }

        /// <summary>
        /// True only when every descriptor is dominated in both stage 4 and stage 5. One
        /// undominated unit in either stage gives false. With no descriptors the loop never runs
        /// and the result is true.
        /// </summary>
        public bool DominatesNew(Result? inc)
        {
            for (int j = 0; j < Descriptors!.Count; j++)
                if (!Dominated(inc, 4, j) || !Dominated(inc, 5, j))
                    return false;
            return true;
        }
        /// <summary>
        /// Stages whose Base is 0 or 2 use the default departure; every other stage uses the tight
        /// one.
        /// </summary>
        private static Dyadic DOf(int stage) => Base(stage) is 0 or 2
                ? Convention.DepartureDefault
                : Convention.DepartureTight;

        /// <summary>
        /// Returns units minus remaining, the amount spent. Open and RunUnit lower remaining by
        /// ref, so each later slice is computed from what earlier units left.
        /// </summary>
        public long NewFirstPass(int stage, long units, Schedule plan, ref Result? best)
        {
            long remaining = units;
            for (int j = 0; j < Descriptors!.Count; j++)
            {
                var desc = Descriptors[j];
                // Once latched, each remaining descriptor still gets an Unreached row, so the
                // stage keeps one row per descriptor.
                if (Latched || _token.IsCancellationRequested)
                {
                    Latched = true;
                    Units!.Add(new UnitRow(Names[stage], j, desc, UnitOutcome.Unreached, 0, 0, 0,
                        "cancellation latched before the unit opened"));
                    continue;
                }
                // Dominance is tested against the current best, which earlier units in this pass
                // may have improved, so later descriptors can become dominated partway through.
                // BoundRows stores row indices.
                if (Dominated(best, stage, j))
                {
                    Units!.Add(new UnitRow(Names[stage], j, desc, UnitOutcome.SkippedByDesign, 0, 0, 0,
                        this.DominatedDetail(best, stage, j)));
                    BoundRows.Add(Units!.Count - 1);
                    continue;
                }
                // The current best is passed to Open only when it has zero crossings.
                int offered = Open(plan, stage, j, best is { Key.Crossings: 0 } ? best : null, ref remaining);
                long slice = SliceOf(remaining, offered);
                // A zero slice is UnitUnfunded if budget remains and Unreached if none does. On a
                // second schedule the unit is deferred, and NewLend writes its row if lending
                // never starts it.
                if (slice == 0)
                {
                    var (o, d) = remaining > 0
                        ? (UnitOutcome.UnitUnfunded, "a slice of 0 units")
                        : (UnitOutcome.Unreached, "the stage's work ended");
                    if (plan.Second)
                        plan.Defer(stage, j, o, d);
                    else
                        Units!.Add(new UnitRow(Names[stage], j, desc, o, 0, 0, 0, d));
                    continue;
                }
                var outcome = RunUnit(stage, j, desc, DOf(stage), slice, offered, ref remaining, plan);
                // The lower key wins, and ties keep the earlier best.
                if (outcome is not null && (best is null || outcome.Key.CompareTo(best.Key) < 0))
                    best = outcome;
            }
            return units - remaining;
        }

        /// <summary>
        /// Spends the pool in sweeps over deferred units of stages 4 and 5 until a sweep makes no
        /// progress or a stop condition hits. Returns the lending charge, the unspent pool and a
        /// report line.
        /// </summary>
        public (long charge, long pool, string line) NewLend(Schedule plan, long pool, ref Result? best)
        {
            // Taken before the sweeps remove units, so the report shows how many were deferred at
            // the start.
            var never = plan.NeverStarted;
            int sweeps = 0, started = 0;
            long lendCharge = 0;
            long total = 0;
            string? reason = null;
            bool progressed;
            do
            {
                var eligible = new[] { 4, 5 }.Where(stage => plan.Unstarted.GetValueOrDefault(stage)?.Count > 0)
                    .ToList();
                if (eligible.Count == 0)
                {
                    reason = "no never-started unit is eligible";
                    break;
                }
                if (Latched || _token.IsCancellationRequested)
                {
                    Latched = true;
                    reason = "cancellation latched";
                    break;
                }
                // Sweep overhead is one unit per eligible stage plus one per unstarted unit. For
                // example, 3 unstarted in stage 4 and 2 in stage 5 cost 2 + 5 = 7. A sweep that
                // the pool cannot fund ends lending.
                long need = eligible.Count + eligible.Sum(stage => plan.Unstarted[stage]!.Count);
                if (need > pool)
                {
                    reason = "BookkeepingUnfunded: a sweep needs " + need.ToString(CultureInfo.InvariantCulture)
                        + " units and the pool holds " + pool.ToString(CultureInfo.InvariantCulture);
                    break;
                }
                pool -= need;
                plan.Bookkeeping += need;
                lendCharge += need;
                sweeps++;
                // The whole pool left after overhead is handed out in this sweep. The pool is then
                // rebuilt from shares that dominated units return and from what started units
                // leave unspent.
                total = pool;
                pool = 0;
                progressed = false;
                foreach (int stage in eligible)
                {
                    int index = eligible.IndexOf(stage);
                    // Splits total evenly across stages and gives the remainder to earlier ones,
                    // so 11 over two stages gives 6 and 5.
                    long earmark = total / eligible.Count + (index < total % eligible.Count ? 1 : 0);
                    // A snapshot is needed because the loop removes units from the live set.
                    var order = plan.Unstarted[stage]!.ToList();
                    for (int i = 0; i < order.Count; i++)
                    {
                        // The same split is made within a stage: 5 over two units gives 3 and 2,
                        // and 2 over three units gives 1, 1 and 0.
                        long share = earmark / order.Count + (i < earmark % order.Count ? 1 : 0);
                        int j = order[i];
                        // A dominated unit is retired for good. Its share returns to the pool and
                        // counts as progress, so another sweep can spend it.
                        if (Dominated(best, stage, j))
                        {
                            plan.Unstarted[stage]!.Remove(j);
                            plan.Deferred.Remove((stage, j));
                            Units!.Add(new UnitRow(Names[stage], j, Descriptors![j],
                                UnitOutcome.SkippedByDesign, 0, 0, 0,
                                this.DominatedDetail(best, stage, j) + "; never started"));
                            BoundRows.Add(Units!.Count - 1);
                            pool += share;
                            progressed = true;
                            continue;
                        }
                        // A unit with a zero share stays unstarted and may get a share in a later
                        // sweep.
                        if (share == 0)
                            continue;
                        plan.Unstarted[stage]!.Remove(j);
                        plan.Deferred.Remove((stage, j));
                        progressed = true;
                        started++;
                        long left = share;
                        // Lent units run with offered set to 1. left tracks how much of the share
                        // the unit did not spend.
                        var outcome = RunUnit(stage, j, Descriptors![j], DOf(stage), share, 1, ref left, plan);
                        // RunUnit appends the unit's final row last, so that row is the one
                        // annotated.
                        Units![^1] = Units[^1] with
                        {
                            Detail = Units[^1].Detail + "; started by lending with "
                                + share.ToString(CultureInfo.InvariantCulture) + " units"
                        };
                        // Only the part of the share that was spent is charged; the rest goes back
                        // to the pool for the next sweep.
                        lendCharge += share - left;
                        pool += left;
                        if (outcome is not null && (best is null || outcome.Key.CompareTo(best.Key) < 0))
                            best = outcome;
                    }
                }
            } while (progressed);
            // Set here only when the loop ended for lack of progress. total is the pool that was
            // handed out in the last sweep.
            reason ??= "a sweep started no unit (the pool held " + total.ToString(CultureInfo.InvariantCulture) + ")";
            // Units still unstarted are written from their deferred outcome plus lending's end
            // reason. The set is then cleared, so no unit is written twice.
            foreach (int stage in new[] { 4, 5 })
                if (plan.Unstarted.TryGetValue(stage, out var left))
                {
                    foreach (int j in left)
                    {
                        var (o, d) = plan.Deferred[(stage, j)];
                        Units!.Add(new UnitRow(Names[stage], j, Descriptors![j], o, 0, 0, 0,
                            d + "; work-slices/2: not started by phase N's lending (" + reason + ")"));
                    }
                    left.Clear();
                }
            string line = "phase N lending " + (never == 0 ? "inactive" : "active") + ": "
                + never.ToString(CultureInfo.InvariantCulture)
                + " never-started unit(s), " + started.ToString(CultureInfo.InvariantCulture) + " started over "
                + sweeps.ToString(CultureInfo.InvariantCulture)
                + " sweep(s), ended: " + reason;
            return (lendCharge, pool, line);
        }

        /// <summary>
        /// Unlike NewFirstPass, it starts with no best and can close the stage early. It returns
        /// the stage's own best and the units spent.
        /// </summary>
        public (Result? best, long charge) Stage(int stage, Dyadic d, long units, Schedule? plan = null)
        {
            long remaining = units;
            Result? best = null;
            bool closed = false, closedByFloor = false;
            for (int j = 0; j < Descriptors!.Count; j++)
            {
                var desc = Descriptors![j];
                // After the stage closes, the remaining descriptors are skipped. They also count
                // as bound rows when a floor caused the close.
                if (closed)
                {
                    Units!.Add(new UnitRow(Names[stage], j, desc, UnitOutcome.SkippedByDesign, 0, 0, 0,
                        this.ClosedDetail(stage)));
                    if (closedByFloor)
                        BoundRows.Add(Units!.Count - 1);
                    continue;
                }
                // In a folded stage with a fold block set, each descriptor records the held
                // outcome and no unit runs.
                if (Folded(stage) && _foldBlocked is var folded and not null)
                {
                    (UnitOutcome hold, string holdDetail) = folded.Value;
                    Units!.Add(new UnitRow(Names[stage], j, desc, hold, 0, 0, 0, holdDetail));
                    continue;
                }
                if (Latched || _token.IsCancellationRequested)
                {
                    Latched = true;
                    Units!.Add(new UnitRow(Names[stage], j, desc, UnitOutcome.Unreached, 0, 0, 0,
                        "cancellation latched before the unit opened"));
                    continue;
                }
                int offered = Open(plan, stage, j, ref remaining);
                long slice = SliceOf(remaining, offered);
                if (slice == 0)
                {
                    var (o, why) = remaining > 0
                        ? (UnitOutcome.UnitUnfunded, "a slice of 0 units")
                        : (UnitOutcome.Unreached, "the stage's work ended");
                    if (plan is { Second: true })
                        plan.Defer(stage, j, o, why);
                    else
                        Units!.Add(new UnitRow(Names[stage], j, desc, o, 0, 0, 0, why));
                    continue;
                }
                var outcome = RunUnit(stage, j, desc, d, slice, offered, ref remaining, plan);
                if (outcome is not null && (best is null || outcome.Key.CompareTo(best.Key) < 0))
                    best = outcome;
                // Comparing FloorStops before and after the check shows whether this stop came
                // from a floor. Reachability is judged from the next descriptor, j + 1.
                int floorBefore = FloorStops;
                if (DeclaredStageStopReached(best, stage, Reachable(plan, stage, j + 1),
                    plan))
                {
                    closed = true;
                    closedByFloor = FloorStops > floorBefore;
                }
            }
            if (closed)
                plan?.Closed.Add(stage);
            if (closedByFloor)
                ClosedByFloor.Add(stage);
            return (best, units - remaining);
        }

        /// <summary>
        /// Runs one unit, retrying while a sizing recheck is pending, and returns its carried
        /// result.
        /// </summary>
        Result? RunUnit(int stage, int j, SizeDescriptor desc, Dyadic d, long slice, int offered,
            ref long remaining, Schedule? plan = null)
        {
            // The row count is saved so the carry check reads only rows that this unit added.
            int rowsBefore = Rows!.Count;
            var (outcome, charge, steps, carried, detail) = Unit(stage, j, desc, d, slice, plan);
            int attempts = 0;
            // On each recheck the previous attempt is charged and recorded, then retried. A third
            // recheck keeps the third attempt with an unsettled detail, so Unit runs at most three
            // times.
            while (_recheck is { } recheck)
            {
                _recheck = null;
                if (attempts == 2)
                {
                    detail = "SizingRecheckUnsettled: " + recheck + " after " + 2
                        .ToString(CultureInfo.InvariantCulture) + " retries";
                    break;
                }
                attempts++;
                remaining -= charge;
                Units!.Add(new UnitRow(Names[stage], j, desc, outcome, slice, charge, steps, detail));
                // The retry slice comes from the budget left after the previous attempt. A zero
                // slice ends the unit as Unreached, with no charge and no result.
                slice = SliceOf(remaining, offered);
                if (slice == 0)
                {
                    outcome = UnitOutcome.Unreached;
                    charge = 0;
                    steps = 0;
                    detail = "the stage's work ended before the recheck retry";
                    carried = null;
                    break;
                }
                (outcome, charge, steps, carried, detail) = Unit(stage, j, desc, d, slice, plan);
            }
            // The final attempt is charged and recorded here, on every exit from the loop.
            remaining -= charge;
            Units!.Add(new UnitRow(Names[stage], j, desc, outcome, slice, charge, steps, detail));
            if (_unitFloorStop)
                BoundRows.Add(Units!.Count - 1);
            // The flag is reset after each unit, so one unit's floor stop does not mark the next
            // unit's row.
            _unitFloorStop = false;
            AfterUnit?.Invoke(Units![^1]);
            // Marks the unit carried only if the carry set exists without applying yet, the unit
            // is exhausted without a result, its stage is neither lane nor folded, and it added
            // rows whose first words are all structural. Rows.Count > rowsBefore stops All from
            // passing when no rows were added. SpaceOverflowLicensed is evaluated last, and only
            // when everything before it holds.
            if (Carried is { } carriedSet && !CarryApplies && outcome == UnitOutcome.Exhausted
                && carried is null && !IsLane(stage) && !Folded(stage) && Rows.Count > rowsBefore
                && Rows.Skip(rowsBefore).All(r =>
                    GridCarry.Structural.Contains(r.Outcome.Split(' ')[0])) && !SpaceOverflowLicensed(ref remaining))
                carriedSet.Add((stage, j));
            return carried;
        }
    }
}
