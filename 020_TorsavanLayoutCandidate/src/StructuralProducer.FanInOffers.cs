/*
 * Builds the candidate options the structural producer hands on: fan-in offers for nodes with
 * several forward incoming edges, and the region positions described to a solver as domains, value
 * orders and placement clashes. FanInOffersOf groups each node's incoming edges, FanInAssignments
 * backtracks over the options FanInMemberOptions gives each edge, and FanInApproach keeps the
 * approaches within one offer distinct. RegionPositionsOf lays positions out from a region tree in
 * a fixed order: branches and chains, then merges, then decision roles. The three public Region
 * methods read positions through RegionPositions, can drop the trailing role entries, and return
 * null once the stage budget stops them. Their results are indexed by position, so they line up
 * only when built from the same request and roles flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    /// <summary>
    /// The fan-in offers of every node with two or more non-return
    /// incoming edges, per entry side and per member assignment.
    /// </summary>
    private static List<FanInOffer> FanInOffersOf(
        DomainRequest req,
        ISet<EdgeId> returns,
        Action? step,
        ImmutableArray<BendLicence> licences,
        List<(NodeId Node, Side Side, int Count)>? held)
    {
        var offers = new List<FanInOffer>();
        // Depths, bend licences and the three-way decision set are computed once here and shared
        // by every node in the loop below.
        var depth = ForwardDepths(req, returns, step);
        var bends = StructuralLicences(licences);
        var threeWay = ThreeWayDecisions(req, returns, step);
        foreach (var v in req.Nodes.Select(n => n.Id))
        {
            // Return edges are left out, and the sort by source depth, then source lane, then edge
            // id fixes the member order, which in turn fixes the subset order and the order of the
            // offers.
            var incoming = req.Edges
                .Where(e => e.To.Equals(v) && !returns.Contains(e.Id))
                .OrderBy(e => depth[e.From], IntOrder)
                .ThenBy(e => LaneIndexOf(req, e.From), IntOrder)
                .ThenBy(e => e.Id, EdgeId.Ordinal)
                .ToList();
            // A single incoming edge is not a fan-in.
            if (incoming.Count < 2)
                continue;
            var groups = new List<List<EdgeSpec>>();
            // Above three edges, the full set gets one over-capacity offer of straight Down
            // members instead of being enumerated. Its smaller subsets are still offered below.
            if (incoming.Count > 3)
            {
                offers.Add(new FanInOffer(
                    v,
                    Side.Top,
                    incoming
                        .Select(e => new TreeMember(e.Id, TreeRole.Straight, Shape.Down, Side.Bottom, Side.Top, 1))
                        .ToImmutableArray(),
                    "LanedFanInOverCapacity"));
            }
            else
            {
                // With two or three edges, the full set is the first group tried.
                groups.Add(incoming);
            }
            // Subsets run from the largest proper size, at most 3, down to 2. Three edges give the
            // full set and then three pairs. Two edges give only the full set, since k starts at
            // 1. Five edges give ten triples and ten pairs.
            for (var k = Math.Min(incoming.Count - 1, 3); k >= 2; k--)
            {
                foreach (var subset in Subsets(incoming, k))
                    groups.Add(subset);
            }
            var decision = threeWay.Contains(v);
            foreach (var group in groups)
            {
                step?.Invoke();
                // A group with two edges from the same source node is skipped.
                if (group.Select(e => e.From).Distinct().Count() != group.Count)
                    continue;
                foreach (var side in new[] { Side.Top, Side.Left, Side.Right })
                {
                    // At a three-way decision only the Top side becomes offers. For Left and Right
                    // the number of assignments is recorded in held, when held is given, and
                    // nothing is offered.
                    if (decision && side != Side.Top)
                    {
                        if (held != null)
                        {
                            var count = FanInAssignments(req, v, side, group, 0, new List<TreeMember>(), bends, step).Count();
                            if (count > 0)
                                held.Add((v, side, count));
                        }
                    }
                    else
                    {
                        // Each offer is built from its own assignment list, so the offers do not
                        // share member lists.
                        foreach (var members in FanInAssignments(req, v, side, group, 0, new List<TreeMember>(), bends, step))
                            offers.Add(new FanInOffer(v, side, members.ToImmutableArray(), null));
                    }
                }
            }
        }
        return offers;
    }

    /// <summary>Every subset of <paramref name="size"/> items, in lexicographic index order.</summary>
    private static IEnumerable<List<EdgeSpec>> Subsets(List<EdgeSpec> items, int size)
    {
        // The index array starts as 0..size-1 and moves through combinations in lexicographic
        // order. With four items and size 2 this gives [0,1], [0,2], [0,3], [1,2], [1,3], [2,3].
        var index = new int[size];
        for (var i = 0; i < size; i++)
            index[i] = i;
        while (true)
        {
            yield return index.Select(at => items[at]).ToList();
            var last = size - 1;
            // Find the rightmost index that can still move up. Slot last may go no higher than
            // items.Count - size + last.
            while (last >= 0 && index[last] == items.Count - size + last)
                last--;
            // Every index is at its maximum, so the last combination has already been yielded.
            if (last < 0)
                yield break;
            // Advance that index and reset all later indices to consecutive values just after it.
            index[last]++;
            for (var j = last + 1; j < size; j++)
                index[j] = index[j - 1] + 1;
        }
    }

    /// <summary>
    /// Every assignment of member options to the fan-in edges with distinct
    /// approaches and at least one turn.
    /// </summary>
    private static IEnumerable<List<TreeMember>> FanInAssignments(
        DomainRequest req,
        NodeId v,
        Side s,
        List<EdgeSpec> members,
        int i,
        List<TreeMember> acc,
        Dictionary<EdgeId, BendLicence> bends,
        Action? step)
    {
        // A complete assignment counts only if some member turns. All-straight assignments are
        // dropped.
        if (i == members.Count)
        {
            // acc is reused by the backtracking, so a copy is yielded.
            if (acc.Any(m => m.Role == TreeRole.Turn))
                yield return acc.ToList();
            yield break;
        }
        var e = members[i];
        var targetLane = LaneIndexOf(req, v);
        var sourceLane = LaneIndexOf(req, e.From);
        var decision = req.Node(e.From).Kind == ShapeKind.Decision;
        // A missing licence leaves licence null, which the decision checks below treat as a
        // rejection.
        bends.TryGetValue(e.Id, out var licence);
        foreach (var (role, approach, shape, from, direction) in FanInMemberOptions(s, sourceLane, targetLane))
        {
            step?.Invoke();
            // No two members may approach from the same side. A Top tail allows the approaches
            // Top, Left and Right, so at most three members. A Left or Right tail allows only its
            // own side and Top, so a three-edge group gets no assignment there.
            if (acc.Any(m => FanInApproach(s, m) == approach))
                continue;
            // A bent member leaving a decision needs a licence of the matching kind. SideDown
            // needs StrictAlternatePath and DownSide needs InterveningTarget. A missing licence
            // rules the option out.
            if (decision && shape == Shape.SideDown &&
                (licence is null || licence.Kind != BendLicenceKind.StrictAlternatePath))
                continue;
            if (decision && shape == Shape.DownSide &&
                (licence is null || licence.Kind != BendLicenceKind.InterveningTarget))
                continue;
            // Push, recurse into the next member, then pop, so acc holds exactly the first i
            // choices again before the next option is tried.
            acc.Add(new TreeMember(e.Id, role, shape, from, s, direction));
            foreach (var assignment in FanInAssignments(req, v, s, members, i + 1, acc, bends, step))
                yield return assignment;
            acc.RemoveAt(acc.Count - 1);
        }
    }

    /// <summary>The side from which a member approaches the fan-in tail.</summary>
    private static Side FanInApproach(Side tail, TreeMember m) =>
        m.Role == TreeRole.Straight
            ? tail
            : tail is Side.Left or Side.Right
                ? Side.Top
                : m.From == Side.Right ? Side.Left : Side.Right;

    /// <summary>The member options for a fan-in entered at <paramref name="s"/>.</summary>
    private static IEnumerable<(TreeRole Role, Side Approach, Shape Shape, Side From, int Direction)> FanInMemberOptions(
        Side s,
        int ul,
        int vl)
    {
        // A Top entry gets exactly one straight option, chosen by lane order. Turns approach from
        // the left when the source lane is at or left of the target lane, and from the right when
        // it is at or right of it.
        if (s == Side.Top)
        {
            if (ul == vl)
                yield return (TreeRole.Straight, Side.Top, Shape.Down, Side.Bottom, 1);
            else if (ul < vl)
                yield return (TreeRole.Straight, Side.Top, Shape.SideDown, Side.Right, 1);
            else
                yield return (TreeRole.Straight, Side.Top, Shape.SideDown, Side.Left, -1);
            // In the same lane, for example ul = vl = 2, both turns apply, giving three options in
            // all: Straight Down, Turn Left and Turn Right.
            if (ul <= vl)
                yield return (TreeRole.Turn, Side.Left, Shape.SideDown, Side.Right, 1);
            if (ul >= vl)
                yield return (TreeRole.Turn, Side.Right, Shape.SideDown, Side.Left, -1);
            yield break;
        }
        var left = s == Side.Left;
        // A side entry offers straight options, Across and DownSide, only when the source lane is
        // at or beyond the entered side, that is ul <= vl for Left and ul >= vl for Right.
        // Otherwise a different-lane source gets no option at all.
        if (left ? ul <= vl : ul >= vl)
        {
            yield return (TreeRole.Straight, s, Shape.Across, left ? Side.Right : Side.Left, left ? 1 : -1);
            yield return (TreeRole.Straight, s, Shape.DownSide, Side.Bottom, left ? 1 : -1);
        }
        // A turn into a side, approaching from Top, exists only for a source in the target's lane.
        if (ul == vl)
            yield return (TreeRole.Turn, Side.Top, Shape.DownSide, Side.Bottom, left ? 1 : -1);
    }

    /// <summary>The domain size of each region position, in position order.</summary>
    /// <remarks>Null on budget exhaustion.</remarks>
    public static ImmutableArray<int>? RegionDomains(
        DomainRequest request,
        StageBudget b,
        bool roles = true,
        bool lanes = true)
    {
        try
        {
            var positions = RegionPositions(request, b, out _, out var onRoles, lanes);
            // Role positions are the last onRoles entries, so trimming the tail removes only them.
            if (!roles)
                positions.RemoveRange(positions.Count - onRoles, onRoles);
            var builder = ImmutableArray.CreateBuilder<int>(positions.Count);
            foreach (var p in positions)
                builder.Add(p.Domain);
            return builder.MoveToImmutable();
        }
        catch (StageBudget.StopException)
        {
            // Budget exhaustion anywhere inside the try gives null instead of a partial array.
            return null;
        }
    }

    /// <summary>
    /// Per region position, its values ordered by cost factor, then by value.
    /// </summary>
    /// <remarks>Null on budget exhaustion.</remarks>
    public static ImmutableArray<ImmutableArray<int>>? RegionValueOrders(
        DomainRequest request,
        System.Collections.Generic.IReadOnlyDictionary<NodeId, Dyadic> half,
        Dyadic d,
        StageBudget b,
        bool roles = true)
    {
        ArgumentNullException.ThrowIfNull(half);
        try
        {
            var positions = RegionPositions(request, b, out _, out var onRoles, true);
            if (!roles)
                positions.RemoveRange(positions.Count - onRoles, onRoles);
            // kStep is the fixed amount added to the target node's half value for a bent branch
            // value.
            var kStep = Dyadic.FromInteger(14);
            var builder = ImmutableArray.CreateBuilder<ImmutableArray<int>>(positions.Count);
            foreach (var p in positions)
            {
                b.Step();
                var values = new System.Collections.Generic.List<(Dyadic Factor, int V)>(p.Domain);
                NodeId? fromDecision = null;
                // Only branch positions get non-zero factors. For every other kind all factors are
                // Zero, so the order is just 0..Domain-1.
                if (p.Kind == RegionPositionKind.Branch)
                {
                    // The source is taken from the matching edge. The whole edge list is scanned
                    // without stopping early, so each edge costs one budget step.
                    foreach (var e in request.Edges)
                    {
                        b.Step();
                        if (e.Id.Equals(p.Edge))
                            fromDecision = e.From;
                    }
                }
                for (var v = 0; v < p.Domain; v++)
                {
                    b.Step();
                    Dyadic f;
                    if (fromDecision is { } decision)
                    {
                        // For a branch, value 0 costs the smaller of half[decision] + d and
                        // half[node] + 14, and values 1 and 2 cost half[node] + 14. With
                        // half[node] = 2, half[decision] = 1 and d = 4, the factors are 5, 16 and
                        // 16, so the order is 0, 1, 2. Value 0 never costs more than 1 or 2.
                        f = v switch
                        {
                            >= 3 => Zero,
                            >= 1 => Add(half[p.Node], kStep),
                            _ => Min(Add(half[decision], d), Add(half[p.Node], kStep)),
                        };
                    }
                    else
                    {
                        f = Zero;
                    }
                    values.Add((f, v));
                }
                // Ties in factor fall back to the value, so the order is fully determined.
                values.Sort(static (x, y) => x.Factor != y.Factor ? x.Factor.CompareTo(y.Factor) : x.V.CompareTo(y.V));
                var builder2 = ImmutableArray.CreateBuilder<int>(values.Count);
                foreach (var (_, v) in values)
                    builder2.Add(v);
                builder.Add(builder2.MoveToImmutable());
            }
            return builder.MoveToImmutable();
        }
        catch (StageBudget.StopException)
        {
            return null;
        }
    }

    /// <summary>
    /// The placement clashes between region positions: a (position, value, -1, 0)
    /// entry for each check on an exit of a three-way in-lane decision, then a
    /// (position, value, position, value) pair for each two checks of different
    /// positions on the same node and side.
    /// </summary>
    /// <remarks>Null on budget exhaustion.</remarks>
    public static ImmutableArray<(int, int, int, int)>? RegionPlaceClashes(
        DomainRequest request,
        StageBudget b,
        bool roles = true)
    {
        try
        {
            var positions = RegionPositions(request, b, out _, out var onRoles, true);
            if (!roles)
                positions.RemoveRange(positions.Count - onRoles, onRoles);
            var checks = new System.Collections.Generic.List<(int Position, int Value, NodeId Node, Side Side)>();
            for (var i = 0; i < positions.Count; i++)
            {
                b.Step();
                var p = positions[i];
                // A merge check exists only in a request without lanes and only for value Domain -
                // 1 when that value is at least 3. Three incoming edges give domain 4, so a check
                // for value 3 at the Top of the merge node. Two incoming edges give domain 2 and
                // no check.
                if (p.Kind == RegionPositionKind.Merge)
                {
                    if (!request.Lanes.IsEmpty || p.Domain <= 1)
                        continue;
                    var k = p.Domain - 1;
                    if (k < 3)
                        continue;
                    checks.Add((i, k, p.Node, Side.Top));
                    continue;
                }
                // Role positions produce no checks.
                if (p.Kind == RegionPositionKind.Role)
                    continue;
                NodeId? from = null;
                foreach (var e in request.Edges)
                {
                    b.Step();
                    if (e.Id.Equals(p.Edge))
                        from = e.From;
                }
                // A position whose edge is not in the request adds no checks.
                if (from is not { } fromNode)
                    continue;
                // Value 0 adds no checks. Each value from 1 upward occupies one side of the source
                // and one side of the target.
                for (var v = 1; v < p.Domain; v++)
                {
                    b.Step();
                    // Values 1 and 3 leave the source on the Right, and values 2 and 4 on the
                    // Left.
                    var port = v == 1 || v == 3;
                    var side = port ? Side.Right : Side.Left;
                    var branch = p.Kind == RegionPositionKind.Branch;
                    // Branch values, and chain values 3 and up, enter the target on the side
                    // opposite the exit; chain values 1 and 2 enter at Top. A chain of domain 5
                    // gives source/target sides Right/Top, Left/Top, Right/Left and Left/Right for
                    // values 1 to 4.
                    var boundary = branch || v >= 3;
                    checks.Add((i, v, fromNode, side));
                    checks.Add((i, v, p.Node, boundary ? (side == Side.Right ? Side.Left : Side.Right) : Side.Top));
                }
            }
            var clashes = ImmutableArray.CreateBuilder<(int, int, int, int)>();
            var returns = new System.Collections.Generic.HashSet<EdgeId>();
            // A request without analysis is treated as having no return edges.
            foreach (var r in request.Analysis?.Returns ?? [])
            {
                b.Step();
                returns.Add(r.Edge);
            }
            var decisionExits = new System.Collections.Generic.HashSet<(NodeId, Side)>();
            foreach (var node in request.Nodes)
            {
                b.Step();
                if (node.Kind != ShapeKind.Decision)
                    continue;
                var outgoing = 0;
                foreach (var e in request.Edges)
                {
                    b.Step();
                    if (e.From.Equals(node.Id) && !returns.Contains(e.Id))
                        outgoing++;
                }
                // Only decisions with exactly three forward exits whose branches stay in lane have
                // all three exits reserved.
                if (outgoing != 3 || !RegionBranchesInLane(request, node.Id, returns, b))
                    continue;
                decisionExits.Add((node.Id, Side.Bottom));
                decisionExits.Add((node.Id, Side.Left));
                decisionExits.Add((node.Id, Side.Right));
            }
            // A check that lands on a reserved exit becomes a single-position clash, marked by -1
            // and 0 in the second slot.
            foreach (var (i, v, cell, side) in checks)
            {
                b.Step();
                if (decisionExits.Contains((cell, side)))
                    clashes.Add((i, v, -1, 0));
            }
            // Every pair of checks is compared, so the cost grows with the square of the check
            // count.
            for (var x = 0; x < checks.Count; x++)
            for (var y = x + 1; y < checks.Count; y++)
            {
                b.Step();
                var (i, v, cell, side) = checks[x];
                var (i2, v2, cell2, side2) = checks[y];
                // Checks of the same position never clash with each other, because a position
                // takes only one value at a time.
                if (i == i2 || !cell.Equals(cell2) || side != side2)
                    continue;
                // Each pair is stored with the lower position index first.
                clashes.Add(i < i2 ? (i, v, i2, v2) : (i2, v2, i, v));
            }
            return clashes.ToImmutable();
        }
        catch (StageBudget.StopException)
        {
            return null;
        }
    }

    /// <summary>
    /// The region positions in canonical order: branches and chains, then
    /// merges, then decision roles (their count in <paramref name="roles"/>).
    /// </summary>
    private static (List<RegionPosition> Positions, KeptPositions Kept) RegionPositionsOf(
        DomainRequest request,
        StructuralAnalysis analysis,
        StageBudget b,
        out RegionTree tree,
        out int roles,
        long start)
    {
        roles = 0;
        var positions = new List<RegionPosition>();
        tree = RegionTree.Build(request, b, out _);
        // A null tree means building it stopped early. The stop reason is Cancelled if
        // cancellation was requested, otherwise BudgetExhausted.
        if (tree == null)
            throw new StageBudget.StopException(
                StagePhase.Factory,
                b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
        // The budget spent since start up to this point is booked to building the tree. The rest
        // of this method is booked separately in KeptPositions.
        var treeSpent = b.Spent - start;
        var returns = new HashSet<EdgeId>();
        foreach (var r in analysis.Returns)
        {
            b.Step();
            returns.Add(r.Edge);
        }
        // Every node gets an entry first, so nodes with no edges still count as 0 incoming and 0
        // outgoing. The edge loop indexes by its endpoints and relies on each endpoint being a
        // request node.
        var incoming = new Dictionary<NodeId, List<EdgeSpec>>();
        var outgoing = new Dictionary<NodeId, int>();
        foreach (var node in request.Nodes)
        {
            b.Step();
            incoming[node.Id] = new List<EdgeSpec>();
            outgoing[node.Id] = 0;
        }
        foreach (var e in request.Edges)
        {
            b.Step();
            if (!returns.Contains(e.Id))
            {
                incoming[e.To].Add(e);
                outgoing[e.From]++;
            }
        }
        var merges = new List<RegionPosition>();
        var rolePositions = new List<RegionPosition>();
        foreach (var x in tree.CanonicalOrder)
        {
            b.Step();
            // A role position is checked independently of the merge and single-edge cases below,
            // so one node can produce both a role and another position.
            if (outgoing[x] == 2 &&
                request.Node(x).Kind == ShapeKind.Decision &&
                RegionBranchesInLane(request, x, returns, b))
                rolePositions.Add(new RegionPosition(RegionPositionKind.Role, x, null, 4));
            var into = incoming[x];
            if (into.Count >= 2)
            {
                // A merge whose sources all have no incoming edges gets no position at all.
                var allSources = true;
                foreach (var e in into)
                {
                    b.Step();
                    if (incoming[e.From].Count > 0)
                        allSources = false;
                }
                if (!allSources)
                {
                    // Without lanes, a merge of three or more edges gets one extra value. Three
                    // edges therefore give domain 4, which is the value RegionPlaceClashes checks
                    // at Top.
                    var extra = into.Count < 3 || request.Lanes.Length != 0 ? 0 : 1;
                    merges.Add(new RegionPosition(RegionPositionKind.Merge, x, null, into.Count + extra));
                }
            }
            else if (into.Count == 1 &&
                     outgoing[into[0].From] == 1 &&
                     RegionInLane(request, into[0].From, x, b))
            {
                // A single in-lane edge from a node with one forward exit becomes a branch of
                // domain 3 when that source is a decision, and a chain of domain 5 otherwise.
                var decision = request.Node(into[0].From).Kind == ShapeKind.Decision;
                positions.Add(decision
                    ? new RegionPosition(RegionPositionKind.Branch, x, into[0].Id, 3)
                    : new RegionPosition(RegionPositionKind.Chain, x, into[0].Id, 5));
            }
        }
        // Merges and roles are appended after the branches and chains, so the roles are always the
        // trailing entries that callers trim.
        positions.AddRange(merges);
        positions.AddRange(rolePositions);
        roles = rolePositions.Count;
        // KeptPositions receives its own copy of the list, so later trimming of the returned list
        // does not change it.
        return (positions, new KeptPositions(positions.ToList(), tree, roles, treeSpent, b.Spent - start - treeSpent));
    }
}
