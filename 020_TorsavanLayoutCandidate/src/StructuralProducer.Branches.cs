using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    /// <summary>An edge the return analysis did not name.</summary>
    private static bool IsForward(DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, EdgeSpec e)
        => !returns.Contains(e.Id);

    /// <summary>A branch of <paramref name="d"/> that stays in the decision's own lane.</summary>
    private static bool IsLaneBranch(DomainRequest req, NodeId d, LaneId lane, EdgeSpec e)
        => e.From.Equals(d) && Equals(req.Node(e.To)?.Lane, lane);

    /// <summary>A forward branch of decision <paramref name="n"/> in its own lane.</summary>
    private static bool IsPairBranch(DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns,
        System.Collections.Generic.List<EdgeSpec> forward, NodeSpec n, EdgeSpec e)
        => IsForward(req, returns, e) && forward.Any(f => f.Id.Equals(e.Id)) && IsLaneBranch(req, n.Id, n.Lane, e);

    /// <summary>
    /// A parking branch ends in the decision's lane at a node that leaves nowhere: the graph (the
    /// view's when one is given) holds no edge out of its target.
    /// </summary>
    private static bool IsParking(DomainRequest req, LaneId lane, BandView view, EdgeSpec e)
        => Equals(req.Node(e.To)?.Lane, lane) && !(view?.Graph ?? req).Edges.Any(x => x.From.Equals(e.To));

    /// <summary>
    /// How far the branch's target runs on: the longest chain of forward edges leaving it,
    /// memoised per node (the forward graph is acyclic).
    /// </summary>
    private static int BranchRank(DomainRequest req, System.Collections.Generic.List<EdgeSpec> forward,
        System.Collections.Generic.Dictionary<NodeId, int> memo, System.Action step, EdgeSpec e)
    {
        int Height(NodeId n)
        {
            if (memo.TryGetValue(n, out var h)) return h;
            step?.Invoke();
            h = 0;
            foreach (var f in forward.Where(f => f.From.Equals(n))) h = System.Math.Max(h, Height(f.To) + 1);
            return memo[n] = h;
        }
        return Height(e.To);
    }

    /// <summary>Whether <paramref name="to"/> lies one or more forward steps after <paramref name="from"/>.</summary>
    private static bool Reaches(DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns,
        System.Collections.Generic.List<EdgeSpec> forward, System.Action step, NodeId from, NodeId to)
    {
        var seen = new System.Collections.Generic.HashSet<NodeId> { from };
        var pending = new System.Collections.Generic.Queue<NodeId>([from]);
        while (pending.Count > 0)
        {
            step?.Invoke();
            var node = pending.Dequeue();
            foreach (var edge in forward.Where(e => e.From.Equals(node)))
            {
                if (edge.To.Equals(to)) return true;
                if (seen.Add(edge.To)) pending.Enqueue(edge.To);
            }
        }
        return false;
    }
}
