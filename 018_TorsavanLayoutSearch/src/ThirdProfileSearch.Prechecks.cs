/*
 * Runs the budgeted prechecks and the structural proposal loop for one search run. TextNeeds fills
 * the cached text boxes and per-level needs from a content-need provider, charging units for each
 * provider call. ClassTable then builds per-level class boxes from those boxes, so TextNeeds must
 * have succeeded before ClassTable or TextSizing read _textBoxes and _textNeeds. FlowSpanPrecheck
 * bounds the vertical chain of non-return edges against the body height. StructuralOne offers a
 * slot through ProposeInGroup, then its negative return places, and ProposeInGroup keeps
 * rebuilding while DropOne removes one honoured ordering entry at a time.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Side = Torsavan.Layout.Model.Frames.Side;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    private sealed partial class Run
    {
        /// <summary>
        /// Returns null once every sized node has a text box, or the outcome that stopped it with
        /// the reason in why. When fresh is true, work that is already cached is charged again, so
        /// a reopened run pays the same units as the first pass.
        /// </summary>
        private UnitOutcome? TextNeeds(bool fresh, Func<long, bool> charge, out string why)
        {
            why = "";
            // The cast throws if _sizes does not implement IContentNeedProvider; it is not a soft
            // check.
            var scripted = (IContentNeedProvider)_sizes;
            foreach (var n in _request.SizedNodes)
            {
                if (_textBoxes.TryGetValue(n.Id, out _))
                {
                    // A node sized earlier is charged as one provider call per level it asked, and
                    // is not measured again.
                    if (fresh && !charge(ProviderCallUnits * _textBoxes[n.Id].Asked))
                    {
                        why = $"before the provider calls for node {n.Id.Value}, opened again";
                        return UnitOutcome.Interrupted;
                    }

                    continue;
                }
                {
                    var stop = (UnitOutcome?)null;
                    var stopped = "";
                    // The callback is called once per line level the box needs. It returns a need
                    // or null; on null it leaves the outcome in stop and the text in stopped for
                    // the check below.
                    var box = TextBoxSizing.Of(n.Kind, TextBoxSizing.LowerScale(_context, n.Id, n.Kind), scripted.Levels(_context, n.Id), level =>
                    {
                        var ls = level.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (_textNeeds.TryGetValue((n.Id, level), out var cached))
                        {
                            // On a reopened pass each cached level is paid for again; without
                            // fresh the cached need costs nothing.
                            if (!fresh || charge(ProviderCallUnits)) return cached;
                            stop = UnitOutcome.Interrupted;
                            stopped = $"before the provider call for node {n.Id.Value} at line level {ls}, opened again";
                            return null;
                        }

                        // The call is charged before the provider is asked, so a failed charge
                        // never leaves a measurement half recorded.
                        if (!charge(ProviderCallUnits))
                        {
                            stop = UnitOutcome.Interrupted;
                            stopped = $"before the provider call for node {n.Id.Value} at line level {ls}";
                            return null;
                        }
                        var got = scripted.Need(_context, n.Id, level);
                        // A missing need pair is not cached, so a later pass asks the provider for
                        // it again.
                        if (got is null)
                        {
                            stop = UnitOutcome.MissingMeasurement;
                            stopped = $"no need pair for node {n.Id.Value} at line level {ls} under text-box/1; the flow-span precheck is deferred and prunes nothing";
                            return null;
                        }
                        _textNeeds[(n.Id, level)] = got;
                        return got;
                    });
                    // A null box is reported with the outcome and reason captured inside the
                    // callback.
                    if (box is null)
                    {
                        why = stopped;
                        return stop;
                    }

                    // Storing the box lets the next call skip this node and charge it by its Asked
                    // count instead.
                    _textBoxes[n.Id] = box;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null on success, or a message naming the step whose charge failed. A
        /// non-negative _tableWork marks the table as built and holds its cost, so a reopened run
        /// only charges that cost again.
        /// </summary>
        private string? ClassTable(bool fresh, Func<long, bool> charge)
        {
            if (_tableWork >= 0)
            {
                if (!fresh || charge(_tableWork)) return null;
                return "while the class table of text-box/1 was opened again";
            }
            // Reads _textBoxes[id] for every sized node, so TextNeeds must already have filled
            // them or the indexer throws.
            var (boxes, scale) = TextBoxSizing.Groups(_request.SizedNodes, id => _textBoxes[id].Scale);
            // The depth is the highest descriptor level, and never below 1, so the loop below
            // builds at least one layer.
            var depth = 1;
            foreach (var d in Descriptors) depth = Math.Max(depth, d.Level);
            var work = TextBoxSizing.Work(boxes, depth, _request.SizedNodes.Length);
            // The whole table cost is charged before any of it is built, so a refused charge
            // leaves _chains and _tableWork untouched.
            if (!charge(work)) return "while the class table of text-box/1 was built";
            var table = TextBoxSizing.Table(boxes, depth);
            // Layer L holds one dictionary per class g; each maps every sized node to its box,
            // picked by the node's (i, j) position in the class scales.
            for (var L = 1; L <= depth; L++)
            {
                var layer = new List<Dictionary<NodeId, (Dyadic, Dyadic)>>();
                for (var g = 0; g < table.Count; g++)
                {
                    var a = TextBoxSizing.At(table, g, L);
                    var scales = TextBoxSizing.ClassScales(boxes, a);
                    var per = new Dictionary<NodeId, (Dyadic, Dyadic)>();
                    foreach (var n in _request.SizedNodes)
                    {
                        var (i, j) = scale[n.Id];
                        per[n.Id] = KindRatio.Box(n.Kind, scales[i][j]);
                    }

                    layer.Add(per);
                    _chainAreas[(L, g)] = TextBoxSizing.Area(a);
                }

                _chains[L] = layer;
            }

            // Set last, so the built marker only appears once all layers and areas are stored.
            _tableWork = work;
            return null;
        }

        /// <summary>
        /// Needs both the node's text box and every needed level in _textNeeds; a level that was
        /// never measured throws.
        /// </summary>
        private NodeSizing TextSizing(NodeId id, ShapeKind kind, (Dyadic, Dyadic) box)
        {
            return TextBoxSizing.InClassBox(kind, box, _textBoxes[id], level => _textNeeds[(id, level)]);
        }

        /// <summary>
        /// Sums width times height of each drawn node box, with each binary32 value turned into a
        /// Dyadic first.
        /// </summary>
        private static Dyadic DrawnArea(MaterializedDrawing drawing)
        {
            var sum = Dyadic.Zero;
            foreach (var n in drawing.Nodes) sum = Add(sum, TextBoxSizing.Times(Dyadic.FromBinary32(n.Box.Width), Dyadic.FromBinary32(n.Box.Height)));
            return sum;
        }

        /// <summary>
        /// Returns null when the longest forcing chain fits the body, or else a message giving both
        /// values. t holds each node's offset and starts at half its height. Edges are taken in
        /// topological order with return edges left out, so nodes on a cycle of non-return edges
        /// are never dequeued and add nothing.
        /// </summary>
        private string? FlowSpanPrecheck(Dyadic d, bool fresh = false)
        {
            var req = _request.Request;
            var map = req.Map;
            var analysis = req.Analysis;
            var returns = analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? new HashSet<EdgeId>();
            var body = req.Nodes.ToDictionary(n => n.Id, n => Half(map.ToPlan(_ad.Sizes.Nodes[n.Id]).Height));
            var inner = map.ToPlan(_ad.Sizes.Inner);
            // Only the thickest header band counts; with no header lanes the band is zero.
            var bands = req.Lanes.Where(l => l.HasHeader).Select(l => _ad.Sizes.HeaderThickness[l.Id]).DefaultIfEmpty(Dyadic.Zero).Aggregate((p, q) => p >= q ? p : q);
            // Example: an inner height of 200 with a 24 band leaves 200 - 24 - 16 = 160 for the
            // chain.
            var budget = Sub(Sub(Sub(inner.MaxY, inner.MinY), bands), Dyadic.FromInteger(16));
            var entry = Dyadic.FromInteger(14);
            var t = new Dictionary<NodeId, Dyadic>();
            var indegree = req.Nodes.ToDictionary(n => n.Id, n => req.Edges.Count(e => e.To.Equals(n.Id) && !returns.Contains(e.Id)));
            var queue = new Queue<NodeId>(req.Nodes.Where(n => indegree[n.Id] == 0).Select(n => n.Id));
            foreach (var n in req.Nodes) t[n.Id] = body[n.Id];
            var longest = Dyadic.Zero;
            while (queue.Count > 0)
            {
                var u = queue.Dequeue();
                // end is t plus half the height. longest keeps the largest end reached.
                var end = Add(t[u], body[u]);
                if (end > longest) longest = end;
                // Edges are taken in ordinal id order, so the result does not depend on the order
                // of the edge list.
                foreach (var e in req.Edges.Where(e => e.From.Equals(u) && !returns.Contains(e.Id)).OrderBy(e => e.Id, Torsavan.Layout.Model.Identity.EdgeId.Ordinal))
                {
                    var v = e.To;
                    if (req.Node(u).Kind != ShapeKind.Decision && Equals(req.Node(u).Lane, req.Node(v).Lane))
                    {
                        // The gap is the smaller of body[u] + d and body[v] + 14. Example: body[u]
                        // = 10, d = 20, body[v] = 6 gives min(30, 20) = 20. With t[u] = 10, t[v]
                        // rises from 6 to 30 and v ends at 36.
                        var gap = Add(body[u], d) <= Add(body[v], entry) ? Add(body[u], d) : Add(body[v], entry);
                        var jump = Add(t[u], gap);
                        if (jump > t[v]) t[v] = jump;
                    }
                    else if (_options.Profile == "link-compact-lanes/4")
                    {
                        // Under this profile a cross-lane or decision edge only keeps v level with
                        // u. On a fresh pass an edge from a decision into a placement sink is
                        // exempt.
                        if (t[u] > t[v]) { if (!fresh || req.Node(u).Kind != ShapeKind.Decision || !PlacementSinks.Contains(v.Value)) t[v] = t[u]; }
                    }
                    // Kahn's count: v is queued only after all its non-return predecessors have
                    // pushed their offsets.
                    if (--indegree[v] == 0) queue.Enqueue(v);
                }
            }

            if (longest <= budget) return null;
            return $"FlowSpanGate (precheck): the strictly forcing chain needs {longest.ToFractionString()}{(_ratio ? $" at the assignment's final class boxes (box(k_c), {KindRatio.SizingBinding})" : " at the lower bounds")}, and the body leaves {budget.ToFractionString()}";
        }

        private List<OrderingEntry>? Honoured()
        {
            if (_ctx.Ordering.IsDefaultOrEmpty) return null;
            List<OrderingEntry>? kept = null;
            foreach (var e in _ctx.Ordering)
            {
                // Only entries with no recorded reason and of along-flow or same-level kind, the
                // ones 020's row map opens and takes, may later be dropped one at a time.
                if (e.Reason is null && e.Kind is OrderingKind.AlongFlowOrder or OrderingKind.SameLevel)
                    (kept ??= []).Add(e);
            }

            return kept;
        }

        /// <summary>
        /// Returns true after removing one honoured entry, which tells the caller to rebuild. It
        /// refuses when nothing can be dropped, when the state is final or interrupted, or when
        /// this build added a zero-crossing result to the group.
        /// </summary>
        private bool DropOne(StructuralProposal proposal, string state, List<Result>? group, int groupBefore, List<OrderingEntry>? honour)
        {
            if (honour is null || honour.Count == 0 || !proposal.OrderingShaped || proposal.OrderingTaken.IsEmpty)
                return false;
            if (state is "ZeroCrossing" or "Interrupted" or "Recheck")
                return false;
            if (group is not null && group.Count > groupBefore && group[^1].Key.Crossings == 0)
                return false;
            OrderingEntry? drop = null;
            foreach (var e in honour)
            {
                if (!proposal.OrderingTaken.Contains(e.Turn))
                    continue;
                // Among the entries the proposal took, the lowest weight is chosen, with ties
                // going to the later turn. Example: (turn 3, weight 2), (turn 5, weight 1), (turn
                // 7, weight 1) drops turn 7.
                if (drop is null || e.Weight < drop.Weight || (e.Weight == drop.Weight && e.Turn > drop.Turn))
                    drop = e;
            }

            if (drop is null)
                return false;
            // honour is the list ProposeInGroup passes to each rebuild, so the removal carries
            // into the next Build.
            honour.Remove(drop);
            OrderingRebuilds++;
            return true;
        }

        /// <summary>
        /// Branches is read by the same index as Decisions, so the two arrays are expected to line
        /// up.
        /// </summary>
        private static string MultiwayFound(MultiwayDiscovery d) => d.Decisions.IsEmpty
            ? "no family decision of multiway-split/1"
            : $"family decisions {string.Join(", ", d.Decisions.Select((n, i) => $"{n.Value} ({d.Branches[i].Length} branches)"))}" + (d.OutsideProjection.IsEmpty ? "" : $"; MultiwayDecisionOutsideProjection: {string.Join("; ", d.OutsideProjection)}");

        /// <summary>
        /// Adds the discovery summary only when a discovery exists and was not offered; otherwise
        /// it adds nothing.
        /// </summary>
        private string MultiwayBoundary() => _multiwayDiscovery is { } d && !d.Offered ? $"; {MultiwayFound(d)}" : "";

        /// <summary>
        /// Returns a tuple when the unit must end: a pool end, an interruption, a recheck, or a
        /// floor stop. It returns null to continue only while _vectorsOpen is set. best is updated
        /// in place through the ref parameters.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string)? StructuralOne(
            int stage, int index, ProposalSlot? slot, int multiwayFloor, long slice, ref long used, ref int proposals,
            ref Result? best)
        {
            if (_poolEndsUnit)
            {
                return PoolEnd(slice, used, proposals, best);
            }
            // Stage-quality/5 raises no structural floor: its gate is the whole
            // four-coordinate order in the vector grid, so the floor is 0.
            var floor = _options.StageQualityFive ? 0 : multiwayFloor;
            // A slot with no attachments goes to the vector search whenever the loose two-size set
            // has attached items.
            if (slot.Attachments.IsEmpty)
            {
                var loose = LooseTwoSizes.Of(_ad.Sizes);
                if (loose is not null && loose.Attached.Length > 0)
                    return StructuralVectors(loose, stage, index, slot, multiwayFloor, floor, slice, ref used, ref proposals, ref best);
            }
            // Captures are only collected when a return family exists; a null list turns off
            // return exploration and the held screen.
            var captures = ReturnFamily <= 0 ? null : new List<Result>();
            var (state, proposal) = ProposeInGroup(stage, index, slot, slice, ref used, ref proposals, ref best,
                captures, HeldScreen(captures, slot));
            if (state == "Interrupted")
            {
                return (UnitOutcome.Interrupted, used, proposals, Held(best, captures),
                    $"{(Latched ? "cancelled" : "the slice ended")}{(StructuralStep is { } s ? $" in {s}" : "")} at proposal {slot}");
            }
            // Two-phase (ADR 0079 Appendix B): the place-keyed entries buffer
            // until R4 settles; the one recheck below sizes the committed Place=0.
            if (state == "Recheck")
            {
                return (UnitOutcome.Evaluated, used, proposals, Held(best, captures), $"the final-pair recheck re-sized {_recheck}");
            }
            // After place 0, each return place is tried as Place = -p. Example: ReturnFamily 3
            // tries -1, -2, -3; an interruption at p = 2 reports 1 assignment explored.
            if (captures is not null)
            {
                var achieved = ReturnFamily;
                // Price return-choice/1 (ADR 0092): a slot whose multiway
                // claims the sink meets the assignment rule before return
                // choice selects a place, so it avoids the family it would
                // build; a slot whose multiway claims no sink still
                // edge-routes each return and joins the family.
                var star = proposal?.ConflictBeforeReturns;
                if (star is not null)
                {
                    _order++;
                    Rows.Add(new ProposalRow(_order, slot with { Place = -1 },
                        Names[stage] + " Arrangement", "ReturnAssignmentConflict",
                        $"avoided coverage: return alternatives 1 to {achieved} not built; the multiway slot meets {star} before R4 places a return", 0, false,
                        proposal!.Diagnostics, 0));
                    achieved = 0;
                }
                // The held map comes from the place-0 proposal and is shared by every return place
                // of this slot.
                var heldAtReturns = HeldOf(proposal, slot);
                for (var p = 1L; p <= achieved; p++)
                {
                    if (ProposeInGroup(stage, index, slot with { Place = (int)-p }, slice, ref used, ref proposals, ref best, captures, held: heldAtReturns).state == "Interrupted")
                    {
                        return (UnitOutcome.Interrupted, used, proposals, Held(best, captures),
                            $"{(Latched ? "cancelled" : "the slice ended")} at proposal {slot with { Place = (int)-p }}; return-choice/1 explored {p - 1} return assignments");
                    }
                }
                var chosen = ChooseReturns(captures, exhausted: true);
                // The chosen return result replaces best only when its key sorts strictly lower.
                if (chosen is not null && (best is null || chosen.Key.CompareTo(best.Key) < 0))
                    best = chosen;
            }

            var q = best?.Key.Quality;
            if (q is not null && q.LicensedBends < floor)
                Breach($"the held result {best!.Key.Slot} of {Names[stage]} counts {q.LicensedBends} licensed bends, below the multiway floor {floor}");

            return _vectorsOpen ? null : StructuralFloorStop(floor, used, proposals, best);
        }

        /// <summary>
        /// Returns the last judged state and proposal. Each pass builds with the budget left in the
        /// slice, adds what it spent to used, and judges the result. It loops while DropOne removes
        /// an entry, cancellation has not been asked for, and budget remains.
        /// </summary>
        private (string state, StructuralProposal? proposal) ProposeInGroup(int stage, int index, ProposalSlot? slot, long slice,
            ref long used, ref int proposals, ref Result? best, List<Result>? group, bool captureHeld = false,
            IReadOnlyDictionary<(NodeId, Side), EdgeId>? held = null)
        {
            _structuralOffered++;
            StructuralStep = null;
            if (_token.IsCancellationRequested)
            {
                // Latched records a cancellation, as opposed to a slice that ran out; the
                // Interrupted messages use it to tell the two apart.
                Latched = true;
                return ("Interrupted", null);
            }

            if (slice - used <= 0)
                return ("Interrupted", null);

            // Read once per call, so the drops DropOne makes in this loop stay local to this
            // slot's rebuilds.
            var honour = Honoured();
            StructuralProposal? proposal;
            int before;
            (string State, StructuralProposal? Shape) judged;
            do
            {
                _order++;
                var budget = new StageBudget(slice - used, _token);
                proposal = StructuralProducer.Build(_ad, _ctx, slot!, budget, _options.Profile, newFamilies: true, regionRoles: !_options.WithoutRegionRoles, regionSplit: !_options.WithoutRegionSplitAcross, regionSideEntry: !_options.WithoutRegionSideEntry, regionLadderRoles: !_options.WithoutRegionLadderRoles, regionLanes: _options.RegionLanes, lanePool: !_options.WithoutLanePoolBound, returnScreen: !_options.WithoutReturnAssignmentScreen, captureHeld: captureHeld, heldAtReturns: held, entrySide: !_options.WithoutDecisionEntrySide, forcedBends: !_options.WithoutForcedBends, laneSides: !_options.WithoutLaneSides, decisionBends: !_options.WithoutDecisionBends, branchBends: _options.WithBranchBends, spanBound: _options.WithSpanBound, spanBoundShadow: _options.SpanBoundShadow, solveMemo: _solveMemo, mergeArrival: !_options.WithoutMergeArrival, returnAround: !_options.WithoutReturnAround, crossLaneJogs: !_options.WithoutCrossLaneJogs, returnJoin: !_options.WithoutReturnJoin, sharedStretches: !_options.WithoutSharedStretches, sidewaysTail: !_options.WithoutSidewaysTail, forwardAround: !_options.WithoutForwardAround, honour: honour);
                used += budget.Spent;
                // The group size before judging lets DropOne see whether this pass added a result.
                before = group?.Count ?? 0;
                judged = Judge(stage, index, slot, proposal, budget.Spent, slice, ref used, ref proposals, ref best, group: group);
            } while (DropOne(proposal, judged.State, group, before, honour) && !_token.IsCancellationRequested && slice - used > 0);
            return judged;
        }

        /// <summary>
        /// Held results are captured only for the place-0 build of a slot with captures, and only
        /// while the return-place screen is on.
        /// </summary>
        private bool HeldScreen(List<Result>? group, ProposalSlot? slot) => group is not null && slot!.Place == 0 && !_options.WithoutReturnPlaceScreen;

        private IReadOnlyDictionary<(NodeId, Side), EdgeId>? HeldOf(StructuralProposal? placeZero, ProposalSlot? slot)
        {
            // The held map is used only when its proposal was built for this same slot; otherwise
            // null means no held edges.
            if (_options.WithoutReturnPlaceScreen || placeZero?.HeldAtReturns is not { } held ||
                !placeZero.Slot.Equals(slot))
                return null;
            return held;
        }
    }
}
