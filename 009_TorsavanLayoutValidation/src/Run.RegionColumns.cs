using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    // ---------------- ownership and containment ----------------

    // RegionOwnership: the members of a column are joined by straight routes
    // along the flow, and every node lies in exactly one recorded column.
    private void RegionColumns(
        DrawnRegionPlacement record, string[] ids, Dictionary<string, int> index,
        int[] rank, int[] owner, Func<int, string> regionOf)
    {
        int m = ids.Length;
        var link = InputSized.Array<int>(_meter, m, "Run.regions.columnLink");

        // Connected components of straight routes along the flow
        // (Semantics/Regions.scala, columnComponents).
        int Find(int x)
        {
            // Path halving: each visited slot is pointed at its grandparent, so later Find calls
            // on this chain take fewer steps. Every step is charged to the meter.
            while (link[x] != x) { _meter.Charge(1L); link[x] = link[link[x]]; x = link[x]; }
            return x;
        }
        void Link(int x, int y)
        {
            int rx = Find(x), ry = Find(y);
            // The smaller root always becomes the parent, so a component's root is its lowest node
            // index, whatever order the routes are linked in.
            if (rx != ry) link[Math.Max(rx, ry)] = Math.Min(rx, ry);
        }
        for (int i = 0; i < m; i++) { _meter.Charge(1L); link[i] = i; }
        foreach (var (id, r) in _routes) // in id order
        {
            _meter.Read();
            // Only usable forward routes with exactly two points, a single straight segment, can
            // join two nodes into one column component.
            if (!r.Usable || !Forward(id) || r.Points.Length != 2) continue;
            if (!AlongFlow(r.Points[0], r.Points[1], out _)) continue;
            // A route whose end is not an indexed node is skipped and joins nothing.
            if (!index.TryGetValue(r.Request.From.Value, out int a)
                || !index.TryGetValue(r.Request.To.Value, out int b)) continue;
            Link(a, b);
        }

        var column = InputSized.Array<int>(_meter, m, "Run.regions.column");
        for (int i = 0; i < m; i++) { _meter.Charge(1L); column[i] = -1; }
        for (int i = 0; i < record.Columns.Length; i++)
        {
            var col = record.Columns[i];
            string where = $"column {col.Index.ToString(CultureInfo.InvariantCulture)} of {col.Region}";
            if (col.Nodes.IsEmpty)
            {
                Bad(ValidationRule.RegionRecord, $"{where} has no member");
                continue;
            }
            int comp = -1, opener = -1;
            foreach (string e in col.Nodes)
            {
                _meter.Charge(1L);
                // An unknown member stops the whole column check at once. The later passes index
                // by every member, and index[e] would throw on this name.
                if (!index.TryGetValue(e, out int x)) { Bad(ValidationRule.RegionRecord, $"{where} lists {e}, which is not a node", e); return; }
                // A node listed twice, in another column or in this one, also ends the check. Each
                // node keeps the first column that listed it.
                if (column[x] >= 0) { Bad(ValidationRule.RegionRecord, $"node {e} is listed in two columns", e); return; }
                column[x] = i;
                // The first member fixes the component that every later member of the column must
                // share.
                if (comp < 0) comp = Find(x);
                else if (Find(x) != comp)
                    Bad(ValidationRule.RegionOwnership,
                        $"{where} joins {e}, which no straight route along the flow joins to its other members", e);
                // The opener is the member with the lowest rank. Ties keep the member listed
                // first.
                if (opener < 0 || rank[x] < rank[opener]) opener = x;
            }
            // Containment: the recorded region is the one owning the opener.
            string owns = regionOf(owner[opener]);
            // The opener's owner decides which region the column belongs to. Other members are
            // then tested against that region's subtree.
            if (!string.Equals(owns, col.Region, StringComparison.Ordinal))
                Bad(ValidationRule.RegionColumnOutsideDomain,
                    $"{where} is recorded for {col.Region}; its opener {ids[opener]} belongs to {owns}", ids[opener]);
            foreach (string e in col.Nodes)
            {
                int x = index[e];
                int c = owner[x];
                // When the opener has no owner, every member counts as in its domain. Otherwise
                // each member's owner chain is walked upward until it meets the opener's owner or
                // runs out at a negative owner.
                bool inDomain = owner[opener] < 0; // the top-level rows' children
                while (!inDomain && c >= 0) { _meter.Charge(1L); if (c == owner[opener]) inDomain = true; else c = owner[c]; }
                // The test on owner[opener] repeats the top-level case. A member that is in the
                // domain never reaches the report either way.
                if (!inDomain && owner[opener] >= 0)
                    Bad(ValidationRule.RegionColumnOutsideDomain,
                        $"{where} holds {e}, owned by {regionOf(owner[x])}, outside its owner's region", e);
            }

            // Index: the count of columns of the same region and the same
            // lane opened strictly before this one.
            long index0 = 0L;
            // This scan is quadratic in the number of columns. For each column it rebuilds, from
            // ranks alone, how many sibling columns of the same region and lane open strictly
            // earlier. For example, siblings whose openers have ranks 2 and 5, against this opener
            // at rank 7, give an index of 2.
            foreach (var o in record.Columns)
            {
                _meter.Charge(1L);
                // The identity test skips only this column. Another column with equal fields is
                // still counted.
                if (ReferenceEquals(o, col)) continue;
                if (!string.Equals(o.Region, col.Region, StringComparison.Ordinal)) continue;
                if (!string.Equals(o.Lane, col.Lane, StringComparison.Ordinal)) continue;
                int openerOf = -1;
                // Members that are not nodes are ignored here. A sibling column with no known
                // member never counts.
                foreach (string e in o.Nodes) { _meter.Charge(1L); if (index.TryGetValue(e, out int x)) if (openerOf < 0 || rank[x] < rank[openerOf]) openerOf = x; }
                // A sibling whose opener has the same rank is not counted, because only strictly
                // earlier openers raise the index.
                if (openerOf >= 0 && rank[openerOf] < rank[opener]) index0++;
            }
            if (index0 != col.Index)
                Bad(ValidationRule.RegionRecord,
                    $"{where} has the rebuilt index {index0.ToString(CultureInfo.InvariantCulture)}", ids[opener]);
            // Lane: in a laned request the column names the lane every member
            // lies in.
            RegionColumnLane(col, where);

            // Alignment and order: consecutive members share the cross
            // centre line and lie later along the flow with a full gap.
            string prev = null;
            foreach (string e in col.Nodes)
            {
                _meter.Charge(1L);
                // CrossFlow gives the cross edges (px, py) and the flow edges (pa, pb) relative to
                // the band. Comparing the sums of the cross edges compares doubled centre lines,
                // so no halving is needed.
                var (px, py, pa, pb) = CrossFlow(_nodes[e].Box);
                if (prev != null)
                {
                    var (qx, qy, qa, qb) = CrossFlow(_nodes[prev].Box);
                    if (X.Add(px, py) != X.Add(qx, qy))
                        Bad(ValidationRule.RegionColumnLine, $"{where}: {prev} and {e} are not on one cross centre line", prev, e);
                    int sign = BandFlowSign(e);
                    // The gap runs from the earlier node's flow-end to the later node's
                    // flow-start, in the band's direction. A negative flow sign swaps the roles of
                    // the two nodes.
                    var gap = sign > 0 ? X.Sub(pa, qb) : X.Sub(qa, pb);
                    // Span compares the doubled flow centres. A span of zero or less means the
                    // later node is not strictly further along the flow, and that is reported in
                    // place of the gap.
                    var span = sign > 0 ? X.Sub(X.Add(pa, pb), X.Add(qa, qb)) : X.Sub(X.Add(qa, qb), X.Add(pa, pb));
                    if (span.Sign <= 0) Bad(ValidationRule.RegionColumnOrder, $"{where} lists {e} after {prev}, but it does not lie later along the flow", prev, e);
                    else if (gap < NodeGap) Bad(ValidationRule.RegionRowBands,
                        $"{where}: {prev} and {e} are {X.S(gap)} apart along the flow; a column keeps {X.S(NodeGap)}", prev, e);
                }
                prev = e;
            }
        }
        for (int i = 0; i < m; i++)
        {
            _meter.Charge(1L);
            // Unlisted nodes are reported one by one, and the joined-pair search below is skipped
            // for them.
            if (column[i] < 0) { Bad(ValidationRule.RegionRecord, $"node {ids[i]} is in no recorded column", ids[i]); continue; }
            for (int j = 0; j < m; j++)
            {
                _meter.Charge(1L);
                // Find is called again for every pair, so this pass is O(m²) charged steps. Nodes
                // outside every column are ignored as partners.
                if (j == i || Find(j) != Find(i) || column[j] < 0 || column[j] == column[i]) continue;
                // Only the first split component is reported, and the method returns at once.
                Bad(ValidationRule.RegionOwnership, $"nodes {ids[i]} and {ids[j]} are joined by straight routes along the flow but recorded in two columns", ids[i], ids[j]);
                return;
            }
        }
    }

    private void RegionColumnLane(DrawnRegionColumn col, string where)
    {
        bool laned = _request.Lanes.Count > 0;
        // A lane-free request whose column names no lane has nothing to check.
        if (!laned && col.Lane is null) return;
        _meter.Charge(1L);
        string lane = col.Lane;
        if (lane is null)
            Bad(ValidationRule.RegionRecord, $"{where} names no lane; in a laned request every column names the lane it lies in");
        else if (!laned)
            Bad(ValidationRule.RegionRecord, $"{where} names lane {lane} in a lane-free request");
        else
            foreach (string e in col.Nodes)
            {
                _meter.Charge(1L);
                // Members that are not request nodes are skipped here. They were already reported
                // as unknown members.
                if (!_reqNodes.TryGetValue(e, out RequestNode rn)) continue;
                if (!string.Equals(rn.Lane?.Value, lane, StringComparison.Ordinal))
                    Bad(ValidationRule.RegionColumnOutsideDomain,
                        $"{where} names lane {lane} but holds {e} of lane {rn.Lane?.Value ?? "none"}", e);
            }
    }

    // ---------------- decorative licences (Semantics/Licences.scala) ---------

    // SharedTarget: a decision's two branches into two distinct nodes, the
    // first of them a decision whose branch into the second, the third
    // branch, is bent; all ends lie in the decision's lane.
    private void SharedTargetLicence(DrawnLicence l, Dictionary<string, int> band)
    {
        // Checks that change the meaning of the branch list return early. Later mismatches in
        // targets, bend or lanes are all reported with no early return.
        if (l.Branches.Length != 3) { Refused(l, $"names {l.Branches.Length} branches; a SharedTarget names three"); return; }
        // The indexer throws when a branch id is not a request edge. The branch ids are assumed to
        // have been resolved before this point.
        var first = _reqEdges[l.Branches[0]];
        var second = _reqEdges[l.Branches[1]];
        var third = _reqEdges[l.Branches[2]];
        string d = first.From.Value, a = first.To.Value, b = second.To.Value;
        if (!string.Equals(second.From.Value, d, StringComparison.Ordinal) || !string.Equals(l.Decision, d, StringComparison.Ordinal)) { Refused(l, "names first two branches that do not leave its decision"); return; }
        if (!IsDecision(a)) { Refused(l, $"has a first branch into {a}, which is not a decision"); return; }
        if (string.Equals(a, b, StringComparison.Ordinal)) { Refused(l, $"has its decision's two branches into one node {a}"); return; }
        if (!string.Equals(third.From.Value, a, StringComparison.Ordinal) || !string.Equals(third.To.Value, b, StringComparison.Ordinal))
        { Refused(l, $"has a third branch {third.Id.Value} that does not run from {a} to {b}"); return; }
        if (!string.Equals(l.Bent, third.Id.Value, StringComparison.Ordinal)) Refused(l, $"bends {l.Bent}; a SharedTarget bends its third branch {third.Id.Value}");
        if (l.Targets.Length != 2 || !string.Equals(l.Targets[0], a, StringComparison.Ordinal) || !string.Equals(l.Targets[1], b, StringComparison.Ordinal))
            Refused(l, $"names targets other than {a} and {b}");
        // A decision outside every lane compares as the empty string against the recorded lanes.
        string lane = LaneText(d) ?? "";
        if (!SameLane(d, a) || !SameLane(d, b)) Refused(l, "has ends in more than one lane");
        if (l.Lanes.Length != 3 || !string.Equals(l.Lanes[0], lane, StringComparison.Ordinal) || !string.Equals(l.Lanes[1], lane, StringComparison.Ordinal) || !string.Equals(l.Lanes[2], lane, StringComparison.Ordinal))
            Refused(l, $"records lanes other than its decision's {lane} three times");
        // The band claim is a refusal, not a structural rule.
        if (band != null && (band[a] != band[d] || band[b] != band[d])) Refused(l, "has a target outside the decision's band");
    }

    // ReturningLane: the first branch's target is the decision, whose second
    // branch is bent.
    //
    // The claim is measured on the lanes of the graph: the entry's lane and
    // the bent branch's target lane lie on one side of the decision's lane.
    private void ReturningLaneLicence(DrawnLicence l, Dictionary<string, int> band)
    {
        if (l.Branches.Length != 2) { Refused(l, $"names {l.Branches.Length} branches; a ReturningLane names two"); return; }
        var first = _reqEdges[l.Branches[0]];
        var second = _reqEdges[l.Branches[1]];
        string e = first.From.Value, a = first.To.Value, b = second.To.Value;
        if (!string.Equals(second.From.Value, a, StringComparison.Ordinal) || !string.Equals(l.Decision, a, StringComparison.Ordinal)) { Refused(l, "names a second branch that does not leave its decision, the first branch's target"); return; }
        if (!IsDecision(a)) { Refused(l, $"has a first branch into {a}, which is not a decision"); return; }
        if (!string.Equals(l.Bent, second.Id.Value, StringComparison.Ordinal)) Refused(l, $"bends {l.Bent}; a ReturningLane bends its second branch {second.Id.Value}");
        if (l.Targets.Length != 2 || !string.Equals(l.Targets[0], a, StringComparison.Ordinal) || !string.Equals(l.Targets[1], b, StringComparison.Ordinal))
            Refused(l, $"names targets other than {a} and {b}");
        string lf = LaneText(e), mid = LaneText(a), t = LaneText(b);
        // Lane positions are needed below, so all three ends must lie in lanes.
        if (lf is null || mid is null || t is null) { Refused(l, "has an end outside every lane"); return; }
        if (l.Lanes.Length != 3 || !string.Equals(l.Lanes[0], lf, StringComparison.Ordinal) || !string.Equals(l.Lanes[1], mid, StringComparison.Ordinal) || !string.Equals(l.Lanes[2], t, StringComparison.Ordinal))
            Refused(l, $"records lanes other than {lf}, {mid} and {t}");
        var pos = LanePositions();
        // Both differences must be nonzero and share a sign. For example, with lane positions
        // entry 3, decision 1 and target 4, the differences are 2 and 3, which lie on one side.
        // With an entry at position 0, the first difference is -1 and the claim is refused.
        int s1 = pos[lf] - pos[mid], s2 = pos[t] - pos[mid];
        if (s1 == 0 || s2 == 0 || (s1 > 0) != (s2 > 0))
            Refused(l, "has an entry and a bent branch whose lanes are not on one side of the decision's lane");
        // Band claim: a refusal.
        if (band != null && (band[a] != band[e] || band[b] != band[e])) Refused(l, "has an end outside the entry's band");
    }

    // SearchBend: one of the decision's own branches, bent.
    private void SearchBendLicence(DrawnLicence l)
    {
        if (l.Branches.Length != 1) { Refused(l, $"names {l.Branches.Length} branches; a SearchBend names one"); return; }
        if (!string.Equals(l.Bent, l.Branches[0], StringComparison.Ordinal)) Refused(l, $"bends {l.Bent}, not its one branch");
        if (!string.Equals(l.Decision, _reqEdges[l.Branches[0]].From.Value, StringComparison.Ordinal)) Refused(l, "names a decision its branch does not leave");
    }

    // The room the returning-lane row orderings may add: one per node for
    // every ReturningLane licence.
    private int ReturningLaneRowCapacity(FinalDrawing d, int nodes)
    {
        int count = 0;
        foreach (var l in d.Licences)
            if (string.Equals(l.Kind, "ReturningLane", StringComparison.Ordinal)) count++;
        // This is an upper bound only. Each ReturningLane licence can add at most one ordering per
        // other node of its frame, lane and row.
        return count * nodes;
    }

    // A ReturningLane bend's target comes after every other node of its frame,
    // lane and row; the orderings not yet known are added to later.
    private bool ReturningLaneRows(
        FinalDrawing d, string[] ids, List<(string, string, string)> later,
        Dictionary<string, int> row, Dictionary<string, string> parent)
    {
        string Root(string x)
        {
            // This walks the parent map up to a root, where a node is its own parent. It does no
            // path compression, so long chains cost a step on every call.
            while (!string.Equals(parent[x], x, StringComparison.Ordinal)) { _meter.Charge(1L); x = parent[x]; }
            return x;
        }
        bool added = false;
        foreach (var l in d.Licences)
        {
            _meter.Read();
            if (!string.Equals(l.Kind, "ReturningLane", StringComparison.Ordinal)) continue;
            if (!_routes.TryGetValue(l.Bent, out RouteInfo r) || !r.Usable) continue;
            string target = r.Request.To.Value;
            if (!_nodes.ContainsKey(target)) continue;
            foreach (string k in ids)
            {
                _meter.Charge(1L);
                if (string.Equals(k, target, StringComparison.Ordinal) || FrameOf(d, k) != FrameOf(d, target)
                    || !SameLane(k, target) || row[Root(k)] != row[Root(target)]) continue;
                bool known = false;
                // The search for a known pair ignores the reason field, so an ordering already
                // added for another licence is not added again.
                foreach (var (before, after, _) in later)
                {
                    _meter.Charge(1L);
                    if (string.Equals(before, k, StringComparison.Ordinal) && string.Equals(after, target, StringComparison.Ordinal)) known = true;
                }
                if (!known)
                {
                    // Each new pair puts k before target and records the licence as its reason.
                    InputSized.Append(later, (k, target, "licence " + l.LicenceId));
                    added = true;
                }
            }
        }
        // Added tells the caller whether the set of orderings grew.
        return added;
    }

    // ---------------- arrivals ------

    // ForcedBendArrivals (Semantics/Arrivals.scala): every licensed bend runs
    // with its band's flow out of its source and enters at a cross side of
    // its target; a claim a drawing may not refuse.
    private void ForcedBendArrivals(FinalDrawing d)
    {
        if (d.Licences.IsEmpty) return;
        Dictionary<string, int> pos = null;
        foreach (var l in d.Licences)
        {
            _meter.Read();
            bool sharedTarget = string.Equals(l.Kind, "SharedTarget", StringComparison.Ordinal);
            if (string.Equals(l.Kind, "SearchBend", StringComparison.Ordinal))
            {
                if (!_routes.TryGetValue(l.Bent, out RouteInfo r) || !r.Usable) continue;
                var p = r.Points;
                int flow = BandFlowSign(r.Request.From.Value);
                bool right = false;
                // Any flow-axis segment that runs against the source band's flow makes the route
                // fail. Cross segments are not inspected.
                for (int k = 0; k + 1 < p.Length; k++)
                { if (AlongFlow(p[k], p[k + 1], out int s) && s != flow) right = true; }
                if (p.Length != 3 || right)
                    ArrivalOut(l.Bent, "is not a SearchBend: its route is not two segments with the flow");
                continue;
            }
            if (!sharedTarget && !string.Equals(l.Kind, "ReturningLane", StringComparison.Ordinal)) continue;
            if (!_routes.TryGetValue(l.Bent, out RouteInfo rr) || !rr.Usable) continue;
            string srcId = rr.Request.From.Value, tgtId = rr.Request.To.Value;
            var pts = rr.Points;
            // The bend must be exactly one segment along the source's band flow and then one cross
            // segment. Side is the cross direction of that last run.
            if (pts.Length != 3 || !AlongFlow(pts[0], pts[1], out int dir) || dir != BandFlowSign(srcId) || !AlongCross(pts[1], pts[2], out int side))
            { ArrivalOut(l.Bent, $"is not a {l.Kind} bend: its route is not down with its band's flow out of its source and then one run across into its target"); continue; }
            var leaves = PlanPlace(srcId, rr.From); // nullable value: the leaving side
            // A null leaving side also fails this test, because a nullable compare with Bottom is
            // false.
            if (leaves != Side.Bottom) ArrivalOut(l.Bent, "does not leave its source's flow-end side");
            var lands = PlanPlace(tgtId, rr.To); // nullable value: the target's side
            if (lands is not (Side.Left or Side.Right)) ArrivalOut(l.Bent, "does not enter a cross side of its target");
            if (!sharedTarget)
            {
                pos ??= LanePositions();
                string src = _reqNodes[srcId].Lane?.Value, tgt = _reqNodes[tgtId].Lane?.Value;
                // A ReturningLane must run across toward the target's lane. If either end has no
                // lane, the check is skipped. Equal lanes give a sign of 0, and side can never
                // equal it.
                if (src != null && tgt != null && side != Math.Sign(pos[tgt] - pos[src]))
                    ArrivalOut(l.Bent, "runs across away from its target's lane");
            }
        }
    }

    // InIncomingGroup (Semantics/Graph.scala precedingLines): the edge belongs
    // to a tree recorded as incoming.
    private bool InIncomingGroup(string e) => _treeOf != null
        && _treeOf.TryGetValue(e, out var t) && t.Incoming;

    // crossesNothing (Semantics/Regions.scala): no other route passes across
    // this one's segments.
    private bool CrossesNothing(string id, P[] pts)
    {
        foreach (var (other, r) in _routes)
        {
            if (string.Equals(other, id, StringComparison.Ordinal)) continue;
            for (int i = 0; i + 1 < pts.Length; i++)
                for (int j = 0; j + 1 < r.Points.Length; j++)
                {
                    _meter.Charge(1L);
                    // Both orders are tested, because Across sees only a horizontal first segment
                    // crossing a vertical second one. Touching at endpoints or overlapping
                    // collinear runs does not count as a crossing.
                    if (Across(pts[i], pts[i + 1], r.Points[j], r.Points[j + 1])
                        || Across(r.Points[j], r.Points[j + 1], pts[i], pts[i + 1]))
                        return false;
                }
        }
        return true;
    }

    private static bool Across(P a, P b, P c, P d)
        => a.Y == b.Y && c.X == d.X && a.X != b.X && c.Y != d.Y
           && X.Min(a.X, b.X) < c.X && c.X < X.Max(a.X, b.X)
           && X.Min(c.Y, d.Y) < a.Y && a.Y < X.Max(c.Y, d.Y);

    // The fourth stage's rule: a shared stretch counts only under the fourth
    // capability and in a lane with at least two nodes.
    private bool SharedStretchDecision(int inLane)
        => ValidationCapabilities.Fourth(Capability) && inLane >= 2;

    // A natural return into a join tree's member aims at the join inlet, so
    // its join bend is no reservation debt.
    private bool ReturnJoinTree(DrawnTree t, bool join)
        => join && ValidationCapabilities.Fourth(Capability) && _natural != null
           && t.Members.Any(e => { _meter.Charge(1L); return _natural.Contains(e); });

    // Semantics/Regions.scala's checkForwardAround: an around route is one of
    // the drawing's declared around routes, is drawn beside no fold/2,
    // lanedFold or laneColumns record, is a forward edge joining two lanes,
    // and is the run out of its source's side away from its target's lane,
    // along the flow, across, back against the flow and into its target's
    // side away from its source's lane, clear of every other route.
    private bool AroundRoute(string edge) => _around != null && _around.Contains(edge);

    private void DeclaredAroundRoutes(FinalDrawing d)
    {
        if (d.AroundRoutes.IsEmpty) return;
        var rule = ValidationRule.ForwardAroundOutsideFamily;
        // Around routes are rejected as a whole beside these records, and no route is checked one
        // by one.
        if (d.Fold != null || d.LanedFold != null || d.LaneColumns != null)
        {
            Bad(rule, "the drawing declares around routes beside a fold/2, lanedFold or laneColumns record; forward-around/1 draws continuous lanes", "aroundRoutes");
            return;
        }
        _around = InputSized.Set(_meter, d.AroundRoutes.Length, "Run.around.declared");
        foreach (var e in d.AroundRoutes)
        {
            _meter.Charge(1L);
            // A duplicate is reported once, and the first declaration is the one checked.
            if (!InputSized.Add(_around, e))
            { Bad(rule, $"the drawing declares {e} an around route twice", e); continue; }
            if (!_routes.TryGetValue(e, out RouteInfo r) || !r.Usable)
            { Bad(rule, $"the drawing declares {e} an around route, and it is no usable route of the drawing", e); continue; }
            if (!Forward(e))
            { Bad(rule, $"around route {e} is not a forward edge of the request; a natural return goes around under return-around/1", e); continue; }
            if (!_reqNodes.TryGetValue(r.Request.From.Value, out RequestNode src) || !_reqNodes.TryGetValue(r.Request.To.Value, out RequestNode tgt)
                || src.Lane is null || tgt.Lane is null
                || string.Equals(src.Lane.Value, tgt.Lane.Value, StringComparison.Ordinal)
                || !_nodes.TryGetValue(r.Request.From.Value, out NodeInfo a) || !_nodes.TryGetValue(r.Request.To.Value, out NodeInfo b))
            { Bad(rule, $"around route {e} does not join two lanes", e); continue; }
            if (!AroundWord(r.Points, a.Box, b.Box, r.Request.From.Value))
            { Bad(rule, $"around route {e} is not drawn out of its source's side away from its target's lane, along the flow, across, back against the flow and into its target's side away from its source's lane", e); continue; }
            if (!CrossesNothing(e, r.Points))
            { Bad(rule, $"around route {e} crosses another line", e); continue; }
        }
    }

    // aroundWord (Semantics/Regions.scala): across away from the target, along
    // the flow, across towards it, back against the flow and across into it.
    private bool AroundWord(P[] pts, Box source, Box target, string node)
    {
        if (pts.Length != 6) return false;
        var (sx, sy, _, _) = CrossFlow(source);
        var (tx, ty, _, _) = CrossFlow(target);
        // The sign of the doubled cross centre difference gives the direction toward the target.
        // Centres on one line give 0 and fail the word.
        int sign = X.Sub(X.Add(tx, ty), X.Add(sx, sy)).Sign;
        int flow = BandFlowSign(node);
        // The exact pattern of six points has three cross runs and two flow runs. The first and
        // last cross runs lead away from the other node's side.
        return sign != 0
            && AlongCross(pts[0], pts[1], out int c1) && c1 == -sign
            && AlongFlow(pts[1], pts[2], out int f1) && f1 == flow
            && AlongCross(pts[2], pts[3], out int c2) && c2 == sign
            && AlongFlow(pts[3], pts[4], out int f2) && f2 == -flow
            && AlongCross(pts[4], pts[5], out int c3) && c3 == -sign;
    }
}
