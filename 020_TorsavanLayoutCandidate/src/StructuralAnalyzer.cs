using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Structural work over a node/edge depiction, per stage-01-structural-analysis.md: entry anchors behind a
/// synthetic root, the strongly connected components, immediate dominators, natural-return removal, a
/// feedback-edge set for what is left cyclic, and the series-parallel reduction with its residue. It inserts
/// nothing, validates nothing, and stops at a bound rather than returning a partial answer: every cost
/// counter it can exceed is a <see cref="StageBudget"/> step.
/// </summary>
public static class StructuralAnalyzer
{
    public static StructuralAnalysis Analyze(
        IReadOnlyList<NodeId> nodeIds, IReadOnlyList<(EdgeId Id, NodeId Source, NodeId Target)> edgeList, StageBudget b)
        => Analyze(nodeIds, edgeList, b, null);

    /// <param name="upstream">
    /// The rank of each real node by its id value (§3.3): only consulted to choose the representative of a
    /// source strongly connected component when the anchors come from the components - nothing else in the
    /// analysis reads it.
    /// </param>
    public static StructuralAnalysis Analyze(
        IReadOnlyList<NodeId> nodeIds, IReadOnlyList<(EdgeId Id, NodeId Source, NodeId Target)> edgeList, StageBudget b,
        Func<IReadOnlyDictionary<string, int>>? upstream)
    {
        // Nodes and edges are sorted by ordinal id first, so every index and every traversal order
        // depends only on ids, not on the caller's input order.
        var ids = nodeIds.OrderBy(n => n, NodeId.Ordinal).ToArray();
        int n = ids.Length;
        var index = new Dictionary<NodeId, int>(n);
        for (int i = 0; i < n; i++)
        {
            b.Step();
            index[ids[i]] = i;
        }
        var edges = edgeList.OrderBy(e => e.Id, EdgeId.Ordinal)
            .Select(e => (e.Id, index[e.Source], index[e.Target])).ToArray();
        int m = edges.Length;
        var outs = new List<int>[n];
        var ins = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            outs[i] = new List<int>();
            ins[i] = new List<int>();
        }
        for (int k = 0; k < m; k++)
        {
            b.Step();
            outs[edges[k].Item2].Add(k);
            ins[edges[k].Item3].Add(k);
        }
        var comp = Components(n, edges, outs, b); // §2.1
        // This takes the largest component number plus one. With zero nodes there are no
        // components.
        int compCount = n == 0 ? 0 : comp.Max() + 1;

        var entryless = Enumerable.Range(0, n).Where(i => ins[i].Count == 0).ToArray();
        int[] anchors;
        EntryRule rule;
        if (entryless.Length == 1) { rule = EntryRule.UniqueSource; anchors = entryless; }
        else if (entryless.Length > 1) { rule = EntryRule.SeveralSources; anchors = entryless; }
        else { rule = EntryRule.EntrylessAnchor; anchors = Anchors(SourceComponentAnchors(n, edges, comp, compCount, b)); }
        // §2.7: a node still unreachable from the sources (an entryless strongly connected component out of
        // their reach) makes the source components the anchors instead.
        int[] idom = Dominators(n, edges, outs, ins, anchors, b, out int[] rpoIndex);
        // Any node with rpoIndex -1 was not reached from the virtual root, so it has no dominator.
        // This check only scans the n real nodes, because slot n is the virtual root and is always
        // visited.
        if (rule != EntryRule.EntrylessAnchor && Array.IndexOf(rpoIndex, -1, 0, n) >= 0)
        {
            rule = EntryRule.SourcesAndEntrylessAnchors;
            anchors = Anchors(SourceComponentAnchors(n, edges, comp, compCount, b));
            idom = Dominators(n, edges, outs, ins, anchors, b, out rpoIndex);
        }

