using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The INV-45-4 forward-reachability relation: the transitive closure of the flow edges forward
/// from a node, with the back edges — those whose target dominates their source — left out.
/// </summary>
/// <remarks>
/// The dominator tree is rooted at a virtual super-root above the anchors: the vertices without
/// an incoming edge, or, when there are none or they leave a vertex unreached, the start of each
/// component no other component's edge enters, taken by upstream rank.
/// </remarks>
internal sealed class ForwardReach
{
    private readonly Dictionary<NodeId, int> _index;
    private readonly List<int>[] _forward;
    private readonly Dictionary<int, bool[]> _reached = new();

    private ForwardReach(Dictionary<NodeId, int> index, List<int>[] forward)
    {
        _index = index; _forward = forward;
    }

    /// <summary>Builds the forward edge sets: every flow edge of the request except those whose target dominates their source.</summary>
    /// <param name="request">The scoring request (INV-05-3).</param>
    /// <returns>The relation (INV-45-4).</returns>
    public static ForwardReach Of(ScoringRequest request)
    {
        // Nodes and edges are taken in ordinal id order so that vertex indices, edge indices and
        // thus the anchor order and the dominator fixpoint come out the same for any dictionary
        // enumeration order.
        var ids = request.Nodes.Keys.OrderBy(n => n, NodeId.Ordinal).ToArray();
        var index = new Dictionary<NodeId, int>(ids.Length, NodeId.Ordinal);
        for (var i = 0; i < ids.Length; i++)
            index[ids[i]] = i;
        var edges = request.Edges.Values.OrderBy(e => e.Id, EdgeId.Ordinal)
            .Select(e => (From: index[e.From], To: index[e.To])).ToArray();
        var outs = new List<int>[ids.Length];
        var ins = new List<int>[ids.Length];
        for (var i = 0; i < ids.Length; i++)
        {
            outs[i] = []; ins[i] = [];
        }
        for (var i = 0; i < edges.Length; i++)
        {
            outs[edges[i].From].Add(i);
            ins[edges[i].To].Add(i);
        }
        // The anchors: the vertices without an incoming edge; when there are none, or when they
        // leave some vertex unreached, the start of each component no other component's edge enters.
        var sources = Enumerable.Range(0, ids.Length).Where(i => ins[i].Count == 0).ToArray();
        // With no sourceless vertex at all (every vertex on a cycle), the component starts stand
        // in as anchors from the outset.
        var anchors = sources.Length == 0 ? SpineRoots(CurrentGeometry.UpstreamRanks(request)) : sources;
        var idom = Dominators(ids.Length, edges, outs, ins, anchors, out var rpoIndex);
        // Sources that leave some vertex off every route from the super-root fail the anchor rule,
        // so the dominators are recomputed from the component starts.
        if (sources.Length != 0 && Array.IndexOf(rpoIndex, -1, 0, ids.Length) >= 0)
        {
            anchors = SpineRoots(CurrentGeometry.UpstreamRanks(request));
            idom = Dominators(ids.Length, edges, outs, ins, anchors, out rpoIndex);
        }
        var forward = new List<int>[ids.Length];
        for (var i = 0; i < ids.Length; i++)
            forward[i] = [];
        foreach (var (from, to) in edges)
        {
            // A back edge, whose target dominates its source, is dropped; an edge touching an
            // unreached vertex is kept because Dominates answers false there.
            if (Dominates(to, from))
                continue;
            forward[from].Add(to);
        }
        return new ForwardReach(index, forward);

        // The start of each component no other component's edge enters: its earliest-ranked vertex, the lowest index among equals.
        int[] SpineRoots(Dictionary<string, int>? ranks)
        {
            var componentOf = RequestStructure.Of(request).ComponentOf;
            var spines = new HashSet<int>();
            foreach (var e in request.Edges.Values)
                if (componentOf[e.From] != componentOf[e.To])
                    spines.Add(componentOf[e.To]);
            var pick = new Dictionary<int, int>();
            for (var i = 0; i < ids.Length; i++)
            {
                var component = componentOf[ids[i]];
                if (spines.Contains(component))
                    continue;
                // Unranked vertices rank int.MaxValue, so with equal ranks the first index seen,
                // which is the lowest, stays the pick.
                if (!pick.TryGetValue(component, out var current) || Rank(i, ranks) < Rank(current, ranks))
                    pick[component] = i;
            }
            var roots = new List<int>();
            // The second pass emits the roots in vertex index order, not in component order.
            for (var i = 0; i < ids.Length; i++)
                if (pick.TryGetValue(componentOf[ids[i]], out var start) && start == i)
                    roots.Add(i);
            return [.. roots];
        }

        int Rank(int i, Dictionary<string, int>? ranks)
            => ranks is not null && ranks.TryGetValue(ids[i].Value, out var r) ? r : int.MaxValue;

        // Whether the dominator lies on the vertex's dominator-tree path to the super-root; false when either is unreached.
        bool Dominates(int dominator, int vertex)
        {
            if (rpoIndex[vertex] < 0 || rpoIndex[dominator] < 0)
                return false;
            // The walk ends, because idom of the super-root n is n itself and every reached
            // vertex's idom chain leads there.
            for (var v = vertex; ; v = idom[v])
            {
                if (v == dominator)
                    return true;
                if (v == ids.Length)
                    return false;
            }
        }
    }

