using System.Collections.Immutable;

using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>One node of the derived region tree: its parent region (null at the root), the
/// entry node that opens it, its root-merge node, and its members.</summary>
public sealed class RegionNode(string id, string parent, NodeId entry, NodeId rootMerge,
    ImmutableArray<NodeId> members)
{
    public string Id { get; } = id;
    public string Parent { get; } = parent;
    public NodeId Entry { get; } = entry;
    public NodeId RootMerge { get; } = rootMerge;
    public ImmutableArray<NodeId> Members { get; } = members;
}

/// <summary>The region tree induced by the structural analysis.</summary>
/// <remarks>
/// <para><b>Derivation</b>. The denominator is the augmented graph minus the natural-return
/// legs. A splitting node — two or more outgoing edges on that subgraph — opens a region;
/// its members are the nodes it strictly dominates that its immediate post-dominator
/// strictly post-dominates (all of them where it has none). A node belongs to the smallest
/// region listing it; nodes in no region are the root region's members.
/// </para>
/// <para>The tree holds the root region (id <see cref="RootId"/>, parent null) and one
/// region per splitting node, in topological order.</para>
/// </remarks>
public sealed class RegionTree
{
    /// <summary>The root region's id.</summary>
    public const string RootId = "region-root";

    /// <summary>Region ids introduced by a splitting node are <c>Prefix</c> plus its node id.</summary>
    public const string Prefix = "region:";

    private RegionTree(ImmutableArray<RegionNode> regions,
        ImmutableSortedDictionary<NodeId, string> owner,
        ImmutableArray<NodeId> canonical)
    {
        Regions = regions;
        Owner = owner;
        CanonicalOrder = canonical;
    }

    /// <summary>The regions, root first.</summary>
    public ImmutableArray<RegionNode> Regions { get; }

    /// <summary>Each node's owning region: the smallest region listing it among its members,
    /// or the root region.</summary>
    public ImmutableSortedDictionary<NodeId, string> Owner { get; }

    /// <summary>The nodes in topological order of the denominator, lowest index first among
    /// the ready nodes.</summary>
    public ImmutableArray<NodeId> CanonicalOrder { get; }

    /// <summary>Whether <paramref name="ancestor"/> is <paramref name="region"/> or one of its
    /// ancestors, counting steps against <paramref name="b"/>.</summary>
    public bool IsAncestorOrSelf(string ancestor, string region, StageBudget b)
    {
        // The parent lookup scans Regions linearly, so each ascent step costs a pass over the
        // regions and is charged to the budget.
        for (string? current = region; current is not null;)
        {
            b.Step();
            if (string.Equals(current, ancestor, StringComparison.Ordinal))
            {
                return true;
            }

            string? next = null;
            foreach (RegionNode node in Regions)
            {
                if (string.Equals(node.Id, current, StringComparison.Ordinal))
                {
                    next = node.Parent;
                    break;
                }
            }

            // An id missing from Regions leaves next null and ends the walk with false.
            current = next;
        }

        return false;
    }

    /// <summary>Indented parent → child outline of the tree, for diagnostics.</summary>
    public string Describe()
    {
        List<string> lines = [];
        foreach (RegionNode region in Regions)
        {
            lines.Add(region.Id
                + (region.Parent is null ? "" : " in " + region.Parent)
                + (region.RootMerge is null ? "" : " merge " + region.RootMerge.Value)
                + " {" + string.Join(",", region.Members.Select(m => m.Value)) + "}");
        }

        return string.Join("; ", lines);
    }

    /// <summary>Derives the region tree of <paramref name="request"/>'s structural analysis.
    /// A missing analysis or a budget stop answers <paramref name="stopped"/> and no
    /// tree.</summary>
    public static RegionTree? Build(DomainRequest request, StageBudget b, out string? stopped)
    {
        stopped = null;
        StructuralAnalysis? structure = request.Analysis;
        if (structure is null)
        {
            stopped = "the request carries no structural analysis";
            return null;
        }

        try
        {
            // Budget stops thrown anywhere in the derivation turn into the stopped text, so
            // callers only ever see a null tree or a complete one.
            return Derive(request, structure, b);
        }
        catch (StageBudget.StopException exception)
        {
            stopped = exception.Phase + " " + exception.Stop;
            return null;
        }
    }

    private static readonly Comparer<int> IntOrder = Comparer<int>.Create((p, q) => p.CompareTo(q));

