/*
 * Checks the drawn trees, branch routes and lane-column records of one validation pass against the
 * request, and reports each breach through Bad under a ValidationRule. The branch rules go through
 * BranchAuthority, and a tree's junction region, split label identity, ownership records, segment
 * contacts, clip squares and label placement each have their own check. Most loops charge or read
 * _meter once per step. LaneColumnsFrames writes _columnOf, _lanedBand, _lanedSigns and _foldSign
 * only when it added no violation of its own, so later code sees either a complete column binding
 * or none.
 */
using System.Collections;
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using static System.MidpointRounding;

namespace Torsavan.Layout.Validation;

// One validation pass.
internal sealed partial class Run {
    // Shared sides. tagged shared-sides/1 may draw trunk routes over one side of a shared node; an
    // unnamed tree keeps its routes in separate sides. The tag holds only where the members outnumber
    // the sides left to them: one where the node's other places take lines or the tree sits on its
    // plan side, two otherwise.
    private bool RoomSplitDecision(string dec, int branches) {
        // Without the ValidationCapabilities.Fourth capability, or with fewer than two branches,
        // the tag never holds.
        if (!ValidationCapabilities.Fourth(Capability) || branches < 2) {
            return false;
        }

        // Both counts come from one pass over every request edge: edges ending at dec are arrivals
        // and edges starting at dec are branch edges.
        int arrivals = 0, branchEdges = 0;
        foreach (RequestEdge r in _request.Edges.Values) {
            _meter.Read();
            if (string.Equals(r.To.Value, dec, StringComparison.Ordinal)) {
                arrivals++;
            }

            if (string.Equals(r.From.Value, dec, StringComparison.Ordinal)) {
                branchEdges++;
            }
        }

        // Arrivals are capped at one, so any number of incoming edges fill a single place. For
        // example, 3 arrivals and 4 branches give 1 + 4 = 5 > 4, which is true, while 0 arrivals
        // and 4 branches give 4, which is false.
        return Math.Min(arrivals, 1) + branchEdges > 4;
    }

    /// <summary>
    /// The tag counts only under the capability and only on an exact ordinal match with
    /// SharedSidesRule.
    /// </summary>
    private bool NamesSharedSides(DrawnTree t) =>
        ValidationCapabilities.Fourth(Capability) && string.Equals(t.SharedSide, SharedSidesRule, StringComparison.Ordinal);

    /// <summary>
    /// A tree is drawn with shared sides only when it carries the tag and its lines actually
    /// outnumber the free sides.
    /// </summary>
    private bool SharedSideTree(DrawnTree t, bool join, int lines) =>
        NamesSharedSides(t) && SharedSideNeeded(t, join, lines);

    private bool SharedSideNeeded(DrawnTree t, bool join, int lines) {
        int members = t.Members.Length;
        int withoutNode = lines - members;           // the other places' lines, which keep free sides
        // The plan side is Top for a join and Bottom for a split. A Place that does not parse
        // leaves bottomPlace false.
        bool bottomPlace = PlaceF32.TryParse(t.Place, out PlaceName place) &&
            PlanPlace(t.NodeId, place) == (join ? Side.Top : Side.Bottom);
        // Example: a tree with 3 members and lines = 3 has withoutNode = 0, and if it is off its
        // plan side it needs 2, so 3 > 2 requires sharing. With 2 members it does not.
        int needed = bottomPlace || withoutNode > 0 ? 1 : 2;
        return members > needed;
    }

    /// <summary>
    /// The result is a message suffix. It is empty unless the tree names the rule but the sharing
    /// test came out false.
    /// </summary>
    private string SharedSideRefused(DrawnTree t, bool shared) =>
        NamesSharedSides(t) && !shared
            ? $"; it names {SharedSidesRule}, but its {t.Members.Length} lines need no shared side: the side and the node's other places take them unshared"
            : "";

    private void SharedSideRecord(DrawnTree t) {
        string name = t.SharedSide;
        // A null sharedSide is accepted. Any other non-null name is reported, without the
        // capability check.
        if (name != null && !string.Equals(name, SharedSidesRule, StringComparison.Ordinal)) {
            Bad(ValidationRule.TreeRecord, $"tree {t.TreeId} names the rule {name} in sharedSide; the shared sides' rule is {SharedSidesRule}", t.TreeId);
        }
    }

