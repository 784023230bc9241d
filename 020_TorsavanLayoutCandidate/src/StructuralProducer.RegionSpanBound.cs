/*
 * Runs the region-mode and gate checks of one layout run: layout rules that refuse a request by
 * throwing a named Failure, the placement choices driven by region position values, and the
 * difference constraints that tie node columns to shared tracks. Most steps charge a step to the
 * shared budget `_b`, and every choice or refusal is recorded through `Note` or a Failure message.
 * The region position values are read through `RegionValue`/`RegionSee`, and positions that caused
 * a refusal are marked in `_regionCause` or `RegionRoleHeld`. `RegionEntryHeldBack` queues flow
 * branches whose target's Top is taken, and `RegionSideEntries` later places the queued branches
 * into a given node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        public bool SpanBound { get; init; }
        public bool SpanBoundShadow { get; init; }
        /// <summary>
        /// Budget spent (`_b.Spent`) when the span bound was first exceeded in shadow mode; it
        /// stays null while the bound holds, and only the first exceedance is recorded.
        /// </summary>
        public long? SpanBoundExceededAt { get; private set; }

        /// <summary>
        /// Compares the largest node end (start plus `HH`) with the usable body height. In shadow
        /// mode it only records the result; otherwise it throws `FlowSpanGate`.
        /// </summary>
        private void RegionSpanBound(Dictionary<NodeId, Dyadic> start)
        {
            if (!Regional && !SpanBound) return;

            // If any Y-axis ledger row has no `From` yet, the check is skipped entirely.
            foreach (var row in _ledger.On(Axis.Y))
            {
                _b.Step();
                if (row.From is null) return;
            }

            var longestSpan = Zero;
            NodeId longest = null;
            foreach (var n in _req.Nodes)
            {
                _b.Step();
                // Ties keep the earlier node, because only a strictly larger span replaces the
                // current one.
                var span = Add(start[n.Id], HH(n.Id));
                if (longest is null || span > longestSpan)
                {
                    longestSpan = span; longest = n.Id;
                }
            }

            _b.Step();
            // The band of thickness `_thickness` sits at the end of the body when `_flowEnd` is
            // set, and at the start otherwise. The body is the inner range without that band.
            var low = _flowEnd ? _inner.MinY : Add(_inner.MinY, _thickness);
            var high = _flowEnd ? Sub(_inner.MaxY, _thickness) : _inner.MaxY;
            // Example: low 0, high 10, `HeaderInset` 1 gives insets 8, so a span of 9 fails and a
            // span of 8 passes.
            var insets = Sub(Sub(high, low), Twice(HeaderInset));
            // With no nodes `longest` stays null and the check passes.
            if (longest is null || longestSpan <= insets) return;

            var detail = $"{(Regional ? RegionSpanBoundRule : SpanBoundRule)}: " +
                $"the least node flow span {longestSpan.ToFractionString()} (to the bottom of {longest.Value}) exceeds the body {low.ToFractionString()} to {high.ToFractionString()} less its insets, {insets.ToFractionString()}";
            // Shadow mode applies only to the plain span bound; in region mode an exceedance
            // always throws.
            if (!Regional && SpanBoundShadow)
            {
                if (SpanBoundExceededAt is null) Note("span bound", detail);
                SpanBoundExceededAt ??= _b.Spent;
                return;
            }

            throw new Failure("FlowSpanGate", detail);
        }

        /// <summary>
        /// Builds the column-track constraints: every node of one column is tied by an equality to
        /// a shared track variable, anchored to `o`, and each region side step adds a least gap
        /// between its two ends.
        /// </summary>
        private void RegionStretchTracks(DifferenceSystem<string, string> sys, Dictionary<NodeId, Variable> v,
                                         Variable o, Dictionary<NodeId, Dyadic> off, Dictionary<NodeId, Dyadic> anchor)
        {
            // Column numbering is computed as if the region side steps were column links, and with
            // `_regionSteps` empty.
            var steps = RegionSideSteps();
            var links = _columnLinks;
            var regionSteps = _regionSteps;
            var withSteps = new HashSet<EdgeId>(links);
            foreach (var s in steps) { _b.Step(); withSteps.Add(s.Spec.Id); }
            _columnLinks = withSteps;
            // The `finally` restores both fields even if `Columns` throws, so later column
            // computations see the unchanged links.
            _regionSteps = new Dictionary<EdgeId, int>();
            Dictionary<NodeId, int> column;
            try
            {
                column = Columns().Item1;
            }
            finally
            {
                _columnLinks = links;
                _regionSteps = regionSteps;
            }

            var tracks = new Dictionary<int, Variable>();
            var ids = new List<NodeId>();
            foreach (var n in _req.Nodes) { _b.Step(); ids.Add(n.Id); }
            // Sorting by ordinal id makes the order in which variables are created the same on
            // every run.
            ids.Sort(NodeId.Ordinal);
            foreach (var n in ids)
            {
                _b.Step();
                // The first node of a column creates that column's track variable, named by the
                // column number.
                if (!tracks.TryGetValue(column[n], out var track)) tracks[column[n]] = track = sys.AddVariable("c:" + Inv.S(column[n]));
                v[n] = sys.AddVariable("x:" + n.Value);
                sys.AddEquality(track, v[n], off[n], Why("ColumnTrack", new[] { n.Value }));
                sys.AddConstraint(o, v[n], anchor[n], Why("RegionAnchor", new[] { n.Value }));
            }

            foreach (var q in steps)
            {
                _b.Step();
                var from = q.Spec.From; var to = q.Spec.To;
                // The step's sign decides which endpoint is the first argument, and the offset
                // difference is taken in the same order.
                if (q.Sign > 0) sys.AddConstraint(v[from], v[to], Sub(off[to], off[from]), Why("RegionStepGap", new[] { q.Spec.Id.Value }));
                else sys.AddConstraint(v[to], v[from], Sub(off[from], off[to]), Why("RegionStepGap", new[] { q.Spec.Id.Value }));
            }
            Note("region-return-corridor/1 tracks", Inv.S(tracks.Count) + " tracks, " + Inv.S(steps.Count) + " step gap(s) as least values");
        }

        /// <summary>
        /// True when some constraint on the conflict walk has the return-corridor-outside rule as
        /// its provenance, compared ordinally.
        /// </summary>
        private static bool ThroughReturnCorridor(Conflict<string, string> c)
        {
            foreach (var d in c.Walk)
                if (String.Equals(d.Provenance.Rule, ReturnCorridorOutside, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Applies a region role value to a decision with exactly two in-lane branches. It returns
        /// true when the cross branch runs on the side opposite R1's, and false when no value
        /// applies.
        /// </summary>
        private bool RegionRole(NodeId d, List<EdgePlan> inLane, bool reached)
        {
            if (!Regional || inLane.Count != 2) return false;
            var p = RegionPositionOf(RegionPositionKind.Role, d);
            if (p < 0) return false;
            // The position is marked as read before any refusal, so a value of 0 still counts as
            // consulted.
            _regionRead[p] = true; var choice = RegionValue(p);
            if (choice == 0) return false;
            _b.Step();
            string refusal;
            // The first refusal that applies wins, and its reason goes into the message.
            if (reached) refusal = "R1s gives the flow place to the branch whose target the other branch's target reaches";
            else if (_threeWay.Contains(inLane[0].Spec.To) || _threeWay.Contains(inLane[1].Spec.To)) refusal = "a branch leads into a three-way decision, whose entry needs the flow place";
            else if (_tee is { } tee && tee.Item1.Equals(d)) refusal = "its T arrangement sends both branches across";
            else if (SpaceSide(d) is not null) refusal = "its side branch bends under a SpaceOverflow licence";
            else if (RegionLadderPlaces(d, inLane)) refusal = "a shared-exit ladder places its branches";
            else refusal = null;
            if (refusal is not null)
            {
                // The refusing position is recorded before throwing, so callers can tell which
                // value caused it.
                RegionRoleHeld = p;
                throw new Failure("RegionRoleOutsideFamily",
                    "region-roles/1 at decision " + d.Value + ": " + refusal + "; a limit of this producer, not a claim that the request is infeasible");
            }
            // Bit 1 swaps the branches and bit 0 picks the side: value 1 keeps the order on the
            // opposite side, value 2 swaps them on R1's side, and value 3 does both.
            if (choice >= 2) inLane.Reverse();
            var opposite = (choice & 1) == 1;
            Note("region-roles/1 " + d.Value, "branch " + inLane[0].Spec.Id.Value + " takes the flow place, branch " + inLane[1].Spec.Id.Value + " runs across on " + (opposite ? "the side opposite R1's" : "R1's side"));
            return opposite;
        }

        /// <summary>
        /// Reorders returns so that returns sharing a header are ranked by how many nodes their
        /// span covers, fewest first. Ties are broken by edge id.
        /// </summary>
        private IEnumerable<EdgePlan> RegionReturnOrder(IEnumerable<EdgePlan> returns)
        {
            if (!Regional || !RegionRoles) return returns;
            var planned = new List<EdgePlan>(returns);
            var byTo = new Dictionary<NodeId, List<(int, EdgePlan)>>();
            foreach (var q in planned)
            {
                _b.Step();
                // The 0 in each tuple is a placeholder. Span counts replace it only in groups of
                // two or more.
                if (!byTo.TryGetValue(q.Spec.To, out var l)) byTo[q.Spec.To] = l = [];
                l.Add((0, q));
            }
            var changed = false;
            foreach (var l in byTo.Values) if (l.Count >= 2)
            {
                for (int i = 0; i < l.Count; i++) l[i] = (SpanNodes(l[i].Item2.Spec.From, l[i].Item2.Spec.To).Count, l[i].Item2);
                var order = l[0].Item2;
                l.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : EdgeId.Ordinal.Compare(x.Item2.Spec.Id, y.Item2.Spec.Id));
                // Only a change of the group's first entry counts as a change, and it only decides
                // whether a note is written.
                changed |= !ReferenceEquals(order, l[0].Item2);
            }
            // Each slot that held a return to header h gets the next sorted return to h. Example:
            // A(h, 3 nodes), B(g), C(h, 1 node) become C, B, A.
            var taken = new Dictionary<NodeId, int>();
            var back = new List<EdgePlan>(planned.Count);
            foreach (var q in planned)
            {
                _b.Step();
                var k = taken.GetValueOrDefault(q.Spec.To);
                taken[q.Spec.To] = k + 1; back.Add(byTo[q.Spec.To][k].Item2);
            }
            if (changed) Note("region-roles/1 returns", "each header's returns innermost first: " + String.Join(", ", back.Select(p => p.Spec.Id.Value)));
            return back;
        }

        /// <summary>
        /// Role positions use values 4 and above for the split-across arrangement.
        /// </summary>
        private bool RegionSplitValue(int i, int value) => _regionPositions![i].Kind == RegionPositionKind.Role && value >= 4;

        /// <summary>
        /// When split-across is enabled, role positions get two extra values beyond their domain.
        /// </summary>
        private int RegionValueLimit(int i) => _regionPositions![i].Domain + (RegionSplitAcross && _regionPositions![i].Kind == RegionPositionKind.Role ? 2 : 0);

        /// <summary>
        /// For role values of 4 or more, sends both branches of a two-branch decision across on
        /// opposite sides and leaves the flow place empty. It returns true only when it placed
        /// them.
        /// </summary>
        private bool RegionSplit(NodeId d, List<EdgePlan> inLane, bool reached)
        {
            if (!_regionSplitHeld || !Regional || !RegionSplitAcross || inLane.Count != 2) return false;
            var p = RegionPositionOf(RegionPositionKind.Role, d);
            if (p < 0 || RegionValue(p) < 4) return false;
            _regionRead[p] = true;
            _b.Step();
            string refusal;
            if (reached) refusal = "R1s gives the flow place to the branch whose target the other branch's target reaches";
            else if (_threeWay.Contains(inLane[0].Spec.To) || _threeWay.Contains(inLane[1].Spec.To)) refusal = "a branch leads into a three-way decision, whose entry needs the flow place";
            else if (_tee is { } tee && tee.Item1.Equals(d)) refusal = "its T arrangement places both branches";
            else if (SpaceSide(d) is not null) refusal = "its side branch bends under a SpaceOverflow licence";
            else if (RegionLadderPlaces(d, inLane)) refusal = "a shared-exit ladder places its branches";
            else refusal = null;
            if (refusal is not null)
            {
                RegionRoleHeld = p;
                throw new Failure("RegionRoleOutsideFamily",
                    "region-split-across/1 at decision " + d.Value + ": " + refusal + "; a limit of this producer, not a claim that the request is infeasible");
            }
            // `y` gets the side `AcrossSide` chooses; a value above 4 flips it, and `x` takes the
            // other side.
            var x = inLane[0]; var y = inLane[1];
            var side = AcrossSide(d, y); if (RegionValue(p) > 4) side = Opposite(side);
            var far = Opposite(side);
            // All four ends must be free: both cross sides of the decision, and the side of each
            // target that faces its branch.
            if (!Free(d, side) || !Free(d, far) || !Free(y.Spec.To, far) || !Free(x.Spec.To, side)) throw new Failure("RegionSplitSideHeld",
                "region-split-across/1 at decision " + d.Value + ": a cross side of the decision or the facing side of a branch target is held, so both branches cannot run across; a limit of this producer, not a claim that the request is infeasible");
            // The last argument is +1 for a branch leaving from Right, and -1 otherwise.
            Set(y, Shape.Across, side, far, (side == Side.Right ? 1 : -1));
            Set(x, Shape.Across, far, side, (far == Side.Right ? 1 : -1));
            Note("region-split-across/1 " + d.Value, "branch " + y.Spec.Id.Value + " across on plan " + side.ToString() + ", branch " + x.Spec.Id.Value + " across on plan " + far.ToString() + ", the flow place empty");
            return true;
        }

        /// <summary>
        /// Returns null once arranged. Otherwise it prefers the cause set by `RegionOccupied` over
        /// the general record of seen positions.
        /// </summary>
        internal bool[] RegionSeenBeforeArranged => Arranged ? null : _regionCause ?? _regionSeen;
        private void RegionSeenStart(int positions) => _regionSeen = new bool[positions];
        /// <summary>
        /// Positions are marked only after `RegionSeenStart` has allocated the array; the slot's
        /// value is returned either way.
        /// </summary>
        private int RegionSee(int i) { if (_regionSeen is { } s) s[i] = true; return _slot.Regions!.Value[i]; }

        /// <summary>
        /// Holds back an unassigned flow branch whose target's Top end is already taken by another
        /// edge. It queues the branch with the edge holding that end, for `RegionSideEntries`.
        /// </summary>
        private bool RegionEntryHeldBack(NodeId d, EdgePlan flow)
        {
            if (!Regional || !RegionSideEntry) return false;
            _b.Step();
            NodeId target = flow.Spec.To;
            if (!flow.Assigned && _ends.TryGetValue((target, Side.Top), out var qe))
            {
                (_regionSideEntries ??= new()).Add((flow, qe));
                Note("region-side-entry/1 " + flow.Spec.Id.Value,
                    "the flow branch of " + d.Value + " finds the Top of " + target.Value + " held by " + qe.Value + "; held back for R3");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Places queued held-back branches into `v` across a side pair. Entries stay queued, so
        /// the `Assigned` check skips those already placed.
        /// </summary>
        private void RegionSideEntries(NodeId v)
        {
            if (_regionSideEntries is not { Count: > 0 } pending) return;
            foreach (var (x, qe) in pending)
            {
                _b.Step();
                if (x.Assigned || !x.Spec.To.Equals(v)) continue;
                var a = x.Spec.From; var scope = "region-side-entry/1 at decision " + a.Value + ": branch " + x.Spec.Id.Value + " into " + v.Value + ", whose Top " + qe.Value + " holds, ";
                var (column, level) = Columns();
                Side? plan = null;
                // When both nodes share a column, only the level difference fixes the side: a
                // target higher in level number is entered from Right, and one lower from Left.
                if (column[a] == column[v])
                {
                    _b.Step();
                    var rise = level[v] - level[a];
                    if (rise == 0) throw new Failure("RegionSideEntryHeld", scope + "lies on its decision's column line, so it has no side to enter across; a limit of this producer, not a claim that the request is infeasible");
                    plan = rise > 0 ? Side.Right : Side.Left;
                }
                Side entry = Side.Left;
                // Without a fixed side, Left is tried before Right.
                Side[] sides = plan is { } only ? new[] { only } : new[] { Side.Left, Side.Right };
                bool found = false;
                for (int i = 0; i < sides.Length && !found; i++)
                {
                    _b.Step();
                    // A pair fits when the decision's side and the opposite side of the target are
                    // both free.
                    if (Free(a, sides[i]) && Free(v, Opposite(sides[i]))) { entry = sides[i]; found = true; }
                }
                if (!found) throw new Failure("RegionSideEntryHeld",
                    scope + "finds no free side pair to enter it across" + (plan is { } from ? " from plan " + from.ToString() : "") + "; a limit of this producer, not a claim that the request is infeasible");
                Set(x, Shape.Across, entry, Opposite(entry), entry == Side.Right ? 1 : -1);
                Note("region-side-entry/1 " + x.Spec.Id.Value, "the flow branch of " + a.Value + " finds the Top of " + v.Value + " held by " + qe.Value + "; it enters across from plan " + entry.ToString() + " of " + a.Value + (plan is null ? ", the first free pair: no placed edge relates their columns" : ", the side facing " + v.Value));
            }
        }

        /// <summary>
        /// Always returns the given refusal. Its effect is to set `_regionCause` to the region
        /// positions behind an occupied end, when a ladder-role search applies.
        /// </summary>
        private StructuralProducer.Failure RegionOccupied(int i, EdgePlan p, Side fromSide, Side toSide, Failure refusal)
        {
            if (!RegionLadderRoles || p.Assigned || _regionPositions is null) return refusal;
            _b.Step();
            // The end blamed is the `From` side if it is not free, and otherwise the `To` side.
            var (b, s) = !Free(p.Spec.From, fromSide) ? (p.Spec.From, fromSide) : (p.Spec.To, toSide);
            if (Reserved(b, s) || !_ends.TryGetValue((b, s), out var qe)) return refusal;
            var found = -1;
            // A Floor or Top position whose edge holds the end is preferred. Otherwise, if the
            // holder is a decision branch, its decision's role position is used.
            for (int i2 = 0; i2 < _regionPositions.Count && found < 0; i2++) { _b.Step(); if (_regionPositions[i2].Kind is RegionPositionKind.Floor or RegionPositionKind.Top && qe.Equals(_regionPositions[i2].Edge)) found = i2; }
            if (found < 0 && _e[qe].DecisionBranch) found = RegionPositionOf(RegionPositionKind.Role, _e[qe].Spec.From);
            // Position `i` is always part of the cause, even when no position of the holder is
            // found.
            var cause = new bool[_regionPositions.Count]; cause[i] = true;
            if (found >= 0) cause[found] = true;
            _regionCause = cause;
            return refusal;
        }

        /// <summary>
        /// Returns null when the layout has no lanes.
        /// </summary>
        private LaneId RegionColumnLane(NodeId opener) { if (!_laned) return null; _b.Step(); return _req.Node(opener).Lane; }

        private bool RegionSameLane(NodeId a, NodeId c) => LaneOf(a) == LaneOf(c);

        private void RegionLaneNote() { if (_laned) Note(RegionLanesRule, "every local column inside one lane band; cross-lane edges keep the laned places; the laned cross solve with rigid lane content"); }

        public bool LanePool { get; init; }

        /// <summary>
        /// Returns one tally per lane when the lane pool check applies, and null otherwise, which
        /// turns the pool bound off.
        /// </summary>
        private LanePoolBound.LaneTally[] PoolTallies()
        {
            if (!LanePool || !_v4 || _req.Lanes.Length <= 0) return null;
            return new LanePoolBound.LaneTally[_req.Lanes.Length];
        }
        private void PoolTally(LanePoolBound.LaneTally[] tallies, NodeSpec n, Size<Plan> box)
        {
            // Nodes whose lane has no index (negative) are not counted.
            if (_req.LaneIndex(n.Lane) is var i && i >= 0) tallies[i].Add(box.Width, box.Height);
        }
        /// <summary>
        /// Throws on the first bound that fails: the header bound, checked only when sizes are
        /// shared, comes before the content bound, measured against the inner width.
        /// </summary>
        private void PoolBound(LanePoolBound.LaneTally[] tallies)
        {
            var width = Sub(_inner.MaxX, _inner.MinX);
            if (LanePoolBound.Shared(_a.Sizes) && LanePoolBound.Headers(width, _headerMin) is { } headers) throw new Failure("LaneHeadersExceedPool", headers);
            if (LanePoolBound.Content(width, _headerMin, LanePoolBound.Rooms(_req, _a.Sizes, _inner), tallies) is { } content) throw new Failure("LaneContentExceedsPool", content);
        }

        public bool ReturnScreen { get; init; }

        /// <summary>
        /// Screens one return alternative `r`, throwing through `Refuse` on its first unplaceable
        /// feature. Both loops compare every pair or every edge, so the cost grows quadratically.
        /// </summary>
        private void ScreenAssignment(int r, List<(EdgeId, NodeId, Side[])> options, Dictionary<(NodeId, EdgeId), Side> forced)
        {
            // Two returns forced onto the same side of the same node would share one place.
            for (int i = 0; i < options.Count; i++)
            {
                var (e, t, _) = options[i];
                var first = forced[(t, e)];
                for (int j = i + 1; j < options.Count; j++)
                {
                    _b.Step();
                    var (e2, t2, _) = options[j];
                    if (t2.Equals(t) && forced[(t2, e2)] == first) Refuse(r, forced, "returns " + e.Value + " and " + e2.Value + " are both assigned " + first.ToString() + " of " + t.Value + ", one place");
                }
            }
            for (int i = 0; i < options.Count; i++)
            {
                var (e, t, _) = options[i]; _b.Step();
                // Only returns forced onto Bottom between nodes of one lane need a joining edge.
                if (forced[(t, e)] != Side.Bottom) continue;
                var o = _e[e].Spec.To;
                if (LaneOf(t) != LaneOf(o)) continue;
                var adjacent = false;
                foreach (var q in _e.Values)
                {
                    _b.Step();
                    // Any non-return edge in either direction counts as joining them.
                    if (!q.Return && (q.Spec.From.Equals(t) && q.Spec.To.Equals(o) || q.Spec.From.Equals(o) && q.Spec.To.Equals(t))) { adjacent = true; break; }
                }
                if (!adjacent) Refuse(r, forced, "return " + e.Value + " is assigned the flow-end sides, and no forward edge joins " + t.Value + " and " + o.Value + ", so no across branch can put them on one row");
            }
        }

        /// <summary>
        /// Always throws; the message names the alternative and its forced sides.
        /// </summary>
        private static void Refuse(int r, Dictionary<(NodeId, EdgeId), Side> forced, string why) =>
            throw new Failure("ReturnAssignmentUnplaceable", "return-assignment-screen/1: return alternative " + Inv.S(r) + " (" + Describe(forced) + "): " + why);

        public bool CaptureHeld { get; init; }
        public IReadOnlyDictionary<(NodeId, Side), EdgeId> HeldBefore { get; init; }

        /// <summary>
        /// Takes a snapshot of the ends held at the point where returns are placed, only in a
        /// non-probe survey with three-plan placement, v4, and no units.
        /// </summary>
        private void CaptureHeldAtReturns()
        {
            if (!CaptureHeld || Probe || !_survey || _slot.Place != AssignedBandPlacement.ThreePlans || !_v4 || _units.Count > 0) return;
            var held = new Dictionary<(NodeId, Side), EdgeId>();
            foreach (var kv in _ends) { _b.Step(); held[kv.Key] = kv.Value; }
            HeldAtReturns = held;
        }
    }
}