    private static RegionTree? Derive(DomainRequest request, StructuralAnalysis structure, StageBudget b)
    {
        ImmutableArray<NodeSpec> nodeSpecs = request.Nodes;
        NodeId[] ids = new NodeId[nodeSpecs.Length];
        for (int i = 0; i < ids.Length; i++)
        {
            b.Step();
            ids[i] = nodeSpecs[i].Id;
        }

        // Indices follow ordinal NodeId order, so every later tie-break by lowest index is stable
        // whatever order the request lists nodes in.
        Array.Sort(ids, NodeId.Ordinal);
        int n = ids.Length;
        Dictionary<NodeId, int> of = new(n);
        for (int i = 0; i < n; i++)
        {
            b.Step();
            of[ids[i]] = i;
        }

        // Denominator: the augmented graph minus the natural-return legs.
        HashSet<EdgeId> naturalEdge = [];
        foreach (NaturalReturn natural in structure.Returns)
        {
            b.Step();
            _ = naturalEdge.Add(natural.Edge);
        }

        List<EdgeSpec> flow = [];
        foreach (EdgeSpec edge in request.Edges)
        {
            b.Step();
            if (!naturalEdge.Contains(edge.Id))
            {
                flow.Add(edge);
            }
        }

        // Sorting the edges by id fixes the order of each Out and In list, keeping the dominator
        // results independent of request order.
        flow.Sort((p, q) => EdgeId.Ordinal.Compare(p.Id, q.Id));

        int edges = flow.Count;
        (EdgeId Edge, int From, int To)[] Edge = new (EdgeId, int, int)[edges];
        (EdgeId Edge, int From, int To)[] Rev = new (EdgeId, int, int)[edges];
        List<int>[] Out = new List<int>[n];
        List<int>[] In = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            b.Step();
            Out[i] = [];
            In[i] = [];
        }

        for (int e = 0; e < edges; e++)
        {
            b.Step();
            // An edge endpoint or anchor missing from the node list throws here from the
            // dictionary lookup.
            int from = of[flow[e].From];
            int to = of[flow[e].To];
            Edge[e] = (flow[e].Id, from, to);
            Rev[e] = (flow[e].Id, to, from);
            Out[from].Add(e);
            In[to].Add(e);
        }

        int[] starts = new int[structure.Anchors.Length];
        for (int s = 0; s < starts.Length; s++)
        {
            b.Step();
            starts[s] = of[structure.Anchors[s]];
        }

        // Dominator trees of the augmented graph (forward from the starts) and of its
        // reversal (from the sinks).
        List<int> sinks = [];
        // Sinks have no outgoing edge on the denominator, so a node whose only exits are
        // natural-return legs counts as a sink.
        for (int i = 0; i < n; i++)
        {
            b.Step();
            if (Out[i].Count == 0)
            {
                sinks.Add(i);
            }
        }

        // Both trees ignore natural-return legs because Edge, Out and In were built from flow
        // only.
        int[] m = StructuralAnalyzer.Dominators(n, Edge, Out, In, starts, b, out _);
        // Post-dominators come from the same routine run on the reversed edges, with In and Out
        // swapped and the sinks as starts.
        int[] p = StructuralAnalyzer.Dominators(n, Rev, In, Out, sinks.ToArray(), b, out _);

        // Topological order of the denominator, lowest index first among the ready nodes.
        int[] inCount = new int[n];
        for (int i = 0; i < n; i++)
        {
            b.Step();
            inCount[i] = In[i].Count;
        }

        // The ready set always yields its smallest index next, which gives the lowest-index-first
        // topological order.
        SortedSet<int> ready = new(IntOrder);
        for (int i = 0; i < n; i++)
        {
            b.Step();
            if (inCount[i] == 0)
            {
                _ = ready.Add(i);
            }
        }

        List<int> order = new(n);
        // Nodes on a cycle never reach in-degree zero, so order and CanonicalOrder can hold fewer
        // than n nodes; their position entries stay 0.
        while (ready.Count > 0)
        {
            b.Step();
            int materialize = ready.Min;
            _ = ready.Remove(materialize);
            order.Add(materialize);
            foreach (int e in Out[materialize])
            {
                b.Step();
                if (--inCount[Edge[e].To] == 0)
                {
                    _ = ready.Add(Edge[e].To);
                }
            }
        }

        int[] position = new int[n];
        for (int i = 0; i < order.Count; i++)
        {
            b.Step();
            position[order[i]] = i;
        }

        // Splitting nodes: two or more outgoing edges on the denominator, in topological order.
        List<int> splits = [];
        foreach (int i in order)
        {
            b.Step();
            // A split needs two or more outgoing edges on the denominator, so parallel edges to
            // one target also count.
            if (Out[i].Count >= 2)
            {
                splits.Add(i);
            }
        }

