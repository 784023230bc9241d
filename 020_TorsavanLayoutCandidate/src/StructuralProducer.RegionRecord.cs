using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        // True when a node is the far end of a decided region step.
        private bool RegionStaggered(Model.Identity.NodeId n)
        {
            if (_regionSteps is null) return false;
            // Linear in the number of decided steps per call; each iteration counts against the
            // step budget.
            foreach (var (e, step) in _regionSteps)
            {
                _b.Step();
                if (_e[e].Spec.To.Equals(n)) return true;
            }

            return false;
        }

        // Cross offsets along the decided region steps: a step's target without an offset takes its source's offset plus or minus, by the step's sign,
        // both half widths and the unlabelled gap. True when an offset was added.
        private bool RegionTrackOffsets(Dictionary<Model.Identity.NodeId, Dyadic> off)
        {
            var moved = false;
            // Edges are visited in ordinal id order so the offsets do not depend on dictionary
            // order; a step whose target was offset earlier keeps its first offset.
            foreach (var (e, step) in _regionSteps!.OrderBy(kv => kv.Key, Model.Identity.EdgeId.Ordinal))
            {
                _b.Step();
                var p = _e[e];
                var from = p.Spec.From;
                var to = p.Spec.To;
                // Needs the source already placed; a later pass can pick up targets whose source
                // was placed here, so callers repeat while this returns true.
                if (!off.TryGetValue(from, out var o) || off.ContainsKey(to)) continue;
                var dist = Add(Add(HW(from), Unlabelled), HW(to));
                // Example: source offset 10, half widths 3 and 2, unlabelled gap 4, gives 19 for a
                // positive step and 1 for a negative one.
                off[to] = step > 0 ? Add(o, dist) : Sub(o, dist);
                moved = true;
            }

            return moved;
        }

        // Local-address rows: one flow variable per node, bound together across each decided column line.
        private void RegionRows(DifferenceSystem<string, string> sys, Dictionary<Model.Identity.NodeId, Variable> v)
        {
            foreach (var p in Forward)
            {
                _b.Step();
                var from = p.Spec.From;
                var to = p.Spec.To;
                if (p.Shape == Shape.Across || MultiwayHorizontal(p))
                {
                    sys.AddEquality(v[from], v[to], Zero, Why("SameRow", p.Spec.Id.Value));
                    continue;
                }

                if (p.Shape == Shape.Down)
                {
                    // A straight-down forward edge keeps its target one band gap below its source, half heights included.
                    sys.AddConstraint(v[from], v[to], Add(Add(HH(from), RowBandGap), HH(to)), Why("LocalBand", p.Spec.Id.Value));
                    RegionFanInRows(sys, v, p);
                    continue;
                }

                // Only licensed bends from nodes with a recorded space bend; a bend whose source
                // has no straight-down edge adds no row.
                if (p.Shape == Shape.SideDown && _spaceBends.ContainsKey(from) && LicensedBend(p))
                {
                    // An extra bend's target shares the row of the target of its source's straight-down edge.
                    var spine = ForwardOut(from).FirstOrDefault(q => q.Shape == Shape.Down);
                    if (spine is not null)
                    {
                        sys.AddEquality(v[spine.Spec.To], v[to], Zero, Why("SpaceBendRow", p.Spec.Id.Value, spine.Spec.Id.Value));
                    }
                }
            }

            // a fork's spine and side target are one column, its row one
            foreach (var group in _rows)
            {
                // Chaining neighbours makes the whole group equal with Count - 1 rows.
                for (var i = 1; i < group.Count; i++)
                {
                    _b.Step();
                    sys.AddEquality(v[group[i - 1]], v[group[i]], Zero, Why("ForkRow", group[i - 1].Value, group[i].Value));
                }
            }

            // a tree's trunk is one column
            if (_sameRow is not null)
            {
                foreach (var (a, b) in _sameRow)
                {
                    _b.Step();
                    sys.AddEquality(v[a], v[b], Zero, Why("TreeRow", a.Value, b.Value));
                }
            }

            // a later tree row sits one band gap below the earlier one, half heights included
            if (_laterRow is not null)
            {
                foreach (var (prev, next) in _laterRow)
                {
                    _b.Step();
                    sys.AddConstraint(v[prev], v[next], Add(Add(HH(prev), RowBandGap), HH(next)), Why("TreeLaterRow", prev.Value, next.Value));
                }
            }

            RegionOrderingRows(sys, v);
            Note("local rows", "one flow variable per node; same-row relations of straight across edges, fork and tree rows only; band gap " + RowBandGap.ToFractionString() + " inside each local column");
        }

        // The decided placement record: the local columns in canonical order, each with its region, its rank among the same-lane columns of that region,
        // its members and its lane. Null unless the regional extension is in effect.
        private RegionPlacementChoice? RegionRecord()
        {
            if (!Regional) return null;
            var tree = _regionTree!;
            var rank = new Dictionary<Model.Identity.NodeId, int>();
            // A node's rank is its index in the canonical order, used to rank columns of one
            // region.
            for (var i = 0; i < tree.CanonicalOrder.Length; i++)
            {
                _b.Step();
                rank[tree.CanonicalOrder[i]] = i;
            }

            var next = new Dictionary<Model.Identity.NodeId, Model.Identity.NodeId>();
            var heads = new HashSet<Model.Identity.NodeId>();
            foreach (var p in Forward)
            {
                _b.Step();
                // Straight-down edges chain a column: each source points to its target, and any
                // target is not a column head.
                if (p.Shape != Shape.Down) continue;
                next[p.Spec.From] = p.Spec.To;
                heads.Add(p.Spec.To);
            }

            var columns = new List<(string Region, Model.Identity.NodeId Entry, ImmutableArray<Model.Identity.NodeId> Members)>();
            foreach (var n in tree.CanonicalOrder)
            {
                _b.Step();
                if (heads.Contains(n)) continue;
                var members = ImmutableArray.CreateBuilder<Model.Identity.NodeId>();
                // Follows the chain from the head; this ends only if the straight-down edges form
                // no cycle.
                for (Model.Identity.NodeId? c = n; c is not null; c = next.TryGetValue(c, out var d) ? d : null)
                {
                    _b.Step();
                    members.Add(c);
                }

                columns.Add((tree.Owner[n], n, members.ToImmutable()));
            }

            // Every member of a column opened in a non-root region must be owned within that region.
            var parent = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var r in tree.Regions)
            {
                _b.Step();
                parent[r.Id] = r.Parent;
            }

            foreach (var c in columns)
            {
                // Root-region columns are not checked: every owner lies within the root.
                if (parent[c.Region] is null) continue;
                foreach (var m in c.Members)
                {
                    var inside = false;
                    var owner = tree.Owner[m];
                    // Walks the member's owner up the region tree until it meets the column's
                    // region or passes the root.
                    while (owner is not null && !inside)
                    {
                        _b.Step();
                        inside = string.Equals(owner, c.Region, StringComparison.Ordinal);
                        owner = parent[owner];
                    }

                    if (!inside) throw new Failure("RegionColumnOutsideDomain", "the local column opened by " + c.Entry.Value + " of " + c.Region + " holds " + m.Value + ", owned by " + tree.Owner[m] + ", outside its owner's region");
                }
            }

            var columnsBuilder = ImmutableArray.CreateBuilder<RegionColumnChoice>(columns.Count);
            foreach (var c in columns)
            {
                // A column's rank counts earlier columns of the same region in the same lane, so
                // the first such column has rank 0.
                var rank0 = 0;
                foreach (var d in columns)
                {
                    _b.Step();
                    if (string.Equals(d.Region, c.Region, StringComparison.Ordinal) && rank[d.Entry] < rank[c.Entry] && RegionSameLane(d.Entry, c.Entry)) rank0++;
                }

                columnsBuilder.Add(new RegionColumnChoice(c.Region, rank0, c.Members, RegionColumnLane(c.Entry)));
            }

            return new RegionPlacementChoice(RegionTreeRule, RegionFamily, tree.Regions, columnsBuilder.MoveToImmutable());
        }

        // A node whose recorded merge position counts its three or more forward entries: every entry shares the target's Top as one incoming bank, the
        // sources keyed across by their lateral step. Returns true when it applied; false when the scene is not such a fan-in (the caller continues).
        // A declared fan-in the producer cannot build throws: out of scope when the Top is held or an entry is placed, forced, a decision branch or leaves
        // a held flow end; crossing when the sources lie in unrelated columns, share a lateral step, or already carry a cross key.
        private bool RegionFanIn(Model.Identity.NodeId v)
        {
            // Applies only under the regional extension, this position format and without lanes;
            // anything else leaves the node to the caller's other constructions.
            if (!Regional || !_v4 || _laned) return false;
            var position = RegionPositionOf(RegionPositionKind.Merge, v);
            if (position < 0) return false;
            var entries = ForwardIn(v).ToList();
            // The recorded value must equal the actual entry count, so a stale or mismatched merge
            // position is not treated as a fan-in.
            if (entries.Count < 3 || RegionValue(position) != entries.Count) return false;
            // Marks the position as consumed before any check can throw, so a failure still
            // reports it as read.
            _regionRead[position] = true;
            var what = "region-fan-in/1 at " + v.Value + " (" + Inv.S(entries.Count) + " forward entries)";
            if (!Free(v, Model.Frames.Side.Top))
            {
                throw new Failure("RegionFanInSiteHeld", what + ": its Top, the fan-in's site, is held; a limit of this producer, not a claim that the request is infeasible");
            }

            foreach (var p in entries)
            {
                _b.Step();
                var why = p.Assigned || _deferred.Contains(p.Spec.Id) ? "is placed already"
                    : Forced(p) ? "is forced"
                    : p.DecisionBranch ? "is a forward decision branch, which the construction takes as no member"
                    : !Free(p.Spec.From, Model.Frames.Side.Bottom) ? "leaves " + p.Spec.From.Value + ", whose flow-end place is held"
                    : null;
                if (why is not null)
                {
                    throw new Failure("RegionFanInMemberOutOfScope", what + ": entry " + p.Spec.Id.Value + " " + why + "; a limit of this producer, not a claim that the request is infeasible");
                }
            }

            // Sources must share one column and take distinct lateral steps; the step becomes the
            // cross key, e.g. steps -1, 0, 2 give keys -1, 0, 2.
            var (column, step) = Columns();
            var first = entries[0].Spec.From;
            var byStep = new Dictionary<int, Model.Identity.NodeId>();
            foreach (var p in entries)
            {
                _b.Step();
                var source = p.Spec.From;
                if (column[source] != column[first])
                {
                    throw new Failure("RegionFanInCrossesColumn", what + ": " + source.Value + " and " + first.Value + " lie in columns no lateral step relates, so the bus has no cross order and may cross a local column; a limit of this producer, not a claim that the request is infeasible");
                }

                if (byStep.TryGetValue(step[source], out var other))
                {
                    throw new Failure("RegionFanInCrossesColumn", what + ": " + source.Value + " and " + other.Value + " lie on one lateral step, one column line, so the upper one's drop would cross the lower one; a limit of this producer, not a claim that the request is infeasible");
                }

                byStep[step[source]] = source;
                if (_crossKey is not null && _crossKey.ContainsKey(source))
                {
                    throw new Failure("RegionFanInCrossesColumn", what + ": " + source.Value + " already has a cross key of another construction; a limit of this producer, not a claim that the request is infeasible");
                }
            }

            // Keys are only written after every check passed, so a failing fan-in leaves _crossKey
            // untouched.
            _crossKey ??= new Dictionary<Model.Identity.NodeId, Dyadic>();
            foreach (var p in entries)
            {
                _b.Step();
                _crossKey[p.Spec.From] = Dyadic.FromInteger(step[p.Spec.From]);
            }

            // Members are ordered by edge id so the bank and its record do not depend on the order
            // of ForwardIn.
            var members = entries.OrderBy(p => p.Spec.Id, Model.Identity.EdgeId.Ordinal).ToList();
            var group = new IncomingGroup { Target = v, Site = 0, Members = members };
            var ids = ImmutableArray.CreateBuilder<Model.Identity.EdgeId>(members.Count);
            foreach (var p in members)
            {
                _b.Step();
                ids.Add(p.Spec.Id);
            }

            _incoming ??= new List<IncomingParticipant>();
            // Every member starts at slot 0 of the single group, whose site is the Top.
            _incoming.Add(new IncomingParticipant(v, ids.MoveToImmutable(), new int[members.Count], new List<IncomingGroup> { group }));
            PlaceIncomingBank(v, members);
            Note("region-fan-in/1 " + v.Value, Inv.S(entries.Count) + " entries share the Top as one bank; sources by lateral step " + string.Join(",", entries.OrderBy(p => step[p.Spec.From], IntOrder).Select(p => p.Spec.From.Value)));
            return true;
        }

        // A straight-down edge of an incoming bus keeps its target below the bus: half heights, the drop, the label marker if labelled, and LT.
        private void RegionFanInRows(DifferenceSystem<string, string> sys, Dictionary<Model.Identity.NodeId, Variable> v, EdgePlan p)
        {
            // Only straight-down edges of an incoming bus get the extra drop; other down edges
            // keep the plain band gap from RegionRows.
            if (p.Shape != Shape.Down || p.Tree is not { Incoming: true, Bus: true }) return;
            var from = p.Spec.From;
            var to = p.Spec.To;
            // Labelled edges also reserve the label gap and the distance from label to junction,
            // so the label fits between bus and target.
            var marker = p.Spec.HasLabel ? Add(_label[p.Spec.Id].Y, LabelToJunction) : Zero;
            sys.AddConstraint(v[from], v[to], Add(Add(Add(Add(HH(from), _d), marker), LT), HH(to)), Why("FanInStraightBelowBus", p.Spec.Id.Value));
        }

        // Keeps each lane-corridor return clear of the forward routes it passes: wherever a forward segment and a return segment come closer along the
        // flow than the ink and both half widths, both ends of the forward segment are held outside the return on its side. A return whose ends share a
        // column skips routes that lie wholly in another column. Returns the added rows in a note.
        private void RegionReturnCorridors(DifferenceSystem<string, string> sys, Dictionary<Model.Identity.NodeId, Variable> v, Variable o, Dictionary<Model.Identity.NodeId, int> columns, Dictionary<Model.Identity.NodeId, Dyadic> y)
        {
            if (!Regional || _regionAnchoring) return;
            var returns = new List<EdgePlan>();
            var others = new List<EdgePlan>();
            foreach (var p in _e.Values)
            {
                _b.Step();
                if (p.Return && InLaneCorridor(p.Shape)) returns.Add(p);
                else if (!p.Return) others.Add(p);
            }

            if (returns.Count == 0) return;
            returns.Sort((a, c) => Model.Identity.EdgeId.Ordinal.Compare(a.Spec.Id, c.Spec.Id));
            others.Sort((a, c) => Model.Identity.EdgeId.Ordinal.Compare(a.Spec.Id, c.Spec.Id));
            var rows = 0;
            foreach (var ret in returns)
            {
                var from = ret.Spec.From;
                var to = ret.Spec.To;
                var sign = ret.Sign;
                var path = Points(ret);
                var corner = path[1].Item1;
                var column = ColumnOfTerm(new Term(from, Zero), columns);
                var withinColumn = column >= 0 && column == ColumnOfTerm(new Term(to, Zero), columns);
                foreach (var q in others)
                {
                    _b.Step();
                    var pts = Points(q);
                    // A return within one column cannot reach a route held wholly in another
                    // column, so such routes add no rows.
                    if (withinColumn && RigidElsewhere(pts, columns, column)) continue;
                    for (var t = 0; t + 1 < pts.Count; t++)
                    {
                        var u = pts[t];
                        var w = pts[t + 1];
                        var low = Min(Value(u.Item2, y), Value(w.Item2, y));
                        var high = Max(Value(u.Item2, y), Value(w.Item2, y));
                        var half = t + 2 == pts.Count ? ArrowHalfBase : HalfStroke;
                        for (var s = 0; s + 1 < path.Count; s++)
                        {
                            _b.Step();
                            var p0 = path[s];
                            var p1 = path[s + 1];
                            var lowReturn = Min(Value(p0.Item2, y), Value(p1.Item2, y));
                            var highReturn = Max(Value(p0.Item2, y), Value(p1.Item2, y));
                            var halfReturn = s + 2 == path.Count ? ArrowHalfBase : HalfStroke;
                            // Clearance is the route ink plus both half widths; a last segment
                            // ends in an arrow, so its half width is the arrow's half base rather
                            // than half the stroke.
                            var clear = Add(Add(Convention.RouteInk, half), halfReturn);
                            // Segments whose flow spans stay at least the clearance apart never
                            // meet along the flow and need no row; touching or overlapping spans
                            // within the clearance do.
                            if (Sub(lowReturn, high) >= clear || Sub(low, highReturn) >= clear) continue;
                            // The forward point is held against the return segment's column line:
                            // a vertical segment's own line, else the end that is not the corner
                            // (path[1]), so the bound is the return's outer vertical rather than
                            // its turn.
                            var bound = p0.Item1 == p1.Item1 ? p0.Item1 : p0.Item1 == corner ? p1.Item1 : p0.Item1;
                            var why = q.Spec.Id.Value + "#" + Inv.S(t);
                            rows += InnerOf(sys, v, o, u.Item1, bound, sign, clear, ret, why) + InnerOf(sys, v, o, w.Item1, bound, sign, clear, ret, why);
                        }
                    }
                }
            }

            Note(RegionReturnCorridorRule, Inv.S(returns.Count) + " corridor return(s) outside the local columns between their ends, " + Inv.S(rows) + " difference row(s)");
        }

        // The column of a term's node, or -1 when it has none.
        private static int ColumnOfTerm(Term t, Dictionary<Model.Identity.NodeId, int> columns)
        {
            var node = t.Node;
            if (node is null || !columns.TryGetValue(node, out var column)) return -1;
            return column;
        }

        // True when every point of a route lies in one column other than the given one.
        private bool RigidElsewhere(List<(Term, Term)> pts, Dictionary<Model.Identity.NodeId, int> columns, int own)
        {
            var column = ColumnOfTerm(pts[0].Item1, columns);
            if (column < 0 || column == own) return false;
            foreach (var (t, _) in pts)
            {
                _b.Step();
                if (ColumnOfTerm(t, columns) != column) return false;
            }

            return true;
        }

        // Holds a point outside a return by the clearance on the return's side; one difference row, or none when both share a node and already clear.
        private int InnerOf(DifferenceSystem<string, string> sys, Dictionary<Model.Identity.NodeId, Variable> v, Variable o, Term t, Term bound, int g, Dyadic clear, EdgePlan q, string why)
        {
            _b.Step();
            if (t.Node == bound.Node)
            {
                // With both points on one node their distance is fixed by offsets alone, so no row
                // can change it: it either already clears or the corridor is blocked.
                var gap = g > 0 ? Sub(bound.Offset, t.Offset) : Sub(t.Offset, bound.Offset);
                if (gap >= clear) return 0;
                // This failure's outcome is what RegionStretch matches to allow one retry with
                // stretched columns.
                throw new Failure("ReturnCorridorBlocked", "region-return-corridor/1: return " + q.Spec.Id.Value + " on " + (g > 0 ? "Right" : "Left") + " would run within " + gap.ToFractionString() + " of " + why + ", which its column holds there; the stated clearance is " + clear.ToFractionString());
            }

            // A term with no node is measured from the origin variable o.
            var point = t.Node is not null ? v[t.Node] : o;
            var limit = bound.Node is not null ? v[bound.Node] : o;
            // A positive sign puts the return on the Right: the point must sit at least the
            // clearance plus the offset difference left of the bound; a negative sign mirrors the
            // row.
            if (g > 0)
            {
                sys.AddConstraint(point, limit, Add(clear, Sub(t.Offset, bound.Offset)), Why(ReturnCorridorOutside, q.Spec.Id.Value, why));
            }
            else
            {
                sys.AddConstraint(limit, point, Add(clear, Sub(bound.Offset, t.Offset)), Why(ReturnCorridorOutside, q.Spec.Id.Value, why));
            }

            return 1;
        }

        // Solves the cross positions once with the return corridors left out and the columns unstretched.
        private Dictionary<Model.Identity.NodeId, Dyadic> RegionAnchor(List<Member> pop, Dictionary<Model.Identity.NodeId, Dyadic> y)
        {
            // The flags are restored in finally so a failing solve cannot leave the run stuck in
            // anchoring mode.
            _regionStretch = false;
            _regionAnchoring = true;
            try
            {
                return SolveCross(pop, y);
            }
            finally
            {
                _regionStretch = true;
                _regionAnchoring = false;
            }
        }

        // After a blocked return corridor, lets the side steps' columns keep their gaps as least values; true when that retry applies.
        private bool RegionStretch(Failure f)
        {
            // Retries only once, only for a blocked corridor, and only when some side step exists
            // whose columns could stretch.
            if (!Regional || _regionStretch || _regionAnchoring || !string.Equals(f.Outcome, "ReturnCorridorBlocked", StringComparison.Ordinal) || RegionSideSteps().Count == 0) return false;
            _regionStretch = true;
            Note("region-return-corridor/1 columns", "the steps' local columns keep their gaps as least values after " + f.Message);
            return true;
        }

        // The edges of the decided non-merge region positions with a nonzero value that step sideways.
        private List<EdgePlan> RegionSideSteps()
        {
            var steps = new List<EdgePlan>();
            if (!Regional || _regionPositions is null) return steps;
            for (var i = 0; i < _regionPositions.Count; i++)
            {
                _b.Step();
                var position = _regionPositions[i];
                if (position.Kind == RegionPositionKind.Merge) continue;
                var edge = position.Edge;
                // Steps of value zero move nothing sideways and are skipped, as are positions
                // without an edge.
                if (edge is null || RegionValue(i) == 0) continue;
                var p = _e[edge];
                if (p is not null && p.Shape is Shape.Across or Shape.SideDown) steps.Add(p);
            }

            return steps;
        }
    }
}
