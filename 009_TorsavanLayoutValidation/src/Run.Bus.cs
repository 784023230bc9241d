/*
 * Checks a declared bus tree against the drawn routes of its members and reports each breach
 * through Bad instead of stopping at the first. BusRebuild validates the record and the shape of
 * each member's path, then derives the shared corner, the bus level, one junction per member and
 * the length of each member's last segment. It stores these on a TreeInfo and hands them to
 * BusOrderAndOwnership and BusTreeCheck. BusOrderAndOwnership compares member order, junctions and
 * shared intervals (via BusStretch and BusInterval), and BusTreeCheck uses UnionShape to test that
 * the members' union is one acyclic tree. BusContact, OnShared, BusClips and BusLabel read the
 * Corner and Junctions that BusRebuild sets only for well-shaped buses. Arrays come from
 * InputSized and loops charge _meter, so all work is metered against input size.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation {
    sealed partial class Run {
        // Rebuild a declared bus from its members' drawn routes: every member
        // drops to one bus level, runs along it to a shared corner and enters
        // the anchor over one stem; at most one member runs straight over the
        // stem instead.
        TreeInfo BusRebuild(DrawnTree t, bool twice) {
            // An anchor that does not parse or names an unknown node ends the rebuild with null,
            // so no TreeInfo exists for this record.
            string id = t.TreeId;
            if (!PlaceF32.TryParse(t.Place, out PlaceName place) || !_nodes.TryGetValue(t.NodeId, out NodeInfo anchorNode)) {
                Bad(ValidationRule.TreeRecord, "bus " + id + " names the anchor " + t.NodeId + " " + t.Place + ", which is not a place of a drawn node", new[] { id });
                return null;
            }
            // The id must be exactly "Bus:" + node + ":" + place, compared ordinally. A mismatch
            // is reported, but the rebuild continues.
            if (!string.Equals(id, "Bus:" + t.NodeId + ":" + t.Place, StringComparison.Ordinal)) {
                Bad(ValidationRule.TreeRecord, "bus " + id + " is not named by its kind, node and place, Bus:" + t.NodeId + ":" + t.Place, new[] { id });
            }
            if (twice) {
                Bad(ValidationRule.TreeRecord, "bus " + id + " shares an edge or its anchor place with another declared tree", new[] { id });
            }
            int count = t.Members.Length;
            // An oversized member list returns before any array sized by count is allocated.
            if (count > TreeMemberLimit) {
                Bad(ValidationRule.TreeOutsideFamily, "bus " + id + " has " + count.ToString() + " members; the shared-ink family allows at most " + TreeMemberLimit.ToString(), new[] { id });
                return null;
            }
            // Too few members is reported here but not returned on yet, so per-member faults are
            // still listed; the null comes after the first member pass.
            if (count < 2) {
                Bad(ValidationRule.TreeRecord, "bus " + id + " has " + count.ToString() + " member(s); at least two are needed", new[] { id });
            }
            // Arrowheads is nullable, and a missing value prints as "no". Any value other than 1,
            // including null, is reported.
            if (t.Arrowheads != 1) {
                Bad(ValidationRule.TreeRecord, "bus " + id + " records " + (t.Arrowheads?.ToString(CultureInfo.InvariantCulture) ?? "no") + " arrowhead(s); a bus records 1", new[] { id });
            }
            if (_request.Lanes.Count > 0) {
                Bad(ValidationRule.BusOutsideFamily, "bus " + id + " is in a laned request; bus-join/1 is lane-free", new[] { id });
            }
            if (PlanPlace(t.NodeId, place) != Side.Top) {
                Bad(ValidationRule.BusOutsideFamily, "bus " + id + " is anchored at " + t.Place + ", not at its target's flow-start place", new[] { id });
            }
            // The first member pass only reports duplicates and unusable routes; it never returns
            // early, so every faulty member is named once.
            var distinct = InputSized.Set(_meter, count, "Run.bus.distinct");
            foreach (string member in t.Members) {
                _meter.Charge(1);
                if (!InputSized.Add(distinct, member)) {
                    Bad(ValidationRule.TreeRecord, "bus " + id + " lists member " + member + " twice", new[] { id, member });
                }
                if (!_routes.TryGetValue(member, out RouteInfo route) || !route.Usable) {
                    Bad(ValidationRule.TreeRecord, "bus " + id + " lists member " + member + ", which has no usable route", new[] { id, member });
                }
            }
            if (count < 2 || distinct.Count != count) {
                return null;
            }
            // This second pass makes sure every route exists and is usable. That lets the main
            // loop index _routes[member] directly without a failed lookup.
            foreach (string member in t.Members) {
                if (!_routes.TryGetValue(member, out RouteInfo route) || !route.Usable) {
                    return null;
                }
            }
            var spot = anchorNode.Places[(int)place];
            P anchor = Pt(spot.Item1, spot.Item2);
            // sign is the flow direction that AlongFlow must return for a segment to count as
            // running with the flow.
            int sign = BandFlowSign(t.NodeId);
            string[] members = InputSized.Array<string>(_meter, count, "Run.bus.members");
            P[][] paths = InputSized.Array<P[]>(_meter, count, "Run.bus.paths");
            bool shaped = true;
            // straight counts two-point members. corner and busLevel are fixed by the first
            // well-shaped four-point member, and each later one is compared against them.
            int straight = 0;
            P? corner = null;
            Dyadic? busLevel = null;
            for (int k = 0; k < count; k++) {
                _meter.Charge(1);
                string member = t.Members[k];
                members[k] = member;
                RouteInfo route = _routes[member];
                P[] pts = route.Points;
                paths[k] = pts;
                // A member that misses the anchor place clears shaped and skips every shape check.
                // The TreeInfo is then returned without Corner or Junctions.
                if (!string.Equals(route.Request.To.Value, t.NodeId, StringComparison.Ordinal) || route.To != place) {
                    Bad(ValidationRule.TreeAnchor, "member " + member + " of " + id + " does not end at the " + t.Place + " place of " + t.NodeId, new[] { id, member });
                    shaped = false;
                    continue;
                }
                string source = route.Request.From.Value;
                if (_natural != null && _natural.Contains(member)) {
                    Bad(ValidationRule.TreeMember, "member " + member + " of " + id + " is a natural return, which is never a member", new[] { id, member });
                } else if (_reqNodes.TryGetValue(source, out RequestNode node) && string.Equals(node.Kind, "2", StringComparison.Ordinal)) {
                    // When the source's request kind is "2", only a single with-flow two-point
                    // path is accepted.
                    if (pts.Length != 2 || !AlongFlow(pts[0], pts[1], out int dir) || dir != sign) {
                        Bad(ValidationRule.BusOutsideFamily, "member " + member + " of " + id + " is a forward decision branch off the stem; bus-join/1 takes one only straight over the stem", new[] { id, member });
                    }
                }
                // The source must have no forward entries and must not be the target of any
                // non-forward request edge.
                if (ForwardEntries(source) != 0 || ReturnTouchesAsHeader(source)) {
                    Bad(ValidationRule.BusOutsideFamily, "member " + member + " of " + id + " leaves " + source + ", which is not a chain start on R5's row", new[] { id, member });
                }
                if (PlanPlace(source, route.From) != Side.Bottom) {
                    Bad(ValidationRule.BusOutsideFamily, "member " + member + " of " + id + " does not leave its source's flow-end place", new[] { id, member });
                }
                // A two-point with-flow path is a straight member. Otherwise the path must be
                // p0,p1,p2,p3, where p0→p1 and p2→p3 run with the flow and p1→p2 runs across it.
                // FlowOf(p1) is the bus level and p2 is the corner where the member turns onto the
                // stem.
                if (pts.Length == 2 && AlongFlow(pts[0], pts[1], out int straightDir) && straightDir == sign) {
                    straight++;
                } else if (pts.Length != 4 || !AlongFlow(pts[0], pts[1], out int dropDir) || dropDir != sign
                    || !AlongCross(pts[1], pts[2], out _) || !AlongFlow(pts[2], pts[3], out int stemDir) || stemDir != sign) {
                    Bad(ValidationRule.BusOutsideFamily, "member " + member + " of " + id + " is not a drop, a bus run and a stem, nor one straight segment over the stem", new[] { id, member });
                    shaped = false;
                } else {
                    // A level mismatch is reported, but the first member's level stays the
                    // reference for the rest.
                    if (busLevel.HasValue && FlowOf(pts[1]) != busLevel.Value) {
                        Bad(ValidationRule.BusLevelSplit, "member " + member + " of " + id + " runs along the bus at " + X.S(FlowOf(pts[1])) + ", and another member at " + X.S(busLevel.Value), new[] { id, member });
                    }
                    busLevel ??= FlowOf(pts[1]);
                    if (corner.HasValue && pts[2] != corner.Value) {
                        Bad(ValidationRule.BusOutsideFamily, "member " + member + " of " + id + " turns onto the stem at " + pts[2].ToString() + ", and another member at " + corner.Value.ToString() + "; a bus has one stem", new[] { id, member });
                    }
                    corner ??= pts[2];
                }
            }
            // Runs is allocated here even for a badly shaped bus, but it is filled only when the
            // shape checks pass.
            var tree = new TreeInfo {
                Declared = t, Join = true, Bus = true, Node = t.NodeId, Place = place, Anchor = anchor, Members = members,
                Runs = InputSized.Array<Dyadic>(_meter, count, "Run.bus.runs")
            };
            if (!shaped) {
                return tree;
            }
            if (straight > 1) {
                Bad(ValidationRule.BusOutsideFamily, "bus " + id + " has " + straight.ToString() + " straight members; at most the one over the stem runs straight", new[] { id });
            }
            // Straight members alone give no corner, so the tree is returned without Corner,
            // Junctions or ownership checks.
            if (!corner.HasValue) {
                Bad(ValidationRule.BusOutsideFamily, "bus " + id + " has no member running along a bus", new[] { id });
                return tree;
            }
            P bend = corner.Value;
            tree.Corner = bend;
            // The corner must share the anchor's cross coordinate, so that the stem is one
            // straight segment into the anchor.
            if (CrossOf(bend) != CrossOf(anchor)) {
                Bad(ValidationRule.BusOutsideFamily, "the stem of " + id + " does not run into its anchor", new[] { id });
            }
            // The stem is measured along the flow. For example, an anchor at flow 30 and a corner
            // at flow 10 give a stem of 20, which must reach TerminalReach().
            Dyadic stem = X.Abs(X.Sub(FlowOf(anchor), FlowOf(bend)));
            if (stem < TerminalReach()) {
                Bad(ValidationRule.TreeTerminal, "the stem of " + id + " is " + X.S(stem) + " long; at least " + X.S(TerminalReach()) + " is needed", new[] { id });
            }
            P[] junctions = InputSized.Array<P>(_meter, count, "Run.bus.junctions");
            for (int k = 0; k < count; k++) {
                _meter.Charge(1);
                P[] pts = paths[k];
                // A four-point member joins the bus at the end of its drop, pts[1]. A straight
                // member's junction is taken to be the corner itself.
                junctions[k] = pts.Length == 4 ? pts[1] : bend;
                // Runs[k] is the flow length of the member's last segment: the stem for a
                // four-point member, or the whole path for a straight one. For example, pts[2] at
                // flow 10 and pts[3] at flow 30 give 20.
                tree.Runs[k] = X.Abs(X.Sub(FlowOf(pts[pts.Length - 1]), FlowOf(pts[pts.Length - 2])));
                // A straight member must sit on the corner's cross coordinate and start strictly
                // before the corner and end strictly after it, in the flow direction. A zero
                // difference has sign 0 and fails the check.
                if (pts.Length == 2
                    && (CrossOf(pts[0]) != CrossOf(bend)
                        || X.Sub(FlowOf(bend), FlowOf(pts[0])).Sign != sign
                        || X.Sub(FlowOf(pts[1]), FlowOf(bend)).Sign != sign)) {
                    Bad(ValidationRule.BusOutsideFamily, "the straight member " + members[k] + " of " + id + " does not pass through the corner " + bend.ToString(), new[] { id, members[k] });
                }
            }
            tree.Junctions = junctions;
            // Junctions must be stored before this call, because the ordering and ownership checks
            // read them.
            BusOrderAndOwnership(t, tree, junctions, bend, anchor, paths);
            BusTreeCheck(id, paths);
            return tree;
        }

        /// <summary>
        /// Returns true as soon as any non-forward request edge ends at n. The meter is charged per
        /// edge visited.
        /// </summary>
        bool ReturnTouchesAsHeader(string n) {
            foreach (RequestEdge edge in _reqEdges.Values) {
                _meter.Charge(1);
                if (!Forward(edge.Id.Value) && string.Equals(edge.To.Value, n, StringComparison.Ordinal)) {
                    return true;
                }
            }
            return false;
        }

        // Members are listed with the one over the stem first, then each side
        // as one block, nearest first; the recorded junctions and shared
        // intervals must match the rebuilt ones.
        void BusOrderAndOwnership(DrawnTree t, TreeInfo info, P[] junctions, P corner, P anchor, P[][] paths) {
            // SideOf is -1, 0 or +1 by where a junction lies across the flow relative to the
            // corner. Reach is that distance.
            int SideOf(int k) => X.Sub(CrossOf(junctions[k]), CrossOf(corner)).Sign;
            Dyadic Reach(int k) => X.Abs(X.Sub(CrossOf(junctions[k]), CrossOf(corner)));
            string id = t.TreeId;
            int count = junctions.Length;
            // Only member 0 may sit over the stem (side 0). In that case it is skipped, and the
            // listing checks start at index 1.
            int first = SideOf(0) == 0 ? 1 : 0;
            // A side becomes closed once the listing moves from it to the other side; returning to
            // a closed side breaks the one-block rule.
            bool negativeClosed = false;
            bool positiveClosed = false;
            for (int k = first; k < count; k++) {
                _meter.Charge(1);
                int side = SideOf(k);
                int previous = k > first ? SideOf(k - 1) : 0;
                if (side == 0) {
                    Bad(ValidationRule.TreeOrder, "member " + info.Members[k] + " of " + id + " sits over the stem and is not listed first", new[] { id });
                } else if (previous == side) {
                    // Reach must rise strictly within a side. Reaches 5 then 12 pass, but 5 then 5
                    // is reported.
                    if (Reach(k) <= Reach(k - 1)) {
                        Bad(ValidationRule.TreeOrder, "members " + info.Members[k - 1] + " and " + info.Members[k] + " of " + id + " are not listed nearest first on their side", new[] { id });
                    }
                } else {
                    // For sides -,-,+,-: at the third member the negative side closes. At the
                    // fourth, side -1 finds negativeClosed set and is reported.
                    if (previous < 0) {
                        negativeClosed = true;
                    }
                    if (previous > 0) {
                        positiveClosed = true;
                    }
                    if (side < 0 ? negativeClosed : positiveClosed) {
                        Bad(ValidationRule.TreeOrder, "member " + info.Members[k] + " of " + id + " returns to its side after the members of the other side; each side's members are listed as one block", new[] { id });
                    }
                }
            }
            // A count mismatch is reported, and the junction comparison below covers only the
            // shorter of the two lists.
            if (t.Junctions.Length != count) {
                Bad(ValidationRule.TreeRecord, "bus " + id + " records " + t.Junctions.Length.ToString() + " junctions for " + count.ToString() + " members", new[] { id });
            }
            for (int k = 0; k < count && k < t.Junctions.Length; k++) {
                _meter.Charge(2);
                DrawnJunction drawn = t.Junctions[k];
                // The expected branch side is "None" over the stem, else the direction from
                // junction to corner. A junction at x 40 with the corner at x 20 gives "Left".
                string branch = SideOf(k) == 0 ? "None" : BusSide(junctions[k], corner);
                string name = id + "/j" + (k + 1).ToString();
                if (!string.Equals(drawn.JunctionId, name, StringComparison.Ordinal) || !Bits(drawn.X, junctions[k].X) || !Bits(drawn.Y, junctions[k].Y)
                    || !string.Equals(drawn.Member, info.Members[k], StringComparison.Ordinal) || !string.Equals(drawn.BranchSide, branch, StringComparison.Ordinal)) {
                    Bad(ValidationRule.TreeRecord, "junction " + (k + 1).ToString() + " of " + id + " is recorded as " + drawn.JunctionId + " at (" + F(drawn.X) + ", " + F(drawn.Y) + ") for " + drawn.Member + " turning " + drawn.BranchSide
                        + "; rebuilt it is " + name + " at " + junctions[k].ToString() + " for " + info.Members[k] + " turning " + branch, new[] { id });
                }
            }
            // One interval per off-stem member plus the stem. Three members with member 0 over the
            // stem give 3 - 1 + 1 = 3.
            int intervals = count - first + 1;
            if (t.Segments.Length != intervals) {
                Bad(ValidationRule.TreeRecord, "bus " + id + " records " + t.Segments.Length.ToString() + " shared intervals; rebuilt it has " + intervals.ToString(), new[] { id });
            }
            int j = 0;
            // Each side member's stretch ends at the nearest junction strictly closer on the same
            // side, or at the corner if there is none. With reaches 5 and 12 on one side, 12→5 and
            // 5→corner are the intervals. Interval numbers follow listing order, and the last one
            // is corner to anchor.
            for (int k = first; k < count; k++) {
                int nearer = -1;
                for (int u = 0; u < count; u++) {
                    _meter.Charge(1);
                    if (SideOf(u) == SideOf(k) && Reach(u) < Reach(k) && (nearer < 0 || Reach(u) > Reach(nearer))) {
                        nearer = u;
                    }
                }
                BusStretch(t, info, paths, j++, junctions[k], nearer < 0 ? corner : junctions[nearer]);
            }
            BusStretch(t, info, paths, j, corner, anchor);
        }

        /// <summary>
        /// Counts the members whose paths run along from→to and records their first and last
        /// listing index. The owners must be contiguous, so members 0, 1 and 3 without 2 give along
        /// 3 against a span of 4 and are reported.
        /// </summary>
        void BusStretch(DrawnTree t, TreeInfo info, P[][] paths, int j, P from, P to) {
            int count = info.Members.Length;
            int along = 0;
            int low = count;
            int high = -1;
            for (int k = 0; k < count; k++) {
                _meter.Charge(1);
                if (RunsAlong(paths[k], from, to)) {
                    along++;
                    low = Math.Min(low, k);
                    high = Math.Max(high, k);
                }
            }
            if (along > 0 && along != high - low + 1) {
                string names = "";
                for (int k = low; k <= high; k++) {
                    _meter.Charge(1);
                    if (RunsAlong(paths[k], from, to)) {
                        names = names + (names.Length == 0 ? "" : ",") + info.Members[k];
                    }
                }
                Bad(ValidationRule.TreeOwnership, "the interval " + from.ToString() + " to " + to.ToString() + " of " + t.TreeId + " is run along by " + names + ", which are not one contiguous range of the recorded member order", new[] { t.TreeId });
            }
            // Owner indices are passed 1-based, so listing positions 0..2 become owners 1..3.
            BusInterval(t, j, from, to, low + 1, high + 1);
        }

        void BusInterval(DrawnTree t, int j, P start, P end, long first, long last) {
            // A missing recorded segment is skipped here; the count mismatch was already reported
            // by the caller.
            if (j >= t.Segments.Length) {
                return;
            }
            DrawnTreeSegment segment = t.Segments[j];
            string id = t.TreeId;
            string name = id + "/s" + (j + 1).ToString();
            if (!string.Equals(segment.SegmentId, name, StringComparison.Ordinal) || !Bits(segment.StartX, start.X) || !Bits(segment.StartY, start.Y)
                || !Bits(segment.EndX, end.X) || !Bits(segment.EndY, end.Y) || segment.First != first || segment.Last != last) {
                Bad(ValidationRule.TreeOwnership, "shared interval " + (j + 1).ToString() + " of " + id + " is recorded as " + segment.SegmentId + " (" + F(segment.StartX) + ", " + F(segment.StartY) + ") to (" + F(segment.EndX) + ", " + F(segment.EndY) + ") owned " + segment.First.ToString() + " to " + segment.Last.ToString()
                    + "; rebuilt it is " + name + " " + start.ToString() + " to " + end.ToString() + " owned " + first.ToString() + " to " + last.ToString(), new[] { id });
            }
        }

        /// <summary>
        /// Horizontal difference decides first, then vertical. Equal points fall through to
        /// "Bottom".
        /// </summary>
        static string BusSide(P from, P to) {
            if (to.X < from.X) {
                return "Left";
            }
            if (to.X > from.X) {
                return "Right";
            }
            if (to.Y < from.Y) {
                return "Top";
            }
            return "Bottom";
        }

        /// <summary>
        /// A tree needs no cycle, exactly one component and pieces equal to vertices minus one, all
        /// computed after splitting at contacts.
        /// </summary>
        void BusTreeCheck(string id, P[][] paths) {
            var (pieces, vertices, components, cycle) = UnionShape(paths);
            if (cycle || components != 1 || pieces != vertices - 1) {
                Bad(ValidationRule.BusCycle, "the members of " + id + ", split at every contact, form " + pieces.ToString() + " pieces over " + vertices.ToString() + " vertices in " + components.ToString() + " component(s)" + (cycle ? " with a cycle" : "") + "; a bus is one connected acyclic tree", new[] { id });
            }
        }

        // Cut every member segment at each contact with another, keep each
        // distinct piece once, and count pieces, vertices and components of
        // the resulting graph, noting whether it closes a cycle.
        (int, int, int, bool) UnionShape(P[][] paths) {
            // total is the number of straight segments across all member paths, summed as points
            // minus one per path.
            int total = 0;
            foreach (P[] path in paths) {
                total += path.Length - 1;
            }
            P[] segmentFrom = InputSized.Array<P>(_meter, total, "Run.bus.segments.from");
            P[] segmentTo = InputSized.Array<P>(_meter, total, "Run.bus.segments.to");
            int segments = 0;
            foreach (P[] path in paths) {
                for (int k = 0; k + 1 < path.Length; k++) {
                    _meter.Charge(1);
                    segmentFrom[segments] = path[k];
                    segmentTo[segments] = path[k + 1];
                    segments++;
                }
            }
            // Each segment can yield at most one fewer piece than the cut array holds, so segments
            // times that size bounds all pieces before deduplication.
            int capacity = segments * (2 * segments + 2);
            P[] pieceFrom = InputSized.Array<P>(_meter, capacity, "Run.bus.pieces.from");
            P[] pieceTo = InputSized.Array<P>(_meter, capacity, "Run.bus.pieces.to");
            Dyadic[] cuts = InputSized.Array<Dyadic>(_meter, 2 * segments + 2, "Run.bus.cuts");
            int pieces = 0;
            for (int u = 0; u < segments; u++) {
                bool horizontal = Horizontal(segmentFrom[u], segmentTo[u]);
                var (low, high, level) = Span(segmentFrom[u], segmentTo[u]);
                int n = 0;
                cuts[n++] = low;
                cuts[n++] = high;
                for (int w = 0; w < segments; w++) {
                    _meter.Charge(1);
                    if (w == u) {
                        continue;
                    }
                    for (int end = 0; end < 2; end++) {
                        P q = end == 0 ? segmentFrom[w] : segmentTo[w];
                        Dyadic along = horizontal ? q.X : q.Y;
                        Dyadic across = horizontal ? q.Y : q.X;
                        // An end of another segment that lies on this line strictly inside the
                        // span splits it there.
                        if (across == level && along > low && along < high) {
                            cuts[n++] = along;
                        }
                    }
                    if (Horizontal(segmentFrom[w], segmentTo[w]) != horizontal) {
                        var (otherLow, otherHigh, otherLevel) = Span(segmentFrom[w], segmentTo[w]);
                        // A perpendicular segment crossing strictly inside this span, and reaching
                        // this line inclusively, also splits it. So both T-contacts and crossings
                        // create vertices.
                        if (otherLevel > low && otherLevel < high && level >= otherLow && level <= otherHigh) {
                            cuts[n++] = otherLevel;
                        }
                    }
                }
                Dyadic[] sorted = InputSized.Array<Dyadic>(_meter, n, "Run.bus.cuts.sorted");
                for (int k = 0; k < n; k++) {
                    sorted[k] = cuts[k];
                }
                // Cuts are sorted ascending, so each piece runs from the lower to the higher
                // coordinate. A piece shared by two members therefore matches exactly and is kept
                // once.
                Sorting.Sort<Dyadic>(_meter, sorted, DyadicOrder.Instance);
                for (int k = 0; k + 1 < n; k++) {
                    _meter.Charge(1);
                    // Equal neighbouring cuts would give a zero-length piece, so they are skipped.
                    if (sorted[k] == sorted[k + 1]) {
                        continue;
                    }
                    P a = horizontal ? new P(sorted[k], level) : new P(level, sorted[k]);
                    P b = horizontal ? new P(sorted[k + 1], level) : new P(level, sorted[k + 1]);
                    bool seen = false;
                    for (int m = 0; m < pieces && !seen; m++) {
                        seen = pieceFrom[m] == a && pieceTo[m] == b;
                    }
                    if (!seen) {
                        pieceFrom[pieces] = a;
                        pieceTo[pieces] = b;
                        pieces++;
                    }
                }
            }
            // Vertices are found by linear search and joined with a union-find that halves paths
            // on each lookup.
            P[] vertex = InputSized.Array<P>(_meter, 2 * pieces, "Run.bus.vertices");
            int[] parent = InputSized.Array<int>(_meter, 2 * pieces, "Run.bus.parent");
            int vertices = 0;
            int Find(int k) {
                while (parent[k] != k) {
                    parent[k] = parent[parent[k]];
                    k = parent[k];
                }
                return k;
            }
            int VertexOf(P q) {
                for (int k = 0; k < vertices; k++) {
                    if (vertex[k] == q) {
                        return k;
                    }
                }
                vertex[vertices] = q;
                parent[vertices] = vertices;
                return vertices++;
            }
            bool cycle = false;
            for (int k = 0; k < pieces; k++) {
                _meter.Charge(1);
                int a = Find(VertexOf(pieceFrom[k]));
                int b = Find(VertexOf(pieceTo[k]));
                // A piece whose ends are already connected closes a cycle; otherwise its two roots
                // are merged.
                if (a == b) {
                    cycle = true;
                } else {
                    parent[a] = b;
                }
            }
            int components = 0;
            for (int k = 0; k < vertices; k++) {
                if (Find(k) == k) {
                    components++;
                }
            }
            return (pieces, vertices, components, cycle);
        }

        // Two members of one bus may overlap only along the bus and the
        // stem, and may touch only at a junction, the corner or the anchor.
        void BusContact(TreeInfo t, string firstEdge, string secondEdge, P p, P q, P u, P v, int firstSegment, int secondSegment) {
            // Parallel segments on the same line that share at least one point overlap. This is
            // allowed only if neither segment is a drop and both ends of the overlap lie on the
            // bus or the stem.
            P[] firstPoints = _routes[firstEdge].Points;
            P[] secondPoints = _routes[secondEdge].Points;
            var (low1, high1, level1) = Span(p, q);
            var (low2, high2, level2) = Span(u, v);
            if (Horizontal(p, q) == Horizontal(u, v)) {
                if (level1 != level2 || X.Max(low1, low2) > X.Min(high1, high2)) {
                    return;
                }
                P start = Horizontal(p, q) ? new P(X.Max(low1, low2), level1) : new P(level1, X.Max(low1, low2));
                P end = Horizontal(p, q) ? new P(X.Min(high1, high2), level1) : new P(level1, X.Min(high1, high2));
                if (BusDrop(firstPoints, firstSegment) || BusDrop(secondPoints, secondSegment) || !OnShared(t, start) || !OnShared(t, end)) {
                    Bad(ValidationRule.TreeContact, "members " + firstEdge + " segment " + firstSegment.ToString() + " and " + secondEdge + " segment " + secondSegment.ToString() + " of " + t.Declared.TreeId + " overlap from " + start.ToString() + " to " + end.ToString() + ", off the bus and the stem", new[] { firstEdge, secondEdge });
                }
                return;
            }
            // Perpendicular segments touch when each one's level lies within the other's span,
            // endpoints included.
            if (level2 < low1 || level2 > high1 || level1 < low2 || level1 > high2) {
                return;
            }
            P meet = Horizontal(p, q) ? new P(level2, level1) : new P(level1, level2);
            // A perpendicular touch is allowed at the anchor, the corner or any junction; any
            // other meeting point is reported.
            if (meet == t.Anchor || meet == t.Corner) {
                return;
            }
            foreach (P junction in t.Junctions) {
                if (junction == meet) {
                    return;
                }
            }
            Bad(ValidationRule.TreeContact, "members " + firstEdge + " segment " + firstSegment.ToString() + " and " + secondEdge + " segment " + secondSegment.ToString() + " of " + t.Declared.TreeId + " meet at " + meet.ToString() + ", neither a junction, the corner nor the anchor", new[] { firstEdge, secondEdge });
        }

        /// <summary>
        /// A point is shared if it lies on the stem, meaning the corner's cross coordinate with
        /// flow between corner and anchor inclusive. It is also shared if it lies on the bus line
        /// between the outermost junctions. With the corner at cross 20 and junctions at 5 and 40,
        /// the bus spans 5 to 40.
        /// </summary>
        bool OnShared(TreeInfo t, P at) {
            P corner = t.Corner;
            if (CrossOf(at) == CrossOf(corner)) {
                Dyadic low = X.Min(FlowOf(corner), FlowOf(t.Anchor));
                Dyadic high = X.Max(FlowOf(corner), FlowOf(t.Anchor));
                if (FlowOf(at) >= low && FlowOf(at) <= high) {
                    return true;
                }
            }
            if (FlowOf(at) != FlowOf(corner)) {
                return false;
            }
            Dyadic from = CrossOf(corner);
            Dyadic to = CrossOf(corner);
            foreach (P junction in t.Junctions) {
                from = X.Min(from, CrossOf(junction));
                to = X.Max(to, CrossOf(junction));
            }
            return CrossOf(at) >= from && CrossOf(at) <= to;
        }

        /// <summary>
        /// Adds boxes over the bus line across all junctions and over the stem from corner to
        /// anchor, plus squares at the corner and at each junction distinct from it.
        /// </summary>
        void BusClips(TreeInfo t, GrowthList<Box> squares) {
            P corner = t.Corner;
            Dyadic low = CrossOf(corner);
            Dyadic high = CrossOf(corner);
            foreach (P junction in t.Junctions) {
                low = X.Min(low, CrossOf(junction));
                high = X.Max(high, CrossOf(junction));
            }
            squares.Add(VerticalFlow ? new Box(low, FlowOf(corner), high, FlowOf(corner)) : new Box(FlowOf(corner), low, FlowOf(corner), high));
            squares.Add(new Box(X.Min(corner.X, t.Anchor.X), X.Min(corner.Y, t.Anchor.Y), X.Max(corner.X, t.Anchor.X), X.Max(corner.Y, t.Anchor.Y)));
            squares.Add(SquareAt(corner));
            foreach (P junction in t.Junctions) {
                if (junction != corner) {
                    squares.Add(SquareAt(junction));
                }
            }
        }

        /// <summary>
        /// A label is accepted only on segment 0, the drop, of a four-point member.
        /// </summary>
        void BusLabel(TreeInfo t, string id, Box box, P[] pts, int carrier) {
            if (pts.Length != 4 || carrier != 0) {
                Bad(ValidationRule.TreeLabel, "label " + id + " of " + t.Declared.TreeId + " is not on its member's own drop", new[] { id });
                return;
            }
            var (_, _, flowLow, flowHigh) = CrossFlow(box);
            Dyadic bus = FlowOf(pts[1]);
            // gap is the flow distance from the bus level to the label box, or zero when the box
            // spans the level. A bus at 10 and a box from 15 to 20 give 5.
            Dyadic gap = bus > flowHigh ? X.Sub(bus, flowHigh) : bus < flowLow ? X.Sub(flowLow, bus) : X.Zero;
            if (gap < LabelToJunction) {
                Bad(ValidationRule.TreeLabel, "label " + id + " is " + X.S(gap) + " along its drop from the bus of " + t.Declared.TreeId + "; at least 13.5 is needed", new[] { id });
            }
        }

        /// <summary>
        /// Request kind "2" always counts. Other nodes need more than four edge ends at them, where
        /// a self-loop counts twice, and at least four multiway branches.
        /// </summary>
        bool SplitAnchor(string node) {
            if (!_reqNodes.TryGetValue(node, out RequestNode request)) {
                return false;
            }
            if (string.Equals(request.Kind, "2", StringComparison.Ordinal)) {
                return true;
            }
            int degree = 0;
            foreach (RequestEdge edge in _request.Edges.Values) {
                _meter.Read();
                if (string.Equals(edge.From.Value, node, StringComparison.Ordinal)) {
                    degree++;
                }
                if (string.Equals(edge.To.Value, node, StringComparison.Ordinal)) {
                    degree++;
                }
            }
            return degree > 4 && MultiwayBranches(node).Length >= 4;
        }

        // Map a drawn point into the plan frame, where flow runs downwards.
        P ToPlan(P p) {
            // LeftRight swaps the axes and BottomUp negates Y. Any other direction swaps and
            // negates, so (3, 7) maps to (7, -3).
            switch (_request.Map.Direction) {
                case FlowDirection.TopDown: return p;
                case FlowDirection.LeftRight: return new P(p.Y, p.X);
                case FlowDirection.BottomUp: return new P(p.X, -p.Y);
                default: return new P(p.Y, -p.X);
            }
        }

        /// <summary>
        /// Both corners are mapped and then re-ordered, because negation can flip them. Under
        /// BottomUp, Y 2..5 becomes -2..-5, which is stored as -5..-2.
        /// </summary>
        Box ToPlan(Box b) {
            P a = ToPlan(new P(b.X1, b.Y1));
            P c = ToPlan(new P(b.X2, b.Y2));
            return new Box(X.Min(a.X, c.X), X.Min(a.Y, c.Y), X.Max(a.X, c.X), X.Max(a.Y, c.Y));
        }
    }
}
