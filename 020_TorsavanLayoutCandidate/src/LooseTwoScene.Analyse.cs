using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>The candidate slide's loose part: a component hung off one lane member.</summary>
/// <remarks>
/// The loose nodes are split into components connected over the links between them. Each component
/// must be a simple path whose links all point one way along it. It may attach to at most one lane
/// node, and only at one of its end members. That lane node must be in the first or last lane.
/// Each component has one or two candidate bands. Each component with two candidates adds one bit
/// to the lattice.
/// </remarks>
public sealed partial class LooseTwoScene
{
    public static LooseTwoAnalysis Analyse(AdmittedContext context, StageBudget b, bool parallel)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(b);
        // m marks the budget already spent, so every result, refusal or not, reports only this
        // stage's work as b.Spent - m.
        long m = b.Spent;
        var request = context.Request;
        var lanes = InputSized.List<RequestLane>(b, request.Lanes.Count, "looseTwo.lanes");
        foreach (var x in request.Lanes.Values) { b.Step(); lanes.Add(x); }
        b.Charge(SortWork(lanes.Count)); lanes.Sort(LaneOrder);
        var laneIndex = InputSized.Map<LaneId, int>(b, lanes.Count, "looseTwo.laneIndex");
        for (int i = 0; i < lanes.Count; i++) { b.Step(); laneIndex[lanes[i].Id] = i; }
        var nodes = InputSized.List<RequestNode>(b, request.Nodes.Count, "looseTwo.nodes");
        foreach (var x in request.Nodes.Values) { b.Step(); if (x.Loose is not null) nodes.Add(x); }
        b.Charge(SortWork(nodes.Count)); nodes.Sort(NodeOrder);
        var ids = InputSized.Set(b, nodes.Count, "looseTwo.ids", NodeId.Ordinal);
        foreach (var x in nodes) { b.Step(); ids.Add(x.Id); }
        // The canvas rectangle wins over the intent canvas. Without either, no band hint can be
        // read, so the whole analysis is refused.
        var tl = request.Canvas?.InnerRect ?? request.IntentCanvas?.InnerRect;
        if (tl is null)
            return Refused("LooseBandExhausted", "the request has no inner rectangle to read a hint against", b.Spent - m);
        Dyadic x0 = tl.X, y0 = tl.Y, x1 = Add(tl.X, tl.Width), y1 = Add(tl.Y, tl.Height);
        bool stackX = StackingIsX(request.Map);
        var nodeList = InputSized.Builder<LooseNode>(b, nodes.Count, "looseTwo.nodeRecords");
        var hinted = InputSized.Map<NodeId, int>(b, nodes.Count, "looseTwo.hinted", NodeId.Ordinal);
        foreach (var x in nodes)
        {
            b.Step();
            Dyadic cx = Add(x.Loose!.X, Half(x.FloorWidth)), cy = Add(x.Loose.Y, Half(x.FloorHeight));
            nodeList.Add(new LooseNode(x.Id, KindOf(x.Kind), new Pt<Slide>(cx, cy)));
            hinted[x.Id] = HintBand(stackX, cx, cy, x0, y0, x1, y1);
        }
        // The loose components: connected over the loose edges (an endpoint in no lane).
        var parent = InputSized.Map<NodeId, NodeId>(b, nodes.Count, "looseTwo.parent", NodeId.Ordinal);
        foreach (var x in nodes) { b.Step(); parent[x.Id] = x.Id; }
        var edges = InputSized.List<RequestEdge>(b, request.Edges.Count, "looseTwo.edges");
        // Only edges with at least one loose endpoint are kept. Sorting them by id fixes the order
        // of unions and of classification, so roots and lists come out the same on every run.
        foreach (var e in request.Edges.Values) { b.Step(); if (ids.Contains(e.From) || ids.Contains(e.To)) edges.Add(e); }
        b.Charge(SortWork(edges.Count)); edges.Sort(EdgeOrder);
        foreach (var e in edges)
        {
            b.Step();
            if (ids.Contains(e.From) && ids.Contains(e.To))
            {
                var ra = Root(parent, e.From, b); var rb = Root(parent, e.To, b);
                // The root with the smaller ordinal id always wins. A component's root is
                // therefore its least member id, whatever order the edges arrive in.
                if (!ra.Equals(rb)) { if (NodeId.Ordinal.Compare(ra, rb) < 0) parent[rb] = ra; else parent[ra] = rb; }
            }
        }
        var groups = InputSized.Map<NodeId, List<NodeId>>(b, nodes.Count, "looseTwo.groups", NodeId.Ordinal);
        var rootsInOrder = InputSized.List<NodeId>(b, nodes.Count, "looseTwo.roots");
        foreach (var x in nodes)
        {
            b.Step();
            var r = Root(parent, x.Id, b);
            // rootsInOrder follows node id order, so components are numbered by their least
            // member.
            if (!groups.TryGetValue(r, out var g)) { groups[r] = g = new List<NodeId>(); rootsInOrder.Add(r); }
            g.Add(x.Id);
        }
        // Edges are classified by the component of their loose endpoint. A link joins two loose
        // nodes. An attachment joins a loose node to a node outside the loose set.
        var linksOf = InputSized.Map<NodeId, List<RequestEdge>>(b, rootsInOrder.Count, "looseTwo.linksOf", NodeId.Ordinal);
        var attachmentsOf = InputSized.Map<NodeId, List<RequestEdge>>(b, rootsInOrder.Count, "looseTwo.attachmentsOf", NodeId.Ordinal);
        foreach (var r in rootsInOrder) { b.Step(); linksOf[r] = new List<RequestEdge>(); attachmentsOf[r] = new List<RequestEdge>(); }
        foreach (var e in edges)
        {
            b.Step();
            bool fromL = ids.Contains(e.From), toL = ids.Contains(e.To);
            if (fromL && toL) linksOf[Root(parent, e.From, b)].Add(e);
            else attachmentsOf[Root(parent, fromL ? e.From : e.To, b)].Add(e);
        }
        var components = InputSized.Builder<LooseTwoComponent>(b, rootsInOrder.Count, "looseTwo.components");
        var flippable = InputSized.Builder<int>(b, rootsInOrder.Count, "looseTwo.flippable");
        var groupOf = InputSized.Builder<int>(b, rootsInOrder.Count, "looseTwo.groupOf");
        var neighbours = InputSized.Builder<NodeId>(b, rootsInOrder.Count, "looseTwo.neighbours");
        var groupIndex = InputSized.Map<NodeId, int>(b, rootsInOrder.Count, "looseTwo.groupIndex", NodeId.Ordinal);
        // Per lane neighbour, across the loose components: the attachments it has taken so far, and
        // how many of those have a decision as their source.
        var perNeighbour = InputSized.Map<NodeId, (int Attachments, int Through)>(b, rootsInOrder.Count, "looseTwo.perNeighbour", NodeId.Ordinal);
        foreach (var root in rootsInOrder)
        {
            var members = groups[root]; var links = linksOf[root]; var attachments = attachmentsOf[root];
            int n = members.Count;
            // The member index, link walk and orientation passes are charged here in one sum
            // rather than per step.
            b.Charge(1L + 10L * n + 4L * links.Count);
            var index = InputSized.Map<NodeId, int>(b, n, "looseTwo.memberIndex", NodeId.Ordinal);
            for (int i = 0; i < n; i++) index[members[i]] = i;
            var degree = new int[n]; var nearEnd = new int[n]; var farEnd = new int[n];
            Array.Fill(nearEnd, -1); Array.Fill(farEnd, -1);
            bool branches = false; int parallels = 0;
            foreach (var edge in links)
            {
                if (edge.From.Equals(edge.To))
                    return Refused("LooseComponentOutsideFamily", "the loose edge " + edge.Id.Value + " is a self-loop", b.Spent - m);
                int u = index[edge.From], v = index[edge.To];
                // A second link over one of the pair's sites is not a broken run: it is parallel flow,
                // admitted when the build is asked for it, and grouped below into a fan on that station.
                if (nearEnd[u] == v || farEnd[u] == v)
                {
                    if (parallel) { parallels++; continue; }
                    var st = NodeId.Ordinal.Compare(edge.From, edge.To) < 0 ? edge.From : edge.To;
                    var en = NodeId.Ordinal.Compare(edge.From, edge.To) < 0 ? edge.To : edge.From;
                    return Refused("LooseParallelLinkNotConstructed", "two links join " + st.Value + " and " + en.Value + "; parallel loose edges are not constructed", b.Spent - m);
                }
                // The non-short-circuit | makes both Join calls always run, so both endpoints
                // record the link even when the first already overflowed.
                branches |= !Join(degree, nearEnd, farEnd, u, v) | !Join(degree, nearEnd, farEnd, v, u);
            }
            // With no member of degree above two and exactly n - 1 distinct links, a connected
            // component can only be a path. One more link closes a cycle, and branching is caught
            // above.
            if (branches || links.Count - parallels != n - 1)
                return Refused("LooseComponentOutsideFamily",
                    "the loose component " + Named(members) + " is not a simple path; it branches or closes a cycle", b.Spent - m);
            // Only a path end can have degree 0 or 1, so head stops at an end. A single member has
            // degree 0 and walks to itself.
            int head = 0; while (degree[head] > 1) head++;
            var walk = new int[n]; var placeOf = new int[n];
            int acc = -1, next = head;
            // Each step moves to the neighbour that is not the previous member. For a-b-c from a,
            // the walk is a, b, c. At the far end the unused slot is -1, and next is never read
            // again.
            for (int p = 0; p < n; p++) { walk[p] = next; placeOf[next] = p; int after = nearEnd[next] != acc ? nearEnd[next] : farEnd[next]; acc = next; next = after; }
            // The geometric orientation of the run: +1 when flow reads from the first member to the last.
            int sign = 0;
            foreach (var edge in links)
            {
                // Every link joins adjacent walk places, so along is +1 exactly when the link
                // points from the head toward the other end.
                int along = placeOf[index[edge.To]] > placeOf[index[edge.From]] ? 1 : -1;
                if (sign != 0 && along != sign)
                    return Refused("LooseRunNotDirected", "the links of the loose run " + Named(members, walk)
                        + " do not all point one way along it; " + edge.Id.Value + " runs against the others", b.Spent - m);
                sign = along;
            }
            var order = InputSized.Builder<NodeId>(b, n, "looseTwo.order");
            // When the links run against the walk, the walk is read backwards so that order always
            // goes source to sink. A run with no links keeps sign 0 and is read forwards.
            for (int k = 0; k < n; k++) order.Add(members[walk[sign == -1 ? n - 1 - k : k]]);
            // The member order is source to sink. Each link is put at its slot along that order.
            // With parallel links, each slot holds its sorted group, and the first of the group
            // stands for the slot.
            var chain = InputSized.Builder<EdgeId>(b, Math.Max(n - 1, 0), "looseTwo.chain");
            var renders = new EdgeId[Math.Max(n - 1, 0)];
            foreach (var edge in links)
            {
                int slot = placeOf[index[edge.From]];
                // slot is the From member's walk place. Going forwards, that is the link's index.
                // Going backwards, From sits one place further along, and n - 1 - slot gives the
                // index: with n = 3, slot 2 gives 0.
                renders[sign == -1 ? n - 1 - slot : slot] = edge.Id;
            }
            var parallelStationEdges = ImmutableArray<ImmutableArray<EdgeId>>.Empty;
            if (parallels > 0)
            {
                var groupsAt = InputSized.List<List<RequestEdge>>(b, Math.Max(n - 1, 0), "looseTwo.parallelPairs");
                for (int i = 0; i + 1 < n; i++) groupsAt.Add(new List<RequestEdge>());
                foreach (var edge in links)
                {
                    b.Step();
                    int slot = placeOf[index[edge.From]];
                    groupsAt[sign == -1 ? n - 1 - slot : slot].Add(edge);
                }
                var built = InputSized.Builder<ImmutableArray<EdgeId>>(b, groupsAt.Count, "looseTwo.parallelGroups");
                for (int i = 0; i < groupsAt.Count; i++)
                {
                    var group = groupsAt[i];
                    b.Charge(1L + SortWork(group.Count));
                    // Parallel members are sorted by MemberOrder, and the first after sorting
                    // replaces whatever link the earlier pass left in that slot.
                    group.Sort(new MemberOrder(context));
                    var members2 = InputSized.Builder<EdgeId>(b, group.Count, "looseTwo.parallelMembers");
                    foreach (var member in group) members2.Add(member.Id);
                    built.Add(members2.MoveToImmutable());
                    renders[i] = group[0].Id;
                }
                parallelStationEdges = built.MoveToImmutable();
            }
            chain.AddRange(renders);
            var declared = InputSized.Builder<EdgeId>(b, links.Count, "looseTwo.links");
            foreach (var edge in links) declared.Add(edge.Id);
            var memberIds = order.MoveToImmutable();
            NodeId? neighbour = null; EdgeId? reading = null; int nearPlace = 0; int groupAt = -1;
            bool branchesOut = false, resourceExit = false;
            ImmutableArray<int> candidates;
            if (attachments.Count is > 0 and var attachmentCount)
            {
                b.Charge(attachmentCount);
                if (attachmentCount > 1)
                    return Refused("LooseAttachmentOutsideFamily", "the loose component " + Named(memberIds)
                        + " has " + Inv.S(attachmentCount) + " attachment edges; one is admitted", b.Spent - m);
                var edge = attachments[0];
                if (edge.Label is not null)
                    return Refused("LooseLabelledAttachmentNotConstructed", "the attachment " + edge.Id.Value
                        + " carries a label; a labelled attachment is not constructed", b.Spent - m);
                bool throughIsFrom = ids.Contains(edge.From);
                var lane = throughIsFrom ? edge.To : edge.From; var member = throughIsFrom ? edge.From : edge.To;
                // The non-loose end must be a known node whose lane appears among the request's
                // lanes. Otherwise it is in no lane.
                if (!request.Nodes.TryGetValue(lane, out var hosted) || hosted.Lane is not { } hostedLane
                    || !laneIndex.TryGetValue(hostedLane, out int hostedPlace))
                    return Refused("LooseAttachmentOutsideFamily", "the loose component " + Named(memberIds)
                        + " attaches to " + lane.Value + ", which is in no lane", b.Spent - m);
                if (!member.Equals(memberIds[0]) && !member.Equals(memberIds[memberIds.Length - 1]))
                    return Refused("LooseAttachmentOutsideFamily", "the loose component " + Named(memberIds)
                        + " attaches at its middle member " + member.Value, b.Spent - m);
                neighbour = lane; reading = edge.Id; nearPlace = member.Equals(memberIds[0]) ? 0 : n - 1;
                // branchesOut is true when the lane node is the source, so flow leaves the lane
                // into the run.
                branchesOut = !throughIsFrom;
                // Kind "2" is the code KindOf maps to a decision.
                resourceExit = string.Equals(request.Nodes[edge.From].Kind, "2", StringComparison.Ordinal);
                // Only a neighbour in the first or the last lane leaves a free side for the component's
                // band; a neighbour in a middle lane is refused.
                bool atHead = hostedPlace == 0, atTail = hostedPlace == lanes.Count - 1;
                if (!atHead && !atTail)
                    return Refused("LooseAttachmentNotAdjacent", "the loose component " + Named(memberIds)
                        + " attaches to " + lane.Value + " in lane " + hostedLane.Value
                        + ", which is neither the first nor the last; this version's construction is the band"
                        + " adjacent to the neighbour's lane", b.Spent - m);
                // The number of bands adjacent to the neighbour's lane. When the lane is both the first
                // and the last, either band is a candidate, the hinted one first; otherwise only the
                // band on the lane's free side is.
                int wanted = (atHead ? 1 : 0) + (atTail ? 1 : 0);
                int forced = hinted[memberIds[nearPlace]];
                // With a single lane, that lane is both first and last, and either band may be
                // used. Otherwise the band is fixed: 0 for the first lane, 1 for the last.
                candidates = wanted == 2 ? ImmutableCollectionsMarshal.AsImmutableArray(new[] { forced, 1 - forced })
                    : ImmutableCollectionsMarshal.AsImmutableArray(new[] { !atHead ? 1 : 0 });
                // A neighbour takes at most one attachment per adjacent band, plus the flow-start and
                // the flow-end side. An attachment whose source is a decision takes the side facing a
                // band, so there are no more of those than adjacent bands.
                var load = perNeighbour.GetValueOrDefault(neighbour);
                load.Attachments++; if (resourceExit) load.Through++; perNeighbour[neighbour] = load;
                // The count sums over all components sharing this neighbour. With one adjacent
                // band there are 3 sites; with two there are 4.
                if (load.Attachments > 2 + wanted)
                    return Refused("LooseAttachmentCapacity", "the neighbour " + neighbour.Value + " holds "
                        + Inv.S(load.Attachments) + " attachments and has " + Inv.S(2 + wanted)
                        + " sites an attachment may take (the side facing each adjacent band, the flow-start and the flow-end side); two never share one", b.Spent - m);
                if (load.Through > wanted)
                    return Refused("LooseAttachmentCapacity", "the neighbour " + neighbour.Value + " holds "
                        + Inv.S(load.Through) + " attachments whose source is a decision; a decision branch is"
                        + " straight, so each takes the side facing its band, and " + Inv.S(wanted)
                        + " band(s) are adjacent here", b.Spent - m);
                // Neighbour group indices follow first use, in component order. Components with no
                // neighbour get group -1.
                if (!groupIndex.TryGetValue(neighbour, out groupAt))
                    { groupAt = neighbours.Count; groupIndex[neighbour] = groupAt; neighbours.Add(neighbour); }
            }
            else
            {
                // A free component has no lane side to respect, so both bands are candidates, the
                // one hinted by its first member tried first.
                var atHead = hinted[memberIds[0]];
                candidates = ImmutableCollectionsMarshal.AsImmutableArray(new[] { atHead, 1 - atHead });
            }
            if (candidates.Length == 2) flippable.Add(components.Count);
            groupOf.Add(groupAt);
            components.Add(new LooseTwoComponent(components.Count, memberIds, declared.MoveToImmutable(),
                chain.MoveToImmutable(), reading, neighbour, nearPlace, branchesOut, resourceExit, candidates)
            {
                Parallel = parallelStationEdges,
            });
        }
        b.Charge(1L + flippable.Count);
        // Each flippable component doubles the lattice, so 3 flippable components give an upper
        // bound of 8.
        var upper = BigInteger.One << flippable.Count;
        return new LooseTwoAnalysis(null, "", nodeList.ToImmutable(), components.ToImmutable(), flippable.ToImmutable(), groupOf.ToImmutable(), neighbours.ToImmutable(), upper, b.Spent - m);
    }

    /// <summary>
    /// Returns false when u already has two neighbours. Its degree is still counted.
    /// </summary>
    static bool Join(int[] degree, int[] near, int[] far, int u, int v)
    {
        degree[u]++;
        if (near[u] < 0) near[u] = v;
        else if (far[u] < 0) far[u] = v;
        else return false;
        return true;
    }

    static NodeId Root(Dictionary<NodeId, NodeId> parent, NodeId x, StageBudget b)
    {
        // Path halving: each visited node is re-pointed to its grandparent, and every step is
        // charged to the budget.
        while (!parent[x].Equals(x)) { b.Step(); parent[x] = parent[parent[x]]; x = parent[x]; }
        return x;
    }

    static int LaneOrder(RequestLane p, RequestLane q)
    {
        // A lane with no authored order sorts as 0. Ties fall back to the ordinal lane id.
        int c = (p.AuthoredOrder ?? 0).CompareTo(q.AuthoredOrder ?? 0);
        return c != 0 ? c : LaneId.Ordinal.Compare(p.Id, q.Id);
    }

    static int NodeOrder(RequestNode p, RequestNode q) => NodeId.Ordinal.Compare(p.Id, q.Id);
    static int EdgeOrder(RequestEdge p, RequestEdge q) => EdgeId.Ordinal.Compare(p.Id, q.Id);

    static string Named(IReadOnlyList<NodeId> ids)
    {
        var s = new StringBuilder(); foreach (var id in ids) s.Append(s.Length == 0 ? "" : ", ").Append(id.Value);
        return s.ToString();
    }
    static string Named(List<NodeId> members, int[] walk)
    {
        var s = new StringBuilder();
        foreach (int m in walk) s.Append(s.Length == 0 ? "" : ", ").Append(members[m].Value);
        return s.ToString();
    }

    /// <summary>
    /// The band a loose node's centre hints at. The result is 0 when the centre lies strictly nearest
    /// to the reading-start edge of the inner rectangle, and 1 otherwise.
    /// </summary>
    static int HintBand(bool stackX, Dyadic cx, Dyadic cy, Dyadic x0, Dyadic y0, Dyadic x1, Dyadic y1)
    {
        var head = stackX ? Sub(cx, x0) : Sub(cy, y0);
        var ahead = stackX ? Sub(x1, cx) : Sub(y1, cy);
        var nearOn = stackX ? Sub(cy, y0) : Sub(cx, x0);
        var farOn = stackX ? Sub(y1, cy) : Sub(x1, cx);
        var nearEdge = ahead;
        int far = 1;
        // Comparisons are strict, and later sides override. The start side wins only when it is
        // strictly nearer than the ahead side and neither cross side is strictly nearer still. A
        // tie with ahead gives 1.
        if (head < nearEdge) { far = 0; nearEdge = head; }
        if (nearOn < nearEdge) { far = 1; nearEdge = nearOn; }
        if (farOn < nearEdge) far = 1;
        return far;
    }

    /// <summary>
    /// Any code not listed, including an empty or unknown string, maps to MagneticDisk.
    /// </summary>
    static ShapeKind KindOf(string kind) => kind switch
    {
        "1" => ShapeKind.Process,
        "2" => ShapeKind.Decision,
        "3" => ShapeKind.Terminator,
        "4" => ShapeKind.Document,
        "5" => ShapeKind.Data,
        "6" => ShapeKind.Card,
        "10" => ShapeKind.AlternateProcess,
        "11" => ShapeKind.PredefinedProcess,
        "14" => ShapeKind.Connector,
        "15" => ShapeKind.OffpageConnector,
        "16" => ShapeKind.InternalStorage,
        "20" => ShapeKind.Display,
        "21" => ShapeKind.Delay,
        "22" => ShapeKind.SummingJunction,
        "23" => ShapeKind.Preparation,
        "12" => ShapeKind.ManualInput,
        "13" => ShapeKind.ManualOperation,
        "18" => ShapeKind.PunchedTape,
        "19" => ShapeKind.StoredData,
        _ => ShapeKind.MagneticDisk,
    };
}
