/*
 * Validates drawings whose request mixes lane nodes with loose nodes. LooseDomain groups loose
 * nodes into components by union-find and accepts each one only if it is a directed simple path
 * with at most one attachment. That attachment must be at an end of the path and join a node in
 * the first or last lane; accepted components are stored in _looseRuns. CheckLoose runs the
 * whole-drawing checks and gets a residual lane rectangle from LooseTwoCheck.Rules or LooseRules.
 * It then re-checks a lane-only copy of the drawing in a nested Run and merges that run's
 * violations into this one. The axis helpers read box intervals and side names per flow direction,
 * and most collections are allocated through InputSized against the shared _meter.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>
    /// Returns the X.Add total of one need per slot. Slots are lanes indexed through pos when
    /// laned, and a single slot otherwise. Each slot's need is raised through X.Max from three
    /// sources: lane header floors, node cross floors plus two insets, and a branching sum for
    /// nodes that sideCount gives two or three sides. named restricts which edges count toward a
    /// branching sum.
    /// </summary>
    private Dyadic LicenceNeed(HashSet<string> named, Dictionary<string, int> sideCount, Dictionary<string, int> pos, bool laned)
    {
        // Without lanes no inset applies; with lanes LicenceInset enters each node floor and each
        // branching sum twice.
        Dyadic inset = laned ? LicenceInset : X.Zero;
        int slots = laned ? _request.Lanes.Count : 1;
        // Every slot is reset to X.Zero first, so a lane without a header floor or nodes still
        // adds a defined value to the total.
        Dyadic[] need = InputSized.Array<Dyadic>(_meter, slots, "Run.licences.laneNeed");
        for (int s = 0; s < slots; s++)
        {
            need[s] = X.Zero;
        }
        if (laned)
        {
            foreach (RequestLane lane in _request.Lanes.Values)
            {
                _meter.Charge(1L);
                // pos must hold every lane id; a lane missing from it makes the Dictionary indexer
                // throw KeyNotFoundException.
                need[pos[lane.Id.Value]] = HeaderFloor(lane);
            }
        }
        foreach (RequestNode node in _reqNodes.Values)
        {
            _meter.Charge(1L);
            // Unlaned runs put every node in slot 0; laned runs require node.Lane to be a key of
            // pos.
            int slot = laned ? pos[node.Lane.Value] : 0;
            need[slot] = X.Max(need[slot], X.Add(CrossFloor(node.Id.Value), X.Add(inset, inset)));
        }
        foreach (RequestNode node in _reqNodes.Values)
        {
            _meter.Charge(1L);
            string id = node.Id.Value;
            int sides = sideCount.GetValueOrDefault(id);
            // A node missing from sideCount reads as 0 sides and is skipped, like any node outside
            // the range two to three.
            if (sides < 2 || sides > 3)
            {
                continue;
            }
            string[] kept = InputSized.Array<string>(_meter, sides, "Run.licences.kept");
            int keptCount = 0;
            // Keeps the node's outgoing edges whose ids are in named and whose targets SameLane
            // accepts.
            foreach (RequestEdge edge in _reqEdges.Values)
            {
                _meter.Charge(1L);
                if (string.Equals(edge.From.Value, id, StringComparison.Ordinal) && named.Contains(edge.Id.Value) && SameLane(id, edge.To.Value))
                {
                    kept[keptCount++] = edge.Id.Value;
                }
            }
            // With fewer than two kept edges there is no branching requirement for this node.
            if (keptCount < 2)
            {
                continue;
            }
            // Each candidate leaves one kept edge out. It is 2·inset plus the node's CrossFloor,
            // plus each remaining kept edge's LicenceGap and its target's CrossFloor, and best
            // keeps whichever candidate compares smallest. With kept edges e1, e2, e3 the
            // candidates sum over {e2,e3}, {e1,e3} and {e1,e2}.
            Dyadic? best = null;
            for (int skip = 0; skip < keptCount; skip++)
            {
                Dyadic sum = X.Add(X.Add(inset, inset), CrossFloor(id));
                for (int other = 0; other < keptCount; other++)
                {
                    _meter.Charge(1L);
                    if (other != skip)
                    {
                        sum = X.Add(sum, X.Add(LicenceGap(kept[other], pos), CrossFloor(_reqEdges[kept[other]].To.Value)));
                    }
                }
                if (!best.HasValue || sum < best.Value)
                {
                    best = sum;
                }
            }
            int target = laned ? pos[node.Lane.Value] : 0;
            // best has a value here because keptCount >= 2 guarantees at least one candidate.
            need[target] = X.Max(need[target], best.Value);
        }
        // Slot needs are combined with X.Add rather than X.Max, so the needs of separate lanes add
        // up across the lanes.
        Dyadic total = X.Zero;
        foreach (Dyadic part in need)
        {
            total = X.Add(total, part);
        }
        return total;
    }

    /// <summary>
    /// CheckLoose uses this to build the lane-part run with laneArea set; Violations and Crossings
    /// are charged to the same meter as the parent.
    /// </summary>
    private Run(AdmittedContext context, ScoringRequest lanePart, Box laneArea, ValidationMeter meter)
    {
        _context = context;
        _request = lanePart;
        _meter = meter;
        _laneArea = laneArea;
        Violations = new GrowthList<Violation>(meter, "Run.violations");
        Crossings = new GrowthList<RealizedCrossing>(meter, "Run.crossings");
    }

    internal bool LooseActive
    {
        get
        {
            // False for a lane-part run (its _laneArea has a value), when the context has no
            // LooseReading, or when the Fourth capability is off. Otherwise true as soon as any
            // request node carries a Loose value.
            if (_laneArea.HasValue || _context.LooseReading is null || !ValidationCapabilities.Fourth(Capability))
            {
                return false;
            }
            foreach (RequestNode node in _request.Nodes.Values)
            {
                if (node.Loose is not null)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Fills _laneCount and _looseRuns from the request and reports shape problems into found. A
    /// rejected component gets one violation keyed by its root and is left out, while the other
    /// components are still processed.
    /// </summary>
    private void LooseDomain(GrowthList<Violation> found)
    {
        RequestLane[] lanes = InputSized.Array<RequestLane>(_meter, _request.Lanes.Count, "Run.loose.lanes");
        int at = 0;
        foreach (RequestLane lane in _request.Lanes.Values)
        {
            _meter.Read();
            lanes[at++] = lane;
        }
        // A missing AuthoredOrder reads as long.MaxValue, so unordered lanes sort after ordered
        // ones. The sorted position becomes the lane index that the first/last lane test uses.
        Sorting.Sort(_meter, lanes, Comparer<RequestLane>.Create((a, b) =>
            a.AuthoredOrder.GetValueOrDefault(long.MaxValue).CompareTo(b.AuthoredOrder.GetValueOrDefault(long.MaxValue))));
        _laneCount = lanes.Length;

        Dictionary<string, int> laneIndex = InputSized.Map<int>(_meter, lanes.Length, "Run.loose.laneIndex");
        for (int q = 0; q < lanes.Length; q++)
        {
            _meter.Charge(1L);
            InputSized.Put(laneIndex, lanes[q].Id.Value, q);
        }

        Dictionary<string, RequestNode> nodes = InputSized.Map<RequestNode>(_meter, _request.Nodes.Count, "Run.loose.nodes");
        int looseCount = 0;
        foreach (RequestNode node in _request.Nodes.Values)
        {
            _meter.Read();
            InputSized.Put(nodes, node.Id.Value, node);
            if (node.Loose is not null)
            {
                looseCount++;
            }
        }

        Dictionary<string, RequestEdge> edges = InputSized.Map<RequestEdge>(_meter, _request.Edges.Count, "Run.loose.edges");
        foreach (RequestEdge edge in _request.Edges.Values)
        {
            _meter.Read();
            InputSized.Put(edges, edge.Id.Value, edge);
        }

        // ids holds the loose node ids in ordinal order; this order fixes each component's root
        // and the order of its members.
        string[] ids = InputSized.Array<string>(_meter, looseCount, "Run.loose.ids");
        at = 0;
        foreach (RequestNode node in _request.Nodes.Values)
        {
            _meter.Charge(1L);
            if (node.Loose is not null)
            {
                ids[at++] = node.Id.Value;
            }
        }
        Sorting.Sort(_meter, ids, StringComparer.Ordinal);

        HashSet<string> looseSet = InputSized.Set(_meter, looseCount, "Run.loose.set");
        foreach (string id in ids)
        {
            _meter.Charge(1L);
            InputSized.Add(looseSet, id);
        }

        // Union-find over the loose nodes: each id starts as its own parent.
        Dictionary<string, string> parent = InputSized.Map<string>(_meter, looseCount, "Run.loose.parent");
        foreach (string id in ids)
        {
            _meter.Charge(1L);
            InputSized.Put(parent, id, id);
        }
        foreach (RequestEdge edge in _request.Edges.Values)
        {
            _meter.Read();
            // Only edges with both ends loose join components; edges touching a lane node are
            // treated later as attachments.
            if (!looseSet.Contains(edge.From.Value) || !looseSet.Contains(edge.To.Value))
            {
                continue;
            }
            string fromRoot = LooseTwoCheck.Root(parent, edge.From.Value, _meter);
            string toRoot = LooseTwoCheck.Root(parent, edge.To.Value, _meter);
            if (!string.Equals(fromRoot, toRoot, StringComparison.Ordinal))
            {
                // The ordinally smaller root becomes the parent, so a component's root is its
                // smallest id. For edges b→c then a→b, c's parent becomes b, then b's parent
                // becomes a.
                if (string.CompareOrdinal(fromRoot, toRoot) < 0)
                {
                    parent[toRoot] = fromRoot;
                }
                else
                {
                    parent[fromRoot] = toRoot;
                }
            }
        }

        List<LooseRun> runs = InputSized.List<LooseRun>(_meter, looseCount, "Run.loose.runs");
        HashSet<string> done = InputSized.Set(_meter, looseCount, "Run.loose.done");
        // Since ids are sorted and each root is its component's smallest id, a component is taken
        // up only at its root; done guards against a repeat.
        foreach (string root in ids)
        {
            _meter.Charge(1L);
            if (!string.Equals(LooseTwoCheck.Root(parent, root, _meter), root, StringComparison.Ordinal) || done.Contains(root))
            {
                continue;
            }
            InputSized.Add(done, root);

            // Members are counted first so the member list, set and neighbour map can be sized
            // exactly. Each component rescans all ids, so the cost grows with components times
            // loose nodes.
            int size = 0;
            foreach (string id in ids)
            {
                _meter.Charge(1L);
                if (string.Equals(LooseTwoCheck.Root(parent, id, _meter), root, StringComparison.Ordinal))
                {
                    size++;
                }
            }
            List<string> members = InputSized.List<string>(_meter, size, "Run.loose.members");
            HashSet<string> inside = InputSized.Set(_meter, size, "Run.loose.inside");
            Dictionary<string, HashSet<string>> neighbours = InputSized.Map<HashSet<string>>(_meter, size, "Run.loose.neighbours");
            foreach (string id in ids)
            {
                _meter.Charge(1L);
                if (string.Equals(LooseTwoCheck.Root(parent, id, _meter), root, StringComparison.Ordinal))
                {
                    InputSized.Append(members, id);
                    InputSized.Add(inside, id);
                    InputSized.Put(neighbours, id, InputSized.Set(_meter, size, "Run.loose.adjacent"));
                }
            }

            // Links have both ends inside the component and attachments exactly one. An
            // attachment's outer end is never loose, because every loose-to-loose edge was unioned
            // above.
            int linkCount = 0;
            int attachCount = 0;
            foreach (RequestEdge edge in _request.Edges.Values)
            {
                _meter.Charge(1L);
                bool fromInside = inside.Contains(edge.From.Value);
                bool toInside = inside.Contains(edge.To.Value);
                if (fromInside && toInside)
                {
                    linkCount++;
                }
                else if (fromInside || toInside)
                {
                    attachCount++;
                }
            }
            List<string> links = InputSized.List<string>(_meter, linkCount, "Run.loose.links");
            List<string> attachments = InputSized.List<string>(_meter, attachCount, "Run.loose.attachments");
            foreach (RequestEdge edge in _request.Edges.Values)
            {
                _meter.Charge(1L);
                bool fromInside = inside.Contains(edge.From.Value);
                bool toInside = inside.Contains(edge.To.Value);
                if (fromInside && toInside)
                {
                    InputSized.Append(links, edge.Id.Value);
                    // Neighbour sets drop duplicates, so parallel links count once in the degree
                    // test, while links keeps every edge.
                    InputSized.Add(neighbours[edge.From.Value], edge.To.Value);
                    InputSized.Add(neighbours[edge.To.Value], edge.From.Value);
                }
                else if (fromInside || toInside)
                {
                    InputSized.Append(attachments, edge.Id.Value);
                }
            }

            string listed = string.Join(", ", members);
            int degreeSum = 0;
            bool branched = false;
            foreach (string member in members)
            {
                degreeSum += neighbours[member].Count;
                branched |= neighbours[member].Count > 2 || neighbours[member].Contains(member);
            }
            // A simple path needs no member with more than two neighbours, no self-link, and
            // exactly members−1 distinct neighbour pairs; degreeSum counts each pair twice. For
            // a-b-c, degrees 1,2,1 give 4/2 = 2 = 3−1 and pass. A triangle gives 6/2 = 3 and is
            // reported, and a lone member gives 0 = 0 and passes.
            if (branched || degreeSum / 2 != members.Count - 1)
            {
                LooseReport(found, "LooseComponentOutsideFamily: the loose component " + listed + " is not a simple path", new[] { root });
                continue;
            }

            // The first member in ordinal order with at most one neighbour is a path end. Each
            // walk step appends the last node's neighbour that is not the node before it.
            string start = members.First(m => neighbours[m].Count <= 1);
            List<string> order = InputSized.List<string>(_meter, members.Count, "Run.loose.order");
            InputSized.Append(order, start);
            while (order.Count < members.Count)
            {
                _meter.Charge(1L);
                string last = order[order.Count - 1];
                InputSized.Append(order, neighbours[last].First(x =>
                    order.Count < 2 || !string.Equals(x, order[order.Count - 2], StringComparison.Ordinal)));
            }

            Dictionary<string, int> position = InputSized.Map<int>(_meter, order.Count, "Run.loose.position");
            for (int p = 0; p < order.Count; p++)
            {
                _meter.Charge(1L);
                InputSized.Put(position, order[p], p);
            }

            // way holds the direction of the latest link in path order. Any disagreement marks the
            // run as mixed, including two parallel links that point opposite ways.
            int? way = null;
            bool mixed = false;
            foreach (string link in links)
            {
                _meter.Charge(1L);
                RequestEdge edge = edges[link];
                int step = position[edge.To.Value] > position[edge.From.Value] ? 1 : -1;
                if (way.HasValue && way.Value != step)
                {
                    mixed = true;
                }
                way = step;
            }
            if (mixed)
            {
                LooseReport(found, "LooseRunNotDirected: the links of the loose run " + listed + " do not all point one way along it", new[] { root });
                continue;
            }
            // A run whose links all point backwards is reversed, so order runs the way its links
            // point. A run without links keeps its walk order, since way stays null.
            if (way.GetValueOrDefault() == -1)
            {
                order.Reverse();
            }

            string? entry = null;
            int attachIndex = 0;
            int endLane = -1;
            // Without attachments the run stands alone: entry stays null, attachIndex 0 and
            // endLane −1.
            if (attachments.Count > 0)
            {
                HashSet<string> outside = InputSized.Set(_meter, attachments.Count, "Run.loose.outside");
                HashSet<string> ends = InputSized.Set(_meter, attachments.Count, "Run.loose.ends");
                foreach (string attachment in attachments)
                {
                    _meter.Charge(1L);
                    RequestEdge edge = edges[attachment];
                    bool fromInside = inside.Contains(edge.From.Value);
                    InputSized.Add(outside, fromInside ? edge.To.Value : edge.From.Value);
                    InputSized.Add(ends, fromInside ? edge.From.Value : edge.To.Value);
                }
                // Attachments must join exactly one outside node to exactly one member; repeated
                // edges between the same pair still pass because both sets drop duplicates.
                if (outside.Count != 1 || ends.Count != 1)
                {
                    LooseReport(found, "LooseAttachmentOutsideFamily: the loose component " + listed + " attaches to " + outside.Count
                        + " in-lane node(s) from " + ends.Count + " member(s)", new[] { root });
                    continue;
                }
                entry = outside.First();
                string end = ends.First();
                // The attached member must be the first or last node of the directed order, and
                // attachIndex records which one.
                bool atFirst = string.Equals(end, order[0], StringComparison.Ordinal);
                if (!atFirst && !string.Equals(end, order[order.Count - 1], StringComparison.Ordinal))
                {
                    LooseReport(found, "LooseAttachmentOutsideFamily: the loose component " + listed + " attaches at its middle member " + end, new[] { root });
                    continue;
                }
                attachIndex = atFirst ? 0 : order.Count - 1;
                // An entry that is not a request node, or whose lane is absent from laneIndex, is
                // reported as being in no lane.
                nodes.TryGetValue(entry, out RequestNode? entryNode);
                LaneId? lane = entryNode?.Lane;
                if (lane is null || !laneIndex.TryGetValue(lane.Value, out endLane))
                {
                    LooseReport(found, "LooseAttachmentOutsideFamily: the loose component " + listed + " attaches to " + entry + ", which is in no lane", new[] { root });
                    continue;
                }
                // Only the first or last lane in authored order may carry a loose run, which keeps
                // the runs in the outer bands.
                if (endLane != 0 && endLane != lanes.Length - 1)
                {
                    LooseReport(found, "LooseAttachmentNotAdjacent: the loose component " + listed + " attaches to " + entry + " in lane " + lane.Value
                        + ", which is neither the first nor the last lane", new[] { root });
                    continue;
                }
            }
            _meter.Charge(order.Count + links.Count + attachments.Count);
            InputSized.Append(runs, new LooseRun(order, links, attachments, entry, attachIndex, endLane));
        }
        // _looseRuns is replaced only after all components are processed, and it holds just the
        // accepted runs.
        _looseRuns = runs;
    }

    /// <summary>
    /// Checks the whole drawing first, then the lane nodes alone in a nested Run over the residual
    /// rectangle. The check returns early when the rectangles fail the domain test, when no lane
    /// area comes back, or when the lane part's Domain reports anything.
    /// </summary>
    public void CheckLoose(FinalDrawing d, float? departureLengthPt)
    {
        DeclareDeparture(departureLengthPt);
        if (!RectanglesInDomain(d))
        {
            return;
        }
        Identity(d);
        Sizes();
        ContentRegions();
        RatioGrid();
        Routes();
        Trees(d);
        Places();
        OwnEndpoints();
        RouteToShapes();
        RouteToRoute();
        Labels();
        if (R7)
        {
            ClearancesAtD();
        }
        NodesApart();

        // A LooseTwo context takes precedence over LooseRules. Either may return no box; the inner
        // and obstacle checks still run before the method returns.
        Box? laneArea = _context.LooseTwo is not null
            ? LooseTwoCheck.Rules(_context, _request, d, _departure, InnerRect().Value, _meter, Violations)
            : LooseRules();
        Inner();
        ObstacleClearance();
        if (laneArea is not Box area)
        {
            return;
        }

        // The nested run reads the lane-only request and copies R7, R8 and Capability. Its
        // _laneArea makes its LooseActive false.
        Run lanePart = new Run(_context, _request.LanePart(), area, _meter) { R7 = R7, R8 = R8, Capability = Capability };
        GrowthList<Violation> domain = lanePart.Domain();
        for (int v = 0; v < domain.Count; v++)
        {
            Violations.Add(domain[v]);
        }
        // Any domain violation in the lane part ends the check, so the lane drawing is checked
        // only against a request that passed Domain.
        if (domain.Count > 0)
        {
            return;
        }

        HashSet<string> looseIds = InputSized.Set(_meter, _request.Nodes.Count, "Run.loose.partition");
        // A route or label belongs to the lane part only when neither endpoint is loose, so routes
        // that attach a loose run to a lane node are left out.
        bool LaneEdge(string from, string to) => !looseIds.Contains(from) && !looseIds.Contains(to);
        foreach (RequestNode node in _request.Nodes.Values)
        {
            _meter.Read();
            if (node.Loose is not null)
            {
                InputSized.Add(looseIds, node.Id.Value);
            }
        }

        // The counts come before the copies so each builder is sized exactly and then filled with
        // the same predicate.
        int nodeCount = 0;
        int routeCount = 0;
        int labelCount = 0;
        foreach (DrawnNode node in d.Nodes)
        {
            _meter.Charge(1L);
            if (!looseIds.Contains(node.Id))
            {
                nodeCount++;
            }
        }
        foreach (DrawnRoute route in d.Routes)
        {
            _meter.Charge(1L);
            if (LaneEdge(route.FromNode, route.ToNode))
            {
                routeCount++;
            }
        }
        foreach (DrawnLabel label in d.Labels)
        {
            _meter.Charge(1L);
            // Labels whose EdgeId is not a request edge are dropped from the lane drawing.
            if (_reqEdges.TryGetValue(label.EdgeId, out RequestEdge? edge) && LaneEdge(edge.From.Value, edge.To.Value))
            {
                labelCount++;
            }
        }

        ImmutableArray<DrawnNode>.Builder laneNodes = InputSized.Builder<DrawnNode>(_meter, nodeCount, "Run.loose.laneNodes");
        ImmutableArray<DrawnRoute>.Builder laneRoutes = InputSized.Builder<DrawnRoute>(_meter, routeCount, "Run.loose.laneRoutes");
        ImmutableArray<DrawnLabel>.Builder laneLabels = InputSized.Builder<DrawnLabel>(_meter, labelCount, "Run.loose.laneLabels");
        foreach (DrawnNode node in d.Nodes)
        {
            _meter.Charge(1L);
            if (!looseIds.Contains(node.Id))
            {
                InputSized.Append(laneNodes, node);
            }
        }
        foreach (DrawnRoute route in d.Routes)
        {
            _meter.Charge(1L);
            if (LaneEdge(route.FromNode, route.ToNode))
            {
                InputSized.Append(laneRoutes, route);
            }
        }
        foreach (DrawnLabel label in d.Labels)
        {
            _meter.Charge(1L);
            if (_reqEdges.TryGetValue(label.EdgeId, out RequestEdge? edge) && LaneEdge(edge.From.Value, edge.To.Value))
            {
                InputSized.Append(laneLabels, label);
            }
        }

        // The with-copy keeps every other drawing property and replaces nodes, routes, labels and
        // trees with their lane-only versions.
        FinalDrawing laneDrawing = d with
        {
            Nodes = InputSized.Freeze(laneNodes),
            Routes = InputSized.Freeze(laneRoutes),
            Labels = InputSized.Freeze(laneLabels),
            Trees = LooseTwoCheck.LaneTrees(_context, d, looseIds, _meter)
        };
        lanePart.Check(laneDrawing, departureLengthPt);
        for (int v = 0; v < lanePart.Violations.Count; v++)
        {
            Violations.Add(lanePart.Violations[v]);
        }
    }

    /// <summary>
    /// Returns an empty string for an inactive run and for the LooseTwo path. The count reads 0
    /// while _looseRuns is unset.
    /// </summary>
    internal string LooseText()
    {
        if (!LooseActive || _context.LooseTwo is not null)
        {
            return "";
        }
        int count = _looseRuns?.Count ?? 0;
        return "; loose-bands/1: membership read from the geometry, " + count
            + " loose component(s) in outer bands, band links straight, the lane part validated on the residual rectangle";
    }

    /// <summary>
    /// True when the stack axis is x, that is for a TopToBottom or BottomToTop flow.
    /// </summary>
    private bool AcrossX
    {
        get
        {
            FlowDirection d = _request.Map.Direction;
            // Both vertical flows travel along y, so their stack axis is x.
            return d is FlowDirection.TopDown or FlowDirection.BottomUp;
        }
    }

    /// <summary>The flow-direction surrogate sign: +1 for LeftToRight/TopToBottom,
    /// -1 for the other two.</summary>
    private int LooseFlowSign
    {
        get
        {
            FlowDirection d = _request.Map.Direction;
            // LeftRight and TopDown keep +1; any other direction gets −1.
            return d is FlowDirection.TopDown or FlowDirection.LeftRight ? 1 : -1;
        }
    }

    /// <summary>
    /// The drawing's stack interval - stack is the axis across the travel (y for a
    /// left-right flow) - so the loose checks' stack-side language serves all four
    /// directions without four restatements (the coordinates themselves are never
    /// transformed; only the reading is per axis).
    /// </summary>
    private (Dyadic, Dyadic) StackOf(Box b)
    {
        // For a top-down flow, a box spanning x 10..40 and y 0..20 gives (10, 40).
        return AcrossX ? (b.X1, b.X2) : (b.Y1, b.Y2);
    }

    /// <summary>The flow surrogate of a drawn box - the interval along the travel,
    /// negated and swapped for a RightToLeft/BottomToTop flow, so "larger flow" is
    /// always "further along the travel".</summary>
    private (Dyadic, Dyadic) FlowOf(Box b)
    {
        Dyadic low = AcrossX ? b.Y1 : b.X1;
        Dyadic high = AcrossX ? b.Y2 : b.X2;
        // For a negative sign, a box spanning 2..5 along the travel reads as (−5, −2). The low end
        // stays first and larger values stay downstream.
        if (LooseFlowSign <= 0)
        {
            return (-high, -low);
        }
        return (low, high);
    }

    /// <summary>The side name at the low or high end of the stack axis.</summary>
    private string StackSide(bool high)
    {
        if (AcrossX)
        {
            return high ? "Right" : "Left";
        }
        return high ? "Bottom" : "Top";
    }

    /// <summary>The side name at the upstream or downstream end of the flow.</summary>
    private string FlowSide(bool downstream)
    {
        switch (_request.Map.Direction)
        {
            case FlowDirection.TopDown:
                return downstream ? "Bottom" : "Top";
            case FlowDirection.BottomUp:
                return downstream ? "Top" : "Bottom";
            case FlowDirection.LeftRight:
                return downstream ? "Right" : "Left";
            default:
                // Any direction other than the three named takes the right-to-left naming:
                // upstream is Right and downstream is Left.
                return downstream ? "Left" : "Right";
        }
    }
}
