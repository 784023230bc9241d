/*
 * Checks a declared process-bus fork record by rebuilding it from the request's edges and the
 * members' routes, reporting each disagreement through Bad. ProcessForkRebuild first checks the
 * record's name, family and anchor and the source's forward exits, then the member list and each
 * route's shape. From the routes it derives the corner, junctions and cross runs, stores them in a
 * TreeInfo, and passes that to ForkOrderAndOwnership. ForkOrderAndOwnership checks the member
 * order and recorded junctions, and uses ForkStretch, RunsAlong and ForkInterval to rebuild the
 * shared intervals. ForkShared and ForkContact read the same TreeInfo fields to judge where two
 * members' segments may touch.
 */
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

// The process-bus fork's own proof: the declared record is rebuilt from the
// request and the members' routes and compared with the declaration.
internal sealed partial class Run
{
    // The declared record rebuilt from the request and the members' routes.
    // twice is whether its edge or its anchor place is shared with another
    // declaration.
    private TreeInfo? ProcessForkRebuild(DrawnTree t, bool twice)
    {
        // The tree id is carried into every message and report below.
        string tree = t.TreeId!;

        // Without a parsed place and a drawn node there is no anchor point to measure from, so the
        // rebuild stops here; the place is later used as an index into node.Places.
        if (!PlaceF32.TryParse(t.Place!, out var place)
            || !_nodes.TryGetValue(t.NodeId!, out var node))
        {
            Bad(ValidationRule.TreeRecord,
                "fork " + tree + " names the anchor " + t.NodeId + " " + t.Place
                + ", which is not a place of a drawn node", tree);
            return null;
        }

        // The id must be built exactly and ordinally from node and place, so node "A" with place
        // "P" must be named "ProcessFork:A:P".
        if (!string.Equals(tree, "ProcessFork:" + t.NodeId + ":" + t.Place, System.StringComparison.Ordinal))
            Bad(ValidationRule.TreeRecord,
                "fork " + tree + " is not named by its kind, node and place, "
                + "ProcessFork:" + t.NodeId + ":" + t.Place, tree);

        if (!string.Equals(t.Family, ForkFamily, System.StringComparison.Ordinal))
            Bad(ValidationRule.TreeRecord,
                "fork " + tree + " names the family " + (t.Family ?? "(none)")
                + "; a ProcessFork record is " + ForkFamily, tree);

        // The caller passes twice; it is only reported here and does not stop the rebuild.
        if (twice)
            Bad(ValidationRule.TreeRecord,
                "fork " + tree + " shares an edge or its anchor place with another declared tree", tree);

        // Any non-null arrowhead value is reported, because a fork record carries no shared
        // arrowheads.
        if (t.Arrowheads is { } forkHeads)
            Bad(ValidationRule.TreeArrowhead,
                "fork " + tree + " records " + forkHeads
                + " shared arrowhead(s); each member keeps its own at its own target", tree);

        if (t.Bundle is not null || t.SharedLabel is not null)
            Bad(ValidationRule.TreeRecord,
                "fork " + tree + " carries a bundle rule or a shared label, "
                + "which a process-bus fork never has", tree);

        string source = t.NodeId!;
        // One pass over the request counts both the edges entering the source and its forward
        // exits; an edge from the source to itself counts as both.
        int entries = 0, exits = 0;
        foreach (var e in _request!.Edges.Values)
        {
            // Each visited edge is recorded with the meter.
            _meter.Read();
            // Entries are counted before the source filter, so natural returns into the source
            // also count as entries.
            if (string.Equals(e.To.Value, source, System.StringComparison.Ordinal)) ++entries;

            if (!string.Equals(e.From.Value, source, System.StringComparison.Ordinal))
                continue;

            // A natural return out of the source is reported and skipped, so it never counts
            // toward exits.
            if (_natural is not null && _natural.Contains(e.Id.Value))
            {
                Bad(ValidationRule.ProcessForkOutsideProjection,
                    "fork " + tree + ": the exit " + e.Id.Value + " of " + source
                    + " is a natural return, which is never a member", tree, e.Id.Value);
                continue;
            }

            ++exits;
            if (e.Label is not null)
                Bad(ValidationRule.ProcessForkOutsideProjection,
                    "fork " + tree + ": the exit " + e.Id.Value + " of " + source
                    + " is labelled; the construction projection takes unlabelled members only",
                    tree, e.Id.Value);

            // An authored start side must parse and map to the source's Bottom place; the out
            // variable side is reused by the end-side check below.
            if (e.FromSide is not null
                && (!PlaceF32.TryParse(e.FromSide, out var side) || PlanPlace(source, side) != Side.Bottom))
                Bad(ValidationRule.ProcessForkOutsideProjection,
                    "fork " + tree + ": the exit " + e.Id.Value + " of " + source
                    + " authors its start at " + e.FromSide + ", which is not its source's flow-end place"
                    + "; an authored side is in the projection only where it is the fork's own", tree, e.Id.Value);

            // The end side is judged against the edge's own target, which must map it to Top.
            if (e.ToSide is not null
                && (!PlaceF32.TryParse(e.ToSide, out side) || PlanPlace(e.To.Value, side) != Side.Top))
                Bad(ValidationRule.ProcessForkOutsideProjection,
                    "fork " + tree + ": the exit " + e.Id.Value + " of " + source
                    + " authors its end at " + e.ToSide + " of " + e.To.Value
                    + ", which is not its target's flow-start place"
                    + "; an authored side is in the projection only where it is the fork's own", tree, e.Id.Value);
        }

        // A source missing from the request's nodes is reported the same way as one whose kind is
        // not "1".
        if (!_reqNodes!.TryGetValue(source, out var record)
            || !string.Equals(record.Kind, "1", System.StringComparison.Ordinal))
            Bad(ValidationRule.ProcessForkOutsideProjection,
                "fork " + tree + " leaves " + source
                + ", which is not an ordinary process; a decision or terminator source gains no process-fork authority",
                tree);

        // Any entry at all means the source is not a root of the projection.
        if (entries > 0)
            Bad(ValidationRule.ProcessForkOutsideProjection,
                "fork " + tree + " leaves " + source + ", which has " + entries
                + " original semantic entry or entries; the construction projection takes a root", tree);

        // Only exits that are not natural returns are counted, so a source with one plain exit and
        // one natural return has one exit and fails here.
        if (exits < 2)
            Bad(ValidationRule.ProcessForkOutsideProjection,
                "fork " + tree + " leaves " + source + ", which has " + exits
                + " forward exit(s); a fork needs at least two", tree);

        // The anchor place itself must be the source's flow-end (Bottom) place, independent of the
        // members' routes.
        if (PlanPlace(source, place) != Side.Bottom)
            Bad(ValidationRule.ProcessForkOutsideProjection,
                "fork " + tree + " is anchored at " + t.Place + ", not at its source's flow-end place", tree);

        // the forward outgoing set, each member distinct, one route per member
        var listed = InputSized.Set(_meter, t.Members.Length, "Run.fork.listed");
        // The targets set catches two members entering the same node.
        var targets = InputSized.Set(_meter, t.Members.Length, "Run.fork.targets");
        // Set for any member that cannot be looked up. Later loops index _reqEdges and _routes
        // directly, so the rebuild must stop before them when it is set.
        bool missing = false;
        foreach (var id in t.Members)
        {
            _meter.Charge(1);
            // A duplicate is reported once and skipped, so its second copy is not checked again.
            if (!InputSized.Add(listed, id))
            {
                Bad(ValidationRule.ProcessForkMembers, "fork " + tree + " lists member " + id + " twice", tree, id);
                missing = true;
                continue;
            }

            if (!_reqEdges!.TryGetValue(id, out var edge))
            {
                Bad(ValidationRule.ProcessForkMembers,
                    "fork " + tree + " lists " + id + ", which is no edge of the request", tree, id);
                missing = true;
                continue;
            }

            // A natural return in the list is reported but does not set missing, because its edge
            // and route can still be read.
            if (_natural is not null && _natural.Contains(id))
                Bad(ValidationRule.ProcessForkOutsideProjection,
                    "fork " + tree + " lists " + id + ", a natural return, which is never a member", tree, id);

            if (!string.Equals(edge.From.Value, source, System.StringComparison.Ordinal))
                Bad(ValidationRule.ProcessForkSource,
                    "fork " + tree + " names the source " + source + ", and its member " + id
                    + " leaves " + edge.From.Value, tree, id);

            if (!InputSized.Add(targets, edge.To.Value))
                Bad(ValidationRule.ProcessForkOutsideProjection,
                    "fork " + tree + ": two members enter " + edge.To.Value
                    + "; the members go to distinct targets", tree, id);

            // A member whose route is absent or not usable cannot be shaped, so it also sets
            // missing.
            if (!_routes!.TryGetValue(id, out var route0) || !route0.Usable)
            {
                Bad(ValidationRule.TreeRecord, "fork " + tree + " lists member " + id + ", which has no usable route", tree, id);
                missing = true;
            }
        }

        // the members are the source's whole forward outgoing set, never a
        // subset chosen after the fact
        foreach (var e in _request!.Edges.Values)
        {
            _meter.Read();
            if (!string.Equals(e.From.Value, source, System.StringComparison.Ordinal))
                continue;
            if (_natural is not null && _natural.Contains(e.Id.Value))
                continue;
            // listed holds every listed id, including unknown ones, so this catches only exits the
            // list leaves out. Together with the source check above, this makes the members equal
            // the forward outgoing set.
            if (!listed.Contains(e.Id.Value))
                Bad(ValidationRule.ProcessForkMembers,
                    "fork " + tree + " omits the forward exit " + e.Id.Value + " of " + source
                    + "; a fork takes the source's complete forward outgoing set", tree, e.Id.Value);
        }

        // The member count is checked apart from the exit count, since the list can be shorter or
        // longer than the exits.
        if (t.Members.Length < 2)
            Bad(ValidationRule.TreeRecord,
                "fork " + tree + " has " + t.Members.Length + " member(s); at least two are needed", tree);

        if (missing || t.Members.Length < 2)
            return null;

        // When the lengths differ, the loop below compares pairs only up to the shorter length.
        if (t.Targets.Length != t.Members.Length)
            Bad(ValidationRule.TreeRecord,
                "fork " + tree + " records " + t.Targets.Length + " target site(s) for "
                + t.Members.Length + " members", tree);

        // the declared target sites must be the members' own, unlabelled,
        // each at the route's own end
        for (int k = 0; k < t.Members.Length && k < t.Targets.Length; k++)
        {
            _meter.Charge(1);
            var site = t.Targets[k];
            var id = t.Members[k];
            // Direct indexing relies on missing being false: every member then has a request edge
            // and a route.
            var edge = _reqEdges![id];
            var end = _routes![id].To;

            // A site matches only if its edge, its target node and its side text all equal the
            // rebuilt ones and it has no label.
            if (!string.Equals(site.EdgeId, id, System.StringComparison.Ordinal)
                || !string.Equals(site.NodeId, edge.To.Value, System.StringComparison.Ordinal)
                || !string.Equals(site.Side, end.ToString(), System.StringComparison.Ordinal)
                || site.Label is not null)
                Bad(ValidationRule.TreeRecord,
                    "fork " + tree + " records member " + (k + 1) + " as " + site.EdgeId + " into " + site.NodeId
                    + " " + site.Side + (site.Label is null ? "" : " labelled " + site.Label)
                    + "; rebuilt it is " + id + " into " + edge.To.Value + " " + end + ", unlabelled", tree, id);
        }

        // The anchor point is the drawn node's coordinates at the parsed place.
        P anchor = Pt(node.Places[(int)place].Item1, node.Places[(int)place].Item2);
        // sign is the direction along the flow that every flow-wise run of a member must take.
        int sign = BandFlowSign(source);
        var memberIds = InputSized.Array<string>(_meter, t.Members.Length, "Run.fork.members");
        var paths = InputSized.Array<P[]>(_meter, t.Members.Length, "Run.fork.paths");
        // shaped turns false at the first malformed member. straight counts two-point members.
        // corner holds the shared end of the stem, and level holds the flow coordinate of the bus.
        bool shaped = true;
        int straight = 0;
        P? corner = null;
        Dyadic? level = null;
        for (int k = 0; k < t.Members.Length; k++)
        {
            _meter.Charge(1);
            var id = t.Members[k];
            memberIds[k] = id;
            var s = _routes![id];
            var pts = s.Points;
            paths[k] = pts;

            // Every member must start at the anchor's place. A member that does not is left out of
            // the corner and level checks.
            if (s.From != place)
            {
                Bad(ValidationRule.TreeAnchor, "member " + id + " of " + tree + " does not start at the " + t.Place + " place of " + source, tree, id);
                shaped = false;
                continue;
            }

            // The end is judged with PlanPlace against the member's own target node.
            if (PlanPlace(s.Request.To.Value, s.To) != Side.Top)
            {
                Bad(ValidationRule.ProcessForkShape,
                    "member " + id + " of " + tree + " does not enter its target's flow-start midpoint", tree, id);
                shaped = false;
                continue;
            }

            // A two-point route along the flow in the fork's direction is a straight member. It
            // sets neither the corner nor the level.
            if (pts.Length == 2 && AlongFlow(pts[0], pts[1], out int dir) && dir == sign)
            {
                ++straight;
                continue;
            }

            // Every other member must be exactly a stem, a bus run and a drop. A misfit is classed
            // by CrossRuns: a route with flow, cross, flow, cross and flow runs gives 2, a second
            // split level. A route with a run against the flow gives 0 and is reported as a shape
            // fault.
            if (pts.Length != 4 || !AlongFlow(pts[0], pts[1], out dir) || dir != sign
                || !AlongCross(pts[1], pts[2], out _) || !AlongFlow(pts[2], pts[3], out dir)
                || dir != sign)
            {
                int m = CrossRuns(pts, sign);
                if (m > 1)
                    Bad(ValidationRule.ProcessForkSplitLevel,
                        "member " + id + " of " + tree + " runs across the flow " + m
                        + " times; a second split level is never drawn", tree, id);
                else
                    Bad(ValidationRule.ProcessForkShape,
                        "member " + id + " of " + tree
                        + " is not a stem, one bus run and its own drop, nor one straight segment under the stem", tree, id);
                shaped = false;
                continue;
            }

            // The first bent member fixes the bus level; each later one must run its bus at the
            // same flow coordinate.
            if (level is { } prior && FlowOf(pts[1]) != prior)
                Bad(ValidationRule.ProcessForkSplitLevel,
                    "member " + id + " of " + tree + " runs along the bus at " + X.S(FlowOf(pts[1])) + ", and another member at " + X.S(prior), tree, id);
            level ??= FlowOf(pts[1]);

            // The stem ends where the first bent member turns; every later one must turn at that
            // same point.
            if (corner is { } prior2 && pts[1] != prior2)
                Bad(ValidationRule.ProcessForkShape,
                    "member " + id + " of " + tree + " leaves the stem at " + pts[1] + ", and another member at " + prior2
                    + "; a fork has one stem", tree, id);
            corner ??= pts[1];
        }

        // The loops below assume each route has two or four points, so any malformed member ends
        // the rebuild.
        if (!shaped)
            return null;

        if (straight > 1)
            Bad(ValidationRule.ProcessForkShape,
                "fork " + tree + " has " + straight.ToString() + " straight members; at most the one under the stem runs straight", tree);

        // With only straight members there is no corner, so the junctions and intervals cannot be
        // rebuilt.
        if (corner is not { } bus)
        {
            Bad(ValidationRule.ProcessForkShape, "fork " + tree + " has no member running along a bus", tree);
            return null;
        }

        // The stem runs from the anchor to the corner along the flow; its length is set against
        // TerminalReach.
        Dyadic stemLength = X.Abs(X.Sub(FlowOf(bus), FlowOf(anchor)));
        if (stemLength < TerminalReach())
            Bad(ValidationRule.TreeTerminal,
                "the stem of " + tree + " is " + X.S(stemLength) + " long; at least " + X.S(TerminalReach()) + " is needed", tree);

        var junctions = InputSized.Array<P>(_meter, t.Members.Length, "Run.fork.junctions");
        var runs = InputSized.Array<Dyadic>(_meter, t.Members.Length, "Run.fork.runs");
        for (int k = 0; k < t.Members.Length; k++)
        {
            _meter.Charge(1);
            var pts = paths[k];
            // A bent member's junction is its third point, where the bus run ends and the drop
            // begins. A straight member takes the corner, so its run is zero. For example, a
            // corner at cross 10 and a junction at cross 40 give a run of 30.
            junctions[k] = pts.Length == 4 ? pts[2] : bus;
            runs[k] = X.Abs(X.Sub(CrossOf(junctions[k]), CrossOf(bus)));
            // A straight member's end must lie past the corner in the flow direction, so that it
            // runs through the corner.
            if (pts.Length == 2 && X.Sub(FlowOf(pts[1]), FlowOf(bus)).Sign != sign)
                Bad(ValidationRule.ProcessForkShape,
                    "the straight member " + memberIds[k] + " of " + tree + " does not pass through the corner " + bus, tree, memberIds[k]);
            // Every earlier member is compared, so two bent members leaving the bus at one point
            // are reported once per pair.
            for (int other = 0; other < k; other++)
            {
                _meter.Charge(1);
                if (pts.Length == 4 && paths[other].Length == 4 && junctions[other] == junctions[k])
                    Bad(ValidationRule.ProcessForkShape,
                        "members " + memberIds[other] + " and " + memberIds[k] + " of " + tree
                        + " leave the bus at one point " + junctions[k], tree, memberIds[other], memberIds[k]);
            }
        }

        // Member ids are distinct here, because a duplicate sets missing and returns earlier;
        // ForkIndexOf reads this map.
        var index = InputSized.Map<int>(_meter, t.Members.Length, "Run.fork.index");
        for (int k = 0; k < t.Members.Length; k++)
        {
            _meter.Charge(1);
            InputSized.Put(index, memberIds[k], k);
        }

        TreeInfo info = new()
        {
            Declared = t, Join = false, ProcessFork = true, Node = source, Place = place,
            Anchor = anchor, Corner = bus, Junctions = junctions, Members = memberIds,
            Runs = runs, MemberIndex = index,
        };

        // This fills info.Blocks and checks the recorded order, junctions and intervals before
        // info is returned.
        ForkOrderAndOwnership(t, info, paths);
        var (seen, vertices, components, cycle) = UnionShape(paths);
        // A single tree needs one component with no cycle and exactly vertices minus one pieces.
        // Three pieces over four vertices pass; three over three do not.
        if (cycle || components != 1 || seen != vertices - 1)
            Bad(ValidationRule.ProcessForkShape,
                "the members of " + tree + ", split at every contact, form " + seen + " pieces over " + vertices
                + " vertices in " + components + " component(s)" + (cycle ? " with a cycle" : "")
                + "; a fork is one connected acyclic tree", tree);

        return info;
    }

