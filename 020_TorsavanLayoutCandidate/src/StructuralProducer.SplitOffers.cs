using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The pure structural producer of layout candidates (specification §17): given a domain request and a set
/// of edge-producibility decisions (§16.7), it emits every candidate the grammar's local forms produce.
/// Grammar and emission only — no score is read (§16.9's determination, §14.3), no layout is run, no unit
/// is overlaid; the optimiser scores candidates afterwards (§16.4.1).
/// </summary>
public static partial class StructuralProducer
{
    /// <summary>
    /// Each node's depth: the longest producible path ending at it (the trunk order of §17.3.1). Edges named
    /// in <paramref name="returns"/> do not count — a return edge never drives a node's rank (§16.7).
    /// </summary>
    private static Dictionary<NodeId, int> ForwardDepths(DomainRequest req, ISet<EdgeId> returns, Action? step)
    {
        // Return edges are dropped before counting in-degrees, so a cycle closed only by a return
        // edge still lets every node reach the ready queue.
        var forward = req.Edges.Where(e => !returns.Contains(e.Id)).ToList();
        var indeg = req.Nodes.ToDictionary(n => n.Id, n => forward.Count(e => e.To.Equals(n.Id)));
        var depth = req.Nodes.ToDictionary(n => n.Id, _ => 0);
        // Kahn's order: a node is dequeued only after all its forward parents, so its depth is
        // final before it is propagated. Nodes on a cycle of non-return edges never become ready
        // and keep depth 0.
        var ready = new Queue<NodeId>(req.Nodes.Where(n => indeg[n.Id] == 0).Select(n => n.Id));
        while (ready.Count > 0)
        {
            step?.Invoke();
            var v = ready.Dequeue();
            foreach (var e in forward.Where(e => e.From.Equals(v)))
            {
                // Longest path, not shortest: a node reached at depths 1 and 3 keeps 3. For edges
                // a→b, b→c and a→c, c gets depth 2.
                if (depth[v] + 1 > depth[e.To]) depth[e.To] = depth[v] + 1;
                if (--indeg[e.To] == 0) ready.Enqueue(e.To);
            }
        }
        return depth;
    }

    /// <summary>The structurally eligible bends, keyed by one of their branches (the plain bend of §16.7).</summary>
    private static Dictionary<EdgeId, BendLicence> StructuralLicences(ImmutableArray<BendLicence> licences)
    {
        var byLower = new Dictionary<EdgeId, BendLicence>();
        // A default ImmutableArray would throw on enumeration, so it is treated as no licences.
        if (licences.IsDefault) return byLower;
        // Alternate-path licences are keyed by their first branch and win every conflict; TryAdd
        // keeps the first one seen for a branch.
        foreach (var l in licences.Where(l => l.Kind == BendLicenceKind.StrictAlternatePath))
            byLower.TryAdd(l.Branches[0], l);
        // An intervening-target licence is keyed by its second branch, and only when neither of
        // its branches is already taken, so an edge never holds two licences.
        foreach (var l in licences.Where(l => l.Kind == BendLicenceKind.InterveningTarget).Where(l => !byLower.ContainsKey(l.Branches[0])))
            if (!byLower.ContainsKey(l.Branches[1])) byLower[l.Branches[1]] = l;
        return byLower;
    }

    /// <summary>
    /// Any side that is not North, South or West maps to West, so East maps to West.
    /// </summary>
    private static Side Mirror(Side s) => s switch
    {
        Side.Left => Side.Right, Side.Right => Side.Left, Side.Top => Side.Bottom, _ => Side.Top,
    };

    /// <summary>
    /// The admitted split offers of the split local form (§17.3.4), in discovery order: every decision node,
    /// over its labelled groups, over every member assignment.
    /// </summary>
    private static List<SplitOffer> SplitOffers(DomainRequest req, ISet<EdgeId> returns, Action? step,
        AdmittedContext context, ImmutableArray<BendLicence> licences)
    {
        // Without a step callback the answer is computed directly and not kept; only metered calls
        // go through the kept-answer cache.
        if (step is null)
            return SplitOffersOf(req, returns, step, context, licences);
        return KeptAnswer(req, new KeptKey(4, ReturnsIndex(req, returns), context, Identity(licences), null, null, null),
            step, s => SplitOffersOf(req, returns, s, context, licences));
    }