        // Whether a is a strict ancestor of v in tree; the synthetic root n ends the ascent.
        bool Strict(int[] tree, int a, int v)
        {
            int u = v;
            for (; ; )
            {
                b.Step();
                int parent = tree[u];
                // A negative entry marks a node the dominator pass never reached, and a
                // self-parent marks a start; either one ends the ascent without a match.
                if (parent < 0 || parent == u)
                {
                    return false;
                }

                if (parent == a)
                {
                    return true;
                }

                // The synthetic root n sits above every real node, so reaching it means a was
                // never met; it is checked after the match so that a == n can still succeed.
                if (parent == n)
                {
                    return false;
                }

                u = parent;
            }
        }

        // Each splitting node's members: the nodes it strictly dominates that its immediate
        // post-dominator strictly post-dominates (every such node where it has none).
        List<int>[] members = new List<int>[splits.Count];
        for (int s = 0; s < splits.Count; s++)
        {
            members[s] = [];
            int split = splits[s];
            int ancestor = p[split];
            for (int v = 0; v < n; v++)
            {
                b.Step();
                // Membership needs strict dominance by the split; when the split has a real
                // immediate post-dominator, that post-dominator must also strictly post-dominate
                // v. A negative or synthetic-root post-dominator drops the second test.
                if (v != split && Strict(m, split, v) && (ancestor < 0 || ancestor == n
                    || (v != ancestor && Strict(p, ancestor, v))))
                {
                    members[s].Add(v);
                }
            }
        }

        int[] ownerOf = new int[n];
        for (int i = 0; i < n; i++)
        {
            ownerOf[i] = -1;
            for (int e = 0; e < splits.Count; e++)
            {
                b.Step();
                // The smallest member list wins, so with regions of 5 and 2 members both listing a
                // node, the 2-member region owns it; on a tie the earlier split in topological
                // order keeps it because the test is strict.
                if (members[e].Contains(i) && (ownerOf[i] < 0 || members[e].Count < members[ownerOf[i]].Count))
                {
                    ownerOf[i] = e;
                }
            }
        }

        // The tree itself: the root region (members = the nodes outside every region), then
        // one region per splitting node.
        ImmutableArray<RegionNode>.Builder regions = ImmutableArray.CreateBuilder<RegionNode>(splits.Count + 1);
        ImmutableArray<NodeId>.Builder rootMembers = ImmutableArray.CreateBuilder<NodeId>();
        for (int i = 0; i < n; i++)
        {
            b.Step();
            if (ownerOf[i] < 0)
            {
                rootMembers.Add(ids[i]);
            }
        }

        // The root has no parent, entry or merge, and it is always added first, so Regions[0] is
        // the root.
        regions.Add(new RegionNode(RootId, null, null, null, rootMembers.ToImmutable()));

        string IdOf(int split) => split < 0 ? RootId : Prefix + ids[splits[split]].Value;

        for (int e = 0; e < splits.Count; e++)
        {
            b.Step();
            int split = splits[e];
            int ancestor = p[split];
            // The root-merge is only recorded when the split dominates its immediate
            // post-dominator (or is that node), so a merge reachable around the split is not
            // reported as this region's merge.
            NodeId? rootMergeAt = ancestor >= 0 && ancestor != n && (split == ancestor || Strict(m, split, ancestor))
                ? ids[ancestor] : null;
            ImmutableArray<NodeId>.Builder memberIds = ImmutableArray.CreateBuilder<NodeId>();
            foreach (int v in members[e].OrderBy(v => v, IntOrder))
            {
                b.Step();
                // Only members this region owns are listed, so each node appears in exactly one
                // region's Members, including the root's.
                if (ownerOf[v] == e)
                {
                    memberIds.Add(ids[v]);
                }
            }

            // The region's parent is the region owning the split node itself, and IdOf maps an
            // unowned split (-1) to the root.
            regions.Add(new RegionNode(IdOf(e), IdOf(ownerOf[split]), ids[split], rootMergeAt, memberIds.ToImmutable()));
        }

        ImmutableSortedDictionary<NodeId, string>.Builder owner =
            ImmutableSortedDictionary.CreateBuilder<NodeId, string>(NodeId.Ordinal);
        for (int i = 0; i < n; i++)
        {
            b.Step();
            owner[ids[i]] = IdOf(ownerOf[i]);
        }

        ImmutableArray<NodeId>.Builder canonical = ImmutableArray.CreateBuilder<NodeId>(order.Count);
        foreach (int i in order)
        {
            b.Step();
            canonical.Add(ids[i]);
        }

        // MoveToImmutable needs the builder count to equal its capacity: splits.Count + 1 regions
        // and order.Count canonical nodes are added, which holds.
        return new RegionTree(regions.MoveToImmutable(), owner.ToImmutable(), canonical.MoveToImmutable());
    }
}
