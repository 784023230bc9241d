/*
 * Validates a computed diagram layout against its request and reports each broken rule through
 * Bad, naming the ids involved. FindNaturalReturns classifies edges as natural returns using the
 * request's graph and upstream ranks, and stores them in _natural. CompactLaneRules and
 * ReturnCorridors read that set. CompactLaneRules treats a missing set as no returns, and
 * ReturnCorridors does nothing without it, so their return checks apply only after
 * FindNaturalReturns has run. The clearance checks measure ink, arrowheads and labels against node
 * outlines at the departure floor, and ForkClips and ForkCornerNear build and test the squares
 * around a tree fork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;


namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>One fork's clip squares: the box between its corner and its anchor, its corner
    /// (<see cref="SquareAt"/>), the span from the corner to the outer sides' meeting point when
    /// both members leave on the same side, and each outer side's junction when one is drawn.</summary>
    private void ForkClips(TreeInfo t, string e, string f, GrowthList<Box> squares)
    {
        int i = ForkIndexOf(t, e);
        int j = ForkIndexOf(t, f);
        var corner = t.Corner;
        var anchor = t.Anchor;
        // The first square spans the rectangle between corner and anchor, ordered with Min and Max
        // so the anchor may lie on either side of the corner.
        squares.Add(new(
            X.Min(corner.X, anchor.X), X.Min(corner.Y, anchor.Y),
            X.Max(corner.X, anchor.X), X.Max(corner.Y, anchor.Y)));
        squares.Add(SquareAt(corner));
        int si = ForkSide(t, i);
        int sj = ForkSide(t, j);
        // The span is drawn only when both members leave on the same nonzero side; a zero side
        // adds neither a span nor a junction square.
        if (si != 0 && si == sj)
        {
            // Only the cross axis is spanned, from the corner to the shorter run's reach.
            var short_ = X.Min(t.Runs[i], t.Runs[j]);
            // The meeting point is moved along the cross axis, forward for a positive side and
            // backward for a negative one: with the corner's cross coordinate at 10 and runs of 4
            // and 6, side +1 gives 14 and side −1 gives 6.
            var meet = si > 0 ? X.Add(CrossOf(corner), short_) : X.Sub(CrossOf(corner), short_);
            var c1 = X.Min(CrossOf(corner), meet);
            var c2 = X.Max(CrossOf(corner), meet);
            // The span box has no extent on the flow axis; with vertical flow it runs from c1 to
            // c2 in X at the corner's flow coordinate.
            squares.Add(VerticalFlow
                ? new Box(c1, FlowOf(corner), c2, FlowOf(corner))
                : new Box(FlowOf(corner), c1, FlowOf(corner), c2));
        }
        if (si != 0)
        {
            // Each member with a nonzero side adds its own junction square, whether or not the
            // span was drawn.
            squares.Add(SquareAt(t.Junctions[i]));
        }
        if (sj != 0)
        {
            squares.Add(SquareAt(t.Junctions[j]));
        }
    }

    /// <summary>
    /// Reports a tree contact when the crossing's square overlaps the square of the fork's corner.
    /// </summary>
    private void ForkCornerNear(TreeInfo t, Box square, P at, string e, string f)
    {
        // A fork with a junction on its corner has no separate corner square to test.
        for (int i = 0; i < t.Members.Length; i++)
        {
            _meter.Charge();
            // A member whose junction coincides with the corner ends the test with no report.
            if (t.Junctions[i] == t.Corner)
            {
                return;
            }
        }
        var corner = SquareAt(t.Corner);
        // The comparisons are strict on both axes, so squares that only share an edge or a corner
        // point are not reported.
        if (square.X1 < corner.X2 && corner.X1 < square.X2 && square.Y1 < corner.Y2 && corner.Y1 < square.Y2)
        {
            Bad(ValidationRule.TreeContact,
                "the crossing of " + e + " and " + f + " at " + at + " has its square within reach of the corner " + t.Corner + " of " + t.Declared.TreeId,
                e, f);
        }
    }

    /// <summary>
    /// Every label found on a tree member is reported as a TreeLabel violation that names the tree.
    /// </summary>
    private void ForkLabel(TreeInfo t, string id) =>
        Bad(ValidationRule.TreeLabel, "label " + id + " is on a member of " + t.Declared.TreeId + "; process-bus-fork/1 draws unlabelled members only", id);

    public bool R7 { get; init; }

    public bool R8 { get; init; }

    /// <summary>Node and label clearances at the floor of the deduced departure; nothing when no
    /// departure was deduced.</summary>
    private void ClearancesAtD()
    {
        // When _departure holds no Dyadic value, neither clearance check runs.
        if (_departure is not Dyadic departure)
        {
            return;
        }

        // Both checks use the same floor: DepartureShort under the ClearanceEight relaxation, and
        // the departure itself otherwise.
        NodeClearanceAtD(Floor(departure));
        LabelNodeClearanceAtD(Floor(departure));
    }

    /// <summary>Every usable route's ink, and its arrowhead unless the node is its target, must keep
    /// <paramref name="d"/> clear of every node outline; at its own endpoints only the part outside
    /// the contact is measured.</summary>
    private void NodeClearanceAtD(Dyadic d)
    {
        // Each usable route is compared with every node, so one route can be reported once for
        // each node it comes too close to.
        foreach (var (id, route) in Usable())
        {
            var points = route.Points;
            int segments = points.Length - 1;
            string from = route.Request.From.Value;
            string to = route.Request.To.Value;
            foreach (var (nodeId, node) in _nodes)
            {
                // The node is matched to the route's ends by ordinal id; it can be both ends when
                // the route starts and ends on it.
                bool isFrom = string.Equals(nodeId, from, StringComparison.Ordinal);
                bool isTo = string.Equals(nodeId, to, StringComparison.Ordinal);
                bool clear = true;
                int failed = -1;
                // A port inset is needed only at the route's own end nodes and is zero elsewhere.
                var fromInset = isFrom ? PortInset(node, route.From, points[0]) : Dyadic.Zero;
                var toInset = isTo ? PortInset(node, route.To, points[points.Length - 1]) : Dyadic.Zero;
                // The scan stops at the first failing segment and keeps its index for the message.
                for (int i = 0; clear && i < segments; i++)
                {
                    _meter.Charge();
                    var length = Length(points[i], points[i + 1]);
                    var lo = Dyadic.Zero;
                    var hi = length;
                    bool capLo = true;
                    bool capHi = true;
                    // On the first segment leaving the source, the piece starts d plus the inset
                    // along it and has no cap, so ink near the contact is not measured. With
                    // length 20, d 4 and inset 2, the piece runs from 6 to 20. On a shorter
                    // segment, lo is clamped to the segment's length.
                    if (isFrom && i == 0)
                    {
                        lo = X.Min(X.Add(d, fromInset), length);
                        capLo = false;
                    }

                    // On the last segment entering the target, the piece ends ContactReach plus
                    // the inset before the endpoint, floored at zero, and is uncapped there.
                    if (isTo && i == segments - 1)
                    {
                        hi = X.Max(X.Sub(length, X.Add(ContactReach, toInset)), Dyadic.Zero);
                        capHi = false;
                    }

                    // Every other end gets a half-stroke cap, so interior joints are measured with
                    // the stroke's full reach.
                    if (!Geo.AtLeast(PieceInk(points[i], points[i + 1], lo, hi, capLo, capHi).Poly(), node.Outline, d))
                    {
                        clear = false;
                        failed = i;
                    }
                }

                // The arrowhead is tested only when the ink passed and the node is not the route's
                // target.
                if (clear && !isTo)
                {
                    _meter.Charge();
                    if (!Geo.AtLeast(Arrow(points), node.Outline, d))
                    {
                        clear = false;
                    }
                }

                // failed stays −1 when only the arrowhead failed, which selects the arrowhead
                // wording.
                if (!clear)
                {
                    Bad(ValidationRule.NodeClearance,
                        "route " + id + (failed >= 0 ? " segment " + failed + " ink" : " arrowhead")
                        + (isFrom || isTo ? ", outside its contact," : "")
                        + " is closer than " + X.S(d) + " to the outline of node " + nodeId,
                        id, nodeId);
                }
            }
        }
    }

    /// <summary>Every label must keep <paramref name="d"/> clear of every node outline.</summary>
    private void LabelNodeClearanceAtD(Dyadic d)
    {
        // Each label is measured against every node, with one report for each label and node pair
        // closer than d.
        foreach (var (id, label) in _labels)
        {
            var outline = LabelBox(label).Poly();
            foreach (var (nodeId, node) in _nodes)
            {
                _meter.Charge();
                if (!Geo.AtLeast(outline, node.Outline, d))
                {
                    Bad(ValidationRule.LabelNodeClearance,
                        "label " + id + " is closer than " + X.S(d) + " to the outline of node " + nodeId,
                        id, nodeId);
                }
            }
        }
    }

    /// <summary>The ink of the piece of segment <paramref name="a"/>-<paramref name="b"/> between
    /// <paramref name="lo"/> and <paramref name="hi"/> along it, with a half-stroke cap at each end
    /// that asks for one.</summary>
    internal static Box PieceInk(P a, P b, Dyadic lo, Dyadic hi, bool capLo, bool capHi)
    {
        // The segment counts as horizontal when dy is zero and as vertical otherwise; lo and hi
        // are distances from a along its direction.
        var (dx, dy) = Direction(a, b);
        var half = HalfStroke;
        // Each requested cap extends its end of the piece by half a stroke.
        var from = capLo ? X.Sub(lo, half) : lo;
        var to = capHi ? X.Add(hi, half) : hi;
        if (dy == 0)
        {
            // For a=(0,0), b=(10,0), direction (1,0), lo 2, hi 8, both caps and a half stroke of
            // 1, x runs from 1 to 9 and y from −1 to 1.
            var x1 = X.Add(a.X, X.Mul(X.Of(dx), from));
            var x2 = X.Add(a.X, X.Mul(X.Of(dx), to));
            // Min and Max order the ends, so a segment running toward negative x still gives a
            // well-formed box.
            return new Box(X.Min(x1, x2), X.Sub(a.Y, half), X.Max(x1, x2), X.Add(a.Y, half));
        }

        var y1 = X.Add(a.Y, X.Mul(X.Of(dy), from));
        var y2 = X.Add(a.Y, X.Mul(X.Of(dy), to));
        return new Box(X.Sub(a.X, half), X.Min(y1, y2), X.Add(a.X, half), X.Max(y1, y2));
    }

    /// <summary>
    /// Passes the two outlines to Geo.AtLeast in the opposite order to this method's parameters.
    /// </summary>
    internal static bool OutlineAtLeast(P[] outline, P[] other, Dyadic d) => Geo.AtLeast(other, outline, d);

    public ValidationCapability Capability { get; init; }

    /// <summary>
    /// Under the ClearanceEight relaxation the floor is DepartureShort whatever d is; otherwise d
    /// passes through unchanged.
    /// </summary>
    private Dyadic Floor(Dyadic d) => Relaxations.ClearanceEight ? DepartureShort : d;

    /// <summary>Finds the request's natural returns: the edges whose target dominates their source
    /// from the entries, and, where the remaining edges still close a cycle, the back edges a
    /// depth-first walk from the entries meets.</summary>
    internal void FindNaturalReturns()
    {
        int n = _request.Nodes.Count;
        int m = _request.Edges.Count;
        // Node ids are sorted ordinally so that each node's index, and everything derived from it,
        // does not depend on dictionary enumeration order.
        var ids = InputSized.Array<string>(_meter, n, "Run.returns.nodes");
        int i = 0;
        foreach (var node in _request.Nodes.Values)
        {
            _meter.Read();
            ids[i++] = node.Id.Value;
        }

        Sorting.Sort(_meter, ids, StringComparer.Ordinal);
        var index = InputSized.Map<int>(_meter, n, "Run.returns.index");
        for (int k = 0; k < n; k++)
        {
            _meter.Charge();
            InputSized.Put(index, ids[k], k);
        }

        // Edge ids are sorted the same way, so edge k is the k-th id ordinally; this also fixes
        // the order in which the later walks try edges.
        var edgeIds = InputSized.Array<string>(_meter, m, "Run.returns.edges");
        i = 0;
        foreach (var edge in _request.Edges.Values)
        {
            _meter.Read();
            edgeIds[i++] = edge.Id.Value;
        }

        Sorting.Sort(_meter, edgeIds, StringComparer.Ordinal);
        var from = InputSized.Array<int>(_meter, m, "Run.returns.from");
        var to = InputSized.Array<int>(_meter, m, "Run.returns.to");
        var id2 = InputSized.Map<int>(_meter, m, "Run.returns.byId");
        for (int k = 0; k < m; k++)
        {
            _meter.Charge();
            InputSized.Put(id2, edgeIds[k], k);
        }

        // from and to hold each edge's endpoints as node indices, stored at the edge's sorted
        // position.
        foreach (var edge in _request.Edges.Values)
        {
            _meter.Charge();
            int k = id2[edge.Id.Value];
            from[k] = index[edge.From.Value];
            to[k] = index[edge.To.Value];
        }

        // reach[s * n + t] becomes true when t can be reached from s by one or more edges; s is
        // marked for itself only when a cycle or self-loop leads back to it.
        var reach = InputSized.Array<bool>(_meter, n * n, "Run.returns.reach");
        // A node is marked before it is enqueued, so it enters once per source. The source can
        // enter a second time through a cycle, so n + 1 slots suffice.
        var queue = InputSized.Array<int>(_meter, n + 1, "Run.returns.queue");
        for (int source = 0; source < n; source++)
        {
            int head = 0, tail = 0;
            queue[tail++] = source;
            while (head < tail)
            {
                int cur = queue[head++];
                // Each dequeued node scans all m edges, so the closure costs about n times (n + 1)
                // times m steps.
                for (int k = 0; k < m; k++)
                {
                    _meter.Charge();
                    if (from[k] != cur || reach[source * n + to[k]])
                    {
                        continue;
                    }

                    reach[source * n + to[k]] = true;
                    queue[tail++] = to[k];
                }
            }
        }

        var hasIn = InputSized.Array<bool>(_meter, n, "Run.returns.hasIn");
        for (int k = 0; k < m; k++)
        {
            _meter.Charge();
            // A self-loop also counts as an incoming edge.
            hasIn[to[k]] = true;
        }

        var root = InputSized.Array<bool>(_meter, n, "Run.returns.root");
        bool any = false;
        for (int k = 0; k < n; k++)
        {
            if (!hasIn[k])
            {
                root[k] = true;
                any = true;
            }
        }

        // Whether the nodes without incoming edges reach every other node.
        bool possible = any;
        // possible stays false when every node has an incoming edge, for instance when every node
        // lies on a cycle.
        for (int k = 0; possible && k < n; k++)
        {
            _meter.Poll();
            if (root[k])
            {
                continue;
            }

            bool covered = false;
            for (int j = 0; !covered && j < n; j++)
            {
                covered = root[j] && reach[j * n + k];
            }

            possible = covered;
        }

        if (!possible)
        {
            // Otherwise each strongly connected component that nothing outside it reaches gets an
            // entry: its first member, or the upstream-ranked one where ranks are given.
            for (int k = 0; k < n; k++)
            {
                _meter.Charge();
                bool entry = true;
                bool indirect = false;
                // entry turns false when a lower-indexed node shares k's strongly connected
                // component. indirect turns true when a node outside that component reaches k. The
                // loop stops once entry is false and indirect is true.
                for (int j = 0; j < n && (entry || !indirect); j++)
                {
                    _meter.Charge();
                    bool scc = j == k || (reach[j * n + k] && reach[k * n + j]);
                    if (scc && j < k)
                    {
                        entry = false;
                    }

                    if (!scc && reach[j * n + k])
                    {
                        indirect = true;
                    }
                }

                // Existing entries stay. k is added only as the lowest-indexed member of a
                // component nothing else reaches: with a cycle a→b→a and no other edges, a at
                // index 0 becomes the entry and b does not.
                root[k] = root[k] || (entry && !indirect);
            }

            var ranks = CurrentGeometry.UpstreamRanks(_request);
            // A node without a rank compares as int.MaxValue, so any ranked member is preferred to
            // it.
            int Rank(int j) => ranks.TryGetValue(ids[j], out var r) ? r : int.MaxValue;

            if (ranks != null)
            {
                for (int k = 0; k < n; k++)
                {
                    _meter.Poll();
                    // Only entries chosen from a component can move; nodes with no incoming edge
                    // keep their entry.
                    if (!root[k] || !hasIn[k])
                    {
                        continue;
                    }

                    int keep = k;
                    // keep moves to a later member of k's component only when that member's rank
                    // is strictly lower, so ties stay with the lower index: ranks 5, 2, 2 for
                    // indices 0, 1, 2 move the entry to 1.
                    for (int j = k + 1; j < n; j++)
                    {
                        if (reach[j * n + k] && reach[k * n + j] && Rank(j) < Rank(keep))
                        {
                            keep = j;
                        }
                    }

                    if (keep != k)
                    {
                        root[k] = false;
                        root[keep] = true;
                    }
                }
            }
        }

        // The dominator relation dom(v) = {v} ∪ ⋂ dom(p) over v's predecessors, with a virtual
        // node n standing before every entry; an edge is a natural return when its target
        // dominates its source.
        int stride = n + 1;
        // Row v, column d of dominators says whether d dominates v; column n is the virtual node
        // that stands before every entry.
        var dominators = InputSized.Array<bool>(_meter, stride * stride, "Run.returns.dominators");
        for (int v = 0; v < n; v++)
        {
            for (int d = 0; d <= n; d++)
            {
                // Each real node starts with every candidate, including the virtual one. Every
                // pass can only remove candidates, so the loop below terminates.
                dominators[v * stride + d] = true;
            }
        }

        // The virtual node's row is never recomputed; only its own column is set.
        dominators[n * stride + n] = true;

        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int node = 0; node < n; node++)
            {
                _meter.Charge();
                for (int d = 0; d <= n; d++)
                {
                    _meter.Charge();
                    bool all = true;
                    // An entry may be strictly dominated only by the virtual node, and it is still
                    // intersected with its real predecessors' sets.
                    if (root[node])
                    {
                        all = d == n;
                    }

                    // The intersection runs over the node's incoming edges; a non-entry node with
                    // none keeps every candidate.
                    for (int k = 0; k < m && all; k++)
                    {
                        if (to[k] == node && !dominators[from[k] * stride + d])
                        {
                            all = false;
                        }
                    }

                    // A node always dominates itself. Passes repeat until one changes nothing, and
                    // each pass costs about n times (n + 1) times m steps.
                    bool value = d == node || all;
                    if (dominators[node * stride + d] != value)
                    {
                        dominators[node * stride + d] = value;
                        changed = true;
                    }
                }
            }
        }

        var isReturn = InputSized.Array<bool>(_meter, m, "Run.returns.isReturn");
        HashSet<string> natural = _natural = InputSized.Set(_meter, m, "Run.returns.natural");
        var indegree = InputSized.Array<int>(_meter, n, "Run.returns.indegree");
        for (int k = 0; k < m; k++)
        {
            _meter.Charge();
            // An edge is a return when its target lies in its source's dominator set. For entry A
            // with edges A→B and B→A, dom(B) holds A, so B→A is a return. A self-loop always is
            // one.
            bool r = dominators[from[k] * stride + to[k]];
            isReturn[k] = r;
            if (r)
            {
                InputSized.Add(natural, edgeIds[k]);
            }

            if (!r)
            {
                // indegree counts only the edges that are not returns, for the peeling below.
                indegree[to[k]]++;
            }
        }

        // Kahn's algorithm over the edges that are not returns: a node left unpeeled lies on a
        // cycle among them.
        var removed = InputSized.Array<bool>(_meter, n, "Run.returns.removed");
        int head2 = 0, tail2 = 0;
        for (int k = 0; k < n; k++)
        {
            if (indegree[k] == 0)
            {
                // The reachability queue is reused here; each node enters it at most once.
                queue[tail2++] = k;
            }
        }

        while (head2 < tail2)
        {
            int cur = queue[head2++];
            removed[cur] = true;
            for (int k = 0; k < m; k++)
            {
                _meter.Charge();
                // Peeling a node lowers its successors' counts along non-return edges only.
                if (!isReturn[k] && from[k] == cur && --indegree[to[k]] == 0)
                {
                    queue[tail2++] = to[k];
                }
            }
        }

        bool cycle = false;
        for (int k = 0; !cycle && k < m; k++)
        {
            // A cycle remains when a non-return edge joins two nodes that were never peeled.
            cycle = !isReturn[k] && !removed[from[k]] && !removed[to[k]];
        }

        if (!cycle)
        {
            // With no cycle left, the dominator-based returns are the whole set.
            return;
        }

        // A depth-first walk over the remaining edges, from the entries first and then from every
        // node not yet visited; an edge into a node still on the stack is a return too.
        var first = InputSized.Array<int>(_meter, n + 1, "Run.returns.first");
        var outs = InputSized.Array<int>(_meter, m, "Run.returns.outs");
        for (int k = 0; k < m; k++)
        {
            _meter.Charge();
            // Each node's out-edges are counted into first[v + 1]. The prefix sum below turns
            // first[v] into the start of v's slice in outs and first[v + 1] into its end.
            first[from[k] + 1]++;
        }

        for (int k = 0; k < n; k++)
        {
            first[k + 1] += first[k];
        }

        var fill = InputSized.Array<int>(_meter, n, "Run.returns.fill");
        for (int k = 0; k < m; k++)
        {
            _meter.Charge();
            // fill is each node's write cursor, so a node's out-edges land in outs in ascending
            // edge order, which is the order the walk tries them.
            outs[first[from[k]] + fill[from[k]]++] = k;
        }

        // An explicit stack of (node, next edge) frames; both passes reuse both arrays.
        var state = InputSized.Array<byte>(_meter, n, "Run.returns.state");
        // state is 0 for unvisited, 1 while on the stack and 2 once finished. frames holds a node
        // and its next outs position for each level. A node is pushed only while unvisited, so the
        // depth never exceeds n.
        var frames = InputSized.Array<int>(_meter, 2 * n, "Run.returns.frames");
        for (int pass = 0; pass < 2; pass++)
        {
            for (int v0 = 0; v0 < n; v0++)
            {
                // The first pass starts only from entries; the second starts from every node still
                // unvisited.
                if (state[v0] != 0 || (pass == 0 && !root[v0]))
                {
                    continue;
                }

                int depth = 0;
                state[v0] = 1;
                frames[0] = v0;
                frames[1] = first[v0];
                depth = 1;
                while (depth > 0)
                {
                    int v = frames[2 * (depth - 1)];
                    int next = frames[2 * (depth - 1) + 1];
                    // Edges that are already returns, from the dominator step or from earlier in
                    // this walk, are skipped.
                    while (next < first[v + 1] && isReturn[outs[next]])
                    {
                        _meter.Charge();
                        next++;
                    }

                    if (next >= first[v + 1])
                    {
                        state[v] = 2;
                        depth--;
                        continue;
                    }

                    _meter.Charge();
                    // The cursor is advanced before any descent, so the frame resumes after this
                    // edge once the child is popped.
                    frames[2 * (depth - 1) + 1] = next + 1;
                    int k = outs[next];
                    int w = to[k];
                    // An edge into a node still on the stack becomes a return, while edges into
                    // finished nodes are left alone. As in any depth-first walk, removing these
                    // back edges leaves the remaining edges acyclic.
                    if (state[w] == 1)
                    {
                        isReturn[k] = true;
                        InputSized.Add(natural, edgeIds[k]);
                    }
                    else if (state[w] == 0)
                    {
                        state[w] = 1;
                        frames[2 * depth] = w;
                        frames[2 * depth + 1] = first[w];
                        depth++;
                    }
                }
            }
        }
    }

    /// <summary>The edges <see cref="FindNaturalReturns"/> found to be natural returns.</summary>
    internal IReadOnlySet<string> NaturalReturnIds => _natural;

    /// <summary>
    /// The lane rules: a forward decision branch must be one straight segment, a natural return's
    /// label must lie where the return label checks allow, a cross-lane decision branch's label
    /// must stay inside its source lane, and a natural return's ink and label must stay inside
    /// its lane with the clearance.
    /// </summary>
    private void CompactLaneRules(bool folded)
    {
        // With vertical flow the cross axis is X, so lane and label extents below are read from X
        // and width.
        bool vertical = _request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        foreach (var request in _request.Edges.Values)
        {
            _meter.Read();
            var id = request.Id.Value;
            // Edges with no route, or with an endpoint missing from the request's nodes, are
            // skipped.
            if (!_routes.TryGetValue(id, out var route)
                || !_reqNodes.TryGetValue(request.From.Value, out var fromRequest)
                || !_reqNodes.TryGetValue(request.To.Value, out var toRequest))
            {
                continue;
            }
            // Before FindNaturalReturns has run, _natural is null and no edge counts as a natural
            // return.
            bool natural = _natural != null && _natural.Contains(id);
            bool decision = string.Equals(fromRequest.Kind, "2", StringComparison.Ordinal);
            // A multi-segment forward decision branch is reported only when no relaxation,
            // license, grouping or route shape exempts it and the layout is not FreeRuns.
            if (decision
                && !natural
                && route.Points.Length != 2
                && !Relaxations.BranchBends
                && (_licensed == null || !_licensed.Contains(id))
                && !InSplit(id)
                && !InMultiway(id)
                && !SinkArrivalRoute(id)
                && !LanedJogRoute(id)
                && !InIncomingGroup(id)
                && !AroundRoute(id)
                && _layout != DeclaredLayout.FreeRuns)
            {
                Bad(ValidationRule.ForwardDecisionBranchNotStraight,
                    "forward decision branch " + id + " has " + (route.Points.Length - 1)
                    + " segments; it must be one straight segment", id);
            }

            // A natural return that does not leave a decision: its label is checked as a
            // cross-lane return when its source and target lanes differ, and in its lane otherwise.
            if (natural
                && !decision
                && _labels.TryGetValue(id, out var label)
                && _nodes.TryGetValue(request.From.Value, out var host))
            {
                // The lanes differ when the source has a lane and the target has none or another
                // one; a source without a lane always takes the in-lane check.
                bool distinct = fromRequest.Lane != null
                    && (toRequest.Lane == null
                        || !string.Equals(fromRequest.Lane.Value, toRequest.Lane.Value, StringComparison.Ordinal));
                // Each check returns null when the label passes and a message otherwise; decision
                // is passed as false because this branch excludes decisions.
                string message = distinct ? ReturnLabelCheck.Failure(id, _context, folded, false, _request.Map.Direction, _departure, route.Points, label, host.Box) : ProcessReturnLabelCheck.InLane(id, _context, folded, _request.Map.Direction, _departure, route.Points, label, host.Box);
                if (message != null)
                {
                    Bad(ValidationRule.ProcessReturnLabelOutsideFamily, message, id);
                }
            }

            if (fromRequest.Lane == null || !_lanes.TryGetValue(fromRequest.Lane.Value, out var lane))
            {
                continue;
            }

            // start and end bound the source lane on the cross axis: under vertical flow, a lane
            // at X 100 with width 50 gives 100 to 150.
            var start = vertical ? X.F(lane.X) : X.F(lane.Y);
            var end = X.Add(start, vertical ? X.F(lane.Width) : X.F(lane.Height));
            // The source lane is known here, so crossLane means the target has no lane or a
            // different one.
            bool crossLane = toRequest.Lane == null || !string.Equals(toRequest.Lane.Value, fromRequest.Lane.Value, StringComparison.Ordinal);
            _labels.TryGetValue(id, out var label4);
            // A decision's cross-lane return label goes through the return label check with
            // decision set, except under the fourth capability.
            if (natural && crossLane && decision && label4 != null && !ValidationCapabilities.Fourth(Capability) && _nodes.TryGetValue(request.From.Value, out var hostNode))
            {
                string message = ReturnLabelCheck.Failure(id, _context, folded, decision, _request.Map.Direction, _departure, route.Points, label4, hostNode.Box);
                if (message != null)
                {
                    Bad(ValidationRule.ReturnLabelOutsideFamily, message, id);
                }
            }

            // A cross-lane forward decision branch keeps its label inside its source lane on the
            // cross axis, with the label border clearance.
            if (decision && !natural && crossLane && label4 != null)
            {
                var top = vertical ? X.F(label4.X) : X.F(label4.Y);
                var bottom = X.Add(top, vertical ? X.F(label4.Width) : X.F(label4.Height));
                // The label must clear the lane's low border by the clearance: with start 100, a
                // clearance of 4 and a label starting at 102, 98 is below 100 and is reported.
                if (X.Sub(top, LabelBorderClearance) < start)
                {
                    Bad(ValidationRule.CrossLaneLabelOutsideSourceLane,
                        "label of " + id + " starts at " + X.S(top) + " on the cross axis; the low border of its source lane, " + X.S(start) + ", must be at or below " + X.S(X.Sub(top, LabelBorderClearance)), id);
                }
                // The high border is tested the same way against end, and each border gives its
                // own report.
                if (X.Add(bottom, LabelBorderClearance) > end)
                {
                    Bad(ValidationRule.CrossLaneLabelOutsideSourceLane,
                        "label of " + id + " ends at " + X.S(bottom) + " on the cross axis; the high border of its source lane, " + X.S(end) + ", must be at or beyond " + X.S(X.Add(bottom, LabelBorderClearance)), id);
                }
            }

            if (natural)
            {
                bool target = ValidationCapabilities.Fourth(Capability) && crossLane && toRequest.Lane != null && _lanes.ContainsKey(toRequest.Lane.Value);
                bool back = target && UnderBack(route.Points);
                // Without back, a cross-lane return leaves its last segment unmeasured.
                int sweep = back ? route.Points.Length - 1 : route.Points.Length - 1 - (crossLane ? 1 : 0);
                // Under the fourth capability, a cross-lane return measures none of its segments
                // here.
                if (ValidationCapabilities.Fourth(Capability) && crossLane)
                {
                    sweep = 0;
                }

                // Whether the route crosses nothing is computed at most once per route, and only
                // when a segment falls outside under the fourth capability.
                bool? ownerless = null;
                for (int i = 0; i < sweep; i++)
                {
                    _meter.Charge();
                    if (back && i == 1)
                    {
                        continue;
                    }

                    var low = start;
                    var high = end;
                    string action = "its lane";
                    if (back && i >= 2)
                    {
                        var farLane = _lanes[toRequest.Lane.Value];
                        low = vertical ? X.F(farLane.X) : X.F(farLane.Y);
                        high = X.Add(low, vertical ? X.F(farLane.Width) : X.F(farLane.Height));
                        action = "its header's lane";
                    }

                    var a = route.Points[i];
                    var b = route.Points[i + 1];
                    // The segment's cross-axis span is widened by a half stroke. Under vertical
                    // flow, a segment at x 104 with a half stroke of 1 spans 103 to 105; with a
                    // clearance of 4 in a lane starting at 100, 99 falls below 100 and the segment
                    // is reported.
                    var spanLow = X.Sub(vertical ? X.Min(a.X, b.X) : X.Min(a.Y, b.Y), HalfStroke);
                    var spanHigh = X.Add(vertical ? X.Max(a.X, b.X) : X.Max(a.Y, b.Y), HalfStroke);
                    if (X.Sub(spanLow, LabelBorderClearance) < low || X.Add(spanHigh, LabelBorderClearance) > high)
                    {
                        if (ValidationCapabilities.Fourth(Capability))
                        {
                            if (!ownerless.HasValue)
                            {
                                ownerless = CrossesNothing(id, route.Points);
                            }

                            // Under the fourth capability, an out-of-lane segment passes when its
                            // route crosses nothing.
                            if (ownerless.Value)
                            {
                                continue;
                            }
                        }

                        Bad(ValidationRule.ReturnInkOutsideLane,
                            "natural return " + id + " segment " + i + " spans " + X.S(spanLow) + " to " + X.S(spanHigh)
                            + " on the cross axis, outside " + action + " " + X.S(low) + " to " + X.S(high) + " with the 4 pt clearance, and it crosses another line", id);
                    }
                }

                // The return's own label stays inside its lane too.
                if (label4 != null)
                {
                    var lLow = vertical ? X.F(label4.X) : X.F(label4.Y);
                    var lHigh = X.Add(lLow, vertical ? X.F(label4.Width) : X.F(label4.Height));
                    // The label is held to the source lane's borders with the same clearance, in
                    // one report covering both sides.
                    if (X.Sub(lLow, LabelBorderClearance) < start || X.Add(lHigh, LabelBorderClearance) > end)
                    {
                        Bad(ValidationRule.ReturnInkOutsideLane,
                            "the label of natural return " + id + " spans " + X.S(lLow) + " to " + X.S(lHigh) + ", outside its lane " + X.S(start) + " to " + X.S(end) + " with the 4 pt clearance", id);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns +1 for LeftRight and TopDown flow and −1 for every other direction.
    /// </summary>
    private int FlowSign()
    {
        var flow = _request.Map.Direction;
        bool along = flow is FlowDirection.LeftRight or FlowDirection.TopDown;
        return along ? 1 : -1;
    }

    /// <summary>
    /// Whether a five-point route runs with the flow, across, against the flow, and back across
    /// to the opposite side.
    /// </summary>
    private bool UnderBack(P[] pts)
    {
        // Only routes of exactly four segments can have this shape.
        if (pts.Length != 5)
        {
            return false;
        }

        bool v = _request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        Dyadic Along(P a, P b) => v ? X.Sub(b.Y, a.Y) : X.Sub(b.X, a.X);
        Dyadic Across(P a, P b) => v ? X.Sub(b.X, a.X) : X.Sub(b.Y, a.Y);
        // A zero-length segment passes both tests, but the sign checks reject it in every
        // position.
        bool AlongOnly(P a, P b) => v ? a.X == b.X : a.Y == b.Y;
        bool AcrossOnly(P a, P b) => v ? a.Y == b.Y : a.X == b.X;

        int sign = FlowSign();
        // Under TopDown, the points (0,0), (0,10), (5,10), (5,4), (2,4) run down 10, across +5, up
        // 6 and across −3, so they match.
        return AlongOnly(pts[0], pts[1]) && Along(pts[0], pts[1]).Sign == sign
            && AcrossOnly(pts[1], pts[2]) && Across(pts[1], pts[2]).Sign != 0
            && AlongOnly(pts[2], pts[3]) && Along(pts[2], pts[3]).Sign == -sign
            && AcrossOnly(pts[3], pts[4]) && Across(pts[3], pts[4]).Sign == -Across(pts[1], pts[2]).Sign;
    }
    /// <summary>
    /// Every natural return's segments that run against the flow are measured beside every node
    /// they neither leave nor enter and every label but their own, at the floor of the deduced
    /// departure plus a half stroke.
    /// </summary>
    private void ReturnCorridors()
    {
        // Nothing is measured without a deduced departure, or before FindNaturalReturns has set
        // _natural.
        if (_departure is not Dyadic departure || _natural == null)
        {
            return;
        }

        var flow = _request.Map.Direction;
        // along is true for vertical flow, where segments running with or against the flow keep
        // their X.
        bool along = flow is FlowDirection.TopDown or FlowDirection.BottomUp;
        int alongSign = FlowSign();
        // The distance passed on is the departure floor widened by half a stroke of ink.
        var floor = X.Add(Floor(departure), HalfStroke);

        // The routed returns are counted first so the array is sized exactly, then filled and
        // sorted ordinally so reports come out in a fixed order.
        int routedCount = 0;
        foreach (var r in _routes.Keys)
        {
            _meter.Read();
            if (_natural.Contains(r))
            {
                routedCount++;
            }
        }

        var routed = InputSized.Array<string>(_meter, routedCount, "Run.returnCorridors.returns");
        int i = 0;
        foreach (var r in _routes.Keys)
        {
            if (_natural.Contains(r))
            {
                routed[i++] = r;
            }
        }

        Sorting.Sort(_meter, routed, StringComparer.Ordinal);

        // Node and label ids are sorted as well, which fixes the order of the checks for each
        // segment.
        var nodeIds = InputSized.Array<string>(_meter, _nodes.Count, "Run.returnCorridors.nodes");
        i = 0;
        foreach (var id in _nodes.Keys)
        {
            nodeIds[i++] = id;
        }

        Sorting.Sort(_meter, nodeIds, StringComparer.Ordinal);
        var labelIds = InputSized.Array<string>(_meter, _labels.Count, "Run.returnCorridors.labels");
        i = 0;
        foreach (var id in _labels.Keys)
        {
            labelIds[i++] = id;
        }

        Sorting.Sort(_meter, labelIds, StringComparer.Ordinal);

        foreach (var r in routed)
        {
            var route = _routes[r];
            var points = route.Points;
            // A fold at the source node turns the direction that counts as running back.
            int sign = _foldSign != null && _foldSign.TryGetValue(route.Request.From.Value, out int forkSign)
                ? alongSign * forkSign
                : alongSign;
            for (int k = 0; k + 1 < points.Length; k++)
            {
                var a = points[k];
                var b = points[k + 1];
                bool parallel = along ? a.X == b.X : a.Y == b.Y;
                var d = along ? X.Sub(b.Y, a.Y) : X.Sub(b.X, a.X);
                // Under TopDown with no fold, sign is +1: a segment from y 40 to y 10 has d −30
                // and is measured, while one from 10 to 40 is skipped.
                if (!parallel || d.Sign != -sign)
                {
                    continue;
                }

                // lo and hi bound the segment along the flow axis, and value is its fixed cross
                // coordinate.
                var lo = along ? X.Min(a.Y, b.Y) : X.Min(a.X, b.X);
                var hi = along ? X.Max(a.Y, b.Y) : X.Max(a.X, b.X);
                var value = along ? a.X : a.Y;
                foreach (var nid in nodeIds)
                {
                    // The first segment is not measured against the node it leaves, nor the last
                    // against the node it enters; a one-segment route skips both.
                    if (k == 0 && string.Equals(nid, route.Request.From.Value, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (k + 2 == points.Length && string.Equals(nid, route.Request.To.Value, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    CorridorBeside(r, k, nid, _nodes[nid].Box, along, lo, hi, value, floor);
                }

                foreach (var lid in labelIds)
                {
                    // The label stored under the route's own id is the route's label and is not
                    // measured.
                    if (string.Equals(lid, r, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var label = _labels[lid];
                    // Each label becomes a box from its position and size, then gets the same
                    // corridor test as the nodes.
                    var box = Box.FromXywh(X.F(label.X), X.F(label.Y), X.F(label.Width), X.F(label.Height));
                    CorridorBeside(r, k, lid, box, along, lo, hi, value, floor);
                }
            }
        }
    }
}