    /// <summary>
    /// This is false whenever the segment does not run along the flow, so cross segments never
    /// count as against it.
    /// </summary>
    private bool AgainstFlow(P a, P b, int sign) => AlongFlow(a, b, out int s) && s != sign;
    private bool SameSplit(string e, string f) {
        // SameTree yields null when e and f belong to different trees or to none.
        TreeInfo info = SameTree(e, f);
        return info != null && info.Family == DecisionSplitFamily;
    }
    /// <summary>
    /// This stays false until _treeOf has been built.
    /// </summary>
    private bool InSplit(string e) => _treeOf != null && _treeOf.TryGetValue(e, out TreeInfo info) && info.Family == DecisionSplitFamily;

    // The family's branch-route authority. An SinkArrival route may leave its decision straight from its
    // plan Top or with one turn out of either cross side, and must end at the sink's plan Bottom with its
    // last straight segment against the flow; a straight route's plan is derived from the two lanes'
    // positions along the minor axis (spec §Prepared drawing).
    private void BranchAuthority(string dec, RequestEdge e, Side side, HashSet<string> sinks) {
        const ValidationRule rule = ValidationRule.LanedRoleRecordOutsideFamily;
        string rid = e.Id.Value, target = e.To.Value;
        RouteInfo ri = _routes[rid];
        if (SinkArrivalRoute(rid)) {
            // A wrong target is reported, but the arrival and shape checks still run.
            if (!sinks.Contains(target)) {
                Bad(rule, $"SinkArrival route {rid} of {dec} enters {target}, which is no eligible sink of the family", [rid, target]);
            }

            (Side? arrival, string where) = GeometrySide(target, ri, false);
            if (arrival != Side.Bottom) {
                Bad(rule, $"SinkArrival route {rid} of {dec}{(arrival == null ? " " + where : " arrives at the " + arrival + " side of " + target)}, not its plan Bottom", rid, target);
            }

            // From a cross side, the route must be exactly three points: a cross segment, then a
            // flow segment whose direction opposes the flow sign. That sign is the decision's band
            // sign under a laned fold and the global sign otherwise. From Top it must be one
            // straight segment, and from Bottom it never qualifies.
            bool hooks = side switch {
                Side.Right or Side.Left => ri.Points.Length == 3 && AlongCross(ri.Points[0], ri.Points[1], out _) &&
                    AlongFlow(ri.Points[1], ri.Points[2], out int into) && into != (_lanedFoldBound ? BandFlowSign(dec) : FlowSign()),
                Side.Top => ri.Points.Length == 2,
                _ => false
            };
            if (!hooks) {
                // The direction check runs only when both nodes have layout info.
                Bad(rule, $"SinkArrival route {rid} of {dec} leaves its {side} with {ri.Points.Length - 1} segment(s); only straight up from the plan Top or one turn out of a cross side reaches a sink's plan Bottom", rid);
            } else if ((side is Side.Left or Side.Right) && _nodes.TryGetValue(target, out NodeInfo sb) && _nodes.TryGetValue(dec, out NodeInfo db)) {
                (Dyadic left, Dyadic right, _, _) = CrossFlow(sb.Box);
                (Dyadic dLeft, Dyadic dRight, _, _) = CrossFlow(db.Box);
                AlongCross(ri.Points[0], ri.Points[1], out int take);
                // Comparing the sums of the low and high cross edges compares the two centres
                // without halving. Example: a sink spanning 100..140 sums to 240 and a decision
                // spanning 0..40 sums to 40, so away is 1 and the first segment must step in the
                // +1 direction.
                int away = X.Add(left, right) > X.Add(dLeft, dRight) ? 1 : -1;
                if (take != away) {
                    Bad(rule, $"SinkArrival route {rid} of {dec} leaves the cross side that faces away from {target}'s column", rid);
                }
            }

            // SinkArrival routes are judged only by the rules above. The straight-branch rules
            // below do not apply to them.
            return;
        }

        // A branch outside the publishing shapes (spec §Prepared drawing) draws no plan laws;
        // the tagged records license its segments instead, whatever their number.
        if ((_licensed != null && _licensed.Contains(rid)) || (_treeOf != null && _treeOf.ContainsKey(rid))) {
            return;
        }

        // A bent branch is reported unless Relaxations.BranchBends is set. Either way the check
        // stops, because the side rule below needs a single segment.
        if (ri.Points.Length != 2) {
            if (!Relaxations.BranchBends) {
                Bad(rule, $"branch {rid} of {dec} leaves its {side} with {ri.Points.Length - 1} segments under no verified licence, tree or SinkArrival predicate", rid);
            }

            return;
        }

        // Within one lane only the Top exit is rejected, and cross-side exits pass without further
        // checks.
        if (SameLane(dec, target)) {
            if (side == Side.Top) {
                Bad(rule, $"branch {rid} of {dec} leaves its plan Top into its own lane outside the SinkArrival predicate", rid);
            }

            return;
        }

        // Straight from a cross side toward its target and with it along the lanes (spec
        // §Prepared drawing): the minor axis runs with the lanes, and the requested lane
        // along it decides the side, ties first.
        Dictionary<string, int> pos = LanePositions();
        // Ties fall to Left because the comparison is strict. Equal positions 2 and 2 give Left.
        Side plan = pos[LaneText(target)] > pos[LaneText(dec)] ? Side.Right : Side.Left;
        if (side != plan) {
            Bad(rule, $"branch {rid} of {dec} leaves its {side} straight toward {target} in another lane; only the side facing that lane is a straight route there", rid);
        }
    }

