/*
 * Rebuilds and judges a folded drawing's two-turn family certificate, and adds further fold
 * checks: near-side placement around a turn and three-way decision blocks kept within one band.
 * FamilyCertificate and ThreeWayBlocksInOneBand each index the requested nodes by ordinal-sorted
 * id, keep the committed links (edges outside the natural set) and rank the nodes in a topological
 * order. Both then use Reach to find each decision's merge node. The certificate search marks
 * which cut boundaries a gap may end at, then a memoized recursion tries to split the order into k
 * gaps that each pass L0 against the body. The remaining members are small axis helpers and a
 * dispatcher that runs the fourth-family rules in a fixed order.
 */
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    // The two-turn family certificate, rebuilt and judged. The body is the inner height less the tallest
    // header band and 16 units. The certificate fails if, for some k >= 2, a cut set of k gaps exists
    // whose every boundary is legal, lies outside each decision's region and is crossed by exactly one
    // turn edge, and whose every gap passes L0 against the body.
    private void FamilyCertificate(DrawnFold fold, Dyadic dep)
    {
        // A fold that names any other certificate is reported once and nothing else is rebuilt,
        // because the cut rules below apply only to the two-turn family.
        if (!string.Equals(fold.Certificate, TwoTurnCertificate, StringComparison.Ordinal))
        {
            Bad(ValidationRule.FoldTurn, "the fold carries the family certificate " + fold.Certificate +
                "; fold 1.3 knows " + TwoTurnCertificate, "fold");
            return;
        }
        var inner = InnerRect();
        // With no inner rectangle there is no height to measure the body against, so the check
        // ends without a finding.
        if (inner is not { } driver)
            return;
        var dp = ToPlan(driver);
        var header = X.Zero;
        // The header term is the tallest band, not their sum. Example: bands of plan height 30 and
        // 42 give 42, so an inner height of 400 gives a body of 400 - 42 - 16 = 342.
        foreach (var (_, band) in HeaderBands())
        {
            _meter.Charge(1);
            var hp = ToPlan(band);
            header = X.Max(header, X.Sub(hp.Y2, hp.Y1));
        }
        var body = X.Sub(X.Sub(X.Sub(dp.Y2, dp.Y1), header), X.Of(16L));
        // A missing recorded body counts as a mismatch, so the cut search only runs against a body
        // that the fold and the rebuild agree on.
        if (fold.CertificateBody is not { } recorded || X.F(recorded) != body)
        {
            Bad(ValidationRule.FoldTurn, "the family certificate records a body other than the rebuilt " + X.S(body),
                "fold");
            return;
        }
        int n = _reqNodes.Count;
        // Sorting ids ordinally makes node indices, and so the tie-breaks in the ordering below,
        // independent of dictionary enumeration order.
        var ids = InputSized.Array<string>(_meter, n, "Run.fold.certificate.ids");
        int at = 0;
        foreach (var id in _reqNodes.Keys)
            ids[at++] = id;
        Sorting.Sort(_meter, ids, StringComparer.Ordinal);
        var ix = InputSized.Map<int>(_meter, n, "Run.fold.certificate.index");
        for (int i = 0; i < n; i++)
            InputSized.Put(ix, ids[i], i);
        // The committed links: every edge outside the natural set.
        int links = 0;
        // Links are counted in a first pass so the arrays can be sized exactly, then filled in the
        // same enumeration order.
        foreach (var edge in _reqEdges.Values)
            if (_natural is null || !_natural.Contains(edge.Id.Value))
                links++;
        var from = InputSized.Array<int>(_meter, links, "Run.fold.certificate.from");
        var to = InputSized.Array<int>(_meter, links, "Run.fold.certificate.to");
        var edgeIds = InputSized.Array<string>(_meter, links, "Run.fold.certificate.edges");
        at = 0;
        foreach (var edge in _reqEdges.Values)
        {
            _meter.Read();
            if (_natural is null || !_natural.Contains(edge.Id.Value))
            {
                // Both ends are looked up in ix, so each link's ends must be among the requested
                // nodes.
                from[at] = ix[edge.From.Value];
                to[at] = ix[edge.To.Value];
                edgeIds[at] = edge.Id.Value;
                at++;
            }
        }

        var order = InputSized.Array<int>(_meter, n, "Run.fold.certificate.order");
        var position = InputSized.Array<int>(_meter, n, "Run.fold.certificate.position");
        var indegree = InputSized.Array<int>(_meter, n, "Run.fold.certificate.indegree");
        var done = InputSized.Array<bool>(_meter, n, "Run.fold.certificate.done");
        for (int e = 0; e < links; e++)
            indegree[to[e]]++;
        // Each rank takes the lowest-index unranked node with no unranked predecessor, or the
        // lowest-index unranked node when a cycle leaves none, so every node gets a rank and order
        // and position are inverse. Example: links 0→2 and 1→2 give the order 0, 1, 2.
        for (int rank = 0; rank < n; rank++)
        {
            int pick = -1;
            for (int v = 0; v < n && pick < 0; v++)
            {
                _meter.Charge(1);
                if (!done[v] && indegree[v] == 0)
                    pick = v;
            }
            for (int v = 0; v < n && pick < 0; v++)
                if (!done[v])
                    pick = v;
            done[pick] = true;
            position[pick] = rank;
            order[rank] = pick;
            for (int e = 0; e < links; e++)
                if (from[e] == pick)
                    indegree[to[e]]--;
        }

        // Per cut boundary: whether a gap may end there, whether it lies outside every decision's region,
        // how many turn edges cross it, and the earliest cut those edges start from.
        var legal = InputSized.Array<bool>(_meter, n, "Run.fold.certificate.legal");
        var region = InputSized.Array<bool>(_meter, n, "Run.fold.certificate.region");
        var turns = InputSized.Array<int>(_meter, n, "Run.fold.certificate.turns");
        var minFrom = InputSized.Array<int>(_meter, n, "Run.fold.certificate.minFrom");
        byte[] passes, feasible;
        Dyadic[] reach, half;
        int[] bandIn, pending, outs, ins;
        bool[] headsReturn;
        Dyadic unlabelled;
        // A node counts as a decision when its Kind is the string "2"; both helpers look nodes up
        // through ids by index.
        bool Decision(int v) => string.Equals(_reqNodes[ids[v]].Kind, "2", StringComparison.Ordinal);
        bool SameLane(int a, int b) => Equals(_reqNodes[ids[a]].Lane, _reqNodes[ids[b]].Lane);
        bool Passes(int gs, int ge)
        {
            // L0 over the cuts gs..ge of the gap, by Kahn over the edges inside the cuts.
            // The memo: L0 depends only on the gap's cut interval, and Feasible re-enters it per extension.
            int memo = gs * (n + 1) + ge;
            if (passes[memo] != 0)
                return passes[memo] == 1;
            // reach[v] is the centre of v along the measured axis, starting at its own half height
            // so that a lone node spans from 0 to its full height. bandIn counts only links with
            // both ends inside the gap.
            for (int k = gs; k < ge; k++)
            {
                reach[order[k]] = half[order[k]];
                bandIn[order[k]] = 0;
            }
            for (int e = 0; e < links; e++)
                if (position[from[e]] >= gs && position[from[e]] < ge &&
                    position[to[e]] >= gs && position[to[e]] < ge)
                    bandIn[to[e]]++;
            // The queue starts with gap nodes that have no in-gap predecessor; pending is sized n
            // because each node is queued at most once.
            int head = 0, tail = 0;
            for (int k = gs; k < ge; k++)
                if (bandIn[order[k]] == 0)
                    pending[tail++] = order[k];
            var rightEdge = X.Zero;
            while (head < tail)
            {
                int v = pending[head++];
                // rightEdge is the far end of the furthest node box seen so far in the gap.
                rightEdge = X.Max(rightEdge, X.Add(reach[v], half[v]));
                for (int e = 0; e < links; e++)
                {
                    _meter.Charge(1);
                    if (from[e] == v && position[to[e]] >= gs && position[to[e]] < ge)
                    {
                        int w = to[e];
                        // A chained same-lane successor waits past its predecessor: the label height plus
                        // its 28-unit leaders where the edge is labelled, the unlabelled wait otherwise.
                        // Any other successor may start level with its predecessor.
                        if (!Decision(v) && SameLane(v, w) && outs[v] == 1 && ins[w] == 1 && !headsReturn[w])
                        {
                            // Example: reach[v] 10, half[v] 10, wait 16 and half[w] 10 put w's
                            // centre at 10 + 10 + 16 + 10 = 46, so its far end is 56.
                            var wait = _labels.TryGetValue(edgeIds[e], out var label)
                                ? X.Add(PlanHeight(label), X.Of(28L))
                                : unlabelled;
                            reach[w] = X.Max(reach[w],
                                X.Add(X.Add(X.Add(reach[v], half[v]), wait), half[w]));
                        }
                        else
                            reach[w] = X.Max(reach[w], reach[v]);
                        // w is queued only after all its in-gap predecessors are processed, so its
                        // reach is final before it extends its own successors.
                        if (--bandIn[w] == 0)
                            pending[tail++] = w;
                    }
                }
            }
            bool ok = rightEdge <= body;
            // In the memo, 1 means pass, 2 means fail and 0 means not yet computed.
            passes[memo] = ok ? (byte)1 : (byte)2;
            return ok;
        }

        // Whether positions gs..n-1 can be split into k consecutive gaps that each pass L0, with
        // every inner boundary admissible; memoized on (gs, k).
        bool Feasible(int gs, int k)
        {
            int memo = gs * (n + 1) + k;
            if (feasible[memo] != 0)
                return feasible[memo] == 1;
            bool ok = false;
            if (k == 1)
            {
                ok = Passes(gs, n);
            }
            else
            {
                // The upper bound leaves at least one position for each of the k - 1 later gaps.
                // Example: n 6, k 3, gs 0 tries boundaries 1 to 4.
                for (int ge = gs + 1; ge <= n - (k - 1) && !ok; ge++)
                {
                    _meter.Charge(1);
                    // minFrom[ge] >= gs requires the single turn edge crossing the boundary to
                    // start inside the current gap. The cheap flags are tested first, so Passes
                    // and the recursion run only at admissible boundaries.
                    if (legal[ge] && region[ge] && turns[ge] == 1 && minFrom[ge] >= gs && Passes(gs, ge) &&
                        Feasible(ge, k - 1))
                        ok = true;
                }
            }

            feasible[memo] = ok ? (byte)1 : (byte)2;
            return ok;
        }

        // Boundary ge lies between positions ge - 1 and ge. Boundaries 0 and n stay unset, but
        // with k >= 2 Feasible only tests boundaries 1 to n - 1.
        for (int ge = 1; ge < n; ge++)
        {
            legal[ge] = true;
            region[ge] = true;
            minFrom[ge] = n;
        }
        // Every link crosses the cuts between its ends; a link leaving a decision makes those cuts illegal.
        for (int e = 0; e < links; e++)
        {
            // A link pointing back in the order crosses no boundary because the loop is empty.
            // Example: a link from position 2 to 5 counts at boundaries 3, 4 and 5 and caps their
            // minFrom at 2.
            int lo = position[from[e]], hi = position[to[e]];
            for (int ge = lo + 1; ge <= hi; ge++)
            {
                _meter.Charge(1);
                turns[ge]++;
                minFrom[ge] = Math.Min(minFrom[ge], lo);
                if (Decision(from[e]))
                    legal[ge] = false;
            }
        }
        // No cut may separate the two ends of a natural edge.
        foreach (var edge in _reqEdges.Values)
            if (_natural is not null && _natural.Contains(edge.Id.Value))
            {
                // Min and max make the direction of the natural edge irrelevant.
                int fp = position[ix[edge.From.Value]], fq = position[ix[edge.To.Value]];
                for (int ge = Math.Min(fp, fq) + 1; ge <= Math.Max(fp, fq); ge++)
                {
                    _meter.Charge(1);
                    legal[ge] = false;
                }
            }

        var reachD = InputSized.Array<bool>(_meter, n, "Run.fold.certificate.reachD");
        var reachV = InputSized.Array<bool>(_meter, n, "Run.fold.certificate.reachV");
        var queue = InputSized.Array<int>(_meter, n, "Run.fold.certificate.queue");
        for (int v = 0; v < n; v++)
        {
            if (!Decision(v))
                continue;
            // reachD marks every node reachable from the decision over the committed links.
            Reach(v, -1, from, to, links, reachD, queue);
            int hub = -1;
            for (int u = 0; u < n; u++)
            {
                _meter.Charge(1);
                // A candidate u becomes the hub when blocking u leaves no reachable node without
                // outgoing links, so every route to an end passes through u. Candidates at or
                // after the current hub's position are skipped, which leaves the earliest such
                // node in the order.
                if (u == v || !reachD[u] || hub >= 0 && position[u] >= position[hub])
                    continue;
                Reach(v, u, from, to, links, reachV, queue);
                bool sink = false;
                for (int s = 0; s < n && !sink; s++)
                    if (reachV[s])
                    {
                        bool noOP = false;
                        for (int e = 0; e < links && !noOP; e++)
                            if (from[e] == s)
                                noOP = true;
                        if (!noOP)
                            sink = true;
                    }

                if (!sink)
                    hub = u;
            }

            // The region runs to the hub, or to the furthest reachable node when there is no hub;
            // the k < n bound keeps the marks inside the arrays.
            int regionEnd = position[v];
            if (hub >= 0)
                regionEnd = position[hub];
            else
                for (int u = 0; u < n; u++)
                    if (reachD[u])
                        regionEnd = Math.Max(regionEnd, position[u]);
            for (int k = position[v] + 1; k <= regionEnd && k < n; k++)
            {
                _meter.Charge(1);
                region[k] = false;
            }

            // A decision with at least three same-lane branches forbids cuts inside its block: the nodes
            // on its paths to the merge, widened by its same-lane returns when there are two or more.
            int branches = 0;
            for (int e = 0; e < links; e++)
                if (from[e] == v && SameLane(v, to[e]))
                    branches++;
            if (branches >= 3)
            {
                int lo = position[v], hi = position[v];
                for (int u = 0; u < n; u++)
                {
                    _meter.Charge(1);
                    if (!reachD[u])
                        continue;
                    // With no hub, every reachable node belongs to the block; otherwise a node
                    // belongs only if it can reach the hub. Reach overwrites reachV here, after
                    // the hub search has finished with it.
                    bool path = u == v || u == hub || hub < 0;
                    if (!path)
                    {
                        Reach(u, -1, from, to, links, reachV, queue);
                        path = reachV[hub];
                    }

                    if (!path)
                        continue;
                    lo = Math.Min(lo, position[u]);
                    hi = Math.Max(hi, position[u]);
                }

                int ends = 0;
                for (int e = 0; e < links; e++)
                    if (to[e] == v && SameLane(from[e], v))
                        ends++;
                // A single same-lane return does not widen the span; two or more add every
                // returning source.
                if (ends >= 2)
                    for (int e = 0; e < links; e++)
                        if (to[e] == v && SameLane(from[e], v))
                        {
                            lo = Math.Min(lo, position[from[e]]);
                            hi = Math.Max(hi, position[from[e]]);
                        }

                for (int k = lo + 1; k <= hi && k < n; k++)
                {
                    _meter.Charge(1);
                    legal[k] = false;
                }
            }
        }

        // Passes and Feasible capture these arrays and values, so all of them must be assigned
        // before the first Feasible call below, as C# definite assignment also enforces.
        half = InputSized.Array<Dyadic>(_meter, n, "Run.fold.certificate.half");
        for (int v = 0; v < n; v++)
        {
            _meter.Charge(1);
            // _nodes is indexed by the same ids, so every requested node needs a drawn box.
            var box = ToPlan(_nodes[ids[v]].Box);
            half[v] = X.Half(X.Sub(box.Y2, box.Y1));
        }

        outs = InputSized.Array<int>(_meter, n, "Run.fold.certificate.outs");
        ins = InputSized.Array<int>(_meter, n, "Run.fold.certificate.ins");
        // Nodes that a natural edge enters.
        headsReturn = InputSized.Array<bool>(_meter, n, "Run.fold.certificate.headsReturn");
        // Only committed links are counted, so a natural edge neither makes a node's outs nor its
        // ins differ from 1.
        for (int e = 0; e < links; e++)
        {
            outs[from[e]]++;
            ins[to[e]]++;
        }

        // A node flagged here never waits behind a chained predecessor in Passes.
        foreach (var edge in _reqEdges.Values)
            if (_natural is not null && _natural.Contains(edge.Id.Value))
                headsReturn[ix[edge.To.Value]] = true;

        // The wait where an edge is unlabelled: the departure plus eight, and at least 16 units.
        unlabelled = X.Max(X.Add(dep, X.Of(8L)), X.Of(16L));
        // With dep 4 the unlabelled wait is max(12, 16) = 16, and with dep 10 it is 18. reach,
        // bandIn and pending are scratch that Passes resets over each gap.
        reach = InputSized.Array<Dyadic>(_meter, n, "Run.fold.certificate.reach");
        bandIn = InputSized.Array<int>(_meter, n, "Run.fold.certificate.bandIn");
        pending = InputSized.Array<int>(_meter, n, "Run.fold.certificate.pending");
        // Memos per work shape: a gap recurs across many cut sets.
        passes = InputSized.Array<byte>(_meter, (n + 1) * (n + 1), "Run.fold.certificate.l0");
        // Both memos index as row * (n + 1) + column with values up to n, so (n + 1)^2 slots cover
        // every index.
        feasible = InputSized.Array<byte>(_meter, (n + 1) * (n + 1), "Run.fold.certificate.feasible");
        // The first k with a passing cut set is reported and the check stops. The Feasible memo
        // stays valid across k because its result depends only on gs and k. With n below 2 there
        // is no search.
        for (int k = 2; k <= n; k++)
        {
            _meter.Charge(1);
            if (Feasible(0, k))
            {
                Bad(ValidationRule.FoldTurn,
                    "the family certificate does not hold: a region-respecting cut set with one turn edge at every boundary passes L0 at k " +
                    k + " against the body " + X.S(body), "fold");
                return;
            }
        }
    }

    private Dyadic PlanHeight(DrawnLabel l)
    {
        // The label box is converted to plan coordinates so its height is in the same units as the
        // node half heights and the body.
        var r = ToPlan(Box.FromXywh(X.F(l.X), X.F(l.Y), X.F(l.Width), X.F(l.Height)));
        return X.Sub(r.Y2, r.Y1);
    }

    // Around the turn between bands b and b + 1: no node of band b lies wholly beyond the centre of the
    // turn's exit, and no node of band b + 1 lies wholly before the centre of its entry.
    private void NearSides(string id, Run.RouteInfo route, int b, Dictionary<string, int> bandOf)
    {
        // If either end of the route is not drawn, the turn is skipped without a finding.
        if (!_nodes.TryGetValue(route.Request.From.Value, out var s) ||
            !_nodes.TryGetValue(route.Request.To.Value, out var nt))
            return;
        var db = ToPlan(s.Box);
        var eb = ToPlan(nt.Box);
        // These are the centres along x of the source and target plan boxes.
        var nearS = X.Half(X.Add(db.X1, db.X2));
        var nearT = X.Half(X.Add(eb.X1, eb.X2));
        foreach (var (nid, info) in _nodes)
        {
            _meter.Charge(1);
            // Nodes without a band are skipped, and every offending node is reported, not just the
            // first.
            if (!bandOf.TryGetValue(nid, out int band))
                continue;
            var box = ToPlan(info.Box);
            if (band == b && box.X1 > nearS)
                Bad(ValidationRule.FoldNearSide, "node " + nid + " of band " + b + " lies wholly beyond the centre of turn " +
                    id + "'s exit toward band " + (b + 1), nid, id);
            if (band == b + 1 && box.X2 < nearT)
                Bad(ValidationRule.FoldNearSide, "node " + nid + " of band " + (b + 1) + " lies wholly before the centre of turn " +
                    id + "'s entry toward band " + b, nid, id);
        }
    }

    // Each decision with at least three same-lane branches owns a block: the nodes on its paths to the
    // merge, plus its same-lane returns when there are two or more. Blocks whose position spans overlap
    // are judged together, and all their nodes must lie in one band.
    private void ThreeWayBlocksInOneBand(Dictionary<string, int> bandOf, ValidationRule rule = ValidationRule.FoldPartition)
    {
        // The indexing and ordering repeat those of FamilyCertificate, so the same input gives the
        // same positions.
        int n = _reqNodes.Count;
        // The node indexing by id, and the committed edges mapped to indices.
        var ids = InputSized.Array<string>(_meter, n, "Run.fold.ids");
        int fill = 0;
        foreach (var id in _reqNodes.Keys)
            ids[fill++] = id;
        Sorting.Sort(_meter, ids, StringComparer.Ordinal);
        var ix = InputSized.Map<int>(_meter, n, "Run.fold.index");
        for (int i = 0; i < n; i++)
            InputSized.Put(ix, ids[i], i);
        int links = 0;
        foreach (var edge in _reqEdges.Values)
            if (_natural is null || !_natural.Contains(edge.Id.Value))
                links++;
        var from = InputSized.Array<int>(_meter, links, "Run.fold.from");
        var to = InputSized.Array<int>(_meter, links, "Run.fold.to");
        fill = 0;
        foreach (var edge in _reqEdges.Values)
        {
            _meter.Read();
            if (_natural is null || !_natural.Contains(edge.Id.Value))
            {
                from[fill] = ix[edge.From.Value];
                to[fill] = ix[edge.To.Value];
                fill++;
            }
        }

        var position = InputSized.Array<int>(_meter, n, "Run.fold.position");
        var indegree = InputSized.Array<int>(_meter, n, "Run.fold.indegree");
        var done = InputSized.Array<bool>(_meter, n, "Run.fold.done");
        for (int e = 0; e < links; e++)
            indegree[to[e]]++;
        for (int k = 0; k < n; k++)
        {
            int pick = -1;
            for (int v = 0; v < n; v++)
            {
                _meter.Charge(1);
                if (!done[v] && indegree[v] == 0)
                {
                    pick = v;
                    break;
                }
            }

            // When a cycle leaves no node with zero indegree, the lowest-index unranked node is
            // taken so every node still gets a position.
            if (pick < 0)
                for (int v = 0; v < n; v++)
                    if (!done[v])
                    {
                        pick = v;
                        break;
                    }

            done[pick] = true;
            position[pick] = k;
            for (int e = 0; e < links; e++)
                if (from[e] == pick)
                    indegree[to[e]]--;
        }

        var blockLow = InputSized.Array<int>(_meter, n, "Run.fold.blockLow");
        var blockHigh = InputSized.Array<int>(_meter, n, "Run.fold.blockHigh");
        var blockOwner = InputSized.Array<int>(_meter, n, "Run.fold.blockOwner");
        var blockDecision = InputSized.Array<int>(_meter, n, "Run.fold.blockDecision");
        int blockCount = 0;
        var reachedD = InputSized.Array<bool>(_meter, n, "Run.fold.reachD");
        var reachedV = InputSized.Array<bool>(_meter, n, "Run.fold.reachV");
        var queue = InputSized.Array<int>(_meter, n, "Run.fold.queue");
        // Each block's nodes, materialised once per block in a flat array of n slots per block.
        var owned = InputSized.Array<int>(_meter, n * n > 0 ? n * n : 1, "Run.fold.owned");
        var ownedCount = InputSized.Array<int>(_meter, n, "Run.fold.ownedCount");
        for (int d = 0; d < n; d++)
        {
            var rd = _reqNodes[ids[d]];
            if (!string.Equals(rd.Kind, "2", StringComparison.Ordinal))
                continue;
            int siblings = 0;
            for (int e = 0; e < links; e++)
                if (from[e] == d && Equals(_reqNodes[ids[to[e]]].Lane, rd.Lane))
                    siblings++;
            // Only decisions with at least three links into their own lane own a block.
            if (siblings < 3)
                continue;
            Reach(d, -1, from, to, links, reachedD, queue);
            // The hub is chosen as in FamilyCertificate: the earliest-positioned node that every
            // route from d to an end passes through.
            int hub = -1;
            for (int u = 0; u < n; u++)
            {
                _meter.Charge(1);
                if (u == d || !reachedD[u] || hub >= 0 && position[u] >= position[hub])
                    continue;
                Reach(d, u, from, to, links, reachedV, queue);
                bool sink = false;
                for (int s = 0; s < n && !sink; s++)
                    if (reachedV[s])
                    {
                        bool noOutgoing = false;
                        for (int e = 0; e < links && !noOutgoing; e++)
                            if (from[e] == s)
                                noOutgoing = true;
                        if (!noOutgoing)
                            sink = true;
                    }

                if (!sink)
                    hub = u;
            }

            int holding = 0;
            for (int u = 0; u < n; u++)
            {
                _meter.Charge(1);
                if (!reachedD[u])
                    continue;
                // d itself always belongs to its block, so every block holds at least one node and
                // lo and hi are always set.
                bool path = u == d || u == hub || hub < 0;
                if (!path)
                {
                    Reach(u, -1, from, to, links, reachedV, queue);
                    path = reachedV[hub];
                }

                if (path)
                    owned[blockCount * n + holding++] = u;
            }

            int returning = 0;
            for (int e = 0; e < links; e++)
                if (to[e] == d && Equals(_reqNodes[ids[from[e]]].Lane, rd.Lane))
                    returning++;
            if (returning >= 2)
                for (int e = 0; e < links; e++)
                    if (to[e] == d && Equals(_reqNodes[ids[from[e]]].Lane, rd.Lane))
                    {
                        // The held check keeps owned nodes distinct, so holding never exceeds n.
                        bool held = false;
                        for (int h = 0; h < holding; h++)
                            if (owned[blockCount * n + h] == from[e])
                                held = true;
                        if (!held)
                            owned[blockCount * n + holding++] = from[e];
                    }

            int lo = n, hi = -1;
            for (int h = 0; h < holding; h++)
            {
                lo = Math.Min(lo, position[owned[blockCount * n + h]]);
                hi = Math.Max(hi, position[owned[blockCount * n + h]]);
            }

            blockLow[blockCount] = lo;
            blockHigh[blockCount] = hi;
            ownedCount[blockCount] = holding;
            blockDecision[blockCount] = d;
            // Each block starts as its own owner.
            blockOwner[blockCount] = blockCount;
            blockCount++;
        }

        // Union blocks whose position spans overlap: a shared placed node owns one environment.
        for (int a = 0; a < blockCount; a++)
            for (int b = 0; b < a; b++)
            {
                _meter.Charge(1);
                // Each block takes the owner of the last earlier block whose span overlaps its
                // own. Example: spans [2, 5] and [4, 8] overlap, so the second block takes owner
                // 0.
                if (blockLow[a] <= blockHigh[b] && blockLow[b] <= blockHigh[a])
                    blockOwner[a] = blockOwner[b];
            }

        for (int a = 0; a < blockCount; a++)
        {
            // The band is compared across every block that shares a's owner, and every owned node
            // must have an entry in bandOf. The first mismatch is reported under a's decision and
            // the method returns, so there is at most one finding.
            int band = -1;
            for (int b = 0; b < blockCount; b++)
                if (blockOwner[b] == blockOwner[a])
                    for (int h = 0; h < ownedCount[b]; h++)
                    {
                        _meter.Charge(1);
                        int holder = bandOf[ids[owned[b * n + h]]];
                        if (band < 0)
                            band = holder;
                        else if (holder != band)
                        {
                            Bad(rule, "a cut lies inside the closed three-way block of decision " + ids[blockDecision[a]] +
                                ": its nodes lie in bands " + band + " and " + holder, ids[blockDecision[a]]);
                            return;
                        }
                    }
        }
    }

    // Breadth-first reach from start over the links, never entering skip.
    private void Reach(int start, int skip, int[] from, int[] to, int links, bool[] reached, int[] queue)
    {
        // The whole array is cleared so reused buffers carry nothing over. Start is marked even if
        // it equals skip, and a skip of -1 excludes nothing. Each node is queued once, so a queue
        // of n slots suffices.
        for (int i = 0; i < reached.Length; i++)
            reached[i] = false;
        int head = 0, tail = 0;
        reached[start] = true;
        queue[tail++] = start;
        while (head < tail)
        {
            int v = queue[head++];
            for (int e = 0; e < links; e++)
            {
                _meter.Charge(1);
                if (from[e] == v && to[e] != skip && !reached[to[e]])
                {
                    reached[to[e]] = true;
                    queue[tail++] = to[e];
                }
            }
        }
    }

    /// <summary>
    /// TopDown and BottomUp flows advance along y; every other direction advances along x.
    /// </summary>
    private bool VerticalFlow =>
        _request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;

    /// <summary>
    /// Example: in a vertical flow, the point (3, 7) has flow 7 and cross 3.
    /// </summary>
    private Dyadic FlowOf(P p) => VerticalFlow ? p.Y : p.X;

    private Dyadic CrossOf(P p) => VerticalFlow ? p.X : p.Y;

    private int BandFlowSign(string node)
    {
        // A node outside the fold's sign map follows the drawing's flow sign; a sign of -1
        // reverses it within that band.
        if (_foldSign is null || !_foldSign.TryGetValue(node, out int sign))
            return FlowSign();
        return FlowSign() * sign;
    }

    // The plan side of a place; in a band whose reading direction is reversed, the two sides along
    // the flow trade places.
    private Side? PlanPlace(string node, PlaceName place)
    {
        Side side = default;
        // The method returns null when the place has no plan side. In a reversed band only Left
        // and Right swap; other sides are returned unchanged.
        if (!PlaceMap.ToPlan(_request.Map, (PhysicalPlace)place).TryGetValue(out side))
            return null;
        if (_foldSign is not null && _foldSign.TryGetValue(node, out int sign) && sign < 0 &&
            (side is Side.Left or Side.Right))
            return side == Side.Left ? Side.Right : Side.Left;
        return side;
    }

    // A box as (cross low, cross high, flow low, flow high).
    private (Dyadic Cross1, Dyadic Cross2, Dyadic Flow1, Dyadic Flow2) CrossFlow(Box b)
    {
        // In a horizontal flow the cross axis is y, so the y extent comes first.
        if (!VerticalFlow)
            return (b.Y1, b.Y2, b.X1, b.X2);
        return (b.X1, b.X2, b.Y1, b.Y2);
    }

    private bool AlongFlow(P a, P b, out int travel)
    {
        travel = 0;
        // Example: in a vertical flow, a (3, 1) and b (3, 5) share a cross coordinate and b lies
        // further along the flow, so travel is 1.
        if (CrossOf(a) != CrossOf(b) || FlowOf(a) == FlowOf(b))
            return false;
        travel = FlowOf(b) > FlowOf(a) ? 1 : -1;
        return true;
    }

    private bool AlongCross(P a, P b, out int travel)
    {
        travel = 0;
        // This is the mirror of AlongFlow: flow coordinates must match, cross coordinates must
        // differ, and travel gives the sign of the cross step.
        if (FlowOf(a) != FlowOf(b) || CrossOf(a) == CrossOf(b))
            return false;
        travel = CrossOf(b) > CrossOf(a) ? 1 : -1;
        return true;
    }

    private static int BandIndexOf(DrawnFold fold, string node)
    {
        // The first band whose members include the node wins, compared ordinally; a node in no
        // band gives -1.
        foreach (var band in fold.Bands)
            foreach (var member in band.Nodes)
                if (string.Equals(member, node, StringComparison.Ordinal))
                    return (int)band.Index;
        return -1;
    }

    private void FourthFamilyRules(FinalDrawing drawing)
    {
        // Without a recorded departure, none of the fourth-family rules run.
        if (_departure is not { } dep)
            return;
        LicensedArrivals(drawing, dep);
        ForcedBendArrivals(drawing);
        PairChoices(drawing);
        // A FreeRuns layout stops after the first three checks, skipping same-row returns and
        // forward jogs.
        if (_layout == DeclaredLayout.FreeRuns)
            return;
        SameRowReturns(drawing, dep);
        ForwardJogs(drawing, dep);
    }
}