        // §2.2. `edges` is id-sorted, so this order is by definition.
        var returns = new List<NaturalReturn>();
        var isReturn = new bool[m];
        for (int k = 0; k < m; k++)
        {
            b.Step();
            // An edge is a natural return when its target dominates its source. A self-loop
            // counts, since every node dominates itself.
            if (Dominates(edges[k].Item3, edges[k].Item2))
            {
                isReturn[k] = true;
                returns.Add(new NaturalReturn(edges[k].Item1, ids[edges[k].Item2], ids[edges[k].Item3]));
            }
        }

        // §2.3: removal of the remaining indeg-0 queue.
        var remaining = new int[n];
        // Only non-return edges count toward in-degree. A node whose only incoming edges are
        // returns therefore starts in the queue.
        for (int k = 0; k < m; k++) if (!isReturn[k]) remaining[edges[k].Item3]++;
        var queue = new Queue<int>();
        for (int i = 0; i < n; i++) if (remaining[i] == 0) queue.Enqueue(i);
        var removed = new bool[n];
        while (queue.Count > 0)
        {
            b.Step();
            int i = queue.Dequeue();
            removed[i] = true;
            foreach (int k in outs[i])
            {
                b.Step();
                if (isReturn[k]) continue;
                if (--remaining[edges[k].Item3] == 0) queue.Enqueue(edges[k].Item3);
            }
        }
        // §2.4: a feedback-edge set that leaves the residue acyclic.
        if (Enumerable.Range(0, m).Any(k => !isReturn[k] && !removed[edges[k].Item2] && !removed[edges[k].Item3]))
            foreach (int k in FeedbackEdges(n, edges, outs, isReturn, anchors, b))
            {
                isReturn[k] = true;
                returns.Add(new NaturalReturn(edges[k].Item1, ids[edges[k].Item2], ids[edges[k].Item3]));
            }

        // Natural returns and feedback edges are merged into one list, so re-sorting restores a
        // single edge-id order.
        returns.Sort((x, y) => EdgeId.Ordinal.Compare(x.Edge, y.Edge));
        var forwardEdges = ImmutableArray.ToImmutableArray(Enumerable.Range(0, m).Where(k => !isReturn[k]).Select(k => edges[k].Item1));
        var (residue, episodes) = SeriesParallelResidue(n, edges, isReturn, ids, b); // §2.8
        var components = ImmutableArray.ToImmutableArray(Enumerable.Range(0, compCount)
            .Select(c => ImmutableArray.ToImmutableArray(Enumerable.Range(0, n).Where(i => comp[i] == c).Select(i => ids[i])))
            .OrderBy(c => c[0], NodeId.Ordinal)); // §2.1: representative is the first in ordinal order.
        return new StructuralAnalysis(
            rule,
            rule == EntryRule.UniqueSource ? ids[anchors[0]] : null,
            ImmutableCollectionsMarshal.AsImmutableArray(anchors.Select(a => ids[a]).ToArray()),
            components, ImmutableCollectionsMarshal.AsImmutableArray(returns.ToArray()), forwardEdges, residue, episodes);

        // The entry anchors, one per source strongly connected component (§3.3): the anchor that represents a
        // component is its member with the lowest rank in `upstream` (unranked members last), the given anchor
        // on ties. Without upstream ranks the given anchors stand unchanged.
        int[] Anchors(int[] ordinal)
        {
            var ranks = upstream?.Invoke();
            // When no ranks are supplied, or the supplier returns null, the ordinal anchors are
            // used unchanged.
            if (ranks == null) return ordinal;
            int rank(int i) => ranks.TryGetValue(ids[i].Value, out int r) ? r : int.MaxValue;
            var representative = new int[compCount];
            Array.Fill(representative, -1);
            // Each source component starts from its given anchor. A member replaces it only with a
            // strictly lower rank, so a tie keeps the given anchor. For example, ranks 5 and 5
            // keep the anchor, while 3 against 5 picks the member ranked 3.
            foreach (int a in ordinal) representative[comp[a]] = a;
            for (int i = 0; i < n; i++)
                if (representative[comp[i]] >= 0 && rank(i) < rank(representative[comp[i]])) representative[comp[i]] = i;
            var chosen = new List<int>(ordinal.Length);
            // This keeps only the node each component chose, and lists them in ascending index
            // order, which is ordinal id order.
            for (int i = 0; i < n; i++) if (representative[comp[i]] == i) chosen.Add(i); // each component once.
            return chosen.ToArray();
        }

