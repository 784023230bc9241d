using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    // A laned fold's regions against the drawn nodes: each region lists exactly
    // its lane's nodes of its band, every node lies in a region, and within a
    // lane the bands' node centres keep to one side of each other.
    private void LanedRegions(
        DrawnLanedFold lf,
        Dictionary<string, int> bandOf)
    {
        int bands = lf.Bands.Length;

        // Each recorded lane's position, and each region's presence at its
        // (lane, band) slot.
        var laneIndex = InputSized.Map<int>(this._meter, this._reqLanes.Count, "Run.lanedFold.laneIndex");
        // Lane positions follow the key order of _reqLanes, counting 0, 1, 2 and so on.
        foreach (string l in this._reqLanes.Keys)
        {
            this._meter.Charge(1L);
            InputSized.Put(laneIndex, l, laneIndex.Count);
        }

        var inRegion = InputSized.Array<bool>(this._meter, this._reqLanes.Count * bands, "Run.lanedFold.regions");

        // Each node's region position, set at most once, so that a node on no
        // region shows without a rescan of the record.
        var regionOf = InputSized.Map<int>(this._meter, this._reqNodes.Count, "Run.lanedFold.regionOf");

        for (int i = 0; i < lf.Regions.Length; i++)
        {
            this._meter.Read();
            DrawnLanedRegion r = lf.Regions[i];
            string where = "region (" + r.Lane + ", " + r.Band + ", " + r.SubColumn + ")";
            if (!laneIndex.TryGetValue(r.Lane, out int lp) || r.Band < 0 || r.Band >= bands || r.SubColumn != 0)
            {
                this.Bad(ValidationRule.LanedFoldRegion, where + " names no lane and band of this record at sub-column 0", r.Lane);
                continue;
            }

            // Slots are laid out lane-major: lane position lp and band b map to lp * bands + b.
            // With 3 bands, lane 1 band 2 is slot 5.
            int slot = lp * bands + (int)r.Band;
            if (inRegion[slot])
            {
                this.Bad(ValidationRule.LanedFoldRegion, where + " is listed twice", r.Lane);
            }

            // A duplicated region is reported and then still checked for members, so its member
            // errors are reported too.
            inRegion[slot] = true;

            // This lane's nodes of the band the result records, in order: exactly
            // the region's members, never before and never after.
            int k = 0;
            foreach (string nodeId in lf.Bands[(int)r.Band].Nodes)
            {
                this._meter.Charge(1L);
                if (this._reqNodes.TryGetValue(nodeId, out RequestNode rn) && string.Equals(rn.Lane?.Value, r.Lane, StringComparison.Ordinal))
                {
                    if (k >= r.Members.Length || !string.Equals(r.Members[k], nodeId, StringComparison.Ordinal))
                    {
                        this.Bad(
                            ValidationRule.LanedFoldRegion,
                            where + " does not list band " + r.Band + "'s nodes of lane " + r.Lane + " in the band's order: " + nodeId + " belongs at its position " + k,
                            nodeId);
                        // k = -1 marks a mismatch already reported, so the count check below stays
                        // quiet. Nodes after the mismatch go unrecorded in regionOf and may also
                        // show as lying in no region.
                        k = -1;
                        break;
                    }
                    // A node listed in two regions keeps the last region's position. Only presence
                    // matters for the later scan.
                    InputSized.Put(regionOf, nodeId, i);
                    k++;
                }
            }

            // The band ran out before the region's list did, so the region names extra members.
            if (k >= 0 && k != r.Members.Length)
            {
                this.Bad(
                    ValidationRule.LanedFoldRegion,
                    where + " lists " + r.Members.Length + " members; band " + r.Band + " holds " + k + " node(s) of lane " + r.Lane,
                    r.Lane);
            }
        }

        foreach (string nodeId in this._reqNodes.Keys)
        {
            this._meter.Charge(1L);
            if (!regionOf.ContainsKey(nodeId))
            {
                this.Bad(ValidationRule.LanedFoldRegion, "node " + nodeId + " lies in no region of the record", nodeId);
            }
        }
        foreach (string lane in this._reqLanes.Keys)
        {
            this._meter.Charge(1L);

            // The lane's node centres, band by band: each band's lie wholly on
            // one side of the previous band's, and always on the same side.
            Dyadic? prevHi = null;
            Dyadic? prevLo = null;
            int prevBand = -1;
            int prevSide = 0;
            for (int j = 0; j < bands; j++)
            {
                Dyadic? lo = null;
                Dyadic? hi = null;
                foreach (string nodeId in lf.Bands[j].Nodes)
                {
                    this._meter.Charge(1L);
                    if (this._nodes.TryGetValue(nodeId, out NodeInfo n) && string.Equals(n.Request.Lane?.Value, lane, StringComparison.Ordinal))
                    {
                        Box b = ToPlan(n.Box);
                        Dyadic center = X.Add(b.X1, b.X2);
                        if (lo == null || center < lo)
                        {
                            lo = center;
                        }
                        if (hi == null || center > hi)
                        {
                            hi = center;
                        }
                    }
                }
                if (lo != null && hi != null)
                {
                    Dyadic shi = hi.Value;
                    if (prevHi != null)
                    {
                        Dyadic plo = prevLo!.Value;
                        Dyadic phi = prevHi.Value;
                        // Centres here are X1+X2, twice the true centre; comparing them needs no
                        // halving. A band whose lowest centre lies past the previous band's
                        // highest gives +1, one wholly before gives -1, and any overlap gives 0.
                        int dir = phi < lo.Value ? 1 : shi < plo ? -1 : 0;
                        // The first pair of non-empty bands fixes the lane's side, since prevSide
                        // starts at 0 and -0 is 0. A later band that overlaps, or that flips to
                        // the opposite side, is reported. For example, with bands' centres rising
                        // and then falling, the third band is reported.
                        if (dir == 0 || dir == -prevSide)
                        {
                            this.Bad(
                                ValidationRule.LanedFoldRegion,
                                "in lane " + lane + " a node centre of band " + prevBand + " lies at " + X.S(X.Half(prevSide < 0 ? plo : phi)) + " across, not wholly on the lane's band order side of band " + j + "'s node centres from " + X.S(X.Half(lo.Value)),
                                lane);
                        }
                        else
                        {
                            // prevSide is only updated on a good step, so after a breach the next
                            // band is still checked against the side first fixed.
                            prevSide = dir;
                        }
                    }
                    // Bands holding none of the lane's nodes are skipped without resetting prev,
                    // so the order is checked across gaps between bands.
                    prevLo = lo;
                    prevHi = shi;
                    prevBand = j;
                }
            }
        }
    }

    private void LanedRows(DrawnLanedFold lf, Dictionary<string, int> bandOf)
    {
        // Absent without the page-bound capability: no row is asserted then.
        if (this._lanedRow == null)
        {
            return;
        }

        {
            var seen = InputSized.Set(this._meter, this._reqNodes.Count, "Run.lanedFold.rowNodes");
            foreach (DrawnLanedRow r in lf.Rows)
            {
                this._meter.Read();
                foreach (string nodeId in r.Members)
                {
                    this._meter.Charge(1L);
                    if (!bandOf.TryGetValue(nodeId, out int b) || b != r.Band)
                    {
                        this.Bad(ValidationRule.LanedFoldRow, "row " + r.Row + " of band " + r.Band + " lists " + nodeId + ", which is not a node of that band", nodeId);
                    }
                    else if (!InputSized.Add(seen, nodeId))
                    {
                        this.Bad(ValidationRule.LanedFoldRow, "node " + nodeId + " is listed on two rows", nodeId);
                    }
                    else if (this._lanedRow[nodeId] != r.Row)
                    {
                        this.Bad(ValidationRule.LanedFoldRow, "node " + nodeId + " is recorded on row " + r.Row + " of band " + r.Band + "; the drawn routes put it on row " + this._lanedRow[nodeId], nodeId);
                    }
                }
            }

            foreach (string nodeId in this._reqNodes.Keys)
            {
                this._meter.Charge(1L);
                if (!seen.Contains(nodeId))
                {
                    this.Bad(ValidationRule.LanedFoldRow, "node " + nodeId + " is on no recorded row", nodeId);
                }
            }
        }
    }

    private void LanedTurn(DrawnLanedFold lf, DrawnLanedTurn t, RouteInfo route, Dictionary<string, int> bandOf)
    {
        P[] pts = route.Points;

        // An end-around route is pinned segment by segment only when the band
        // signs are known; without them the shape is refused like any other.
        if (string.Equals(t.Shape, EndAroundName, StringComparison.Ordinal) && this._lanedSigns != null)
        {
            this.LanedEndAround(t, route, bandOf, this._lanedSigns);
            return;
        }

        if (!string.Equals(t.Shape, "straight-join", StringComparison.Ordinal))
        {
            this.Bad(ValidationRule.LanedFoldTurn, "turn edge " + t.EdgeId + " records the shape " + t.Shape + "; laned-fold/1 draws its turns as straight joins or, under laned-jogs/1, end-arounds", t.EdgeId);
            return;
        }

        // Its one segment runs across the flow, from the exit's side facing the
        // entry to the entry's facing side.
        P p0 = ToPlan(pts[0]);
        P pN = ToPlan(pts[^1]);
        int dir = X.Sub(pN.X, p0.X).Sign;
        string fromSide = PlanSide(route.Drawn.FromSide);
        string toSide = PlanSide(route.Drawn.ToSide);
        // The turn must be exactly two points at one height. The exit side must face the travel
        // direction and the entry side the opposite one. For example, when moving right, the route
        // leaves the Right side and enters the Left side.
        if (pts.Length != 2 || p0.Y != pN.Y || dir == 0 || !string.Equals(fromSide, dir > 0 ? "Right" : "Left", StringComparison.Ordinal) || !string.Equals(toSide, dir > 0 ? "Left" : "Right", StringComparison.Ordinal))
        {
            this.Bad(ValidationRule.LanedFoldTurn, "turn edge " + t.EdgeId + " is not one segment across the flow from the exit's side facing the entry to the entry's facing side", t.EdgeId);
            return;
        }

        // The nodes of the exit's region and of the entry's region, against the
        // centres of the exit and the entry.
        string exitId = route.Request.From.Value;
        string entryId = route.Request.To.Value;
        // ymid and ymid2 are true horizontal centres, halved from X1+X2, despite the y in their
        // names.
        Dyadic ymid = X.Half(X.Add(ToPlan(this._nodes[exitId].Box).X1, ToPlan(this._nodes[exitId].Box).X2));
        Dyadic ymid2 = X.Half(X.Add(ToPlan(this._nodes[entryId].Box).X1, ToPlan(this._nodes[entryId].Box).X2));
        string? exitLane = this._nodes[exitId].Request.Lane?.Value;
        string? entryLane = this._nodes[entryId].Request.Lane?.Value;
        foreach (KeyValuePair<string, NodeInfo> kv in this._nodes)
        {
            var nodeId = kv.Key;
            NodeInfo d = kv.Value;
            this._meter.Charge(1L);
            // Nodes with no band in bandOf are left out of the region checks.
            if (!bandOf.TryGetValue(nodeId, out int band))
            {
                continue;
            }
            Box nb = ToPlan(d.Box);
            string? nl = d.Request.Lane?.Value;

            // None of the exit's band and lane lies wholly beyond the exit's
            // centre toward the entry.
            if (band == bandOf[exitId] && string.Equals(nl, exitLane, StringComparison.Ordinal) && (dir > 0 ? nb.X1 > ymid : nb.X2 < ymid))
            {
                this.Bad(ValidationRule.LanedFoldTurn, "node " + nodeId + " of the exit's region lies wholly beyond the centre of turn " + t.EdgeId + "'s exit toward its entry", nodeId, t.EdgeId);
            }

            // Likewise none of the entry's lies wholly before the entry's centre.
            if (band == bandOf[entryId] && string.Equals(nl, entryLane, StringComparison.Ordinal) && (dir > 0 ? nb.X2 < ymid2 : nb.X1 > ymid2))
            {
                this.Bad(ValidationRule.LanedFoldTurn, "node " + nodeId + " of the entry's region lies wholly before the centre of turn " + t.EdgeId + "'s entry", nodeId, t.EdgeId);
            }
        }
    }

    // The document's nodes in canonical (ordinal id) order, then the canonical
    // topological order: ready nodes taken in that canonical order, natural
    // branch edges left out.
    private string[] CanonicalOrder()
    {
        int n = this._reqNodes.Count;

        // The document's nodes sorted by ordinal id.
        var ids = InputSized.Array<string>(this._meter, n, "Run.lanedFold.ids");
        int c = 0;
        foreach (string id in this._reqNodes.Keys)
        {
            ids[c++] = id;
        }

        Sorting.Sort(this._meter, ids, StringComparer.Ordinal);
        var index = InputSized.Map<int>(this._meter, n, "Run.lanedFold.index");
        for (int k = 0; k < n; k++)
        {
            InputSized.Put(index, ids[k], k);
        }

        // The canonical forward topological order: the first ready node in
        // canonical order is taken each step and its forward edges released.
        var indegree = InputSized.Array<int>(this._meter, n, "Run.lanedFold.indegree");
        foreach (RequestEdge edge in this._reqEdges.Values)
        {
            this._meter.Read();
            if (this._natural == null || !this._natural.Contains(edge.Id.Value))
            {
                // Assumes every edge's To names a requested node; the indexer throws otherwise.
                indegree[index[edge.To.Value]]++;
            }
        }

        var done = InputSized.Array<bool>(this._meter, n, "Run.lanedFold.done");
        var order = InputSized.Array<string>(this._meter, n, "Run.lanedFold.order");
        for (int k = 0; k < n; k++)
        {
            int next = -1;
            // Each step takes the lowest-indexed ready node in ordinal-id order, which makes the
            // result deterministic. The cost is O(n² + n·E).
            for (int i = 0; i < n && next < 0; i++)
            {
                this._meter.Charge(1L);
                if (!done[i] && indegree[i] == 0)
                {
                    next = i;
                }
            }
            // A cycle that natural edges do not break stops the loop early. The remaining slots of
            // order stay null.
            if (next < 0)
            {
                break;
            }
            done[next] = true;
            order[k] = ids[next];

            // Release the node's forward edges, in request-edge order.
            foreach (RequestEdge edge in this._reqEdges.Values)
            {
                this._meter.Charge(1L);
                if (this._natural == null || !this._natural.Contains(edge.Id.Value))
                {
                    if (string.Equals(edge.From.Value, ids[next], StringComparison.Ordinal))
                    {
                        indegree[index[edge.To.Value]]--;
                    }
                }
            }
        }

        return order;
    }

    private bool LanedJogRoute(string id)
    {
        if (!this._lanedFoldBound || this._lanedBand == null || this._lanedSigns == null)
        {
            return false;
        }

        if (!this._routes.TryGetValue(id, out RouteInfo route) || !route.Usable)
        {
            return false;
        }

        // Both endpoints must lie on a laned band.
        {
            string fromOf0 = route.Request.From.Value;
            string toOf0 = route.Request.To.Value;
            string fromOf = fromOf0;
            if (!this._lanedBand.TryGetValue(fromOf, out int p) || !this._lanedBand.TryGetValue(toOf0, out int r))
            {
                return false;
            }

            P[] pts = route.Points;
            string fromSides = PlanSide(route.Drawn.FromSide);
            string toSides = PlanSide(route.Drawn.ToSide);

            // Within one band, between different lanes: out of the exit's flow-end
            // side under the band's sign, then across into the entry's facing side.
            if (p == r)
            {
                if (pts.Length != 3 || SameLane(fromOf, toOf0))
                {
                    return false;
                }
                P a0 = ToPlan(pts[0]);
                P b0 = ToPlan(pts[1]);
                P c = ToPlan(pts[2]);
                P b = b0;
                P a = a0;
                return X.Sub(b.X, a.X).Sign == 0
                    && X.Sub(b.Y, a.Y).Sign == this._lanedSigns[p]
                    && b.Y == c.Y
                    && b.X != c.X
                    && string.Equals(fromSides, this._lanedSigns[p] > 0 ? "Bottom" : "Top", StringComparison.Ordinal)
                    && string.Equals(toSides, c.X > b.X ? "Left" : "Right", StringComparison.Ordinal);
            }

            // Into the next band: out, across, and into the entry's flow-start side.
            if (r != p + 1 || pts.Length != 4)
            {
                return false;
            }
            P a0d = ToPlan(pts[0]);
            P b0d = ToPlan(pts[1]);
            P c0d = ToPlan(pts[2]);
            P d0d = ToPlan(pts[3]);
            P d = d0d;
            P cB = c0d;
            P bB = b0d;
            P aB = a0d;
            return X.Sub(bB.X, aB.X).Sign == 0
                && X.Sub(bB.Y, aB.Y).Sign == this._lanedSigns[p]
                && bB.Y == cB.Y
                && bB.X != cB.X
                && cB.X == d.X
                && X.Sub(d.Y, cB.Y).Sign == this._lanedSigns[r]
                && string.Equals(fromSides, this._lanedSigns[p] > 0 ? "Bottom" : "Top", StringComparison.Ordinal)
                && string.Equals(toSides, this._lanedSigns[r] > 0 ? "Top" : "Bottom", StringComparison.Ordinal);
        }
    }
    private void LanedEndAround(DrawnLanedTurn t, RouteInfo route, Dictionary<string, int> bandOf, int[] signs)
    {
        P[] pts = route.Points;
        string fromOf = route.Request.From.Value;
        string toOf = route.Request.To.Value;
        int p = bandOf[fromOf];
        int r = bandOf[toOf];
        int so = signs[p];
        int sn = signs[r];

        // Three segments: out of the exit's flow-end side, across, and into the
        // entry's flow-start side.
        bool shapeOk = pts.Length == 4;
        P pa = default(P), pb = default(P), pc = default(P), pd = default(P);
        if (shapeOk)
        {
            P pa0 = ToPlan(pts[0]);
            P pb0 = ToPlan(pts[1]);
            P pc0 = ToPlan(pts[2]);
            P pd0 = ToPlan(pts[3]);
            pd = pd0;
            pc = pc0;
            pb = pb0;
            pa = pa0;
            shapeOk = X.Sub(pb.X, pa.X).Sign == 0
                && X.Sub(pb.Y, pa.Y).Sign == so
                && pb.Y == pc.Y
                && pb.X != pc.X
                && pc.X == pd.X
                && X.Sub(pd.Y, pc.Y).Sign == sn
                && string.Equals(PlanSide(route.Drawn.FromSide), so > 0 ? "Bottom" : "Top", StringComparison.Ordinal)
                && string.Equals(PlanSide(route.Drawn.ToSide), sn > 0 ? "Top" : "Bottom", StringComparison.Ordinal);
        }

        if (!shapeOk)
        {
            this.Bad(ValidationRule.LanedFoldTurn, "turn edge " + t.EdgeId + " records the shape end-around and is not three segments out of the exit's flow-end side, across, and into the entry's flow-start side", t.EdgeId);
            return;
        }

        // The channel (pb.Y to pc.Y) runs beyond every node of either band on
        // the band's region side of it.
        foreach (KeyValuePair<string, NodeInfo> kv in this._nodes)
        {
            var nodeId = kv.Key;
            NodeInfo d = kv.Value;
            this._meter.Charge(1L);
            if (!bandOf.TryGetValue(nodeId, out int band))
            {
                continue;
            }
            if (band != p && band != r)
            {
                continue;
            }
            Box nb = ToPlan(d.Box);
            // The channel at pb.Y must clear every node of both bands on the sign's side,
            // strictly. For so > 0, a node bottom equal to pb.Y is already a breach. The test uses
            // so even for band r's nodes.
            if (so > 0 ? nb.Y2 >= pb.Y : nb.Y1 <= pb.Y)
            {
                this.Bad(ValidationRule.LanedFoldTurn, "the channel of end-around " + t.EdgeId + " does not lie beyond node " + nodeId + " of band " + band + " toward the band end", nodeId, t.EdgeId);
            }
        }
    }

    // The drawn tree holding both edges; null when there is none.
    private TreeInfo SameTree(string e, string f)
    {
        return this.CommonTree(e, f, null);
    }

    // A drawn tree holding both edges, other than the given one.
    private TreeInfo CommonTree(string e, string f, TreeInfo other)
    {
        if (this._treeOf == null || !this._treeOf.TryGetValue(e, out TreeInfo ta))
        {
            return null;
        }
        this._treeOf.TryGetValue(f, out TreeInfo tb);
        TreeInfo tc = null;
        TreeInfo td = null;
        if (this._twinOf != null)
        {
            this._twinOf.TryGetValue(e, out tc);
            this._twinOf.TryGetValue(f, out td);
        }
        // The given tree is skipped so that a second tree holding both edges can be found. Each
        // edge has at most two trees: its first owner in _treeOf and its twin in _twinOf.
        if (ta != other)
        {
            if (ta == tb || ta == td)
            {
                return ta;
            }
        }
        if (tc != null && tc != other)
        {
            if (tc == tb || tc == td)
            {
                return tc;
            }
        }
        return null;
    }

    // Both edges in one drawn tree whose recorded anchor is the node at the
    // place.
    private bool SharedAnchor(string e, string f, string node, PlaceName place)
    {
        TreeInfo t = this.SameTree(e, f);
        if (t == null)
        {
            return false;
        }
        if (string.Equals(t.Node, node, StringComparison.Ordinal) && t.Place == place)
        {
            return true;
        }
        // Another tree holding both edges serves instead.
        TreeInfo u = this._twinOf == null ? null : this.CommonTree(e, f, t);
        return u != null && string.Equals(u.Node, node, StringComparison.Ordinal) && u.Place == place;
    }

    // The drawn order of a member among its tree's members, or -1 if absent.
    private int IndexOf(TreeInfo t, string e)
    {
        for (int i = 0; i < t.Members.Length; i++)
        {
            if (string.Equals(t.Members[i], e, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }

    // The reach of a member edge's terminal part from its anchor: at least the
    // last segment, wider under the default departure.
    private Dyadic TerminalReach()
    {
        // The reach is never less than the last segment. Under the long departure the floor is 15,
        // otherwise 9. With LastSegment 12, that gives 15 or 12.
        return X.Max(this.LastSegment, (this._departure ?? DepartureLong) == DepartureLong ? X.Of(15L) : X.Of(9L));
    }

    // The comb2 order check on each side of the spine with a member joining it:
    // of two members on one side, the farther from the spine must join nearer
    // the anchor, and two dropping members may not be equally far.
    private void Comb2Sides(string id, TreeInfo info, string[] members, Dyadic[] runs)
    {
        int k = members.Length;
        var side = InputSized.Array<string>(this._meter, k, "Run.trees.comb2Sides");
        var dist = InputSized.Array<Dyadic>(this._meter, k, "Run.trees.comb2Distances");
        var drop = InputSized.Array<bool>(this._meter, k, "Run.trees.comb2Drops");
        for (int i = 0; i < k; i++)
        {
            this._meter.Charge(1L);
            P[] pts = this._routes[members[i]].Points;
            // An empty side marks a member that never joins across the spine; such members are
            // skipped in the pair loop.
            side[i] = "";
            if (pts.Length >= 3)
            {
                var (feetDx, feetDy) = Direction(pts[^2], pts[^3]);
                // A member joins from a side only when its foot segment is perpendicular to the
                // spine. Its distance is measured across the spine from the anchor.
                if ((feetDx != 0) != (info.Dx != 0))
                {
                    side[i] = SideName(feetDx, feetDy);
                    dist[i] = info.Dx != 0 ? X.Abs(X.Sub(pts[^3].Y, info.Anchor.Y)) : X.Abs(X.Sub(pts[^3].X, info.Anchor.X));
                    if (pts.Length >= 4)
                    {
                        var (endDx, _) = Direction(pts[^4], pts[^3]);
                        // A member drops when its segment before the foot runs parallel to the
                        // spine.
                        drop[i] = (endDx != 0) == (info.Dx != 0);
                    }
                }
            }
        }
        for (int i = 0; i < k; i++)
        {
            for (int g = i + 1; g < k; g++)
            {
                this._meter.Charge(1L);
                if (side[i].Length != 0 && string.Equals(side[i], side[g], StringComparison.Ordinal))
                {
                    // Equal distances are a breach only when both members drop. Otherwise the pair
                    // is skipped without an order check.
                    if (dist[i] == dist[g])
                    {
                        if (drop[i] && drop[g])
                        {
                            this.Comb2Breach(id, members[i], members[g], "are equally far from the spine on its " + side[i] + " side");
                        }
                        continue;
                    }
                    // The check applies only when the nearer member drops. Then the farther member
                    // must have the shorter run: dist[i] > dist[g] requires runs[i] < runs[g].
                    if (((dist[i] > dist[g]) ? drop[g] : drop[i]) && !((dist[i] > dist[g]) ? runs[i] < runs[g] : runs[g] < runs[i]))
                    {
                        this.Comb2Breach(id, members[i], members[g], "join in the wrong order on its " + side[i] + " side: the farther must join nearer the anchor");
                    }
                }
            }
        }
    }

    private void Comb2Breach(string id, string a, string b, string what)
    {
        this.Bad(ValidationRule.Comb2SideOrder, "members " + a + " and " + b + " of " + id + " " + what, id, a, b);
    }

    private static string SideName(int dx, int dy)
    {
        // Any direction other than the three exact unit ones, including (0, 0), reads as Bottom.
        return dx == -1 && dy == 0 ? "Left" : dx == 1 && dy == 0 ? "Right" : dx == 0 && dy == -1 ? "Top" : "Bottom";
    }

    private static bool Bits(float a, Dyadic b)
    {
        return X.F(a) == b;
    }

    // The anchor moved r winding units along the main spine direction.
    private static P Along(TreeInfo t, Dyadic r)
    {
        return new P(X.Add(t.Anchor.X, X.Mul(X.Of(t.Dx), r)), X.Add(t.Anchor.Y, X.Mul(X.Of(t.Dy), r)));
    }

    // Trees: marks drawn trees that share an anchor or a member edge, rebuilds
    // each tree, and keeps those without violation, indexing their member edges.
    private void Trees(FinalDrawing d)
    {
        this._treeOf = InputSized.Map<TreeInfo>(this._meter, this._routes.Count, "Run.trees.members");
        this._validTrees = new GrowthList<TreeInfo>(this._meter, "Run.trees.valid");
        this._incomingPartitions = d.IncomingPartitions;
        this.SharedCaptions(d);
        if (d.Trees.Length == 0)
        {
            return;
        }

        var anchored = InputSized.Map<string>(this._meter, this._routes.Count, "Run.trees.edges");

        // Two trees at one node and place mark both; so do two trees sharing a
        // member edge, unless they are the fork and join of one bundle.
        {
            var twice = InputSized.Set(this._meter, d.Trees.Length, "Run.trees.twice");
            for (int a = 0; a < d.Trees.Length; a++)
            {
                for (int c = a + 1; c < d.Trees.Length; c++)
                {
                    this._meter.Charge(1L);
                    // Two trees sharing a node and a place are both marked. They are still
                    // rebuilt, with the mark passed in.
                    if (string.Equals(d.Trees[a].NodeId, d.Trees[c].NodeId, StringComparison.Ordinal) && string.Equals(d.Trees[a].Place, d.Trees[c].Place, StringComparison.Ordinal))
                    {
                        InputSized.Add(twice, d.Trees[a].TreeId);
                        InputSized.Add(twice, d.Trees[c].TreeId);
                    }
                }
            }

            foreach (DrawnTree t in d.Trees)
            {
                this._meter.Charge(1L);
                foreach (string mid in t.Members)
                {
                    this._meter.Charge(1L);
                    // The first tree to list an edge owns it. A later tree sharing that edge marks
                    // both trees, unless the two form one fork/join bundle.
                    if (anchored.TryGetValue(mid, out string twinId))
                    {
                        if (!this.BundleTwins(d, t, twinId))
                        {
                            InputSized.Add(twice, t.TreeId);
                            InputSized.Add(twice, twinId);
                        }
                    }
                    else
                    {
                        InputSized.Put(anchored, mid, t.TreeId);
                    }
                }
            }
            if (ValidationCapabilities.Fourth(this.Capability))
            {
                this.BundlePairs(d);
            }

            foreach (DrawnTree t in d.Trees)
            {
                this._meter.Charge(1L);
                int before = this.Violations.Count;
                TreeInfo fi = this.Rebuild(t, twice.Contains(t.TreeId));
                // A tree is kept only if rebuilding it added no violation, so any violation it
                // causes drops it from the index.
                if (fi != null && this.Violations.Count == before)
                {
                    fi.Valid = true;
                    fi.Index = this._validTrees.Count;
                    fi.Component = fi.Index;
                    this._validTrees.Add(fi);
                    foreach (string mid in fi.Members)
                    {
                        // The first valid tree for an edge goes in _treeOf and a later one in
                        // _twinOf. A third tree for the same edge overwrites the twin.
                        if (!this._treeOf.TryGetValue(mid, out TreeInfo _))
                        {
                            InputSized.Put(this._treeOf, mid, fi);
                        }
                        else
                        {
                            if (this._twinOf == null)
                            {
                                this._twinOf = InputSized.Map<TreeInfo>(this._meter, this._routes.Count, "Run.trees.twins");
                            }
                            InputSized.Put(this._twinOf, mid, fi);
                            // The component takes the lowest index among the trees that share
                            // edges with it, linking each tree to its earlier sharer only.
                            fi.Component = Math.Min(fi.Component, this._treeOf[mid].Component);
                        }
                    }
                }
            }
        }
    }

    // The other drawn tree, which already owns an edge this tree shares, and
    // this one form one bundle: a fork and a join whose shared member edges run
    // from the fork's node to the join's node.
    private bool BundleTwins(FinalDrawing d, DrawnTree t, string otherId)
    {
        if (t.Bundle == null || !ValidationCapabilities.Fourth(this.Capability))
        {
            return false;
        }
        DrawnTree u = null;
        foreach (DrawnTree o in d.Trees)
        {
            this._meter.Charge(1L);
            if (string.Equals(o.TreeId, otherId, StringComparison.Ordinal))
            {
                u = o;
            }
        }
        if (u == null || u.Bundle == null || string.Equals(t.Kind, u.Kind, StringComparison.Ordinal))
        {
            return false;
        }
        // One must be the fork, the other the join.
        DrawnTree fk;
        DrawnTree jn;
        // Both Kinds differ here, so whichever one is not Fork is taken as the join; the check
        // below refuses any Kinds other than Fork and Join.
        if (!string.Equals(t.Kind, "Fork", StringComparison.Ordinal))
        {
            jn = t;
            fk = u;
        }
        else
        {
            fk = t;
            jn = u;
        }
        if (!string.Equals(fk.Kind, "Fork", StringComparison.Ordinal) || !string.Equals(jn.Kind, "Join", StringComparison.Ordinal))
        {
            return false;
        }

        // Every member edge shared with the join runs from the fork's node to the join's.
        foreach (string m in fk.Members)
        {
            this._meter.Charge(1L);
            if (!this._routes.TryGetValue(m, out RouteInfo r0))
            {
                // Any fork member with no route refuses the pairing, even one not shared with the
                // join.
                return false;
            }
            if (jn.Members.Contains(m) && !(string.Equals(r0.Request.From.Value, fk.NodeId, StringComparison.Ordinal) && string.Equals(r0.Request.To.Value, jn.NodeId, StringComparison.Ordinal)))
            {
                return false;
            }
        }
        return true;
    }

    // Two bundles of one endpoint pair: a repeated kind is refused, and a fork
    // and join of the pair must continue on the same edge, the fork's last
    // member being the join's first.
    private void BundlePairs(FinalDrawing d)
    {
        for (int i = 0; i < d.Trees.Length; i++)
        {
            DrawnTree ti = d.Trees[i];
            // The endpoint pair of a bundle is read from its first member's route. Bundles with no
            // members, or with an unrouted first member, are skipped.
            if (ti.Bundle == null || ti.Members.Length == 0 || !this._routes.TryGetValue(ti.Members[0], out RouteInfo ri))
            {
                continue;
            }
            for (int k = i + 1; k < d.Trees.Length; k++)
            {
                this._meter.Charge(1L);
                DrawnTree tk = d.Trees[k];
                if (tk.Bundle == null || tk.Members.Length == 0 || !this._routes.TryGetValue(tk.Members[0], out RouteInfo rk))
                {
                    continue;
                }
                if (!(string.Equals(ri.Request.From.Value, rk.Request.From.Value, StringComparison.Ordinal) && string.Equals(ri.Request.To.Value, rk.Request.To.Value, StringComparison.Ordinal)))
                {
                    continue;
                }
                // A repeated kind for one endpoint pair is reported against the later tree. A pair
                // of different Kinds that are not Fork and Join still reaches the continuity
                // check.
                if (string.Equals(ti.Kind, tk.Kind, StringComparison.Ordinal))
                {
                    this.BundleOut(tk.TreeId, "is a second " + tk.Kind + " bundle of " + ri.Request.From.Value + " to " + ri.Request.To.Value + " beside " + ti.TreeId);
                    continue;
                }
                DrawnTree fk;
                DrawnTree jn;
                if (!string.Equals(ti.Kind, "Fork", StringComparison.Ordinal))
                {
                    jn = ti;
                    fk = tk;
                }
                else
                {
                    fk = ti;
                    jn = tk;
                }
                // The fork's last member must be the join's first, so that the two bundles
                // continue on one edge.
                if (!string.Equals(fk.Members[^1], jn.Members[0], StringComparison.Ordinal))
                {
                    this.BundleOut(jn.TreeId, "continues on " + jn.Members[0] + " while the fork " + fk.TreeId + " of the same pair continues on " + fk.Members[^1]);
                }
            }
        }
    }

    private void BundleOut(string id, string why)
    {
        this.Bad(ValidationRule.ParallelBundleRule, "bundle tree " + id + " " + why, id);
    }
}