    private static List<SplitOffer> SplitOffersOf(DomainRequest req, ISet<EdgeId> returns, Action? step,
        AdmittedContext context, ImmutableArray<BendLicence> licences)
    {
        var offers = new List<SplitOffer>();
        // A null context admits no labels, so no group can form and no offer is made.
        if (context is null)
            return offers;
        var depth = ForwardDepths(req, returns, step);
        var bends = StructuralLicences(licences);
        foreach (var decision in req.Nodes.Where(n => n.Kind == ShapeKind.Decision).Select(n => n.Id))
        {
            var members = req.Edges.Where(e => e.From.Equals(decision) && !returns.Contains(e.Id))
                .OrderBy(e => e.Id, EdgeId.Ordinal).ToList(); // comparer: §16 P13
            var groups = new List<List<EdgeSpec>>();
            foreach (var e in members)
            {
                step?.Invoke();
                // Grouping reads labels from the context's request, not the domain request; edges
                // flagged as labelled but without a context label are left out of every group.
                if (!e.HasLabel || !context.Request.Edges.TryGetValue(e.Id, out var re) || re.Label is null) continue;
                // Labels are compared with Equals against each group's first member, so groups
                // stay in first-seen member order.
                var home = groups.FirstOrDefault(g => Equals(context.Request.Edges[g[0].Id].Label, re.Label));
                if (home is null) groups.Add([e]);
                else home.Add(e);
            }
            var trunkLane = LaneIndexOf(req, decision);
            foreach (var group in groups.Where(g => g.Count >= 2))
            {
                // Two members of a group reaching the same node would make the split ambiguous, so
                // such a group is skipped whole.
                if (group.Select(e => e.To).Distinct().Count() != group.Count) continue; // §16: per-group totality
                // Members are ordered nearest lane to the trunk first, then by lane, then by
                // depth, and finally by edge id so that ties never depend on input order.
                var ordered = group.OrderBy(e => Math.Abs(LaneIndexOf(req, e.To) - trunkLane), IntOrder)
                    .ThenBy(e => LaneIndexOf(req, e.To), IntOrder).ThenBy(e => depth[e.To], IntOrder)
                    .ThenBy(e => e.Id, EdgeId.Ordinal).ToList(); // comparer: §16 P13
                // The composition bound (§17.3.4): a group of more than three members is offered once, every
                // member a straight drop, and flagged as over capacity.
                if (ordered.Count > 3)
                {
                    offers.Add(new SplitOffer(decision, Side.Bottom,
                        [.. ordered.Select(e => new TreeMember(e.Id, TreeRole.Straight, Shape.Down, Side.Bottom, Side.Top, 1))],
                        [], "DecisionSplitOverCapacity"));
                    continue;
                }
                // The companions are the decision's other non-return edges, labelled or not,
                // including members of other groups.
                var others = members.Where(e => !group.Contains(e)).ToList();
                var sideFracs = ordered.Select(e => LaneIndexOf(req, e.To) - trunkLane).ToList();
                // The sides to try, in order, by where the group's targets lie against the trunk lane.
                var sides = new List<Side>();
                // For lanes +1 and +2, all targets lie on the positive side, so South is tried
                // first; mixed or zero offsets try East first.
                if (sideFracs.All(l => l > 0)) sides.AddRange([Side.Right, Side.Bottom, Side.Left]);
                else if (sideFracs.All(l => l < 0)) sides.AddRange([Side.Left, Side.Bottom, Side.Right]);
                else sides.AddRange([Side.Bottom, Side.Right, Side.Left]);
                // Each offer pairs one group assignment with one companion assignment; the total
                // is their product per side, and it may be zero when either side yields nothing.
                foreach (var s in sides)
                foreach (var split in SplitAssignments(req, decision, s, ordered, 0, [], step))
                foreach (var rest in OtherRoles(req, decision, others, [s], 0, [], bends, step))
                    offers.Add(new SplitOffer(decision, s, [.. split], [.. rest], null));
            }
        }
        return offers;
    }