        // Whether `h` dominates `u`: both reachable, and `h` lies on the immediate-dominator chain of `u`.
        bool Dominates(int h, int u)
        {
            if (rpoIndex[u] < 0 || rpoIndex[h] < 0) return false;
            int a = u;
            while (true)
            {
                b.Step();
                if (a == h) return true;
                // Reaching n means the walk has come to the virtual root without meeting h. Its
                // idom points to itself, so without this check the loop would never end.
                if (a == n) return false;
                a = idom[a];
            }
        }
    }

    // §2.4: one iterative depth-first pass over the non-return edges, from the anchors and then from every
    // node still unvisited; each edge that reaches a node still on the path closes a cycle and is taken, in
    // edge order.
    private static List<int> FeedbackEdges(int n, (EdgeId, int, int)[] edges, List<int>[] outs, bool[] isReturn, int[] anchors, StageBudget b)
    {
        var state = new byte[n];
        var back = new List<int>();
        var call = new Stack<(int, int)>();
        void From(int root)
        {
            if (state[root] != 0) return;
            state[root] = 1;
            call.Push((root, 0));
            while (call.Count > 0)
            {
                b.Step();
                var (v, i) = call.Pop();
                if (i >= outs[v].Count) { state[v] = 2; continue; }
                // The frame is pushed back with the next edge index before its child. The child
                // therefore runs to completion first, which gives the same order as a recursive
                // depth-first search.
                call.Push((v, i + 1));
                int k = outs[v][i];
                if (isReturn[k]) continue;
                int to = edges[k].Item3;
                // A target in state 1 is still on the current path, so this edge closes a cycle.
                // Targets in state 2 are already finished and cannot form one.
                if (state[to] == 1) back.Add(k);
                else if (state[to] == 0) { state[to] = 1; call.Push((to, 0)); }
            }
        }
        foreach (int a in anchors) From(a);
        for (int i = 0; i < n; i++) From(i); // Nodes no anchor reaches.
        // Edge indices follow id order, so this sort lists the feedback edges in edge-id order,
        // whatever order the search found them in.
        back.Sort(IntOrder);
        return back;
    }

    // §2.7: the first node, in ordinal order, of every strongly connected component that no edge from another
    // component enters.
    private static int[] SourceComponentAnchors(int n, (EdgeId, int, int)[] edges, int[] comp, int compCount, StageBudget b)
    {
        var entered = new bool[compCount];
        foreach (var e in edges)
        {
            b.Step();
            if (comp[e.Item2] != comp[e.Item3]) entered[comp[e.Item3]] = true;
        }
        var taken = new bool[compCount];
        var anchors = new List<int>();
        for (int i = 0; i < n; i++)
        {
            b.Step();
            // Only the first node of each component not entered from outside is kept. Because
            // nodes are in ordinal order, that node is the component's lowest id.
            if (entered[comp[i]] || taken[comp[i]]) continue;
            taken[comp[i]] = true;
            anchors.Add(i);
        }
        return anchors.ToArray();
    }

    // §2.1. Iterative Tarjan, so no graph depth reaches the .NET stack.
    private static int[] Components(int n, (EdgeId, int, int)[] edges, List<int>[] outs, StageBudget b)
    {
        var comp = new int[n];
        Array.Fill(comp, -1);
        var low = new int[n];
        var disc = new int[n];
        Array.Fill(disc, -1);
        var onStack = new bool[n];
        var stack = new Stack<int>();
        var call = new Stack<(int, int)>();
        int clock = 0, count = 0;
        for (int s = 0; s < n; s++)
        {
            if (disc[s] >= 0) continue;
            call.Push((s, 0));
            low[s] = disc[s] = clock++;
            stack.Push(s);
            onStack[s] = true;
            while (call.Count > 0)
            {
                b.Step();
                var (v, i) = call.Pop();
                if (i < outs[v].Count)
                {
                    call.Push((v, i + 1));
                    int to = edges[outs[v][i]].Item3;
                    if (disc[to] < 0)
                    {
                        low[to] = disc[to] = clock++;
                        stack.Push(to);
                        onStack[to] = true;
                        call.Push((to, 0));
                    }
                    else if (onStack[to]) low[v] = Math.Min(low[v], disc[to]);
                    continue;
                }
                // A node whose low value equals its discovery time is the root of a component.
                // Everything above it on the stack belongs to that component.
                if (low[v] == disc[v])
                {
                    int popped;
                    do
                    {
                        b.Step(); // Bounded by n across the whole call.
                        popped = stack.Pop();
                        onStack[popped] = false;
                        comp[popped] = count;
                    } while (popped != v);
                    count++;
                }
                // Once v is finished, its low value is passed up to the frame beneath it, which is
                // its depth-first parent. A recursive Tarjan does the same step after each call
                // returns.
                if (call.Count > 0) low[call.Peek().Item1] = Math.Min(low[call.Peek().Item1], low[v]);
            }
        }
        return comp;
    }

    // §2.2, and §2.7 while more anchors are granted. Iterative reverse post-order from a virtual root whose
    // successors are the anchors, then the fixed-point dominator iteration in that order: `d intersect p`
    // follows immediate dominators up to their lowest common ancestor.
    internal static int[] Dominators(int n, (EdgeId, int, int)[] edges, List<int>[] outs, List<int>[] ins,
                                     int[] anchors, StageBudget b, out int[] rpoIndex)
    {
        int virt = n;
        int succOf(int v, int i) => v == virt
            ? (i < anchors.Length ? anchors[i] : -1)
            : (i < outs[v].Count ? edges[outs[v][i]].Item3 : -1);
        var visited = new bool[n + 1];
        var post = new List<int>(n + 1);
        var call = new Stack<(int, int)>();
        call.Push((virt, 0));
        visited[virt] = true;
        while (call.Count > 0)
        {
            b.Step();
            var (v, i) = call.Pop();
            int w = succOf(v, i);
            if (w < 0) { post.Add(v); continue; }
            call.Push((v, i + 1));
            if (!visited[w]) { visited[w] = true; call.Push((w, 0)); }
        }
        rpoIndex = new int[n + 1];
        Array.Fill(rpoIndex, -1);
        var rpo = new int[post.Count];
        for (int i = 0; i < post.Count; i++)
        {
            rpo[i] = post[post.Count - 1 - i];
            rpoIndex[rpo[i]] = i;
        }
        var idom = new int[n + 1];
        Array.Fill(idom, -1);
        idom[virt] = virt;
        // The reverse-post-order index stands in as the depth order. Every reachable node has a
        // dominator earlier in RPO, so intersect only ever climbs toward index 0, where the
        // virtual root sits.
        int[] order = rpoIndex;
        int intersect(int a, int c)
        { // Bounded: every step follows an immediate-dominator link, so it terminates at their common ancestor.
            while (a != c)
            {
                b.Step();
                while (order[a] > order[c]) a = idom[a];
                while (order[c] > order[a]) c = idom[c];
            }
            return a;
        }
        bool changed = true;
        while (changed)
        { // Bounded: every changed answer strictly decreases a node's order, and orders are finite.
            changed = false;
            // The walk starts at index 1 because rpo[0] is always the virtual root, whose idom is
            // fixed to itself.
            for (int k = 1; k < rpo.Length; k++)
            {
                b.Step();
                int v = rpo[k];
                int d = -1;
                var preds = ins[v].Select(e => edges[e].Item2).ToList();
                // Anchors take the virtual root as an extra predecessor. Without it, an anchor
                // that has real predecessors would get its dominator from them and not from the
                // root.
                if (anchors.Contains(v)) preds.Add(virt);
                foreach (int u in preds)
                {
                    b.Step();
                    // Predecessors with no idom yet are skipped. They are either unreachable or
                    // not yet processed in this pass, and intersect cannot climb from them.
                    if (idom[u] < 0) continue;
                    d = d < 0 ? u : intersect(u, d);
                }
                if (d >= 0 && idom[v] != d) { idom[v] = d; changed = true; }
            }
        }
        return idom;
    }

    // §2.8. Return edges are left out; a synthetic source feeds every node without predecessors and a
    // synthetic sink drains every node without successors, then parallel and series reductions repeat until
    // neither applies. The nodes left alive are the residue.
    private static (System.Collections.Immutable.ImmutableArray<NodeId>, int) SeriesParallelResidue(
        int n, (EdgeId, int, int)[] edges, bool[] isReturn, NodeId[] ids, StageBudget b)
    {
        int src = n, snk = n + 1;
        var succ = new SortedDictionary<int, int>[n + 2];
        var pred = new SortedDictionary<int, int>[n + 2];
        for (int i = 0; i < n + 2; i++)
        {
            succ[i] = new SortedDictionary<int, int>(IntOrder);
            pred[i] = new SortedDictionary<int, int>(IntOrder);
        }
        void add(int u, int v)
        {
            succ[u][v] = succ[u].GetValueOrDefault(v) + 1;
            pred[v][u] = pred[v].GetValueOrDefault(u) + 1;
        }
        void remove(int u, int v) { succ[u].Remove(v); pred[v].Remove(u); }
        for (int k = 0; k < edges.Length; k++)
        {
            b.Step();
            if (!isReturn[k]) add(edges[k].Item2, edges[k].Item3);
        }
        for (int i = 0; i < n; i++)
        {
            b.Step();
            // The checks run after the real edges are added. The synthetic source feeds only nodes
            // that have no non-return predecessor, and the synthetic sink drains only nodes with
            // no such successor.
            if (pred[i].Count == 0) add(src, i);
            if (succ[i].Count == 0) add(i, snk);
        }
        var alive = Enumerable.Repeat(true, n).ToArray();
        bool any = true;
        while (any)
        { // Bounded: each pass either removes a parallel duplicate or a residual node outright.
            any = false;
            // Multiplicity counts parallel edges. For example, two u→v edges give a count of 2,
            // which collapses to 1. A series step can add a duplicate again, and the next pass
            // collapses it.
            for (int u = 0; u < n + 2; u++) // Every multiplicity 2 or more collapses to 1 - parallel reduction.
                foreach (int v in succ[u].Keys.ToList())
                {
                    b.Step();
                    if (succ[u][v] > 1) { succ[u][v] = 1; pred[v][u] = 1; any = true; }
                }
            for (int i = 0; i < n; i++)
            { // Series reduction of a residual node with one predecessor and one successor of multiplicity 1.
                b.Step();
                if (!alive[i] || pred[i].Count != 1 || succ[i].Count != 1) continue;
                var (inU, inM) = pred[i].First();
                var (outV, outM) = succ[i].First();
                // Both sides must have multiplicity 1. Otherwise the series step would lose the
                // parallel copies that remain on the other side.
                if (inM != 1 || outM != 1) continue;
                // Joining inU to outV can raise an existing count to 2. That change sets any, so
                // the loop runs again and the parallel step collapses it.
                remove(inU, i); remove(i, outV); add(inU, outV);
                alive[i] = false;
                any = true;
            }
        }
        var witness = ImmutableArray.ToImmutableArray(Enumerable.Range(0, n).Where(i => alive[i]).Select(i => ids[i])
            .OrderBy(x => x, NodeId.Ordinal));
        // Each remaining multiplicity is counted, and the synthetic source and sink edges are
        // included.
        int episodes = Enumerable.Range(0, n + 2).Sum(u => succ[u].Values.Sum()); // Edges left after the reductions.
        return (witness, episodes);
    }

    private static readonly Comparer<int> IntOrder = Comparer<int>.Create((p, q) => p.CompareTo(q));
}