    // The number of cross-flow runs in a polyline, or zero if any other run
    // does not go along the flow in the given direction.
    private int CrossRuns(P[] pts, int sign)
    {
        // A route with flow, cross and flow runs, all along the fork's direction, gives 1. If any
        // non-cross run goes against sign or is not along the flow, the count returns 0.
        int count = 0;
        for (int k = 0; k + 1 < pts.Length; k++)
        {
            _meter.Charge(1);
            if (AlongCross(pts[k], pts[k + 1], out _)) ++count;
            else if (!AlongFlow(pts[k], pts[k + 1], out int dir) || dir != sign) return 0;
        }
        return count;
    }

    // A member's position in the recorded order, or -1.
    private int ForkIndexOf(TreeInfo t, string route)
    {
        // The result is -1 for a route that is not a member of this fork.
        _meter.Charge(1);
        return t.MemberIndex.TryGetValue(route, out int index) ? index : -1;
    }

    // The side a member's junction lies on across the corner: the sign of its
    // cross offset, zero under the stem.
    private int ForkSide(TreeInfo t, int k)
        => X.Sub(CrossOf(t.Junctions[k]), CrossOf(t.Corner)).Sign;

    // Whether the declared order, junctions and shared intervals are the ones
    // rebuilt from the members: each side's members listed as one block,
    // nearest the stem first.
    private void ForkOrderAndOwnership(DrawnTree t, TreeInfo info, P[][] paths)
    {
        string tree = t.TreeId!;
        int n = info.Members.Length;
        // b is 1 when the first member is straight, with side 0, so that member is skipped. A
        // straight member is allowed only in first position.
        int b = ForkSide(info, 0) == 0 ? 1 : 0;

        // block[k] holds the index of the first member in k's same-side run. It is filled from b
        // onward and stored on info.
        var block = InputSized.Array<int>(_meter, n, "Run.fork.blocks");
        bool seenNegative = false, seenPositive = false;
        for (int k = b; k < n; k++)
        {
            _meter.Charge(1);
            // prev is 0 for the first member checked, so that member neither joins a block nor
            // marks a side as seen.
            int side = ForkSide(info, k), prev = k > b ? ForkSide(info, k - 1) : 0;
            block[k] = k;
            // A straight member found after position b is reported and left as its own block.
            if (side == 0)
            {
                Bad(ValidationRule.ProcessForkOwnership,
                    "member " + info.Members[k] + " of " + tree + " runs under the stem and is not listed first", tree);
                continue;
            }

            // A member on the same side as its predecessor joins its block. Its run must be
            // strictly larger, so runs of 20 then 20 are reported.
            if (prev == side)
            {
                block[k] = block[k - 1];
                if (info.Runs[k] <= info.Runs[k - 1])
                    Bad(ValidationRule.ProcessForkOwnership,
                        "members " + info.Members[k - 1] + " and " + info.Members[k] + " of " + tree
                        + " are not listed nearest the stem first on their side", tree);
                continue;
            }

            // On a side change, the side being left is marked seen. A member returning to a seen
            // side breaks its block: sides +, +, -, + are reported at the fourth member.
            if (prev < 0) seenNegative = true;
            if (prev > 0) seenPositive = true;
            if (side < 0 ? seenNegative : seenPositive)
                Bad(ValidationRule.ProcessForkOwnership,
                    "member " + info.Members[k] + " of " + tree + " returns to the "
                    + BusSide(info.Corner, info.Junctions[k]) + " side after the members of the other side;"
                    + " each side's members are listed as one block", tree);
        }

        info.Blocks = block;

        if (t.Junctions.Length != n)
            Bad(ValidationRule.ProcessForkOwnership,
                "fork " + tree + " records " + t.Junctions.Length + " junctions for " + n + " members", tree);
        for (int k = 0; k < n && k < t.Junctions.Length; k++)
        {
            _meter.Charge(2);
            var j = t.Junctions[k];
            P at = info.Junctions[k];
            // A straight member records its branch side as "None"; the others record the text
            // BusSide gives for their junction.
            string side = ForkSide(info, k) == 0 ? "None" : BusSide(info.Corner, at);
            // Junction k is expected as tree/j(k+1), at the rebuilt point compared with Bits, for
            // the member at the same position.
            if (!string.Equals(j.JunctionId, tree + "/j" + (k + 1), System.StringComparison.Ordinal)
                || !Bits(j.X, at.X) || !Bits(j.Y, at.Y)
                || !string.Equals(j.Member, info.Members[k], System.StringComparison.Ordinal)
                || !string.Equals(j.BranchSide, side, System.StringComparison.Ordinal))
                Bad(ValidationRule.ProcessForkOwnership,
                    "junction " + (k + 1) + " of " + tree + " is recorded as " + j.JunctionId + " at (" + F(j.X) + ", "
                    + F(j.Y) + ") for " + j.Member + " turning " + j.BranchSide + "; rebuilt it is " + tree + "/j" + (k + 1)
                    + " at " + at + " for " + info.Members[k] + " turning " + side, tree);
        }

        // The shared intervals: the stem first, then each side's bus runs
        // outward from the corner, the side of the first branching member first.
        int rebuilt = 0;
        // The stem from anchor to corner is tried first. ForkStretch records it only if at least
        // two members run along it.
        ForkStretch(t, info, paths, ref rebuilt, info.Anchor, info.Corner);
        // outer is the side of the first bent member. When that is 0, only the stem is rebuilt.
        int outer = b < n ? ForkSide(info, b) : 0;
        for (int s = 0; s < 2 && outer != 0; s++)
        {
            // The first branching member's side is walked first, then the opposite side.
            int sign = s == 0 ? outer : -outer;
            P from = info.Corner;
            Dyadic level = Dyadic.Zero;
            while (true)
            {
                // Each step picks this side's member with the smallest run beyond the last level
                // and rebuilds the stretch up to its junction. Runs 10 and 30 give corner to the
                // junction at 10, then on to the junction at 30.
                int next = -1;
                for (int k = 0; k < n; k++)
                {
                    _meter.Charge(1);
                    if (ForkSide(info, k) != sign || info.Runs[k] <= level) continue;
                    // The strict comparison keeps the earliest member among equal runs, and a
                    // later equal run is skipped because it is not beyond the level.
                    if (next < 0 || info.Runs[k] < info.Runs[next]) next = k;
                }
                if (next < 0) break;
                ForkStretch(t, info, paths, ref rebuilt, from, info.Junctions[next]);
                from = info.Junctions[next];
                level = info.Runs[next];
            }
        }

        // rebuilt counts only stretches shared by two or more members, so it is compared here with
        // the recorded total.
        if (t.Segments.Length != rebuilt)
            Bad(ValidationRule.ProcessForkOwnership,
                "fork " + tree + " records " + t.Segments.Length + " shared intervals; rebuilt from the polylines it has "
                + rebuilt, tree);
    }