    // A tree's junction lies inside the usable body, or inside a lane: its target's lane for a join,
    // any lane for a split.
    private void FamilyJunctionInRegion(DrawnTree t, ValidationRule rule, P junction, bool split) {
        _meter.Charge();
        // Without lanes, the junction must lie inside InnerRect with inclusive bounds. When
        // InnerRect yields no Box, nothing is checked.
        if (_request.Lanes.Count == 0) {
            if (InnerRect() is Box inner &&
                (junction.X < inner.X1 || junction.X > inner.X2 || junction.Y < inner.Y1 || junction.Y > inner.Y2)) {
                Bad(rule, $"the junction {junction} of {t.TreeId} lies outside the usable body", t.TreeId);
            }

            return;
        }

        bool inside = false;
        foreach ((string laneId, DrawnLane lane) in _lanes) {
            _meter.Charge();
            // For a join, only the target node's own lane is considered. A node with no lane
            // therefore matches nothing and is reported.
            if (!split && (!_reqNodes.TryGetValue(t.NodeId, out RequestNode node) || node.Lane is null ||
                !string.Equals(node.Lane.Value, laneId, StringComparison.Ordinal))) {
                continue;
            }

            // The lane's extent across the flow is taken from X and Width under vertical flow, and
            // from Y and Height otherwise.
            Dyadic low = VerticalFlow ? X.F(lane.X) : X.F(lane.Y);
            Dyadic high = X.Add(low, VerticalFlow ? X.F(lane.Width) : X.F(lane.Height));
            Dyadic cross = CrossOf(junction);
            // The whole stroke must fit in the lane. For a lane spanning 0..100, the junction's
            // cross coordinate must lie in [HalfStroke, 100 − HalfStroke].
            if (X.Sub(cross, HalfStroke) >= low && X.Add(cross, HalfStroke) <= high) {
                inside = true;
            }
        }

        if (!inside) {
            Bad(rule, $"the junction {junction} of {t.TreeId} lies outside {(split ? "every lane" : "its target's lane")}", t.TreeId);
        }
    }

    // A split's members share one label identity and one physical label, mapped to them in order.
    private void SplitLabelIdentity(DrawnTree t, ValidationRule rule, string[] members) {
        string tid = t.TreeId;
        // The first member's label is the reference, so members must be non-empty. If that label
        // is null, every member with a label is reported as differing.
        AdmittedText first = _reqEdges[members[0]].Label;
        foreach (string member in members) {
            _meter.Charge();
            AdmittedText text = _reqEdges[member].Label;
            if (text is null) {
                Bad(rule, $"member {member} of {tid} has no label; split members share one", tid, member);
            } else if (!object.Equals(text, first)) {
                Bad(rule, $"member {member} of {tid} has a label identity other than {members[0]}'s", tid, member);
            }
        }

        DrawnSharedLabel shared = t.SharedLabel;
        if (shared is null) {
            Bad(rule, $"split {tid} declares no shared label", tid);
            return;
        }

        // A count mismatch is reported, but the position-by-position comparison below still covers
        // the overlapping prefix.
        if (shared.Owners.Length != members.Length) {
            Bad(rule, $"the shared label of {tid} is mapped to {shared.Owners.Length} member(s); the split has {members.Length}", tid);
        }

        for (int i = 0; i < members.Length; i++) {
            _meter.Charge();
            // Owners must list the members in the same order, not merely the same set.
            if (i < shared.Owners.Length && !string.Equals(shared.Owners[i], members[i], StringComparison.Ordinal)) {
                Bad(rule, $"the shared label of {tid} lists {shared.Owners[i]} where the split lists {members[i]}", tid);
            }

            if (!_labels.TryGetValue(members[i], out DrawnLabel drawn)) {
                Bad(rule, $"member {members[i]} of {tid} has no label entry for its semantic label", tid, members[i]);
            } else if (BitConverter.SingleToInt32Bits(drawn.X) != BitConverter.SingleToInt32Bits(shared.X) ||
                BitConverter.SingleToInt32Bits(drawn.Y) != BitConverter.SingleToInt32Bits(shared.Y) ||
                BitConverter.SingleToInt32Bits(drawn.Width) != BitConverter.SingleToInt32Bits(shared.Width) ||
                BitConverter.SingleToInt32Bits(drawn.Height) != BitConverter.SingleToInt32Bits(shared.Height)) {
                Bad(rule, $"the label of member {members[i]} of {tid} is not the split's one physical label", tid, members[i]);
            }
        }
    }

    // One family's ownership, contact and clip replays (spec §Prepared drawing).
    private void FamilyOwnership(DrawnTree t, TreeInfo info, string[] members) {
        // Not a join means the tree branches out of its junction, which makes it a split.
        string tid = t.TreeId; int n = members.Length; bool branching = !info.Join;
        // A count mismatch is reported, and the loop then checks only the first min(n, recorded)
        // entries.
        if (t.Junctions.Length != n) {
            Bad(ValidationRule.TreeOwnership, $"{tid} records {t.Junctions.Length} junction entries for {n} members", tid);
        }

        for (int i = 0; i < n && i < t.Junctions.Length; i++) {
            _meter.Charge(2);
            P[] pts = _routes[members[i]].Points;
            // A split member leaves the junction near its route's start, and a join member enters
            // it near its route's end. If the neighbouring point is the junction itself, the point
            // one further along gives the branch direction.
            P to = branching ? (pts[1] == info.Junction ? pts[2] : pts[1]) : (pts[pts.Length - 2] == info.Junction ? pts[^3] : pts[^2]);
            (int rx, int ry) = Direction(info.Junction, to);
            string side = SideName(rx, ry);
            DrawnJunction jn = t.Junctions[i];
            // Junction ids are one-based: the first member's id is tid/j1.
            if (!string.Equals(jn.JunctionId, tid + "/j" + (i + 1)) || !Bits(jn.X, info.Junction.X) || !Bits(jn.Y, info.Junction.Y) ||
                !string.Equals(jn.Member, members[i], StringComparison.Ordinal) || !string.Equals(jn.BranchSide, side, StringComparison.Ordinal)) {
                Bad(ValidationRule.TreeOwnership, $"junction entry {i + 1} of {tid} is recorded as {jn.JunctionId} at ({F(jn.X)}, {F(jn.Y)}) for {jn.Member} toward {jn.BranchSide}; rebuilt it is {tid}/j{i + 1} at {info.Junction} for {members[i]} toward {side}", tid);
            }
        }

        // Anything other than exactly one shared segment stops the check, because the rebuilt
        // segment below assumes a single junction.
        if (t.Segments.Length != 1) {
            Bad(ValidationRule.TreeOwnership, $"{tid} records {t.Segments.Length} shared segments; a single-junction tree has one", tid); return;
        }

        (P Start, P End) = branching ? (info.Anchor, info.Junction) : (info.Junction, info.Anchor);
        DrawnTreeSegment s = t.Segments[0];
        // The one segment must be tid/s1, owned by members 1 through n.
        if (!string.Equals(s.SegmentId, tid + "/s1") || !Bits(s.StartX, Start.X) || !Bits(s.StartY, Start.Y) || !Bits(s.EndX, End.X) || !Bits(s.EndY, End.Y) || s.First != 1 || s.Last != n) {
            Bad(ValidationRule.TreeOwnership, $"the shared segment of {tid} is recorded as {s.SegmentId} ({F(s.StartX)}, {F(s.StartY)}) to ({F(s.EndX)}, {F(s.EndY)}) owned {s.First} to {s.Last}; rebuilt it is {tid}/s1 {Start} to {End} owned 1 to {n}", tid);
        }
    }
    // The shared segment's endpoints (spec §Prepared drawing).
    private static (P, P) SharedSegment(TreeInfo t) => (t.Anchor, t.Junction);

    // Two lines of one tree may overlap only on their shared segment (spec §Validation).
    private void FamilyContact(TreeInfo t, string e, string f, P p, P q, P u, P v, int a, int b) {
        (P cs, P ce) = SharedSegment(t);
        (Dyadic p1, Dyadic p2, Dyadic cp) = Span(p, q);
        (Dyadic f1, Dyadic f2, Dyadic cf) = Span(u, v);
        // Parallel segments overlap only on the same cross line with intersecting spans, and
        // touching ends count. Example: spans 0..10 and 8..20 at y = 5 overlap from 8 to 10, and
        // both of those ends must lie on the shared segment.
        if (Horizontal(p, q) == Horizontal(u, v)) {
            if (cp != cf || X.Max(p1, f1) > X.Min(p2, f2)) {
                return;
            }

            P topLeft = Horizontal(p, q) ? new P(X.Max(p1, f1), cp) : new P(cp, X.Max(p1, f1));
            P bottomRight = Horizontal(p, q) ? new P(X.Min(p2, f2), cp) : new P(cp, X.Min(p2, f2));
            if (!OnStretch(topLeft, (cs, ce)) || !OnStretch(bottomRight, (cs, ce))) {
                Bad(ValidationRule.TreeContact, $"members {e} segment {a} and {f} segment {b} of {t.Declared.TreeId} overlap from {topLeft} to {bottomRight}, off the shared segment {cs} to {ce}", e, f);
            }

            return;
        }

        // Perpendicular segments meet only if each one's fixed coordinate falls within the other's
        // span, with inclusive bounds.
        if (cf < p1 || cf > p2 || cp < f1 || cp > f2) {
            return;
        }

        P meet = Horizontal(p, q) ? new P(cf, cp) : new P(cp, cf);
        // A crossing is allowed only at the anchor or the junction. Any other meeting point, even
        // one on the shared segment, is reported.
        if (meet != t.Anchor && meet != t.Junction) {
            Bad(ValidationRule.TreeContact, $"members {e} segment {a} and {f} segment {b} of {t.Declared.TreeId} meet at {meet}, neither the junction nor the anchor", e, f);
        }
    }
    // The clip band is the shared segment box plus the clip square of its first non-anchor end
    // (spec §Prepared drawing); members may both reach that end, no other point is shared.
    private void FamilyClips(TreeInfo t, GrowthList<Box> squares) {
        // Both boxes are appended to the caller's list, which is never cleared here.
        squares.Add(StretchBox(SharedSegment(t)));
        squares.Add(SquareAt(t.Junction));
    }
    // The tree's shared label (spec §The carrier semantics): at least 13.5 from its junction, and off
    // the shared tail.
    private void FamilyLabel(TreeInfo t, string id, Box box, P[] pts, int carrier) {
        ValidationRule rule = t.Family == DecisionSplitFamily ? ValidationRule.DecisionSplitOutsideFamily : ValidationRule.FanInOutsideFamily;
        // The carrier segment's direction is the along axis; the label's distance from the
        // junction is measured along it, and on the shared tail's line only inside it.
        P cp = pts[carrier], cn = pts[carrier + 1];
        bool horizontal = Horizontal(cp, cn);
        (Dyadic lS, Dyadic hS, Dyadic lCross, Dyadic hCross) = horizontal ? (box.X1, box.X2, box.Y1, box.Y2) : (box.Y1, box.Y2, box.X1, box.X2);
        P junc = t.Junction;
        (Dyadic jAlong, Dyadic jCross) = horizontal ? (junc.X, junc.Y) : (junc.Y, junc.X);
        bool crossRange = jCross >= lCross && jCross <= hCross;
        // The gap is zero when the junction's along coordinate falls inside the label's span.
        // Otherwise it is the distance to the nearer edge. Example: a label spanning 20..40 with
        // the junction at 5 gives a gap of 15.
        Dyadic gap = jAlong < lS ? X.Sub(lS, jAlong) : (jAlong > hS ? X.Sub(jAlong, hS) : X.Zero);
        if (t.Family == DecisionSplitFamily) {
            // A split's label must sit on segment 0. The distance check applies there whether or
            // not the junction is within the label's cross range.
            if (carrier != 0) {
                Bad(rule, $"label {id} of {t.Declared.TreeId} is not on the trunk", id);
            } else if (gap < LabelToJunction) {
                Bad(ValidationRule.TreeLabel, $"label {id} is {X.S(gap)} along the trunk from the junction of {t.Declared.TreeId}; at least 13.5 is needed", id);
            }

            return;
        }

        // This holds the anchor's coordinate along the carrier axis.
        Dyadic aCross = horizontal ? t.Anchor.X : t.Anchor.Y;
        // The label is on the shared tail when the carrier lies on the anchor's line and the
        // label's span overlaps the open interval between junction and anchor. The strict
        // comparison means that merely touching an end does not count.
        if (crossRange && (horizontal ? cp.Y == t.Anchor.Y : cp.X == t.Anchor.X) && X.Max(lS, X.Min(jAlong, aCross)) < X.Min(hS, X.Max(jAlong, aCross))) {
            Bad(ValidationRule.TreeLabel, $"label {id} lies on the shared tail of {t.Declared.TreeId}", id);
        } else if (crossRange && gap < LabelToJunction) {
            Bad(ValidationRule.TreeLabel, $"label {id} is {X.S(gap)} along its carrier from the junction of {t.Declared.TreeId}; at least 13.5 is needed", id);
        }
    }
    // The laneColumns record (spec §Prepared drawing): it names the lane-serpentine family, lists each
    // lane's columns in authored lane order with consecutive indices and a sign of +1 or -1, and
    // partitions the request's nodes by lane; a clean record binds the columns and their fold signs.
    private void LaneColumnsFrames(FinalDrawing d) {
        DrawnLaneColumns rec = d.LaneColumns;
        if (rec == null) {
            return;
        }

        // Only violations added after this mark decide whether the columns get bound.
        int mark = Violations.Count;
        if (!string.Equals(rec.Family, LaneSerpentineName, StringComparison.Ordinal)) {
            Bad(ValidationRule.LaneColumnsRecord, $"the laneColumns record names family {rec.Family}, not {LaneSerpentineName}", "laneColumns");
        }

        if (_reqLanes.Count == 0) {
            Bad(ValidationRule.LaneColumnsRecord, $"a laneColumns record in a request without lanes; {LaneSerpentineName} draws continuous lanes", "laneColumns");
        }

        if (d.Fold != null || d.LanedFold != null) {
            Bad(ValidationRule.LaneColumnsRecord, "the drawing carries a laneColumns record beside a fold/2 or lanedFold record; a drawing declares one fold", "laneColumns");
        }

        // The record lists the lanes in authored order.
        string[] lanes = LaneOrder();
        // This maps each lane id to its authored position.
        Dictionary<string, int> order = InputSized.Map<int>(_meter, lanes.Length, "Run.laneColumns.laneAt");
        for (int i = 0; i < lanes.Length; i++) {
            InputSized.Put(order, lanes[i], i);
        }

        // The current lane starts at -1 and the expected index at 0, and both reset whenever the
        // lane changes.
        int lane = -1;
        long next = 0;
        int[] signs = InputSized.Array<int>(_meter, rec.Columns.Length, "Run.laneColumns.signs");
        for (int i = 0; i < rec.Columns.Length; i++) {
            _meter.Read();
            DrawnLaneColumn c = rec.Columns[i];
            string at = $"column {i} (lane {c.Lane}, index {c.Index})";
            if (!order.TryGetValue(c.Lane, out int li)) {
                Bad(ValidationRule.LaneColumnsRecord, $"{at} names no lane of the request", "laneColumns");
            } else {
                // Going back to an earlier lane is reported. That lane then restarts at index 0.
                if (li < lane) {
                    Bad(ValidationRule.LaneColumnsRecord, $"{at} follows a column of a later lane; the record lists the lanes in authored order", c.Lane);
                }

                if (li != lane) {
                    lane = li;
                    next = 0;
                }

                if (c.Index != next) {
                    Bad(ValidationRule.LaneColumnsRecord, $"{at} is not index {next} of its lane", c.Lane);
                }

                // The next expected index follows the recorded index, so one bad index is reported
                // once. Example: indices 0, 2, 3 flag only the 2.
                next = c.Index + 1;
                if (c.Sign is not (-1L or 1L)) {
                    Bad(ValidationRule.LaneColumnsRecord, $"{at} records sign {c.Sign}; a column reads +1 or -1", c.Lane);
                }

                // Columns with an unknown lane leave their sign at 0. Such a column also adds a
                // violation, so the zero never reaches _lanedSigns.
                signs[i] = c.Sign < 0 ? -1 : 1;
            }
        }

        Dictionary<string, int> columnOf = InputSized.Map<int>(_meter, _reqNodes.Count, "Run.laneColumns.columnOf");
        for (int i = 0; i < rec.Columns.Length; i++) {
            foreach (string id in rec.Columns[i].Members) {
                _meter.Read();
                if (!_reqNodes.TryGetValue(id, out RequestNode node)) {
                    Bad(ValidationRule.LaneColumnsPartition, $"column {i} lists {id}, which is not a node of the request", id);
                } else if (!string.Equals(node.Lane?.Value, rec.Columns[i].Lane, StringComparison.Ordinal)) {
                    Bad(ValidationRule.LaneColumnsPartition, $"column {i} of lane {rec.Columns[i].Lane} lists {id}, a node of lane {node.Lane?.Value ?? "none"}", id);
                } else if (!InputSized.PutNew(columnOf, id, i)) {
                    Bad(ValidationRule.LaneColumnsPartition, $"node {id} is listed in two columns", id);
                }
            }
        }

        // Every request node must appear in some column.
        foreach (string id in _reqNodes.Keys) {
            _meter.Charge();
            if (!columnOf.ContainsKey(id)) {
                Bad(ValidationRule.LaneColumnsPartition, $"node {id} is in no column", id);
            }
        }

        if (Violations.Count > mark) {
            return;
        }

        // _columnOf and _lanedBand share the same dictionary instance.
        _columnOf = columnOf;
        _lanedBand = columnOf;
        _lanedSigns = signs;
        // Each node's fold sign is its column's sign.
        _foldSign = InputSized.Map<int>(_meter, columnOf.Count, "Run.laneColumns.sign");
        foreach ((string name, int colOf) in columnOf) {
            _meter.Charge();
            InputSized.Put(_foldSign, name, signs[colOf]);
        }
    }

    // The request's lanes in authored order: ascending AuthoredOrder (sentinel maximal).
    private string[] LaneOrder() {
        RequestLane[] lanes = InputSized.Array<RequestLane>(_meter, _request.Lanes.Count, "Run.laneColumns.lanes");
        int count = 0;
        foreach (RequestLane l in _request.Lanes.Values) {
            _meter.Read();
            lanes[count++] = l;
        }

        // A lane with no AuthoredOrder sorts after every lane that has one.
        Sorting.Sort(_meter, lanes, Comparer<RequestLane>.Create((a, b) =>
            (a.AuthoredOrder ?? long.MaxValue).CompareTo(b.AuthoredOrder ?? long.MaxValue)));
        string[] ids = InputSized.Array<string>(_meter, lanes.Length, "Run.laneColumns.laneIds");
        for (int i = 0; i < lanes.Length; i++) {
            ids[i] = lanes[i].Id.Value;
        }
        return ids;
    }
}
