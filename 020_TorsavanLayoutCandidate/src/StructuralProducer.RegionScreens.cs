/*
 * Builds, under a StageBudget, the per-node and per-slot tables that describe how region positions
 * meet node sides, plus small lane and tail queries over the same request. RegionReturnSides and
 * RegionReturnPairs both start from RegionPositions and a node index built in request order, then
 * give each position slot the list of encoded node places it touches. RegionSplitTables adds seat
 * pairs on top of RegionPositions, then calls RegionReturnSides on the same budget and seals that
 * result against its role layout. Every loop charges b.Step(), and each public entry turns a
 * StageBudget.StopException into null. Edges named by request.Analysis returns are set aside when
 * forward edges are counted or walked.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>Bounded production of <see cref="RegionSideScreen"/>.</summary>
public static partial class StructuralProducer
{
    /// <summary>
    /// Counts how natural returns and decision fan-outs pull on each node, and encodes which node
    /// sides each position slot commits. Entries in pull, repel, singleRegion and ties follow each
    /// node's place in request.Nodes.
    /// </summary>
    public static RegionSideScreen? RegionReturnSides(DomainRequest request, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(b);
        try
        {
            var order = RegionPositions(request, b, out _, out var roles, true);
            var index = new Dictionary<NodeId, int>();
            // Nodes get dense indexes 0..count-1 in request order, and every per-node array below
            // uses this numbering.
            foreach (var n in request.Nodes) { b.Step(); index[n.Id] = index.Count; }
            var count = index.Count;
            var pull = new int[count];
            var repel = new int[count];
            var ties = new int[count];
            var singleRegion = new int[count];
            var returns = new HashSet<EdgeId>();
            // A return whose source differs from its header adds one pull to the source and one
            // repel to the header; a self-loop return counts for neither but is still kept out of
            // the fan-outs below.
            foreach (var r in request.Analysis?.Returns ?? ImmutableArray<NaturalReturn>.Empty)
            { b.Step(); returns.Add(r.Edge); if (!r.Source.Equals(r.Header)) { pull[index[r.Source]]++; repel[index[r.Header]]++; } }
            // Branch positions name the forward edges that carry side flags themselves.
            var branches = new HashSet<EdgeId>();
            foreach (var p in order) { b.Step(); if (p.Kind == RegionPositionKind.Branch && p.Edge is { } e3) branches.Add(e3); }
            foreach (var n in request.Nodes)
            {
                b.Step();
                // A decision's fan counts its outgoing non-return edges. Each target reached by a
                // non-branch edge gains a tie, and a fan of k ≥ 2 adds k-1 to both the decision's
                // singleRegion and its own ties; e.g. three forward outs, one a branch edge, give
                // the two other targets one tie each and the decision 2 and 2.
                if (n.Kind == ShapeKind.Decision)
                {
                    var fan = 0;
                    foreach (var e in request.Edges)
                    { b.Step(); if (e.From.Equals(n.Id) && !returns.Contains(e.Id)) { fan++; if (!branches.Contains(e.Id)) ties[index[e.To]]++; } }
                    if (fan >= 2) { singleRegion[index[n.Id]] += fan - 1; ties[index[n.Id]] += fan - 1; }
                }
            }
            var positions = new int[order.Count][][];
            for (var p = 0; p < order.Count; p++)
            {
                b.Step();
                var pos = order[p];
                var member = new int[pos.Domain][];
                positions[p] = member;
                // through stays -1 unless the position is a Branch or Merge that names an edge;
                // then it is the index of that edge's source, and otherwise every slot stays
                // empty.
                var through = -1;
                if (pos.Kind is RegionPositionKind.Branch or RegionPositionKind.Merge && pos.Edge is { } e)
                { b.Step(); through = index[request.Edge(e).From]; }
                var node = index[pos.Node];
                for (var d = 0; d < pos.Domain; d++)
                {
                    b.Step();
                    // Members encode a node side as index << 1 | bit. For node 3 and through 5, a
                    // Branch gives [6] on slot 0 and [11, 7] on later slots; a Merge gives nothing
                    // on slot 0, [11, 6] on slots 1 and 2, and [11, 7] from slot 3 on.
                    member[d] = through < 0 ? [] : pos.Kind == RegionPositionKind.Branch
                        ? d == 0 ? [node << 1] : [through << 1 | 1, node << 1 | 1]
                        : d == 0 ? [] : d >= 3 ? [through << 1 | 1, node << 1 | 1] : [through << 1 | 1, node << 1];
                }
            }
            // The screen flag is set once any node's four counts satisfy RegionSideScreen.Short.
            var screen = false;
            for (var i = 0; i < count; i++)
            { b.Step(); screen |= RegionSideScreen.Short(pull[i], repel[i], singleRegion[i], ties[i]); }
            return new RegionSideScreen(pull, repel, singleRegion, ties, positions, screen);
        }
        catch (StageBudget.StopException)
        {
            return null;
        }
    }

    /// <summary>
    /// Bounded production of <see cref="RegionSplitTable"/>: the seat table plus the return-side
    /// term sealed against it, so a meet over the result covers both.  <c>null</c> on budget stop.
    /// </summary>
    public static RegionSplitTable? RegionSplitTables(DomainRequest request, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(b);
        try
        {
            var order = RegionPositions(request, b, out _, out var roles, true);
            // Role positions sit at the end of order, so roleCount is the index where they begin
            // and roles is how many there are; the place array below depends on this layout.
            var roleCount = order.Count - roles;
            // "Behind X, opposite the placed Y": the pairs a producer may declare, named by position.
            var pairs = new List<(int A, int B, NodeId Backward, PairFace Face, bool RoleTouched)>();
            for (var i = 0; i < order.Count; i++)
            {
                b.Step();
                var p = order[i];
                // Each Role contributes role-touched pairs on slots 4 and 5, one for each of
                // Upstream and Downstream, all behind the role's own node.
                if (p.Kind == RegionPositionKind.Role)
                {
                    for (var d = 4; d < 6; d++)
                    { b.Step(); pairs.Add((i, d, p.Node, PairFace.Upstream, true)); pairs.Add((i, d, p.Node, PairFace.Downstream, true)); }
                    continue;
                }
                // With no lanes and at least four slots, a merge adds one pair, on its last slot,
                // facing Above on its own node; otherwise it adds none.
                if (p.Kind == RegionPositionKind.Merge)
                {
                    // Without lanes, the merge's last slot keeps its node above.
                    if (request.Lanes.Length == 0 && p.Domain > 1 && p.Domain - 1 >= 3)
                        pairs.Add((i, p.Domain - 1, p.Node, PairFace.Above, false));
                    continue;
                }
                NodeId? backward = null;
                // backward is the source of the position's edge; a position with no matching edge
                // adds no pairs.
                foreach (var e in request.Edges) { b.Step(); if (e.Id.Equals(p.Edge)) backward = e.From; }
                if (backward is null) continue;
                var pred = backward;
                // Each slot from 1 adds two pairs: the predecessor on Downstream for slots 1 and 3
                // and Upstream otherwise, and the position's node on the opposite face when it is
                // a Branch or the slot is 3 or more, else on Above. E.g. Chain slot 2 gives (pred,
                // Upstream) and (node, Above); Branch slot 2 gives (pred, Upstream) and (node,
                // Downstream).
                for (var d = 1; d < p.Domain; d++)
                {
                    b.Step();
                    var side = d is 1 or 3 ? PairFace.Downstream : PairFace.Upstream;
                    var touched = p.Kind == RegionPositionKind.Branch || d >= 3;
                    pairs.Add((i, d, pred, side, false));
                    pairs.Add((i, d, p.Node, touched ? (side == PairFace.Upstream ? PairFace.Downstream : PairFace.Upstream) : PairFace.Above, false));
                }
            }
            // Seams join pairs from different positions that name the same node on the same face,
            // where at least one comes from a Role; the lower position is listed first. E.g. a
            // Chain at 2 behind role node X gives (2, 1, X, Downstream), meeting the Role at 7 as
            // seams (2, 1, 7, 4) and (2, 1, 7, 5). Every pair is checked against each later pair.
            var seams = ImmutableArray.CreateBuilder<(int A, int B, int T, int F)>();
            for (var a = 0; a < pairs.Count; a++) for (var e2 = a + 1; e2 < pairs.Count; e2++)
            {
                b.Step();
                var p = pairs[a];
                var q = pairs[e2];
                if (!(p.RoleTouched || q.RoleTouched)) continue;
                if (p.A == q.A || !p.Backward.Equals(q.Backward) ||
                    p.Face != q.Face) continue;
                seams.Add(p.A < q.A ? (p.A, p.B, q.A, q.B) : (q.A, q.B, p.A, p.B));
            }
            // The side screen runs on the same budget and repeats RegionPositions; it catches its
            // own stop and returns null, which is passed on here as null.
            var sides = RegionReturnSides(request, b);
            if (sides is null) return null;
            var index = new Dictionary<NodeId, int>();
            foreach (var n in request.Nodes) { b.Step(); index[n.Id] = index.Count; }
            // place maps each role, in order, to its node's index in request.Nodes for sealing the
            // side screen against the split.
            var place = new int[roles];
            for (var p = 0; p < roles; p++) { b.Step(); place[p] = index[order[roleCount + p].Node]; }
            return new RegionSplitTable(roleCount, roles, seams.ToImmutable(), sides.WithSplit(roleCount, place, b));
        }
        catch (StageBudget.StopException)
        {
            return null;
        }
    }

    /// <summary>
    /// The base relocation count, plus the around-the-lane relocations when <paramref name="around"/>
    /// is set and the base count is positive.
    /// </summary>
    public static long ReturnAlternatives(DomainRequest request, string profile, bool around)
    {
        // With around unset, or a base count of zero or less, the base count is returned
        // unchanged; e.g. base 0 stays 0 even with around set, while base 4 with Run.AroundCount
        // returning 3 gives 7.
        var baseAlternatives = ReturnAlternatives(request, profile);
        if (!around || baseAlternatives <= 0) return baseAlternatives;
        return baseAlternatives + Run.AroundCount(request);
    }

    /// <summary>
    /// Bounded production of <see cref="RegionPairScreen"/>: which carrier neighbour pairs two
    /// regions rank on, its roles' and its statement headers' incidences.  <paramref name="roles"/>
    /// names whether the order's roles are carried at all.
    /// </summary>
    public static RegionPairScreen? RegionReturnPairs(DomainRequest request, StageBudget b, bool roles = true)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(b);
        try
        {
            var order = RegionPositions(request, b, out _, out var roleCount, true);
            // Roles occupy the last roleCount positions, so dropping them leaves the other
            // positions in their order.
            if (!roles) order.RemoveRange(order.Count - roleCount, roleCount);
            var index = new Dictionary<NodeId, int>();
            foreach (var n in request.Nodes) { b.Step(); index[n.Id] = index.Count; }
            var returns = new HashSet<EdgeId>();
            var touched = new List<int>();
            foreach (var r in request.Analysis?.Returns ?? ImmutableArray<NaturalReturn>.Empty)
            { b.Step(); returns.Add(r.Edge); if (!r.Source.Equals(r.Header)) { touched.Add(index[r.Source]); touched.Add(index[r.Header]); } }
            var outs = new Dictionary<NodeId, List<EdgeSpec>>();
            foreach (var n in request.Nodes) { b.Step(); outs[n.Id] = []; }
            // outs lists only forward edges per node, so ForwardReaches and the decision checks
            // below never follow a return.
            foreach (var e in request.Edges) { b.Step(); if (!returns.Contains(e.Id)) outs[e.From].Add(e); }
            var through = new HashSet<EdgeId>();
            foreach (var p in order) { b.Step(); if (p.Kind == RegionPositionKind.Branch && p.Edge is { } eid2) through.Add(eid2); }

            // Two decision shapes anchor a node above: a single forward line that is not a branch
            // and stays in its lane, and two in-lane branches where one reaches the other.
            var anchored = new bool[index.Count * 3];
            foreach (var n in request.Nodes)
            {
                b.Step();
                if (n.Kind != ShapeKind.Decision) continue;
                var outbound = outs[n.Id];
                // A one-way decision anchors its target's Above face only when that edge is not a
                // branch edge and both ends share a lane.
                if (outbound.Count == 1)
                {
                    if (through.Contains(outbound[0].Id)) continue;
                    if (RegionInLane(request, n.Id, outbound[0].To, b)) anchored[PairPlace(index[outbound[0].To], PairFace.Above)] = true;
                }
                else if (outbound.Count == 2 && RegionBranchesInLane(request, n.Id, returns, b))
                {
                    // With exactly two forward outs all in the decision's lane, the target
                    // reachable from the other is anchored; if a and c are one node, a is anchored
                    // at once, and if neither reaches the other nothing is.
                    var a = outbound[0].To; var c = outbound[1].To;
                    if (ForwardReaches(outs, c, a, b)) anchored[PairPlace(index[a], PairFace.Above)] = true;
                    else if (ForwardReaches(outs, a, c, b)) anchored[PairPlace(index[c], PairFace.Above)] = true;
                }
            }

            var positions = new int[order.Count][][];
            for (var i = 0; i < order.Count; i++)
            {
                b.Step();
                var p = order[i];
                var node = index[p.Node];
                var back = -1;
                if (p.Kind is RegionPositionKind.Branch or RegionPositionKind.Merge or RegionPositionKind.Chain && p.Edge is { } eid)
                { b.Step(); back = index[request.Edge(eid).From]; }
                // Role positions always get six slots whatever their Domain; other kinds use
                // Domain.
                var slots = p.Kind == RegionPositionKind.Role ? 6 : p.Domain;
                var member = new int[slots][];
                for (var d = 0; d < slots; d++)
                {
                    b.Step();
                    // Each slot lists PairPlace codes. With node 4 and back 2, a Branch gives [8,
                    // 13] on slot 1 and [7, 14] on slot 2; a Chain gives [8, 13] on slot 3 and
                    // puts the node on Above, 12, on slots 1 and 2.
                    member[d] = p.Kind switch
                    {
                        RegionPositionKind.Role =>
                            d >= 4 ? [PairPlace(node, PairFace.Upstream), PairPlace(node, PairFace.Downstream)] : [],
                        // Without lanes, the merge joins the pair graph once, on its last slot.
                        RegionPositionKind.Merge => request.Lanes.Length == 0 && d == p.Domain - 1 && d >= 3 ? [PairPlace(node, PairFace.Above)] : [],
                        RegionPositionKind.Branch => back < 0 ? [] : d == 0
                            ? [PairPlace(node, PairFace.Above)]
                            : [PairPlace(back, d == 1 ? PairFace.Downstream : PairFace.Upstream), PairPlace(node, d == 1 ? PairFace.Upstream : PairFace.Downstream)],
                        RegionPositionKind.Chain => back < 0 || d <= 0 ? [] :
                            [PairPlace(back, d is 1 or 3 ? PairFace.Downstream : PairFace.Upstream), PairPlace(node, d <= 2 ? PairFace.Above : d == 3 ? PairFace.Upstream : PairFace.Downstream)],
                        _ => [],
                    };
                }
                positions[i] = member;
            }
            var screen = new RegionPairScreen(anchored, positions, [.. touched]);
            // Seal is given the same budget, so its work counts toward the same limit.
            return screen.Seal(b);
        }
        catch (StageBudget.StopException)
        {
            return null;
        }
    }

    /// <summary>
    /// Packs a node index and face into one entry of a node*3 array: Above and any other face take
    /// 0, Upstream 1, Downstream 2; e.g. node 4 Downstream is 14.
    /// </summary>
    internal static int PairPlace(int node, PairFace side) => node * 3 + side switch
    {
        PairFace.Downstream => 2,
        PairFace.Upstream => 1,
        _ => 0,
    };

    /// <summary>Whether <paramref name="to"/> is reachable from <paramref name="from"/> by forward
    /// edges alone — the through-flow continuation a branch pair must stay behind.</summary>
    private static bool ForwardReaches(Dictionary<NodeId, List<EdgeSpec>> outs, NodeId from, NodeId to, StageBudget b)
    {
        // Breadth-first search; a node is marked seen when first enqueued, so each is expanded at
        // most once, and from equal to to gives true immediately.
        var seen = new HashSet<NodeId> { from };
        var frontier = new Queue<NodeId>();
        frontier.Enqueue(from);
        while (frontier.Count > 0)
        {
            b.Step();
            var at = frontier.Dequeue();
            if (at.Equals(to)) return true;
            foreach (var e in outs[at]) { b.Step(); if (seen.Add(e.To)) frontier.Enqueue(e.To); }
        }
        return false;
    }

    /// <summary>Whether a flow's two ends lie in one lane; without lanes every flow does.</summary>
    private static bool RegionInLane(DomainRequest request, NodeId u, NodeId v, StageBudget b)
    {
        if (request.Lanes.Length == 0) return true;
        b.Step();
        // Lanes are compared with the static object.Equals, so two nodes whose lanes are both null
        // count as sharing one.
        return Equals(request.Node(u).Lane, request.Node(v).Lane);
    }

    private static bool RegionBranchesInLane(DomainRequest request, NodeId d, HashSet<EdgeId> returns, StageBudget b)
    {
        // True only when every non-return edge out of d stays in d's lane; with no lanes every
        // decision qualifies.
        if (request.Lanes.Length == 0) return true;
        foreach (var e in request.Edges)
        { b.Step(); if (e.From.Equals(d) && !returns.Contains(e.Id) && !RegionInLane(request, d, e.To, b)) return false; }
        return true;
    }

    /// <summary>
    /// How many around-the-lane relocation candidates the request has: non-return edges whose
    /// endpoints lie in different lanes.  <c>null</c> on budget stop.
    /// </summary>
    public static int? AroundCandidateCount(DomainRequest req, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(req);
        ArgumentNullException.ThrowIfNull(b);
        // null marks a budget stop, distinct from a count of zero.
        try { return AroundCandidates(req, b).Length; }
        catch (StageBudget.StopException) { return null; }
    }

    internal static ImmutableArray<EdgeId> AroundCandidates(DomainRequest req, StageBudget b)
    {
        // Without lanes no edge can cross lanes, so the result is empty.
        if (req.Lanes.IsEmpty) return [];
        var returns = InputSized.Set<EdgeId>(b, req.Analysis?.Returns.Length ?? 0, "around.returns");
        foreach (var r in req.Analysis?.Returns ?? ImmutableArray<NaturalReturn>.Empty) { b.Step(); returns.Add(r.Edge); }
        var list = InputSized.List<EdgeId>(b, req.Edges.Length, "around.candidates");
        foreach (var e in req.Edges)
        {
            b.Step();
            if (returns.Contains(e.Id)) continue;
            // Lanes are compared by LaneIndex here rather than by the Lane values themselves.
            if (req.LaneIndex(req.Node(e.From).Lane) == req.LaneIndex(req.Node(e.To).Lane)) continue;
            list.Add(e.Id);
        }
        // Sorting by EdgeId.Ordinal makes the result independent of edge order in the request.
        list.Sort(EdgeId.Ordinal);
        return [.. list];
    }

    /// <summary>
    /// The single-lane forward chain that ends at the request's deepest sink, or null on budget stop.
    /// </summary>
    public static ImmutableArray<NodeId>? Tail(DomainRequest req, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(req);
        ArgumentNullException.ThrowIfNull(b);
        // A budget stop gives null rather than an empty chain, so callers can tell the two apart.
        try { return TailOf(req, b); }
        catch (StageBudget.StopException) { return null; }
    }

    /// <summary>
    /// Picks the deepest sink and walks back through single-link predecessors in its lane; returns
    /// an empty array when no sink qualifies or the chain has fewer than two nodes.
    /// </summary>
    internal static ImmutableArray<NodeId> TailOf(DomainRequest req, StageBudget b)
    {
        var returns = InputSized.Set<EdgeId>(b, req.Analysis?.Returns.Length ?? 0, "tail.returns");
        foreach (var r in req.Analysis?.Returns ?? ImmutableArray<NaturalReturn>.Empty) { b.Step(); returns.Add(r.Edge); }
        var into = InputSized.Map<NodeId, int>(b, req.Nodes.Length, "tail.counts");
        var outOf = InputSized.Map<NodeId, int>(b, req.Nodes.Length, "tail.counts");
        var touched = InputSized.Set<NodeId>(b, req.Nodes.Length, "tail.touched");
        var single = InputSized.Map<NodeId, NodeId>(b, req.Nodes.Length, "tail.into");
        foreach (var e in req.Edges)
        {
            b.Step();
            // Both ends of a return edge are marked touched, which bars them from the tail, and
            // the edge is left out of the counts.
            if (returns.Contains(e.Id)) { touched.Add(e.From); touched.Add(e.To); continue; }
            outOf[e.From] = outOf.GetValueOrDefault(e.From) + 1;
            into[e.To] = into.GetValueOrDefault(e.To) + 1;
            // single keeps the last forward source seen for each target, which is its only source
            // exactly when into is 1, the one case the walk below reads it.
            single[e.To] = e.From;
        }
        // Forward depth of every node along non-return edges.
        var forward = InputSized.Map<NodeId, int>(b, req.Nodes.Length, "tail.depth");
        {
            // Relaxes depths until a full pass changes nothing, giving each node its longest
            // forward path from a depth-0 start; e.g. A→B, B→C and A→C give C depth 2. A forward
            // cycle would keep raising depths until the budget stops the work.
            var changed = true;
            while (changed)
            {
                changed = false;
                foreach (var e in req.Edges)
                {
                    b.Step();
                    if (returns.Contains(e.Id)) continue;
                    var candidate = forward.GetValueOrDefault(e.From) + 1;
                    if (candidate > forward.GetValueOrDefault(e.To)) { forward[e.To] = candidate; changed = true; }
                }
            }
        }
        // head is the untouched node without forward out-edges and with the greatest depth; on
        // equal depth the smallest id under NodeId.Ordinal wins, since a candidate comparing equal
        // or greater is skipped.
        NodeId? head = null;
        foreach (var n in req.Nodes)
        {
            b.Step();
            if (outOf.GetValueOrDefault(n.Id) != 0 || touched.Contains(n.Id)) continue;
            if (head is not null
                && (forward.GetValueOrDefault(n.Id) < forward.GetValueOrDefault(head)
                    || (forward.GetValueOrDefault(n.Id) == forward.GetValueOrDefault(head)
                        && ((IComparer<NodeId>)NodeId.Ordinal).Compare(n.Id, head) >= 0))) continue;
            head = n.Id;
        }
        if (head is null) return [];
        var chain = InputSized.List<NodeId>(b, req.Nodes.Length, "tail.chain");
        chain.Add(head);
        var lane = req.LaneIndex(req.Node(head).Lane);
        // The walk stops at a node with other than one forward predecessor, or at a predecessor
        // that has another forward out-edge, touches a return or sits in another lane. E.g. A→B→C
        // in one lane with C deepest collects C, B, A, and the reversed chain is [A, B, C].
        for (var at = head; into.GetValueOrDefault(at) == 1; at = single[at])
        {
            b.Step();
            var prev = single[at];
            if (outOf.GetValueOrDefault(prev) != 1 || touched.Contains(prev) || req.LaneIndex(req.Node(prev).Lane) != lane) break;
            chain.Add(prev);
        }
        if (chain.Count < 2) return [];
        chain.Reverse();
        return [.. chain];
    }
}
