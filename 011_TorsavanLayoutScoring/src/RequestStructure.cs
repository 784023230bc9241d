using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// A request's claim-dependency structure: its strongly connected
/// components, the inter-component edges, the entry pairs, and the
/// same-lane pairs.
/// </summary>
internal sealed class RequestStructure
{
    /// <summary>
    /// The strongly connected components, each ascending by node
    /// ordinal, ordered by their first member.
    /// </summary>
    public required System.Collections.Immutable.ImmutableArray<
        System.Collections.Immutable.ImmutableArray<NodeId>> Components
    {
        get;
        init;
    }

    /// <summary>
    /// The component index of each node.
    /// </summary>
    public required System.Collections.Generic.IReadOnlyDictionary<NodeId, int>
        ComponentOf
    {
        get;
        init;
    }

    /// <summary>
    /// The inter-component edges, ascending by edge ordinal.
    /// </summary>
    public required System.Collections.Generic.IReadOnlyList<RequestEdge>
        InterComponentEdges
    {
        get;
        init;
    }

    /// <summary>
    /// The entry pairs, by component and then by node ordinal: each
    /// entry node of a component (the target of an inter-component edge)
    /// times each non-entry member of that component.
    /// </summary>
    public required System.Collections.Immutable.ImmutableArray<
        (NodeId From, NodeId To)> EntryPairs
    {
        get;
        init;
    }

    /// <summary>
    /// The same-lane pairs, ascending by pair ordinal: the ends of each
    /// edge joining two distinct nodes on one lane, each unordered pair
    /// once, held as (first, second) by node ordinal.
    /// </summary>
    public required System.Collections.Immutable.ImmutableArray<
        (NodeId First, NodeId Second)> SameLanePairs
    {
        get;
        init;
    }

    /// <summary>
    /// Builds the structure of a request.
    /// </summary>
    public static RequestStructure Of(ScoringRequest request)
    {
        // Nodes and edges are sorted by ordinal up front so Tarjan's visiting order, and with it
        // every derived list, is the same for equal requests whatever the dictionary order.
        var ids = request.Nodes.Keys
            .OrderBy(n => n, NodeId.Ordinal).ToList();
        var edges = request.Edges.Values
            .OrderBy(e => e.Id, EdgeId.Ordinal).ToList();

        // --- Components: Tarjan's strongly connected components. ----------
        var succ = ids.ToDictionary(n => n, _ => new List<NodeId>(), NodeId.Ordinal);
        foreach (var e in edges)
        {
            // An edge whose end is not a request node throws here, since succ holds only request
            // node keys.
            succ[e.From].Add(e.To);
        }
        // Components come back ascending inside and ordered by first member, so index i is stable
        // and componentOf can be filled by position.
        var components = Tarjan(ids, succ);
        var componentOf = new Dictionary<NodeId, int>(NodeId.Ordinal);
        for (var i = 0; i < components.Count; i++)
        {
            foreach (var n in components[i])
            {
                componentOf[n] = i;
            }
        }

        // --- Inter-component edges. ---------------------------------------
        var inter = edges
            .Where(e => componentOf[e.From] != componentOf[e.To])
            .ToList();

        // --- Entry pairs: each entry node of a component times each
        // non-entry member of that component. -----------------------------
        var entryPairs = new List<(NodeId From, NodeId To)>();
        for (var i = 0; i < components.Count; i++)
        {
            // A component of one node has no non-entry partner distinct from its entry, so it is
            // skipped.
            if (components[i].Count < 2)
            {
                continue; // A singleton holds no pair.
            }
            // Entries are targets of inter-component edges landing in component i; the set removes
            // duplicates when several edges reach one node.
            var entries = new HashSet<NodeId>(
                inter.Where(e => componentOf[e.To] == i).Select(e => e.To),
                NodeId.Ordinal);
            // Iterating the component list rather than the set keeps entry pairs in node-ordinal
            // order; a component with no entries contributes no pair.
            foreach (var e in components[i].Where(entries.Contains))
            {
                foreach (var target in components[i].Where(n => !entries.Contains(n)))
                {
                    entryPairs.Add((e, target));
                }
            }
        }

        // --- Same-lane pairs: edges between distinct nodes on one lane,
        // self-loops excluded, each unordered pair once, held in
        // pair-ordinal order. ---------------------------------------------
        var seenLane = new HashSet<(NodeId, NodeId)>(NodePairs.Ordinal);
        var laneOrdered = new List<(NodeId First, NodeId Second)>();
        foreach (var e in edges)
        {
            if (!NodeId.Ordinal.Equals(e.From, e.To) &&
                LaneId.Ordinal.Equals(request.Nodes[e.From].Lane,
                    request.Nodes[e.To].Lane))
            {
                // Ends are normalised with the smaller ordinal first, so A→B and B→A collapse to
                // one pair in seenLane.
                var ends = NodeId.Ordinal.Compare(e.From, e.To) < 0
                    ? (e.From, e.To) : (e.To, e.From);
                if (seenLane.Add(ends))
                {
                    laneOrdered.Add(ends);
                }
            }
        }
        // Edge order only fixes first discovery; the final sort yields pair-ordinal order
        // regardless of edge ids.
        laneOrdered.Sort(NodePairs.Ordinal);

        return new RequestStructure
        {
            Components = System.Runtime.InteropServices.ImmutableCollectionsMarshal
                .AsImmutableArray<System.Collections.Immutable.ImmutableArray<NodeId>>(
                components.Select(c => c.ToImmutableArray()).ToArray()),
            ComponentOf = componentOf,
            InterComponentEdges = inter,
            EntryPairs = System.Runtime.InteropServices.ImmutableCollectionsMarshal
                .AsImmutableArray<(NodeId From, NodeId To)>(
                entryPairs.ToArray()),
            SameLanePairs = System.Runtime.InteropServices.ImmutableCollectionsMarshal
                .AsImmutableArray<(NodeId First, NodeId Second)>(
                laneOrdered.ToArray()),
        };
    }