    // A stretch that several members run along, owned from the earliest to
    // the latest of them, checked against the next recorded interval.
    private void ForkStretch(DrawnTree t, TreeInfo info, P[][] paths, ref int s, P from, P to)
    {
        // first and last start at n and -1 so that any matching member replaces them.
        int n = info.Members.Length, first = n, last = -1, count = 0;
        for (int k = 0; k < n; k++)
        {
            _meter.Charge(1);
            if (!RunsAlong(paths[k], from, to)) continue;
            ++count;
            first = System.Math.Min(first, k);
            last = System.Math.Max(last, k);
        }
        // A stretch with fewer than two members is not shared, so neither the index s nor the
        // recorded intervals advance.
        if (count < 2) return;
        // The runners must be consecutive in the member order. Members 0 and 2 without member 1
        // give a count of 2 over a range of 3 and are reported.
        if (count != last - first + 1)
        {
            string who = "";
            for (int k = first; k <= last; k++)
            {
                _meter.Charge(1);
                if (RunsAlong(paths[k], from, to))
                    who += (who.Length == 0 ? "" : ",") + info.Members[k];
            }
            Bad(ValidationRule.ProcessForkOwnership,
                "the stretch " + from + " to " + to + " of " + t.TreeId + " is run along by " + who
                + ", which are not one contiguous range of the recorded member order", t.TreeId!);
        }

        // The interval is checked with 1-based owners, and s advances to the next recorded
        // interval.
        ForkInterval(t, s++, from, to, first + 1, last + 1);
    }

