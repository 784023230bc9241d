using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Whether <paramref name="a"/> reaches <paramref name="b"/> along forward edges.
        /// With the node index in place the search runs on marks and the answer is memoised
        /// on the pair; otherwise it runs on the node names.
        /// </summary>
        private bool Reaches(NodeId a, NodeId b)
        {
            // Refreshes the forward ordering before either search reads the forward edges.
            ForwardSorted();
            if (_indexed && Known(b) && IndexOf(a, out int ia))
            {
                // Known(b) is checked above, so ib should always resolve here. The -1 fallback can
                // never equal a queued index, so the search would run to exhaustion and return
                // false.
                int ib = IndexOf(b, out int found) ? found : -1;
                // The same sets and visit order as the closure below, with marks replacing the
                // hash sets and the answer memoised on the pair; the step count is replayed so
                // the traversal bound and the shedding agree with an uncached run by construction.
                if (_reachMemo.TryGetValue(PairKey(ia, ib), out var hit))
                {
                    // A cache hit still charges the budget the same number of steps as the
                    // original search. This keeps the step count the same however many queries
                    // repeat.
                    Replay(hit.Len);
                    return hit.Clear;
                }
                // A fresh stamp acts as an empty visited set without clearing _markFrom. A node
                // counts as seen only when its mark equals this stamp.
                int stamp = NextStamp();
                int steps = 0;
                int head = 0;
                int tail = 0;
                // Each node is marked before it is enqueued and is enqueued at most once, so _q1
                // never holds more entries than there are indexed nodes.
                _q1[tail++] = ia;
                _markFrom[ia] = stamp;
                bool found_b = false;
                while (head < tail)
                {
                    _b.Step();
                    steps++;
                    int cur = _q1[head++];
                    // The target is tested when it is dequeued, not when it is discovered. This
                    // matches the name-based loop below, so both count the same steps.
                    if (cur == ib)
                    {
                        found_b = true;
                        break;
                    }
                    foreach (int n in _outIdx[cur])
                    {
                        if (_markFrom[n] != stamp)
                        {
                            _markFrom[n] = stamp;
                            _q1[tail++] = n;
                        }
                    }
                }
                // Both outcomes are memoised, including false, together with the steps spent
                // reaching them. Mark state is not saved, so only the pair's answer and its cost
                // are reused.
                _reachMemo[PairKey(ia, ib)] = (found_b, steps);
                return found_b;
            }
            // The name-based search records no step count and no memo, so repeated queries pay the
            // full traversal each time.
            var seen = new HashSet<NodeId> { a };
            var q = new Queue<NodeId>(new[] { a });
            while (q.Count > 0)
            {
                _b.Step();
                NodeId cur = q.Dequeue();
                // a is enqueued first, so Reaches(a, a) is true after one step.
                if (cur.Equals(b)) { return true; }
                foreach (EdgePlan p in ForwardOut(cur))
                {
                    if (seen.Add(p.Spec.To)) { q.Enqueue(p.Spec.To); }
                }
            }
            return false;
        }

        /// <summary>
        /// The side at <paramref name="decision"/> a T's branch leaves by, found by walking
        /// the chain's single incoming edges back from <paramref name="c"/> until one leaves
        /// the decision; that edge's laid side is the answer.
        /// </summary>
        private Side TeeSide(NodeId decision, NodeId c)
        {
            // The guard allows one more step than there are nodes. A chain that never reaches the
            // decision, for example a loop, ends in the Failure below instead of spinning.
            for (int guard = 0; guard <= _req.Nodes.Length; guard++)
            {
                _b.Step();
                // Single throws unless the node has exactly one forward incoming edge. A T chain
                // is assumed to be a simple path back to the decision.
                EdgePlan p = ForwardIn(c).Single();
                // The edge's laid From side is returned, not a side recomputed from geometry.
                if (p.Spec.From.Equals(decision)) { return p.From; }
                c = p.Spec.From;
            }
            throw new Failure("RelativeGeometryInconsistent",
                "the T chain through " + c.Value + " does not lead back to " + decision.Value);
        }

        /// <summary>
        /// Every node's lane and column: the intra-lane forward edges linked by the fixed
        /// offset each one costs, so that the two ends of a transfer, an in-lane split/merge
        /// or a tee line up — and each connected group of such edges read off where the group
        /// starts.
        /// </summary>
        private (Dictionary<NodeId, int> Column, Dictionary<NodeId, int> Step) Columns()
        {
            // The edge order is sorted, so the link lists, and with them which link first reaches
            // a node, are deterministic.
            EdgePlan[] all = AllSorted();
            if (!_indexed)
            {
                // Without the node index the same grouping runs on the node names.
                return ColumnsByName(all);
            }
            ImmutableArray<NodeSpec> nodes = _req.Nodes;
            int n = nodes.Length;
            // The adjacency, columns and per-column steps: a run scratch reset in O(n) rather
            // than allocated, with the per-column counters assigned at their start.
            if (_links.Length < n)
            {
                // The scratch arrays are only replaced when too short. Arrays that are longer are
                // reused, and the loops below touch only their first n slots.
                _links = new List<(int To, int Step)>[n];
                for (int i = 0; i < n; i++) { _links[i] = new List<(int, int)>(); }
                _column = new int[n];
                _colStep = new int[n];
                _colOrder = new int[n];
            }
            var links = _links;
            for (int i = 0; i < n; i++) { links[i].Clear(); }
            var index = _nodeIndex;
            void Link(NodeId a, NodeId c, int s)
            {
                int ia = index[a]; int ic = index[c];
                // Each link is stored in both directions with the offset negated, so the search
                // can reach a node from either end. Example: an Across edge a→b with Sign 1 gives
                // b the step of a plus 1, or gives a the step of b minus 1.
                links[ia].Add((ic, s)); links[ic].Add((ia, -s));
            }
            foreach (EdgePlan p in all)
            {
                _b.Step();
                // Only assigned, non-return edges inside one lane can tie two nodes into a column.
                if (!p.Assigned || p.Return || LaneOf(p.Spec.From) != LaneOf(p.Spec.To))
                {
                    continue;
                }
                if (p.Shape == Shape.Across && _columnLinks.Contains(p.Spec.Id))
                {
                    continue;
                }
                // The first matching branch decides the offset. An edge that matches none of them,
                // and has no region step, adds no link and so leaves its ends free to fall in
                // separate columns.
                if (p.Shape == Shape.Down) { Link(p.Spec.From, p.Spec.To, 0); continue; }
                if (p.Shape == Shape.Across) { Link(p.Spec.From, p.Spec.To, p.Sign); continue; }
                if (p.Shape == Shape.ForkDrop) { Link(p.Spec.From, p.Spec.To, _forkRank[p.Spec.Id]); continue; }
                if (MultiwayMember(p)) { Link(p.Spec.From, p.Spec.To, MultiwayStep(p)); continue; }
                if (p.Shape == Shape.BusDrop && _bankMiddle != null
                    && _bankMiddle.TryGetValue(p.Spec.To, out var pair) && pair.Item1.Equals(p.Spec.From))
                {
                    Link(p.Spec.From, p.Spec.To, 0); continue;
                }
                if (_regionSteps != null && _regionSteps.TryGetValue(p.Spec.Id, out int s)) { Link(p.Spec.From, p.Spec.To, s); }
            }
            // A T's merge and sink share a column as well.
            if (_tee is { } tt) { Link(tt.outer, tt.outer2, 0); }

            var column = _column;
            var step = _colStep;
            var order = _colOrder;
            // -1 marks "no column yet". Only the first n slots are reset, matching the reused
            // scratch.
            Array.Fill(column, -1, 0, n);
            int visited = 0;
            int columns = 0;
            // Seeds are taken in node order, so column numbers follow the request's node order.
            // Every node gets a column; an isolated node forms a group of its own.
            for (int seed = 0; seed < n; seed++)
            {
                if (column[seed] >= 0) { continue; }
                // The seed sits at step 0, and every other step in its group is relative to it.
                // Steps are therefore only comparable within one column.
                column[seed] = columns;
                step[seed] = 0;
                int first = visited;
                // order serves both as the BFS queue and as the record of visit order. first is
                // the head of this group's slice, and visited is the tail across all groups.
                order[visited++] = seed;
                while (visited > first)
                {
                    _b.Step();
                    int cur = order[first++];
                    var list = links[cur];
                    for (int i = 0; i < list.Count; i++)
                    {
                        var l = list[i];
                        int nx = l.Down;
                        // The first assignment wins. If a cycle of links sums to a non-zero
                        // offset, the later disagreeing link is ignored rather than reported.
                        if (column[nx] >= 0) { continue; }
                        column[nx] = columns;
                        step[nx] = step[cur] + l.Up;
                        order[visited++] = nx;
                    }
                }
                columns++;
            }
            var colOf = new Dictionary<NodeId, int>(n);
            var stepOf = new Dictionary<NodeId, int>(n);
            // visited equals n here, because every node was seeded or reached. The dictionaries
            // therefore hold every node.
            for (int k = 0; k < visited; k++)
            {
                int i = order[k];
                NodeId id = nodes[i].Id;
                colOf[id] = column[i];
                stepOf[id] = step[i];
            }
            return (colOf, stepOf);
        }

        private (Dictionary<NodeId, int> Column, Dictionary<NodeId, int> Step) ColumnsByName(EdgePlan[] all)
        {
            var links = new Dictionary<NodeId, List<(NodeId To, int Step)>>();
            void Link(NodeId a, NodeId c, int s)
            {
                links[a].Add((c, s)); links[c].Add((a, -s));
            }
            foreach (NodeSpec n in _req.Nodes) { links[n.Id] = new(); }
            foreach (EdgePlan p in all)
            {
                _b.Step();
                if (!p.Assigned || p.Return || LaneOf(p.Spec.From) != LaneOf(p.Spec.To)) { continue; }
                if (p.Shape == Shape.Across && _columnLinks.Contains(p.Spec.Id)) { continue; }
                if (p.Shape == Shape.Down) { Link(p.Spec.From, p.Spec.To, 0); continue; }
                if (p.Shape == Shape.Across) { Link(p.Spec.From, p.Spec.To, p.Sign); continue; }
                if (p.Shape == Shape.ForkDrop) { Link(p.Spec.From, p.Spec.To, _forkRank[p.Spec.Id]); continue; }
                if (MultiwayMember(p)) { Link(p.Spec.From, p.Spec.To, MultiwayStep(p)); continue; }
                if (p.Shape == Shape.BusDrop && _bankMiddle != null
                    && _bankMiddle.TryGetValue(p.Spec.To, out var pair) && pair.Item1.Equals(p.Spec.From))
                {
                    Link(p.Spec.From, p.Spec.To, 0); continue;
                }
                if (_regionSteps != null && _regionSteps.TryGetValue(p.Spec.Id, out int s)) { Link(p.Spec.From, p.Spec.To, s); }
            }
            if (_tee is { } tt) { Link(tt.outer, tt.outer2, 0); }
            var column = new Dictionary<NodeId, int>();
            var step = new Dictionary<NodeId, int>();
            int columns = 0;
            // Seeds follow the same node order as the indexed path, so both number the columns the
            // same way.
            foreach (NodeId start in _req.Nodes.Select(n => n.Id))
            {
                if (column.ContainsKey(start)) { continue; }
                column[start] = columns;
                step[start] = 0;
                var q = new Queue<NodeId>(new[] { start });
                while (q.Count > 0)
                {
                    _b.Step();
                    NodeId cur = q.Dequeue();
                    foreach (var (nx, s) in links[cur])
                    {
                        if (column.ContainsKey(nx)) { continue; }
                        column[nx] = columns;
                        step[nx] = step[cur] + s;
                        q.Enqueue(nx);
                    }
                }
                columns++;
            }
            return (column, step);
        }

        /// <summary>
        /// The side facing from <paramref name="u"/> toward <paramref name="v"/>: across
        /// columns, the side a column link between them gives, else the first facing side free
        /// at the target; within one column, the side the step difference points to.
        /// </summary>
        private Side FacingInLane(NodeId u, NodeId v)
        {
            var (column, step) = Columns();
            if (column[u] != column[v])
            {
                if (_v4)
                {
                    // An entry already bent down from a spaced node into the source's column:
                    // its side is reused when the target has it free.
                    var owner = _e.Values.FirstOrDefault(q =>
                        q.Assigned && q.Shape == Shape.SideDown && _spaceBends.ContainsKey(q.Spec.From)
                        && LicensedBend(q) && column[q.Spec.To] == column[u]);
                    if (owner != null && Free(v, owner.From)) { return owner.From; }
                }
                // An SE-R1 column link between the two columns relates them, as the link order
                // reads it: the side it enters or leaves the target's column by faces the source.
                var link = AllSorted().FirstOrDefault(q => q.Shape == Shape.Across && _columnLinks.Contains(q.Spec.Id)
                    && (column[q.Spec.From] == column[u] && column[q.Spec.To] == column[v] || column[q.Spec.From] == column[v] && column[q.Spec.To] == column[u]));
                var linked = link == null ? (Side?)null : column[link.Spec.To] == column[v] ? link.To : link.From;
                if (linked is { } side && Free(v, side)) { return side; }
                foreach (var candidateFace in new[] { Side.Left, Side.Right })
                {
                    Side face = LooseTwoProducer.FacingOrder(_a.Sizes.LooseTwo, u, candidateFace);
                    if (Free(v, face))
                    {
                        return face;
                    }
                }
                // If neither side is free at v, the left-first preference is returned regardless,
                // and the caller's Free checks decide the next move.
                return LooseTwoProducer.FacingOrder(_a.Sizes.LooseTwo, u, Side.Left);
            }
            // The difference of the steps picks the side. Example: step[u] = 2 and step[v] = 1
            // give 1, so Right; step[u] = 0 and step[v] = 1 give -1, so Left.
            int col = step[u] - step[v];
            if (col == 0)
            {
                throw new Failure("UnsupportedEdgeShape",
                    "in-lane edge from " + u.Value + " into " + v.Value
                    + " has no straight place, and its source shares its target's column,"
                    + " so R3c has no facing side");
            }
            // A difference of two or more steps is rejected unless RegionNests allows the deeper
            // nesting.
            if (Math.Abs(col) > 1 && !RegionNests)
            {
                throw new Failure("NestedSplitMergeOutOfScope", "the entry from " + u.Value + " into " + v.Value
                    + " comes " + Inv.S(Math.Abs(col))
                    + " lateral steps from the merge's column: a split-and-merge level deeper than"
                    + " one, a limit of this producer, not a claim that the request is infeasible");
            }
            return col > 0 ? Side.Right : Side.Left;
        }

        /// <summary>
        /// FacingOrLeft is a non-throwing variant of FacingInLane. It uses Left for different
        /// columns and for a zero step difference.
        /// </summary>
        private Side FacingOrLeft(NodeId u, NodeId v)
        {
            var (column, step) = Columns();
            if (column[u] != column[v])
            {
                return Side.Left;
            }
            int c = step[u] - step[v];
            return c > 0 ? Side.Right : Side.Left;
        }

        /// <summary>
        /// The straight place is taken: the facing side first, the target's Top second and
        /// the opposite side third, each only where the target has it free; then a forward
        /// jog, a join onto the edge holding the facing side, or a displacement of it.
        /// </summary>
        private void InLaneBent(EdgePlan p)
        {
            NodeId u = p.Spec.From;
            NodeId v = p.Spec.To;
            Side face = FacingInLane(u, v);
            // The candidate order is fixed: facing side, Top, then opposite. The first side free
            // at v that the branches below accept wins.
            foreach (Side t in new[] { face, Side.Top, Opposite(face) })
            {
                if (!Free(v, t))
                {
                    continue;
                }
                if (t == Side.Top)
                {
                    // A Top entry leaves u by the side opposite the facing side, unless
                    // reservation moves it to face.
                    Side end = Opposite(face);
                    bool reserved = LooseTwoProducer.Reserves(_a.Sizes.LooseTwo, u, end)
                        && LooseTwoProducer.SideDownTargetPlacement(_a.Sizes.LooseTwo, u, _req.Node(u).Kind,
                            end, Free(u, face), InCount(v), p.DecisionBranch);
                    if (reserved)
                    {
                        // ReserveEnds: the end that would take the bend has an unlabelled
                        // SideDown edge departing, so a later SideDown edge from the source
                        // moves to face. (fact 6 check 2; R2)
                        end = face;
                    }
                    else if (!Free(u, end))
                    {
                        // The flow-end side is taken and reservation does not move it, so the
                        // next candidate is tried.
                        continue;
                    }
                    _asked.Add((v, p.Spec.Id));
                    // dir is +1 for a Right departure and -1 for a Left one. The same sign is
                    // passed to SideColumn.
                    int dir = end == Side.Right ? 1 : -1;
                    Set(p, Shape.SideDown, end, Side.Top, dir);
                    bool standard = !reserved && LooseTwoProducer.StandardSideDownPlacement(
                        _a.Sizes.LooseTwo, u, _req.Node(u).Kind, InCount(v), p.DecisionBranch);
                    if (reserved || standard)
                    {
                        LooseTwoProducer.SideColumn(
                            ref _sideTargets, v, u, dir, Add(HW(u), _d), _b);
                        Note(LooseTwoProducer.PlacementKey(p.Spec.Id),
                            reserved ? LooseTwoProducer.PlacementNote(u, end, v)
                            : LooseTwoProducer.StandardPlacementNote(u, end, v));
                    }
                    return;
                }
                // A side entry into t needs u's Bottom free. If it is not, the loop moves on to
                // the next candidate.
                if (Free(u, Side.Bottom))
                {
                    _asked.Add((v, p.Spec.Id));
                    // The sign points toward the target side: +1 when entering by Left, -1 when
                    // entering by Right.
                    Set(p, Shape.DownSide, Side.Bottom, t, t == Side.Left ? 1 : -1);
                    if (LooseTwoProducer.DownSideTargetPlacement(
                        _a.Sizes.LooseTwo, v, _req.Node(u).Kind, InCount(v), p.DecisionBranch))
                    {
                        LooseTwoProducer.SideColumn(
                            ref _sideTargets, v, u, t == Side.Left ? 1 : -1,
                            p.Spec.HasLabel ? LooseTwoProducer.Larger(LT, Add(Half(_label[p.Spec.Id].X), _d)) : LT, _b);
                        Note(LooseTwoProducer.DownSideKey(p.Spec.Id),
                            LooseTwoProducer.DownSideNote(u, t, v));
                    }
                    return;
                }
            }
            // No candidate side is free: the two-corner forward jog into the Top side, for a
            // plain unlabelled entry between different columns.
            if (_v4 && !p.DecisionBranch && !p.Spec.HasLabel && Free(v, Side.Top) && Free(u, Side.Bottom) && JogColumns(u, v))
            {
                _asked.Add((v, p.Spec.Id));
                Set(p, Shape.ForwardJog, Side.Bottom, Side.Top, face == Side.Left ? 1 : -1);
                Note("forward-jog/1 " + p.Spec.Id.Value,
                    "into " + v.Value + "'s Top from " + u.Value + "'s flow-end side, across " + (face == Side.Left ? "+X" : "-X"));
                return;
            }
            // The facing side is held by another entry into the target: join its tree where
            // that entry allows it, otherwise displace it.
            if (_v3 && JoinAllowed(v) && _ends.TryGetValue((v, face), out EdgeId owner))
            {
                EdgePlan q = _e[owner];
                if (q.Spec.To.Equals(v)
                    && (JoinableAt(q, face) || ReturnJoinable(q, face))
                    && Free(u, Side.Bottom))
                {
                    SetShared(p, Shape.DownSide, Side.Bottom, face, face == Side.Left ? 1 : -1, join: true);
                    Note("join " + v.Value + " " + face,
                        "entry " + p.Spec.Id.Value + " finds no free place pair; its preferred place " + face
                        + " is held by entry " + q.Spec.Id.Value + ", whose tree it joins");
                    return;
                }
                // Displacement is the fallback whenever joining the owner's tree is not allowed or
                // u's Bottom is taken.
                Displace(p, Side.Bottom, face, q);
                return;
            }
            // The facing side is held by a return that can be joined: the entry shares its bus.
            if (JoinAnyNode(v)
                && _ends.TryGetValue((v, face), out EdgeId rowner)
                && ReturnJoinable(_e[rowner], face)
                && Free(u, Side.Bottom))
            {
                SetShared(p, Shape.DownSide, Side.Bottom, face, face == Side.Left ? 1 : -1, join: true);
                Note("return-join/1 " + p.Spec.Id.Value,
                    "into " + v.Value + "'s " + face + " with return " + rowner.Value + " as one bus, at any node");
                return;
            }
            throw new PlaceConflict(v, null, p.Spec.Id, null);
        }

        /// <summary>
        /// Whether the two nodes sit apart within their lane: in different columns by the
        /// exact column index when one is available, or in one column at different steps.
        /// </summary>
        private bool SplitColumn(NodeId u, NodeId v)
        {
            // Without _v4 this always reports false, so callers treat every pair as undivided.
            if (!_v4)
            {
                return false;
            }
            // The explicit column index takes precedence when it is available and the nodes share
            // a lane. Otherwise the computed columns decide.
            if (_columnOf != null && LaneOf(u) == LaneOf(v) && ColumnIndex(u) != ColumnIndex(v))
            {
                return true;
            }
            var (column, step) = Columns();
            // Nodes in different computed columns return false here. Only a step difference within
            // one column counts on this path.
            return column[u] == column[v] && step[u] != step[v];
        }

        /// <summary>Whether two nodes differ in column or in step.</summary>
        private bool JogColumns(NodeId u, NodeId v)
        {
            var (column, step) = Columns();
            return column[u] != column[v] || step[u] != step[v];
        }

        private List<EdgePlan> FeederOrder(NodeId v, List<EdgePlan> ins)
        {
            var (column, _) = Columns();
            // The offset is -1, 0 or +1 by the side of v the source's column lies on. Self-loops
            // and sources with no column sort as 0, among the same-column feeders.
            int Offset(EdgePlan p) => p.Spec.From.Equals(v) || !column.ContainsKey(p.Spec.From)
                ? 0 : Math.Sign(column[p.Spec.From] - column[v]);
            // The tie-breaks by source name and edge id make the order total, so the result never
            // depends on the input list's order.
            return ins.OrderBy(Offset, IntOrder)
                .ThenBy(p => p.Spec.From.Value, StringComparer.Ordinal)
                .ThenBy(p => p.Spec.Id, EdgeId.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The forward path from <paramref name="h"/> to <paramref name="u"/> through nodes
        /// in the same lane, over straight edges or unassigned ones whose faces are free;
        /// null when no such path reaches the node.
        /// </summary>
        private List<EdgePlan> ColumnPath(NodeId h, NodeId u)
        {
            var back = new Dictionary<NodeId, EdgePlan>();
            var queue = new Queue<NodeId>(new[] { h });
            // Nodes are marked when enqueued. BFS therefore records the first-found, fewest-edge
            // path to each node.
            var seen = new HashSet<NodeId> { h };
            while (queue.Count > 0)
            {
                _b.Step();
                NodeId c = queue.Dequeue();
                if (c.Equals(u))
                {
                    break;
                }
                foreach (EdgePlan p in ForwardOut(c))
                {
                    NodeId by = p.Spec.To;
                    // Only same-lane targets are followed, so the path never leaves h's lane.
                    if (LaneOf(by) != LaneOf(h) || seen.Contains(by))
                    {
                        continue;
                    }
                    // An assigned edge is followed only when straight; an unassigned one only
                    // when the source's Bottom and the target's Top are free.
                    if (p.Assigned && p.Shape != Shape.Down)
                    {
                        continue;
                    }
                    if (!p.Assigned
                        && (!Free(c, Side.Bottom) || !Free(by, Side.Top)))
                    {
                        continue;
                    }
                    seen.Add(by);
                    back[by] = p;
                    queue.Enqueue(by);
                }
            }
            // When h equals u, back never gains u, so the result is null rather than an empty
            // path.
            if (!back.ContainsKey(u))
            {
                return null;
            }
            var path = new List<EdgePlan>();
            NodeId cur = u;
            // The back pointers form a chain ending at h, because every recorded edge was
            // discovered from an already-reached node.
            while (!cur.Equals(h))
            {
                path.Add(back[cur]);
                cur = back[cur].Spec.From;
            }
            path.Reverse();
            return path;
        }

        private void PlaceDemand()
        {
            foreach (NodeSpec n in _req.Nodes)
            {
                _b.Step();
                // The ends are counted by a scan over all ends for each node, so the cost grows
                // with nodes times ends.
                int ends = _ends.Keys.Count(k => k.Item1.Equals(n.Id));
                // More than four ends is an error only without _v3. With _v3, shared places can
                // carry more.
                if (ends > 4 && !_v3)
                {
                    throw new Failure("PlaceCapacityExceeded", "node " + n.Id.Value + " has " + ends + " ends and four places");
                }
            }
        }

        private Dyadic Unlabelled => Max(new[] { Add(_d, Dyadic.FromInteger(8)), NodePair, ProtectedArrival });
        private Dyadic Clearance => Max(new[] { _d, _d, ProtectedArrival });
        private Dyadic Centred(Dyadic extent) => CentredGap(_d, extent, _slot.Gap);

        /// <summary>
        /// The summed minimum header widths of the columns strictly between
        /// <paramref name="i"/> and <paramref name="j"/>.
        /// </summary>
        private Dyadic Between(int i, int j)
        {
            Dyadic gap = Zero;
            // The loop covers the columns strictly between the two indices in either order. Equal
            // or adjacent indices give Zero.
            for (int k = Math.Min(i, j) + 1; k < Math.Max(i, j); k++)
            {
                gap = Add(gap, _headerMin[k]);
            }
            return gap;
        }
    }
}
