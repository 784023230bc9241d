/*
 * Builds the layout pre-pass for one domain request, charging every step to a StageBudget. Run
 * sorts node and edge ids ordinally and gets the structural analysis, which is taken from the
 * request or computed. It derives a canonical topological order, the X0–X2 exit decomposition and
 * immediate postdominators over the forward graph, where return edges are left out. Each decision
 * with two or more same-lane successors then gets a walk record, and three or more also yields a
 * base block; overlapping blocks are then merged. ExtractOf caches the decomposition in the
 * request's first Kept slot and replays its step cost on later calls.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The pre-pass of `/prd/Unified-Algorithm.md` §1–§4: STRUCT, R1s' walks,
/// blocks, the ownership closure, and X0–X2.
/// </summary>
public static class Prepass
{
    /// <summary>
    /// Returns the assembled pre-pass, or null with stopped set to the phase and stop reason when
    /// the budget raises StopException anywhere below; stopped stays null on success.
    /// </summary>
    public static Prepass4 Run(DomainRequest request, StageBudget b, out string? stopped)
    {
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(b);
        stopped = null;
        try
        {
            b.Enter(StagePhase.Factory);
            var structure = AnalysisOf(request, b);
            var returns = structure.Returns;
            // Ids are sorted ordinally here so every later scan, tie-break and output list follows
            // id order, whatever order the request lists them in.
            var nodes = request.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal).ToList();
            var edges = request.Edges.OrderBy(e => e.Id, EdgeId.Ordinal).Select(e => (e.Id, e.From, e.To)).ToList();
            var returnSet = returns.Select(r => r.Edge).ToHashSet();
            var order = CanonicalOrder(nodes, edges, returnSet, b);
            var x02 = Extract(nodes, edges, structure, b);
            var postdom = Postdominators(nodes, edges, returnSet, b);

            // R1s-post.
            var lane = request.Nodes.ToDictionary(n => n.Id, n => n.Lane);
            var decisions = request.Nodes.Where(n => n.Kind == ShapeKind.Decision).Select(n => n.Id)
                .OrderBy(n => n, NodeId.Ordinal).ToList();
            var walks = new List<R1sWalks>();
            var blocksAll = new List<ThreeWayBlock>();
            foreach (var d in decisions)
            {
                b.Step();
                // Only forward edges to a target in the decision's own lane count; object.Equals
                // lets two absent lanes compare equal.
                var succ = edges.Where(e => e.Item2.Equals(d) && !returnSet.Contains(e.Item1) && object.Equals(lane[e.Item3], lane[d]))
                    .Select(e => e.Item1).ToList();
                if (succ.Count < 2) continue;
                // Maps each edge id to its target so a successor edge can be turned into the node
                // it enters.
                var toSucc = edges.ToDictionary(e => e.Item1, e => e.Item3);
                var shadowed = new List<(EdgeId, EdgeId)>();
                // A pair (other, alt) means other's target is forward-reachable from alt's target.
                // For example, with edges a→A and b→B and a path A→…→B, the pair (b, a) is
                // recorded.
                foreach (var alt in succ)
                {
                    var reached = Reach(toSucc[alt], edges, returnSet, b);
                    foreach (var other in succ)
                    {
                        if (other.Equals(alt)) continue;
                        if (reached.Contains(toSucc[other]))
                            shadowed.Add((other, alt));
                    }
                }
                walks.Add(new R1sWalks(d, [.. succ], [.. shadowed]));
                // Only decisions with three or more same-lane successors get a block, and its
                // merge is the decision's immediate postdominator, which may be null.
                if (succ.Count >= 3) blocksAll.Add(Block(d, postdom[d], nodes, edges, returnSet, lane, order, b));
            }

            var closed = Close(blocksAll, nodes, edges, returnSet, order, b);
            return new Prepass4
            {
                CanonicalOrder = [.. order], Returns = returns, X02 = x02,
                Postdominators = postdom.ToImmutableSortedDictionary(NodeId.Ordinal),
                Walks = [.. walks], Blocks = closed
            };
        }
        catch (StageBudget.StopException x) { stopped = x.Phase + " " + x.Stop; return null; }
    }

    /// <summary>
    /// Kahn's topological sort over forward edges, always taking the ordinally smallest ready node.
    /// For A→C and B→C, ready starts as {A, B}, giving the order A, B, C.
    /// </summary>
    private static List<NodeId> CanonicalOrder(
        List<NodeId> nodes, List<(EdgeId, NodeId, NodeId)> edges, HashSet<EdgeId> returns, StageBudget b)
    {
        var indegree = nodes.ToDictionary(n => n, _ => 0);
        foreach (var e in edges) { b.Step(); if (!returns.Contains(e.Item1)) indegree[e.Item3]++; }
        var ready = new SortedSet<NodeId>(nodes.Where(n => indegree[n] == 0), NodeId.Ordinal);
        var order = new List<NodeId>();
        while (ready.Count > 0)
        {
            b.Step();
            var n = ready.Min; ready.Remove(n); order.Add(n);
            foreach (var e in edges.Where(e => e.Item2.Equals(n) && !returns.Contains(e.Item1)))
            {
                b.Step();
                if (--indegree[e.Item3] == 0) ready.Add(e.Item3);
            }
        }
        // Nodes on a forward cycle never reach indegree zero; they are appended in input-list
        // order, so the result always holds every node once.
        order.AddRange(nodes.Where(n => !order.Contains(n)));
        return order;
    }

    /// <summary>Forward reachable set from <paramref name="start"/>.</summary>
    private static HashSet<NodeId> Reach(
        NodeId start, List<(EdgeId, NodeId, NodeId)> edges, HashSet<EdgeId> returns, StageBudget b)
    {
        // The start node counts as reached even when no edge returns to it.
        var reached = new HashSet<NodeId> { start };
        var queue = new Queue<NodeId>([start]);
        while (queue.Count > 0)
        {
            b.Step();
            var node = queue.Dequeue();
            foreach (var (e, from, to) in edges)
                if (from.Equals(node) && !returns.Contains(e) && reached.Add(to))
                    queue.Enqueue(to);
        }
        return reached;
    }

    /// <summary>
    /// X1: immediate postdominators over the forward graph, rooted at the nodes
    /// that no forward edge leaves.
    /// </summary>
    private static Dictionary<NodeId, NodeId?> Postdominators(
        List<NodeId> nodes, List<(EdgeId, NodeId, NodeId)> edges, HashSet<EdgeId> returns, StageBudget b)
    {
        var n = nodes.Count;
        var index = new Dictionary<NodeId, int>();
        for (var k = 0; k < n; k++) index[nodes[k]] = k;
        var forward = edges.Where(e => !returns.Contains(e.Item1)).ToList();
        // Arcs are stored reversed (target index, then source index), so dominators computed from
        // the sinks are postdominators of the forward graph.
        var arcs = forward.Select(e => (e.Item1, index[e.Item3], index[e.Item2])).ToArray();
        var out_ = new List<int>[n];
        var inc = new List<int>[n];
        for (var k = 0; k < n; k++) { out_[k] = []; inc[k] = []; }
        for (var k = 0; k < arcs.Length; k++)
        {
            b.Step();
            out_[arcs[k].Item2].Add(k);
            inc[arcs[k].Item3].Add(k);
        }
        // Roots are forward sinks: nodes that no forward edge leaves.
        var end = Enumerable.Range(0, n).Where(i => !forward.Any(e => index[e.Item2] == i)).ToArray();
        var idom = StructuralAnalyzer.Dominators(n, arcs, out_, inc, end, b, out _);
        var result = new Dictionary<NodeId, NodeId?>();
        for (var i = 0; i < n; i++)
        {
            var p = idom[i];
            // An index outside 0..n-1 marks a node with no immediate postdominator, such as a
            // root, and becomes null.
            result[nodes[i]] = p >= 0 && p < n ? nodes[p] : null;
        }
        return result;
    }

    /// <summary>A3: the base block of one node.</summary>
    private static ThreeWayBlock Block(
        NodeId d, NodeId? m, List<NodeId> nodes, List<(EdgeId, NodeId, NodeId)> edges,
        HashSet<EdgeId> returns, Dictionary<NodeId, LaneId> lane, List<NodeId> order, StageBudget b)
    {
        // The region is everything forward-reachable from d, including d itself.
        var region = Reach(d, edges, returns, b);
        var owned = new HashSet<NodeId>();
        if (m is not null)
        {
            var u = m;
            // With a merge, a node is owned only if it can still reach the merge, so branches that
            // bypass it stay outside the block.
            foreach (var v in region) { b.Step(); if (Reach(v, edges, returns, b).Contains(u)) owned.Add(v); }
            owned.Add(u);
        }
        else
        {
            // Without a merge, the block owns the whole forward region of d.
            owned.UnionWith(region);
        }
        owned.Add(d);
        var siblings = edges.Where(e => e.Item3.Equals(d) && !returns.Contains(e.Item1) && object.Equals(lane[e.Item2], lane[d])).ToList();
        // When two or more same-lane forward edges enter d, their sources are pulled into the
        // block as well.
        if (siblings.Count >= 2) foreach (var e in siblings) owned.Add(e.Item2);
        return Shape([d], m is null ? [] : [m], owned, nodes, edges, returns, order, b);
    }

    /// <summary>
    /// §3: the block's span in canonical order, the foreign nodes inside that
    /// span, and the edges that cross the block's boundary.
    /// </summary>
    private static ThreeWayBlock Shape(
        List<NodeId> decisions, List<NodeId> merges, HashSet<NodeId> owned,
        List<NodeId> nodes, List<(EdgeId, NodeId, NodeId)> edges, HashSet<EdgeId> returns,
        List<NodeId> order, StageBudget b)
    {
        var at = new Dictionary<NodeId, int>();
        for (var k = 0; k < order.Count; k++) at[order[k]] = k;
        // Owned is never empty here because it holds at least one decision; low and high are the
        // first and last owned positions in canonical order.
        int low = owned.Min(v => at[v]), high = owned.Max(v => at[v]);
        // The spine lists the foreign nodes that fall inside the owned span; for owned positions
        // {2, 5}, it holds the unowned nodes at 3 and 4.
        var spine = order.Skip(low).Take(high - low + 1).Where(v => !owned.Contains(v)).ToList();
        var alt = new List<(EdgeId, bool, bool)>();
        foreach (var (id, from, to) in edges)
        {
            b.Step();
            var fo = owned.Contains(from); var ti = owned.Contains(to);
            // Edges with both ends inside, or both outside, are skipped; each kept edge is flagged
            // as leaving the block (source owned) and as a return edge or not.
            if (fo == ti) continue;
            alt.Add((id, fo, returns.Contains(id)));
        }
        return new ThreeWayBlock([.. decisions.OrderBy(x => x, NodeId.Ordinal)], [.. merges.OrderBy(x => x, NodeId.Ordinal)],
            [.. owned.OrderBy(v => at[v], IntOrder)], low, high, [.. spine], [.. alt]);
    }

    /// <summary>A4: merge blocks that overlap until none do.</summary>
    private static System.Collections.Immutable.ImmutableArray<ThreeWayBlock> Close(
        List<ThreeWayBlock> blocks, List<NodeId> nodes, List<(EdgeId, NodeId, NodeId)> edges,
        HashSet<EdgeId> returns, List<NodeId> order, StageBudget b)
    {
        // Sorting by Low, then High, makes a single sweep enough: a block can only overlap the
        // last merged block.
        var work = blocks.OrderBy(x => x.Low, IntOrder).ThenBy(x => x.High, IntOrder).ToList();
        var done = new List<ThreeWayBlock>();
        foreach (var x in work)
        {
            b.Step();
            // Overlap means the next block starts at or before the last block's high end. The
            // union is re-shaped, so its High can grow and absorb later blocks too.
            if (done.Count > 0 && x.Low <= done[^1].High)
            {
                // Re-shape the union of the two overlapping blocks.
                var prev = done[^1];
                var owned = prev.Owned.Concat(x.Owned).ToHashSet();
                // Merges are deduplicated; decisions are concatenated as they stand.
                done[^1] = Shape([.. prev.Decisions, .. x.Decisions], [.. prev.Merges.Concat(x.Merges).Distinct()],
                    owned, nodes, edges, returns, order, b);
            }
            else done.Add(x);
        }
        return [.. done];
    }

    // The request's precomputed analysis, or one built from its node and edge ids under b.
    private static StructuralAnalysis AnalysisOf(DomainRequest request, StageBudget b) =>
        request.Analysis ?? StructuralAnalyzer.Analyze(
            request.Nodes.Select(n => n.Id).ToList(),
            request.Edges.Select(e => (e.Id, e.From, e.To)).ToList(), b);

    /// <summary>
    /// Returns the decomposition for the request, reusing the copy cached in Kept[0] when present.
    /// </summary>
    internal static X02Result ExtractOf(DomainRequest request, StageBudget b)
    {
        if (request.Kept[0] is System.Tuple<X02Result, long> kept)
        {
            // A cached result still charges its recorded step count, so the budget ends as if the
            // work had been done again.
            for (long i = 0; i < kept.Item2; i++) b.Step();
            return kept.Item1;
        }
        var nodes = request.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal).ToList();
        var edges = request.Edges.OrderBy(e => e.Id, EdgeId.Ordinal).Select(e => (e.Id, e.From, e.To)).ToList();
        var before = b.Spent;
        var result = Extract(nodes, edges, AnalysisOf(request, b), b);
        // Stores the result with the steps it cost, measured as the change in b.Spent.
        request.Kept[0] = System.Tuple.Create(result, b.Spent - before);
        return result;
    }

    /// <summary>
    /// X0–X2 (§2): per surviving exit, the nodes that reach it, the weakly
    /// connected components of the rest, and where each component is entered,
    /// left and returned into.
    /// </summary>
    public static X02Result Extract(
        List<NodeId> nodes, List<(EdgeId, NodeId, NodeId)> edges, StructuralAnalysis analysis, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(nodes); ArgumentNullException.ThrowIfNull(edges);
        ArgumentNullException.ThrowIfNull(analysis);
        var notes = new List<string>();
        // An entryless anchor yields only the NoSource note and no decompositions.
        if (analysis.Rule == EntryRule.EntrylessAnchor) return new X02Result(["NoSource"], ImmutableArray<X02Decomposition>.Empty);

        var returns = analysis.Returns.Select(r => r.Edge).ToHashSet();
        var forward = edges.Where(e => !returns.Contains(e.Item1)).ToList();
        if (nodes.Where(v => !forward.Any(e => e.Item3.Equals(v))).ToList().Count > 1) notes.Add("SeveralSources");
        // Weak connectivity here uses all edges, return edges included.
        if (WeakComponents(nodes, edges, b).Count > 1) notes.Add("Disconnected");

        // Longest path into each node over the acyclic forward graph — the
        // canonical order's layer, used only to break tied survivors.
        var canonical = CanonicalOrder(nodes, edges, returns, b);
        var longest = nodes.ToDictionary(v => v, _ => 1);
        foreach (var v in canonical)
            foreach (var e in forward.Where(e => e.Item2.Equals(v)))
            {
                b.Step();
                longest[e.Item3] = Math.Max(longest[e.Item3], longest[v] + 1);
            }

        var latches = analysis.Returns.Select(r => r.Source).ToHashSet();
        // Candidate exits are forward sinks.
        var candidates = nodes.Where(v => !forward.Any(e => e.Item2.Equals(v))).ToList();
        (int, int, int) Key(NodeId z) => (latches.Contains(z) ? 0 : 1, longest[z],
            forward.Where(e => e.Item3.Equals(z)).Select(e => e.Item2).Distinct().Count());
        // Key is compared as a tuple: non-latch sinks (1) beat return-edge sources (0), then
        // longer paths win, then more distinct forward predecessors. For example (1, 2, 1) beats
        // (0, 4, 2). This needs at least one forward sink, because Max over an empty sequence of
        // tuples throws.
        var best = candidates.Select(Key).Max()!;
        var survivors = candidates.Where(z => Key(z) == best).OrderBy(z => z, NodeId.Ordinal).ToList();
        if (survivors.Count > 1) notes.Add("TiedSurvivor(" + survivors.Count + ")");

        var decompositions = new List<X02Decomposition>();
        bool zeroBoundary = false, outbound = false;
        foreach (var z in survivors)
        {
            b.Step();
            var reachesZ = new HashSet<NodeId> { z };
            var queue = new Queue<NodeId>([z]);
            // Walks forward edges backwards from z to collect every node that reaches it.
            while (queue.Count > 0) { b.Step(); var v = queue.Dequeue(); foreach (var e in forward) if (e.Item3.Equals(v) && reachesZ.Add(e.Item2)) queue.Enqueue(e.Item2); }
            var extracted = nodes.Where(v => !reachesZ.Contains(v)).ToList();
            // The remaining nodes are split into weak components using any edge between two of
            // them, return edges included.
            var components = WeakComponents(extracted, edges.Where(e => extracted.Contains(e.Item2) && extracted.Contains(e.Item3)).ToList(), b);
            var attachments = new List<X02Attachment>();
            foreach (var member in components)
            {
                b.Step();
                var set = member.ToHashSet();
                var internalEdges = forward.Where(e => set.Contains(e.Item2) && set.Contains(e.Item3)).Select(e => e.Item1).ToList();
                // Boundary edges are forward edges that enter the component from a node that
                // reaches z.
                var boundary = forward.Where(e => !set.Contains(e.Item2) && reachesZ.Contains(e.Item2) && set.Contains(e.Item3)).Select(e => e.Item1).ToList();
                var xout = forward.Where(e => set.Contains(e.Item2) && reachesZ.Contains(e.Item3)).Select(e => e.Item1).ToList();
                // A return edge belongs to the component if either its source or its header lies
                // in it.
                var rets = analysis.Returns.Where(r => set.Contains(r.Source) || set.Contains(r.Header)).Select(r => r.Edge).ToList();
                if (boundary.Count == 0) zeroBoundary = true;
                if (xout.Count > 0) outbound = true;
                attachments.Add(new X02Attachment([.. member.OrderBy(v => v, NodeId.Ordinal)], [.. internalEdges],
                    [.. boundary], [.. rets], [.. xout]));
            }
            var owner = new List<(EdgeId, int)>();
            foreach (var r in analysis.Returns)
            {
                b.Step();
                // A return edge is owned by the component holding its source. If the source
                // reaches z, the component holding its header is used instead; otherwise the owner
                // is -1.
                var h = attachments.FindIndex(a => a.Nodes.Contains(r.Source));
                if (h < 0 && reachesZ.Contains(r.Source)) h = attachments.FindIndex(a => a.Nodes.Contains(r.Header));
                owner.Add((r.Edge, h));
            }
            var reachable = nodes.Where(reachesZ.Contains).ToList();
            var coveredNodes = reachable.Count + attachments.Sum(a => a.Nodes.Length);
            var coveredEdges = forward.Where(e => reachesZ.Contains(e.Item2) && reachesZ.Contains(e.Item3)).Select(e => e.Item1)
                .Concat(attachments.SelectMany(a => a.Internal.Concat(a.Boundary).Concat(a.Outbound))).Concat(analysis.Returns.Select(r => r.Edge)).ToList();
            // Partitioned requires every edge id to be counted exactly once across reaching-part
            // edges, component internal, boundary and outbound edges, and return edges. A forward
            // edge between two different components is in none of these, so the count falls short.
            bool partitioned = coveredNodes == nodes.Count && coveredEdges.Count == edges.Count && coveredEdges.Distinct().Count() == edges.Count
                && owner.All(o => o.Item2 >= -1);
            decompositions.Add(new X02Decomposition(z, [.. reachable], [.. attachments],
                [.. owner], partitioned));
        }
        if (zeroBoundary) notes.Add("ZeroBoundaryComponent");
        if (outbound) notes.Add("OutboundEdge");
        // Decomposed is reported only when no other note was raised.
        if (notes.Count == 0) notes.Add("Decomposed");
        return new X02Result([.. notes], [.. decompositions]);
    }

    /// <summary>Undirected weak components of (nodes, edges).</summary>
    private static List<List<NodeId>> WeakComponents(
        List<NodeId> nodes, List<(EdgeId, NodeId, NodeId)> edges, StageBudget b)
    {
        var parent = nodes.ToDictionary(v => v, v => v);
        // Find halves the path as it climbs, charging one budget step for each hop.
        NodeId Find(NodeId v) { while (!parent[v].Equals(v)) { b.Step(); parent[v] = parent[parent[v]]; v = parent[v]; } return v; }
        foreach (var e in edges)
        {
            b.Step();
            // Edges with an endpoint outside the given nodes are ignored.
            if (!parent.ContainsKey(e.Item2) || !parent.ContainsKey(e.Item3)) continue;
            var (x, y) = (Find(e.Item2), Find(e.Item3));
            if (!x.Equals(y))
            {
                // The ordinally smaller root becomes the parent, so every root is the smallest id
                // in its component.
                if (NodeId.Ordinal.Compare(x, y) < 0) parent[y] = x; else parent[x] = y;
            }
        }
        // Members are sorted within each component, and components are ordered by their first
        // member.
        return nodes.GroupBy(Find).Select(g => g.OrderBy(v => v, NodeId.Ordinal).ToList())
            .OrderBy(g => g[0], NodeId.Ordinal).ToList();
    }

    /// <summary>
    /// Plain ascending order on int, used for canonical positions and block bounds.
    /// </summary>
    private static readonly Comparer<int> IntOrder = Comparer<int>.Create((p, q) => p.CompareTo(q));
}