    private bool RunsAlong(P[] pts, P from, P to)
    {
        for (int k = 0; k + 1 < pts.Length; k++)
        {
            _meter.Charge(1);
            P p = pts[k], q = pts[k + 1];
            // A stretch matches only when both its ends lie on one segment's line within that
            // segment's span. A stretch that covers two segments of one path does not match.
            var (lo, hi, level) = Span(p, q);
            if (Horizontal(p, q)
                ? from.Y == level && to.Y == level && from.X >= lo && from.X <= hi && to.X >= lo && to.X <= hi
                : from.X == level && to.X == level && from.Y >= lo && from.Y <= hi && to.Y >= lo && to.Y <= hi)
                return true;
        }
        return false;
    }

    private void ForkInterval(DrawnTree t, int j, P start, P end, long first, long last)
    {
        // Intervals beyond the recorded ones are not checked here; the caller reports the count
        // mismatch.
        if (j >= t.Segments.Length) return;
        var s = t.Segments[j];
        string tree = t.TreeId!;
        // Interval j is expected as tree/s(j+1), with endpoints compared by Bits and owners as
        // 1-based positions.
        if (!string.Equals(s.SegmentId, tree + "/s" + (j + 1), System.StringComparison.Ordinal)
            || !Bits(s.StartX, start.X) || !Bits(s.StartY, start.Y)
            || !Bits(s.EndX, end.X) || !Bits(s.EndY, end.Y) || s.First != first || s.Last != last)
            Bad(ValidationRule.ProcessForkOwnership,
                "shared interval " + (j + 1) + " of " + tree + " is recorded as " + s.SegmentId + " ("
                + F(s.StartX) + ", " + F(s.StartY) + ") to (" + F(s.EndX) + ", " + F(s.EndY) + ") owned " + s.First
                + " to " + s.Last + "; rebuilt it is " + tree + "/s" + (j + 1) + " " + start + " to " + end
                + " owned " + first + " to " + last, tree);
    }