    /// <summary>Whether one node is forward-reachable from another; each source's reached set is computed once and kept.</summary>
    /// <param name="from">The node.</param>
    /// <param name="to">The reached node.</param>
    /// <returns><c>true</c> when <paramref name="to"/> is forward-reachable from <paramref name="from"/>.</returns>
    public bool Reaches(NodeId from, NodeId to)
    {
        var source = _index[from];
        var target = _index[to];
        // The reached set is built once per source and kept; it is filled only through the forward
        // edges, so a node is reached from itself only when a forward cycle leads back to it.
        if (!_reached.TryGetValue(source, out var reached))
        {
            reached = new bool[_forward.Length];
            var work = new Queue<int>();
            foreach (var next in _forward[source])
                if (!reached[next]) { reached[next] = true; work.Enqueue(next); }
            while (work.Count > 0)
                foreach (var next in _forward[work.Dequeue()])
                    if (!reached[next]) { reached[next] = true; work.Enqueue(next); }
            _reached[source] = reached;
        }
        return reached[target];
    }

    /// <summary>The Cooper–Harvey–Kennedy dominator tree for vertices 0..n-1 and the virtual super-root n standing above the anchors, with its reverse postorder: <c>idom[v]</c> the immediate dominator of v (-1 for the vertices no route from the anchors reaches).</summary>
    /// <param name="outs">The outgoing edge indices of each vertex.</param>
    /// <param name="rpoIndex">Each vertex's position in the reverse postorder from the anchors (super-root first; -1 unreached).</param>
    private static int[] Dominators(
        int n, (int From, int To)[] edges, List<int>[] outs, List<int>[] ins,
        int[] anchors, out int[] rpoIndex)
    {
        var seen = new bool[n + 1];
        var post = new List<int>(n + 1);
        var stack = new Stack<(int Vertex, int Next)>();
        // The depth-first search is iterative, with each frame holding the vertex and the index of
        // its next successor, so a deep graph cannot overflow the call stack.
        stack.Push((n, 0));
        seen[n] = true;
        while (stack.Count > 0)
        {
            var (v, i) = stack.Pop();
            var next = Successor(v, i);
            if (next < 0)
            {
                // A vertex is posted once its successors are used up; reversing the list puts the
                // super-root first, at index 0.
                post.Add(v);
                continue;
            }
            stack.Push((v, i + 1));
            if (!seen[next])
            {
                seen[next] = true;
                stack.Push((next, 0));
            }
        }
        rpoIndex = new int[n + 1];
        Array.Fill(rpoIndex, -1);
        var rpo = new int[post.Count];
        for (var i = 0; i < post.Count; i++)
        {
            rpo[i] = post[post.Count - 1 - i];
            rpoIndex[rpo[i]] = i;
        }
        var idom = new int[n + 1];
        Array.Fill(idom, -1);
        idom[n] = n;
        // Intersect climbs by reverse postorder position: a dominator always has a smaller
        // position than the vertex it dominates.
        var order = rpoIndex;
        var changed = true;
        while (changed)
        {
            changed = false;
            // Position 0 is the super-root, fixed as its own dominator, so the pass starts at 1.
            for (var k = 1; k < rpo.Length; k++)
            {
                var v = rpo[k];
                var pred = -1;
                var preds = ins[v].Select(e => edges[e].From).ToList();
                // An anchor also has the super-root as predecessor, which is what ties every
                // anchor into the one tree.
                if (anchors.Contains(v))
                    preds.Add(n);
                foreach (var p in preds)
                {
                    // Predecessors still without a dominator, such as unreached ones or those
                    // later in this pass, are skipped until a later pass gives them one.
                    if (idom[p] < 0)
                        continue;
                    pred = pred < 0 ? p : Intersect(p, pred);
                }
                if (pred >= 0 && idom[v] != pred)
                {
                    idom[v] = pred;
                    changed = true;
                }
            }
        }
        return idom;

        // The i-th successor of v (the super-root's are the anchors), -1 past the end.
        int Successor(int v, int i)
        {
            if (v != n)
                return i < outs[v].Count ? edges[outs[v][i]].To : -1;
            return i < anchors.Length ? anchors[i] : -1;
        }

        int Intersect(int a, int c)
        {
            while (a != c)
            {
                while (order[a] > order[c])
                    a = idom[a];
                while (order[c] > order[a])
                    c = idom[c];
            }
            return a;
        }
    }
}