    private static List<List<NodeId>> Tarjan(
        List<NodeId> ids,
        Dictionary<NodeId, List<NodeId>> succ)
    {
        var index = new Dictionary<NodeId, int>(NodeId.Ordinal);
        var low = new Dictionary<NodeId, int>(NodeId.Ordinal);
        var onStack = new HashSet<NodeId>(NodeId.Ordinal);
        var stack = new Stack<NodeId>();
        var components = new List<List<NodeId>>();
        var next = 0;

        foreach (var root in ids)
        {
            if (index.ContainsKey(root))
            {
                continue;
            }
            // Explicit work stack instead of recursion, so deep dependency chains cannot overflow
            // the call stack; Child is the next successor position to try.
            var work = new Stack<(NodeId Node, int Child)>();
            work.Push((root, 0));
            index[root] = low[root] = next++;
            stack.Push(root);
            onStack.Add(root);
            while (work.Count > 0)
            {
                var (n, child) = work.Pop();
                var children = succ[n];
                if (child < children.Count)
                {
                    // The frame is re-pushed with the advanced position before descending, so the
                    // parent resumes at its next successor after the child finishes.
                    work.Push((n, child + 1));
                    var c = children[child];
                    if (!index.ContainsKey(c))
                    {
                        index[c] = low[c] = next++;
                        stack.Push(c);
                        onStack.Add(c);
                        work.Push((c, 0));
                    }
                    else if (onStack.Contains(c))
                    {
                        // A successor still on the stack lies in the current component, so its
                        // index can lower this node's low link; finished components are ignored.
                        low[n] = Math.Min(low[n], index[c]);
                    }
                    continue;
                }
                // A node whose low link equals its index is the root of a component; everything
                // above it on the stack belongs to it.
                if (low[n] == index[n])
                {
                    var comp = new List<NodeId>();
                    NodeId popped;
                    do
                    {
                        popped = stack.Pop();
                        onStack.Remove(popped);
                        comp.Add(popped);
                    } while (
                        !NodeId.Ordinal.Equals(popped, n));
                    comp.Sort(NodeId.Ordinal);
                    components.Add(comp);
                }
                // After a child finishes, its low link propagates to the parent now on top of the
                // work stack, standing in for the return of a recursive call.
                if (work.Count > 0)
                {
                    var p = work.Peek().Node;
                    low[p] = Math.Min(low[p], low[n]);
                }
            }
        }
        // Components are non-empty and disjoint, so comparing their first, smallest members gives
        // a strict order.
        components.Sort((a, b) =>
            NodeId.Ordinal.Compare(a[0], b[0]));
        return components;
    }
}