    // Whether a point two members touch is ink they share: a point of the
    // stem, or for a same-side pair a point of the bus on their side no
    // farther out than the nearer junction.
    private bool ForkShared(TreeInfo t, int i, int j, P at)
    {
        P corner = t.Corner;
        // Any point on the stem, from the anchor to the corner inclusive, is shared by every pair.
        if (CrossOf(at) == CrossOf(corner)
            && FlowOf(at) >= X.Min(FlowOf(corner), FlowOf(t.Anchor))
            && FlowOf(at) <= X.Max(FlowOf(corner), FlowOf(t.Anchor)))
            return true;

        // Off the stem, only two members on the same non-zero side share ink, and only on the bus
        // level.
        int a = ForkSide(t, i), b = ForkSide(t, j);
        if (a == 0 || a != b || FlowOf(at) != FlowOf(corner)) return false;
        Dyadic cut = X.Sub(CrossOf(at), CrossOf(corner));
        // The point must not lie on the opposite side, and it must be no farther out than the
        // nearer junction. With runs 30 and 50, an offset of 40 is not shared.
        return cut.Sign != -a
            && X.Abs(cut) <= X.Min(t.Runs[i], t.Runs[j]);
    }

    // Two members' segments may overlap only on ink both own, and may meet
    // only at the anchor, the corner or the junction where the nearer member
    // leaves the bus.
    private void ForkContact(TreeInfo t, string a, string b, P p, P q, P u, P v, int si, int sj)
    {
        // i and j are the members' positions in the recorded order, used to look up their sides,
        // runs and junctions.
        int i = ForkIndexOf(t, a), j = ForkIndexOf(t, b);
        var (aLo, aHi, aLevel) = Span(p, q);
        var (bLo, bHi, bLevel) = Span(u, v);
        if (Horizontal(p, q) == Horizontal(u, v))
        {
            // Parallel segments touch only on one line with overlapping spans. The overlap is
            // judged by its two ends, lo and hi.
            if (aLevel != bLevel || X.Max(aLo, bLo) > X.Min(aHi, bHi)) return;
            P lo = Horizontal(p, q)
                ? new P(X.Max(aLo, bLo), aLevel) : new P(aLevel, X.Max(aLo, bLo));
            P hi = Horizontal(p, q)
                ? new P(X.Min(aHi, bHi), aLevel) : new P(aLevel, X.Min(aHi, bHi));
            if (!ForkShared(t, i, j, lo) || !ForkShared(t, i, j, hi))
                Bad(ValidationRule.TreeContact, "members " + a + " segment " + si + " and " + b + " segment " + sj
                    + " of " + t.Declared.TreeId + " overlap from " + lo + " to " + hi + ", off the ink both own", a, b);
            return;
        }

        // Perpendicular segments meet only where each one's level lies within the other's span.
        if (bLevel < aLo || bLevel > aHi || aLevel < bLo || aLevel > bHi) return;
        P at = Horizontal(p, q) ? new P(bLevel, aLevel) : new P(aLevel, bLevel);
        // The anchor and the corner are meeting points allowed for every pair.
        if (at == t.Anchor || at == t.Corner) return;
        int s = ForkSide(t, i);
        // Two members on the same side may also meet at the junction of the one with the shorter
        // run, where it leaves the bus.
        if (s != 0 && s == ForkSide(t, j)
            && (at == t.Junctions[i] && t.Runs[j] > t.Runs[i]
                || at == t.Junctions[j] && t.Runs[i] > t.Runs[j]))
            return;
        Bad(ValidationRule.TreeContact, "members " + a + " segment " + si + " and " + b + " segment " + sj
            + " of " + t.Declared.TreeId + " meet at " + at + ", neither the anchor, the corner nor the junction where the nearer leaves the bus", a, b);
    }
}
