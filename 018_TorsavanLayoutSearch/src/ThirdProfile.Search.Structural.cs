/*
 * Runs the structural stage of one search unit under a step budget: work is charged to a running
 * total, used, against slice, and when the next step does not fit the code returns an Interrupted
 * outcome with a progress note and the best result so far. StructuralUnit tries multiway slots and
 * the region cursor first. It then moves on to the shared, tail, join and around ladders only
 * while no best result exists, and returns as soon as any attempt yields an outcome. RegionSlots
 * builds per-position value lists and clash tables and hands them to RegionWalk, which counts
 * through region cursors like a mixed-radix counter and uses refusals to skip whole runs of them.
 * Outcomes travel as five-part tuples whose last item is a note that each layer extends.
 */
using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    private sealed partial class Run
    {
        // The structural stage, per estimate: the multiway and region rungs for every
        // gap and spacing, then the shared, tail, join and around ladders while nothing
        // has been drawn yet.
        private (UnitOutcome, long, int, Result?, string) StructuralUnit(
            int stage, int index, Dyadic d, long slice, long used, Schedule plan)
        {
            // A folded stage counts as evaluated without spending budget or making proposals.
            if (Folded(stage))
            {
                return (UnitOutcome.Evaluated, used, 0, null, FoldedStructuralBoundary);
            }
            if (_options.DiagnosticSlot is { } diagnostic)
            {
                // A configured diagnostic slot hands the whole unit to DiagnosticUnit instead of
                // running any ladder.
                return DiagnosticUnit(stage, index, d, slice, used, diagnostic);
            }
            Result? best = null;
            int proposals = 0;
            // Both counters are reset for each unit so that the closing check and notes describe
            // this unit alone; _structuralOffered still at zero at the end means no structural
            // slot was counted as offered.
            _structuralOffered = 0;
            _regionPairRefused = 0;
            // The four gap and spacing pairs run in a fixed order, Gmin before Groom and uniform
            // before per-pair, and the first non-null outcome ends the unit.
            foreach (var gap in new[] { GapAlternative.Gmin, GapAlternative.Groom })
            {
                foreach (var spacing in new[] { SpacingPolicy.UniformRequiredGap, SpacingPolicy.PerPairMinimum })
                {
                    if (GlobalRowMultiwaySlots(stage, index, d, gap, spacing, slice, ref used, ref proposals, ref best) is { } multiway)
                    {
                        return Drawn(multiway);
                    }
                    // RegionSlots returns null for every pair but Gmin with UniformRequiredGap, so
                    // only the first iteration can run the region cursor.
                    if (RegionSlots(stage, index, d, gap, spacing, slice, ref used, ref proposals, ref best) is { } region)
                    {
                        return Drawn(region with { Item5 = region.Item5 + RegionPairNote() });
                    }
                }
            }
            // Each later ladder needs best to be null, so once any proposal has produced a best
            // result the remaining ladders are skipped and the unit falls through to its summary.
            if (best is null && SharedLadder(slice, ref used) is { } shared)
            {
                foreach (var gap in new[] { GapAlternative.Gmin, GapAlternative.Groom })
                {
                    foreach (var spacing in new[] { SpacingPolicy.UniformRequiredGap, SpacingPolicy.PerPairMinimum })
                    {
                        // Passing the shared discovery marks every slot offered here as
                        // SharedStretch.
                        if (GlobalRowMultiwaySlots(stage, index, d, gap, spacing, slice, ref used, ref proposals, ref best, shared) is { } found)
                        {
                            return Drawn(found);
                        }
                    }
                }
            }
            if (best is null && TailLadder(slice, ref used))
            {
                // Tails 1 and 2 are tried in that order, each across all four gap and spacing
                // pairs.
                foreach (int tail in new[] { 1, 2 })
                {
                    foreach (var gap in new[] { GapAlternative.Gmin, GapAlternative.Groom })
                    {
                        foreach (var spacing in new[] { SpacingPolicy.UniformRequiredGap, SpacingPolicy.PerPairMinimum })
                        {
                            if (TailSlots(stage, index, d, gap, spacing, tail, slice, ref used, ref proposals, ref best) is { } found)
                            {
                                return Drawn(found);
                            }
                        }
                    }
                }
            }
            if (best is null && JoinLadder())
            {
                foreach (var gap in new[] { GapAlternative.Gmin, GapAlternative.Groom })
                {
                    foreach (var spacing in new[] { SpacingPolicy.UniformRequiredGap, SpacingPolicy.PerPairMinimum })
                    {
                        if (JoinSlots(stage, index, d, gap, spacing, slice, ref used, ref proposals, ref best) is { } found)
                        {
                            return Drawn(found);
                        }
                    }
                }
            }
            // The returned depth sets how many rings are tried, from 1 upward; a depth below 1
            // tries none.
            if (best is null && AroundLadder(slice, ref used) is int depth)
            {
                for (int ring = 1; ring <= depth; ring++)
                {
                    foreach (var gap in new[] { GapAlternative.Gmin, GapAlternative.Groom })
                    {
                        foreach (var spacing in new[] { SpacingPolicy.UniformRequiredGap, SpacingPolicy.PerPairMinimum })
                        {
                            if (AroundSlots(stage, index, d, gap, spacing, ring, slice, ref used, ref proposals, ref best) is { } found)
                            {
                                return Drawn(found);
                            }
                        }
                    }
                }
            }
            Drawn(best);
            if (_structuralOffered == 0)
            {
                // With nothing offered, the note joins the no-slot text, the multiway boundary and
                // the region-pair note.
                return (UnitOutcome.Evaluated, used, proposals, best, NoStructuralSlot + MultiwayBoundary() + RegionPairNote());
            }
            // For example, a best with 3 crossings gives "best with 3 crossing(s)".
            string summary = best is not null
                ? "best with " + best.Key.Crossings.ToString(CultureInfo.InvariantCulture) + " crossing(s)"
                : "no eligible drawing";
            return (UnitOutcome.Evaluated, used, proposals, best, summary + RegionPairNote());
        }

        // Offers every multiway slot of the discovery (the shared one when given) until
        // one settles the unit; records the stage's coverage when the block is exhausted.
        private (UnitOutcome, long, int, Result?, string)? GlobalRowMultiwaySlots(
            int stage, int index, Dyadic d, GapAlternative gap, SpacingPolicy spacing,
            long slice, ref long used, ref int proposals, ref Result? best,
            MultiwayDiscovery? shared = null, int tail = 0)
        {
            // A shared discovery takes precedence over the run's own; with neither, or one not
            // offered, there is nothing to enumerate.
            var discovery = shared ?? _multiwayDiscovery;
            if (discovery is null || !discovery.Offered)
            {
                return null;
            }
            var block = new MultiwayBlock(discovery, _ad, d);
            // spent is the one running total seen by the cost callback. It is copied into used
            // before each StructuralOne call and read back afterwards, so block enumeration and
            // proposals draw on the same slice.
            long spent = used;
            foreach (var (multiway, incoming, constructions) in block.Slots(cost =>
            {
                // Cancellation latches the run and refuses the cost, which stops the block from
                // yielding further slots.
                if (_token.IsCancellationRequested)
                {
                    Latched = true;
                    return false;
                }
                // A cost is accepted only if it fits in what remains. With slice 100, spent 90 and
                // cost 15, only 10 remain, so the cost is refused and enumeration stops short.
                if (slice - spent < cost)
                {
                    return false;
                }
                spent += cost;
                return true;
            }))
            {
                used = spent;
                var slot = new ProposalSlot(d, gap, spacing, 0, 0)
                {
                    Multiway = multiway,
                    Incoming = incoming,
                    Constructions = constructions,
                    SharedStretch = shared is not null,
                    Tail = tail,
                };
                var outcome = StructuralOne(stage, index, slot, discovery.Floor, slice, ref used, ref proposals, ref best);
                spent = used;
                if (outcome is { } found)
                {
                    // A settling outcome carries the block's coverage in its note.
                    return found with { Item5 = found.Item5 + "; " + block.Coverage() };
                }
            }
            used = spent;
            // A slot the block never reached means the budget or cancellation cut the enumeration
            // short; Latched picks which of the two the note names.
            if (block.FirstNotReached is not null)
            {
                return (UnitOutcome.Interrupted, used, proposals, best,
                    (Latched ? "cancelled" : "the slice ended") + " while multiway-order/1 enumerated; " + block.Coverage());
            }
            // Only a fully enumerated block records its coverage on the run and lets the caller
            // continue.
            MultiwayCoverage = block.Coverage();
            return null;
        }

        // The region stage: reads the sizes, orders each region position's values,
        // screens the place clashes and return sides, then walks the region cursor
        // (and, with roles, the split-across pass).
        private (UnitOutcome, long, int, Result?, string)? RegionSlots(
            int stage, int index, Dyadic d, GapAlternative gap, SpacingPolicy spacing,
            long slice, ref long used, ref int proposals, ref Result? best)
        {
            // Without region domains there are no positions for a cursor to range over.
            if (_regionDomains is not { IsEmpty: false } domains)
            {
                return null;
            }
            bool roles = !_options.WithoutRegionRoles;
            if (gap != GapAlternative.Gmin || spacing != SpacingPolicy.UniformRequiredGap)
            {
                return null;
            }
            // Remembered refusals are cleared on every call before the walk consults or adds to
            // them.
            _regionLearned.Clear();
            // Without a multiway discovery, every region proposal gets a floor of 0.
            int floor = _multiwayDiscovery?.Floor ?? 0;
            FrameMap map = _request.Request.Map;
            var halves = new Dictionary<NodeId, Dyadic>();
            foreach (NodeSpec node in _request.Request.Nodes)
            {
                // Reading each node's size costs one step; the halved plan height per node feeds
                // the value ordering.
                if (slice - used <= 0)
                {
                    return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended while region-order/1 read the sizes");
                }
                used++;
                halves[node.Id] = Half(map.ToPlan(_ad.Sizes.Nodes[node.Id]).Height);
            }
            var orderBudget = new StageBudget(slice - used, _token);
            var orders = StructuralProducer.RegionValueOrders(_request.Request, halves, d, orderBudget, roles);
            used += orderBudget.Spent;
            // A missing ordering, or one whose position count differs from the domains, is
            // reported as the slice ending.
            if (orders is not { } values || values.Length != domains.Length)
            {
                return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended while region-order/1 ordered the region cursor's values");
            }
            var clashBudget = new StageBudget(slice - used, _token);
            var placeClashes = StructuralProducer.RegionPlaceClashes(_request.Request, clashBudget, roles);
            used += clashBudget.Spent;
            if (placeClashes is not { } clashes)
            {
                return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended while region-order/1 screened the region cursor's places");
            }
            RegionSideScreen? sides = null;
            if (roles)
            {
                var sideBudget = new StageBudget(slice - used, _token);
                sides = StructuralProducer.RegionReturnSides(_request.Request, sideBudget);
                used += sideBudget.Spent;
                if (sides is null || sides.Positions != domains.Length)
                {
                    return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended while region-return-sides/1 read the natural returns' places");
                }
                // A closed side screen ends the region stage with no outcome, and the caller goes
                // on with its loops.
                if (sides.Closed)
                {
                    return null;
                }
            }
            if (RegionPairTable(domains.Length, roles, slice, ref used, proposals, best, out bool pairsClosed) is { } pairOutcome)
            {
                return pairOutcome;
            }
            // Closed pairs likewise end the region stage with no outcome.
            if (pairsClosed)
            {
                return null;
            }
            // Each position keeps the values that no single-position clash refuses.
            var ranks = new int[values.Length][];
            for (int position = 0; position < values.Length; position++)
            {
                var kept = new List<int>(values[position].Length);
                foreach (int value in values[position])
                {
                    // Screening one value costs one step per clash. The strict comparison
                    // interrupts even when the remaining budget exactly equals the clash count,
                    // for example 3 clashes with 3 steps left.
                    if (slice - used <= clashes.Length)
                    {
                        return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended while region-order/1 screened the region cursor's places");
                    }
                    used += clashes.Length;
                    bool refused = false;
                    foreach (var (first, firstValue, second, _) in clashes)
                    {
                        // A clash with a negative second position refuses firstValue at position
                        // first on its own; clashes that name two positions are left for
                        // RegionWalk.
                        refused |= second < 0 && first == position && firstValue == value;
                    }
                    if (!refused)
                    {
                        kept.Add(value);
                    }
                }
                // A position with no surviving value admits no cursor at all, so the region stage
                // yields nothing.
                if (kept.Count == 0)
                {
                    return null;
                }
                ranks[position] = kept.ToArray();
            }
            // The first walk passes split -1, which makes every cursor eligible.
            var walked = RegionWalk(stage, index, d, floor, ranks, clashes, sides, -1, slice, ref used, ref proposals, ref best);
            if (walked is { } walkedOutcome)
            {
                return walkedOutcome;
            }
            // The split-across pass runs only with roles on and not switched off; it reuses the
            // ranks and clashes but gets no side screen.
            if (!roles || _options.WithoutRegionSplitAcross)
            {
                return null;
            }
            return RegionSplitPass(stage, index, d, floor, ranks, clashes, slice, ref used, ref proposals, ref best);
        }

        // Walks the region cursor in rank order. A cursor refused by a clash, a
        // remembered refusal, a return-side or return-pair screen skips ahead from the
        // refusing position; otherwise every gap and spacing is offered for it.
        private (UnitOutcome, long, int, Result?, string)? RegionWalk(
            int stage, int index, Dyadic d, int floor, int[][] ranks,
            ImmutableArray<(int, int, int, int)> clashes, RegionSideScreen? sides, int split,
            long slice, ref long used, ref int proposals, ref Result? best)
        {
            // Each cursor entry indexes into that position's ranks, starting at all zeros, the
            // first-ranked values.
            var cursor = new int[ranks.Length];
            long read = 0;
            string prefix = split < 0 ? "" : "region-split-across/1's pass, ";
            int position;
            do
            {
                if (_token.IsCancellationRequested)
                {
                    Latched = true;
                    return (UnitOutcome.Interrupted, used, proposals, best, "cancelled while staggered-regions/1 read the region cursor");
                }
                if (slice - used <= 0)
                {
                    var rank = new OrdinalVector(ImmutableArray.Create(cursor));
                    return (UnitOutcome.Interrupted, used, proposals, best,
                        "the slice ended at " + prefix + "region cursor rank " + rank + " after "
                        + read.ToString(CultureInfo.InvariantCulture) + " cursor(s)");
                }
                // Every cursor read costs one step, eligible or not.
                used++;
                read++;
                var values = new int[cursor.Length];
                for (int k = 0; k < cursor.Length; k++)
                {
                    values[k] = ranks[k][cursor[k]];
                }
                // In a split pass a cursor is eligible only if some value at position split or
                // later is at least 4. Ineligible cursors skip every screen and proposal and
                // simply advance.
                bool eligible = split < 0;
                for (int l = Math.Max(split, 0); !eligible && l < values.Length; l++)
                {
                    eligible = values[l] >= 4;
                }
                int scope = -1;
                int reset = -1;
                if (eligible)
                {
                    var cursorVector = new OrdinalVector(ImmutableArray.Create(values));
                    // The place screen needs one step per clash plus one more left in the slice.
                    if (slice - used < clashes.Length + 1)
                    {
                        return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended at the place screen of region cursor " + cursorVector);
                    }
                    used += clashes.Length;
                    bool refused = false;
                    int earliest = -1;
                    foreach (var (first, firstValue, second, secondValue) in clashes)
                    {
                        // A two-position clash refuses when both values match. earliest keeps the
                        // lowest second position among refusing clashes, so refusals at positions
                        // 3 and 1 give 1.
                        if (second >= 0 && values[first] == firstValue && values[second] == secondValue)
                        {
                            refused = true;
                            if (earliest < 0 || second < earliest)
                            {
                                earliest = second;
                            }
                        }
                    }
                    // With the refusal scope switched off, a refused cursor keeps scope -1 and
                    // just advances its last position.
                    if (refused && !_options.WithoutRegionRefusalScope)
                    {
                        scope = earliest;
                    }
                    if (!refused)
                    {
                        // Remembered refusals are consulted only when no clash refused; exhausted
                        // signals that the budget ran out.
                        int? learned = RegionLearned(values, ranks, slice, ref used, out bool exhausted);
                        if (exhausted)
                        {
                            return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended at the remembered refusals of region cursor " + cursorVector);
                        }
                        refused = learned.HasValue;
                        if (learned is int learnedScope && !_options.WithoutRegionRefusalScope)
                        {
                            // A learned scope below -1 ends the whole walk with no outcome.
                            if (learnedScope < -1)
                            {
                                return null;
                            }
                            scope = learnedScope;
                        }
                    }
                    // The side screen returns null when its budget runs out. Otherwise its result
                    // becomes the scope, and a negative result lets the pair screen run next.
                    if (!refused && sides is not null)
                    {
                        var sideBudget = new StageBudget(slice - used, _token);
                        int? side = sides.Screen(values, sideBudget);
                        used += sideBudget.Spent;
                        if (side is not int sideScope)
                        {
                            return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended at region-return-sides/1's screen of region cursor " + cursorVector);
                        }
                        scope = sideScope;
                    }
                    if (!refused && scope < 0)
                    {
                        if (RegionPairScreenOf(values, slice, ref used) is not int pairScope)
                        {
                            return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended at region-return-pairs/1's screen of region cursor " + cursorVector);
                        }
                        scope = pairScope;
                    }
                    // A settled cursor makes no proposals; the gap and spacing loops still run but
                    // only continue.
                    bool settled = refused || scope >= 0;
                    int held = -1;
                    IReadOnlyList<bool>? seen = null;
                    foreach (var gap in new[] { GapAlternative.Gmin, GapAlternative.Groom })
                    {
                        foreach (var spacing in new[] { SpacingPolicy.UniformRequiredGap, SpacingPolicy.PerPairMinimum })
                        {
                            if (settled)
                            {
                                continue;
                            }
                            var slot = new ProposalSlot(d, gap, spacing, int.MaxValue, 0) { Regions = cursorVector };
                            var outcome = RegionOne(stage, index, slot, floor, slice, ref used, ref proposals, ref best, out StructuralProposal? proposal);
                            if (outcome is { } found)
                            {
                                return found with
                                {
                                    Item5 = found.Item5 + "; " + prefix + "region cursor " + cursorVector + " of "
                                        + read.ToString(CultureInfo.InvariantCulture) + " read",
                                };
                            }
                            // A refusal in arrangement settles the cursor, so the remaining pairs
                            // are skipped. held keeps the last non-negative RegionRoleHeld, and
                            // seen comes from the proposal that settled.
                            settled = proposal is not null && proposal.RefusedInArrangement;
                            if (proposal is not null && proposal.RegionRoleHeld >= 0)
                            {
                                held = proposal.RegionRoleHeld;
                            }
                            if (settled && proposal?.RegionSeen is { } regionSeen)
                            {
                                seen = regionSeen;
                            }
                        }
                    }
                    // A seen record is remembered for later cursors before RegionScope derives
                    // scope or reset from held and seen.
                    if (seen is not null && !RegionLearn(seen, values, ranks, slice, ref used))
                    {
                        return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended while the refusal of region cursor " + cursorVector + " was remembered");
                    }
                    if (!RegionScope(held, seen, ranks, slice, ref used, ref reset, ref scope))
                    {
                        return (UnitOutcome.Interrupted, used, proposals, best, "the slice ended while region-refusal-scope/1 read the refusal of region cursor " + cursorVector);
                    }
                    // A scope below -1 ends the walk with no outcome.
                    if (scope < -1)
                    {
                        return null;
                    }
                }
                // By default the cursor advances at its last position.
                position = cursor.Length - 1;
                // Advancing from scope skips every cursor sharing the refused prefix. With rank
                // lengths [2,3,2], cursor [0,1,0] and scope 1, the next cursor is [0,2,0], so
                // [0,1,1] is never read.
                if (scope >= 0)
                {
                    for (int later = scope + 1; later < cursor.Length; later++)
                    {
                        cursor[later] = 0;
                    }
                    position = scope;
                }
                else if (reset >= 0)
                {
                    // A reset zeroes positions from reset onward and increments position reset-1;
                    // a reset of 0 leaves position at -1, which ends the walk.
                    for (int later = reset; later < cursor.Length; later++)
                    {
                        cursor[later] = 0;
                    }
                    position = reset - 1;
                }
                // Carry: a position that runs past its last value returns to 0 and the one before
                // it is incremented. With lengths [2,3,2], cursor [1,2,1] carries through every
                // position to -1, ending the loop.
                while (position >= 0 && ++cursor[position] == ranks[position].Length)
                {
                    cursor[position--] = 0;
                }
            }
            while (position >= 0);
            // Every cursor was read or skipped without yielding an outcome.
            return null;
        }
    }
}