    /// <summary>
    /// Every assignment of roles, sides and shapes over the ordered group members: each member at most one
    /// step along its designated side, the spatial order of the sides agreeing with the lane order, and the
    /// classified turn kept.
    /// </summary>
    private static IEnumerable<List<TreeMember>> SplitAssignments(DomainRequest req, NodeId d, Side s,
        List<EdgeSpec> members, int i, List<TreeMember> acc, Action? step)
    {
        if (i == members.Count)
        {
            // An assignment made only of straight members is dropped; the split needs at least one
            // turn.
            if (!acc.Any(m => m.Role == TreeRole.Turn)) yield break;
            if (s is Side.Right or Side.Left)
            {
                var straight = acc.FirstOrDefault(m => m.Role == TreeRole.Straight);
                if (straight is not null)
                {
                    // This uses the first straight member's lane. With South, any other straight
                    // member whose lane lies beyond it rejects the whole assignment, so straight
                    // lanes cannot run against the side order.
                    var strait = LaneIndexOf(req, members[acc.IndexOf(straight)].To);
                    var sign = s == Side.Right ? 1 : -1;
                    for (var k = 0; k < acc.Count; k++)
                        if (acc[k].Role == TreeRole.Straight && sign * (strait - LaneIndexOf(req, members[k].To)) < 0)
                            yield break;
                }
            }
            yield return [.. acc];
            yield break;
        }
        var e = members[i];
        var dl = LaneIndexOf(req, d);
        var tl = LaneIndexOf(req, e.To);
        foreach (var (role, direction, shape, approach, geomSign) in SplitMemberOptions(s))
        {
            step?.Invoke();
            // Two members may not step in the same direction, so each direction is used at most
            // once within a group.
            if (acc.Any(m => SplitDirection(s, m) == direction)) continue;
            // The sign gives which way the target must lie: +1 means a lane at or below, -1 at or
            // above, and 0 the decision's own lane.
            var sgn = direction == Side.Right ? 1 : direction == Side.Left ? -1
                : shape is Shape.SideDown or Shape.Across ? (s == Side.Right ? 1 : -1)
                : approach switch { Side.Right => -1, Side.Left => 1, _ => 0 };
            // For example, with sign +1 a target at lane 2 under a decision at lane 3 is rejected.
            if (sgn > 0 ? tl < dl : sgn < 0 ? tl > dl : tl != dl) continue; // one step along the designated side
            acc.Add(new TreeMember(e.Id, role, shape, s, approach, geomSign));
            foreach (var rest in SplitAssignments(req, d, s, members, i + 1, acc, step)) yield return rest;
            // acc is shared across the recursion, so every yielded list is a copy made before
            // backtracking.
            acc.RemoveAt(acc.Count - 1);
        }
    }

    /// <summary>The side a group member steps toward: its role along the splitting node's side.</summary>
    private static Side SplitDirection(Side trunk, TreeMember m) =>
        m.Role == TreeRole.Straight ? trunk
        : trunk is Side.Right or Side.Left ? Side.Bottom
        : m.To == Side.Left ? Side.Right : Side.Left;

    /// <summary>
    /// The (role, direction, shape, approach side, geometry sign) alphabet of the split local form over one
    /// spine (§16.7).
    /// </summary>
    private static IEnumerable<(TreeRole, Side, Shape, Side, int)> SplitMemberOptions(Side s)
    {
        if (s is Side.Right or Side.Left)
        {
            var sign = s == Side.Right ? 1 : -1;
            yield return (TreeRole.Turn, Side.Bottom, Shape.SideDown, Side.Top, sign);
            yield return (TreeRole.Straight, s, Shape.SideDown, Side.Top, sign);
            yield return (TreeRole.Straight, s, Shape.Across, Mirror(s), sign);
            yield break;
        }
        yield return (TreeRole.Straight, Side.Bottom, Shape.Down, Side.Top, 1);
        yield return (TreeRole.Straight, Side.Bottom, Shape.DownSide, Side.Left, 1);
        yield return (TreeRole.Straight, Side.Bottom, Shape.DownSide, Side.Right, -1);
        yield return (TreeRole.Turn, Side.Right, Shape.DownSide, Side.Left, 1);
        yield return (TreeRole.Turn, Side.Left, Shape.DownSide, Side.Right, -1);
    }

    /// <summary>The split companions' roles and sides over their enumerated order (§1, §14.3).</summary>
    private static IEnumerable<List<TreeMember>> OtherRoles(DomainRequest req, NodeId d, List<EdgeSpec> others,
        List<Side> taken, int i, List<TreeMember> acc, Dictionary<EdgeId, BendLicence> bends, Action? step)
    {
        if (i == others.Count)
        {
            yield return [.. acc];
            yield break;
        }
        var e = others[i];
        var dl = LaneIndexOf(req, d);
        var tl = LaneIndexOf(req, e.To);
        var options = new List<TreeMember>();
        // A companion in the decision's own lane may drop straight or leave by either vertical
        // side. Off-lane companions get a single form chosen by their licence.
        if (tl == dl)
        {
            options.Add(new TreeMember(e.Id, TreeRole.Straight, Shape.Down, Side.Bottom, Side.Top, 1));
            options.Add(new TreeMember(e.Id, TreeRole.Straight, Shape.Across, Side.Right, Side.Left, 1));
            options.Add(new TreeMember(e.Id, TreeRole.Straight, Shape.Across, Side.Left, Side.Right, -1));
        }
        else
        {
            var sign = tl > dl ? 1 : -1;
            var side = tl > dl ? Side.Right : Side.Left;
            if (bends.TryGetValue(e.Id, out var iem) && iem.Kind == BendLicenceKind.InterveningTarget)
                options.Add(new TreeMember(e.Id, TreeRole.Straight, Shape.DownSide, Side.Bottom, Mirror(side), sign));
            else if (bends.TryGetValue(e.Id, out var sap) && sap.Kind == BendLicenceKind.StrictAlternatePath)
                options.Add(new TreeMember(e.Id, TreeRole.Straight, Shape.SideDown, side, Side.Top, sign));
            else
                options.Add(new TreeMember(e.Id, TreeRole.Straight, Shape.Across, side, Mirror(side), sign));
        }
        foreach (var m in options)
        {
            step?.Invoke();
            // Each exit side of the decision is used once; taken starts with the split side, so
            // companions never share it with the group.
            if (taken.Contains(m.From)) continue;
            taken.Add(m.From);
            acc.Add(m);
            foreach (var rest in OtherRoles(req, d, others, taken, i + 1, acc, bends, step)) yield return rest;
            acc.RemoveAt(acc.Count - 1);
            // This removes the side added just above; it is the last entry because the recursion
            // restores taken before returning.
            taken.RemoveAt(taken.Count - 1);
        }
    }

    /// <summary>
    /// The fan-in offers of every node with ascending parents (§6.4, 07-scoring §7), kept per request unless
    /// a held set is given (§17.3.5, §33 P7).
    /// </summary>
    private static List<FanInOffer> FanInOffers(DomainRequest req, ISet<EdgeId> returns, Action? step,
        ImmutableArray<BendLicence> licences, List<(NodeId To, Side Side, int Depth)>? held = null)
    {
        // A held set bypasses the cache, since the kept key is built from the request, returns and
        // licences only.
        if (step is null || held is not null) // a held set is not a function of the request alone (§24, §33 P7)
            return FanInOffersOf(req, returns, step, licences, held);
        return KeptAnswer(req, new KeptKey(5, ReturnsIndex(req, returns), Identity(licences), null, null, null, null),
            step, s => FanInOffersOf(req, returns, s, licences, null));
    }
}
