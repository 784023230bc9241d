/*
 * Checks multiway (split) trees in a drawn layout against a rebuild made from the member routes,
 * and reports each mismatch through Bad with a rule and the ids involved. Recorded junction
 * entries, shared intervals and split points are compared with the rebuilt ones field by field.
 * Member contacts are allowed only on the members' common prefix. Labels must sit on a member's
 * first private carrier, be centred and keep clear of split points. Ordering rows are emitted for
 * tree members, and every multiway tree must be named by a partition record. Each loop step
 * charges _meter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>
    /// Compares the drawn tree t with the rebuilt t2 in three passes: junction entries by index,
    /// shared intervals by index, then split points both as unordered sets and by position. ps[j]
    /// is the point list that DirectionAfter reads at member j's private start distance.
    /// </summary>
    private void MultiwayOwnership(DrawnTree t, TreeInfo t2, P[][] ps)
    {
        string Id = t.TreeId;

        // A count mismatch is reported, but comparison still runs over the indexes both arrays
        // have, because the loop bound takes the shorter length.
        if (t.Junctions.Length != t2.Members.Length)
        {
            Bad(ValidationRule.MultiwayOwnership, "multiway tree " + Id + " records " + t.Junctions.Length + " junction entries; its " + t2.Members.Length + " members have one private start each", new[] { Id });
        }

        for (int j = 0; j < t2.Members.Length && j < t.Junctions.Length; j++)
        {
            _meter.Charge(2L);
            var (dx, dy) = DirectionAfter(ps[j], t2.Private[j]);
            string Side = SideName(dx, dy);
            P At = t2.PrivateAt[j];
            DrawnJunction w = t.Junctions[j];
            // Ids are one-based, so entry 0 of tree "T" is expected as "T/j1".
            string Expected = Id + "/j" + (j + 1);

            // All four fields must agree. Coordinates go through Bits rather than plain equality,
            // and the side comes from the direction the route takes after its private start.
            if (!string.Equals(w.JunctionId, Expected, StringComparison.Ordinal)
                || !Bits(w.X, At.X) || !Bits(w.Y, At.Y)
                || !string.Equals(w.Member, t2.Members[j], StringComparison.Ordinal)
                || !string.Equals(w.BranchSide, Side, StringComparison.Ordinal))
            {
                Bad(ValidationRule.MultiwayOwnership, "junction entry " + (j + 1) + " of " + Id + " is recorded as " + w.JunctionId + " at (" + F(w.X) + ", " + F(w.Y) + ") for " + w.Member + " toward " + w.BranchSide + "; rebuilt the private start of " + t2.Members[j] + " is " + Expected + " at " + At + " toward " + Side, new[] { Id });
            }
        }

        // Shared intervals follow the junction pattern: the count is reported once, and then the
        // common index range is compared.
        if (t.Segments.Length != t2.Shared.Length)
        {
            Bad(ValidationRule.MultiwayOwnership, "multiway tree " + Id + " records " + t.Segments.Length + " shared intervals; rebuilt from the routes it has " + t2.Shared.Length, new[] { Id });
        }

        for (int j = 0; j < t2.Shared.Length && j < t.Segments.Length; j++)
        {
            _meter.Charge(1L);
            var s = t2.Shared[j];
            var w = t.Segments[j];
            string Expected = Id + "/s" + (j + 1);

            // Besides the id and both ends, each interval must carry the same First-to-Last member
            // range.
            if (!string.Equals(w.SegmentId, Expected, StringComparison.Ordinal)
                || !Bits(w.StartX, s.Start.X) || !Bits(w.StartY, s.Start.Y)
                || !Bits(w.EndX, s.End.X) || !Bits(w.EndY, s.End.Y)
                || w.First != s.First || w.Last != s.Last)
            {
                Bad(ValidationRule.MultiwayOwnership, "shared interval " + (j + 1) + " of " + Id + " is recorded as " + w.SegmentId + " (" + F(w.StartX) + ", " + F(w.StartY) + ") to (" + F(w.EndX) + ", " + F(w.EndY) + ") owned " + w.First + " to " + w.Last + "; rebuilt it is " + Expected + " " + s.Start + " to " + s.End + " owned " + s.First + " to " + s.Last, new[] { Id });
            }
        }

        var parts = t2.SplitPoints;

        // First set pass: every rebuilt split point must appear somewhere among the recorded ones.
        // Only position is compared and order is ignored, so the cost is charged per pair.
        foreach (var p in parts)
        {
            bool found = false;

            foreach (var r in t.SplitPoints)
            {
                _meter.Charge(1L);
                found = found || (Bits(r.X, p.At.X) && Bits(r.Y, p.At.Y));
            }

            if (!found)
            {
                Bad(ValidationRule.MultiwayOwnership, "split point " + p.At + " of " + Id + ", where its members " + p.First + " to " + p.Last + " part, is not recorded", new[] { Id });
            }
        }

        // Reverse pass: a recorded point with no rebuilt point at its coordinates is invented.
        // Together the two passes catch missing and extra points whatever their order.
        foreach (var r in t.SplitPoints)
        {
            bool inv = false;

            foreach (var p in parts)
            {
                _meter.Charge(1L);
                inv = inv || (Bits(r.X, p.At.X) && Bits(r.Y, p.At.Y));
            }

            if (!inv)
            {
                Bad(ValidationRule.MultiwayOwnership, "the recorded split point " + r.PointId + " at (" + F(r.X) + ", " + F(r.Y) + ") of " + Id + " is an invented junction: no members of the tree part there", new[] { Id });
            }
        }

        // Positional checks run only when the counts agree. A length mismatch is reported once
        // here, so skipping the positional checks keeps one cause from being reported
        // again for every shifted index.
        if (t.SplitPoints.Length != parts.Length)
        {
            Bad(ValidationRule.MultiwayOwnership, "multiway tree " + Id + " records " + t.SplitPoints.Length + " split points; rebuilt from the routes it has " + parts.Length, new[] { Id });
            return;
        }

        // With equal counts, entries are compared by position: id "T/split1" onward, coordinates,
        // incoming side and arm summary.
        for (int j = 0; j < parts.Length; j++)
        {
            _meter.Charge(1L);
            var p = parts[j];
            var r = t.SplitPoints[j];
            string exp = Id + "/split" + (j + 1);
            // Arms are compared as formatted text, so the rebuilt and recorded forms must produce
            // the same string.
            string arms = MultiwayArms(p);

            if (!string.Equals(r.PointId, exp, StringComparison.Ordinal)
                || !Bits(r.X, p.At.X) || !Bits(r.Y, p.At.Y)
                || !string.Equals(r.In, SideName(p.InDx, p.InDy), StringComparison.Ordinal)
                || !string.Equals(MultiwayArms(r), arms, StringComparison.Ordinal))
            {
                Bad(ValidationRule.MultiwayOwnership, "split point " + (j + 1) + " of " + Id + " is recorded as " + r.PointId + " at (" + F(r.X) + ", " + F(r.Y) + ") in " + r.In + " with arms " + MultiwayArms(r) + "; rebuilt it is " + exp + " at " + p.At + " in " + SideName(p.InDx, p.InDy) + " with arms " + arms, new[] { Id });
            }
        }
    }

    /// <summary>
    /// Lists arms ordered by first member: for each member number i from 1 to sp.Last, it scans the
    /// four directions and appends every arm whose ArmFirst is i. Arms that share a first member
    /// come out in direction-index order. An arm whose ArmFirst is below 1 or above Last is never
    /// listed.
    /// </summary>
    private string MultiwayArms(MultiwaySplitPoint sp)
    {
        string A = "";

        for (int i = 1; i <= sp.Last; i++)
        {
            for (int a = 0; a < 4; a++)
            {
                _meter.Charge(1L);

                if (sp.ArmFirst[a] == i)
                {
                    (int dx, int dy) = ArmDirection(a);
                    A += (A.Length == 0 ? "" : ", ") + SideName(dx, dy) + " " + sp.ArmFirst[a] + "-" + sp.ArmLast[a];
                }
            }
        }

        return A;
    }

    /// <summary>
    /// Keeps the stored order of rp.Arms. A recorded point whose arms are not in the rebuilt order
    /// therefore fails the text comparison.
    /// </summary>
    private string MultiwayArms(DrawnSplitPoint rp)
    {
        string A = "";

        foreach (var a in rp.Arms)
        {
            _meter.Charge(1L);
            A += (A.Length == 0 ? "" : ", ") + a.Side + " " + a.First + "-" + a.Last;
        }

        return A;
    }

    /// <summary>
    /// Returns the common prefix length of members i and j, which are zero-based indexes turned
    /// into one-based numbers. This is the largest Distance among split points whose First-to-Last
    /// range covers both members, or zero if none does. Example: i=2, j=0 gives first 1 and last 3;
    /// a split point with range 1 to 4 and Distance 20 qualifies.
    /// </summary>
    private Dyadic MultiwayCommon(TreeInfo t, int i, int j)
    {
        int first = Math.Min(i, j) + 1;
        int last = Math.Max(i, j) + 1;
        var common = X.Zero;

        foreach (var sp in t.SplitPoints)
        {
            _meter.Charge(1L);

            if (sp.First <= first && last <= sp.Last && sp.Distance > common)
            {
                common = sp.Distance;
            }
        }

        return common;
    }

    /// <summary>
    /// Tests whether point lies on the first length units of the polyline. Each segment is clipped
    /// with Toward to the length still remaining. The point must share the segment's fixed
    /// coordinate and fall within the clipped span. Because the loop runs while walked &lt;=
    /// length, a segment that starts exactly at length is still tried as a zero-length piece, so
    /// its start point counts.
    /// </summary>
    private bool OnPrefix(P[] pts, P point, Dyadic length)
    {
        var walked = X.Zero;

        for (int i = 0; i + 1 < pts.Length && walked <= length; i++)
        {
            _meter.Charge(1L);
            var l = Length(pts[i], pts[i + 1]);
            var end = Toward(pts[i], pts[i + 1], X.Min(l, X.Sub(length, walked)));
            var (lo, hi, c) = Span(pts[i], end);
            // "along" is the coordinate that varies on this segment and "across" is the one that
            // stays fixed.
            var (along, across) = Horizontal(pts[i], pts[i + 1]) ? (point.X, point.Y) : (point.Y, point.X);

            if (across == c && along >= lo && along <= hi)
            {
                return true;
            }

            walked = X.Add(walked, l);
        }

        return false;
    }

    /// <summary>
    /// Checks segment pq of member e against segment uv of member f, where g and h are their
    /// segment numbers. Only e's route is used to test the common prefix.
    /// </summary>
    private void MultiwayContact(TreeInfo t, string e, string f, P p, P q, P u, P v, int g, int h)
    {
        var i = MultiwayCommon(t, IndexOf(t, e), IndexOf(t, f));
        var p2 = _routes[e].Points;
        var (a, b, c) = Span(p, q);
        var (d, w, s) = Span(u, v);

        if (Horizontal(p, q) == Horizontal(u, v))
        {
            // Different lines or disjoint spans mean no contact. Spans that meet at one end still
            // count, because the test is strict.
            if (c != s || X.Max(a, d) > X.Min(b, w))
            {
                return;
            }

            var r1 = Horizontal(p, q) ? new P(X.Max(a, d), c) : new P(c, X.Max(a, d));
            var r2 = Horizontal(p, q) ? new P(X.Min(b, w), c) : new P(c, X.Min(b, w));
            // A collinear overlap is allowed only if both of its ends lie on e's common prefix.
            if (OnPrefix(p2, r1, i) && OnPrefix(p2, r2, i)) return;

            Bad(ValidationRule.TreeContact, "members " + e + " segment " + g + " and " + f + " segment " + h + " of " + t.Declared.TreeId + " overlap from " + r1 + " to " + r2 + ", outside their common prefix", new[] { e, f });
        }

        else
        {
            // Perpendicular segments touch only when each one's fixed coordinate falls within the
            // other's span, ends included.
            if (s < a || s > b || c < d || c > w)
            {
                return;
            }

            // The meeting point takes its along coordinate from uv's fixed coordinate s and its
            // across coordinate from pq's c.
            var r = Horizontal(p, q) ? new P(s, c) : new P(c, s);
            if (r == t.Anchor || OnPrefix(p2, r, i)) return;

            Bad(ValidationRule.TreeContact, "members " + e + " segment " + g + " and " + f + " segment " + h + " of " + t.Declared.TreeId + " meet at " + r + ", neither the anchor nor a point of their common prefix", new[] { e, f });
        }
    }

    /// <summary>
    /// Adds to s the regions where e and f may legally meet. These are StretchBox pieces of e's
    /// route up to the common prefix length, plus the square at each split point whose member range
    /// covers both members. When the prefix length is zero, no stretch boxes are added.
    /// </summary>
    private void MultiwayClips(TreeInfo t, string e, string f, GrowthList<Box> s)
    {
        int p = IndexOf(t, e), r = IndexOf(t, f);
        var w = MultiwayCommon(t, p, r);
        var q = _routes[e].Points;
        var x = X.Zero;

        for (int i = 0; i + 1 < q.Length && x < w; i++)
        {
            _meter.Charge(1L);
            var l = Length(q[i], q[i + 1]);
            s.Add(StretchBox((q[i], Toward(q[i], q[i + 1], X.Min(l, X.Sub(w, x))))));
            x = X.Add(x, l);
        }

        // Uses the same one-based conversion as MultiwayCommon, so the coverage test matches the
        // prefix rule.
        int g = Math.Min(p, r) + 1, h = Math.Max(p, r) + 1;

        foreach (var sp in t.SplitPoints)
        {
            _meter.Charge(1L);

            if (sp.First <= g && h <= sp.Last)
            {
                s.Add(SquareAt(sp.At));
            }
        }
    }

    /// <summary>
    /// Reports each split point whose square overlaps the crossing box s. The comparisons are
    /// strict, so boxes that only share an edge pass.
    /// </summary>
    private void MultiwayCrossingNear(TreeInfo t, Box s, P at, string c, string d)
    {
        foreach (var sp in t.SplitPoints)
        {
            _meter.Charge(1L);
            var u = SquareAt(sp.At);

            if (s.X1 < u.X2 && u.X1 < s.X2 && s.Y1 < u.Y2 && u.Y1 < s.Y2)
            {
                Bad(ValidationRule.TreeContact, "the crossing of " + c + " and " + d + " at " + at + " has its square within reach of split point " + sp.At + " of " + t.Declared.TreeId, new[] { c, d });
            }
        }
    }

    /// <summary>
    /// Labels of ids that are not members are ignored. Lane trunks, and lane buses with four-point
    /// routes, are handled by their own checks. Otherwise the carrier starts at the private start
    /// pin and runs on while later segments keep the direction of the segment that holds that
    /// start.
    /// </summary>
    private void MultiwayLabel(TreeInfo t, string id, Box box, P[] pts)
    {
        int i = IndexOf(t, id);

        if (i < 0)
        {
            return;
        }

        if (IsLaneTrunk(t))
        {
            LaneTrunkLabel(t, id, box);
            return;
        }

        if (IsLaneBus(t) && pts.Length == 4)
        {
            LaneBusLabel(t, i, id, box, pts);
            return;
        }

        var pin = t.PrivateAt[i];
        int ls = SegmentAt(pts, t.Private[i]);
        var d = Direction(pin, pts[ls + 1]);
        int carrier = ls + 1;

        // Collinear runs merge here. For segments right, right, down after the start, carrier ends
        // at the end of the second right segment.
        while (carrier + 1 < pts.Length && Direction(pts[carrier], pts[carrier + 1]) == d)
        {
            _meter.Charge(1L);
            carrier++;
        }

        // When the carrier stops short of the route end, the final segment is tried instead. It is
        // accepted when the box straddles that segment's line and lies within its span, and it is
        // then checked as reaching the target.
        if (carrier != pts.Length - 1)
        {
            var p = pts[pts.Length - 2];
            var q = pts[pts.Length - 1];
            bool horizontal = p.Y == q.Y;
            var c = horizontal ? p.Y : p.X;
            var (lc1, lc2) = horizontal ? (box.Y1, box.Y2) : (box.X1, box.X2);
            var (ls1, ls2) = horizontal ? (box.X1, box.X2) : (box.Y1, box.Y2);
            var (ll, lh) = horizontal ? (p.X, q.X) : (p.Y, q.Y);

            if (c >= lc1 && c <= lc2 && ls1 >= (ll < lh ? ll : lh) && ls2 <= (ll < lh ? lh : ll))
            {
                MultiwayCarrierLabel(id, box, p, q, fromSource: false, toTarget: true, t);
                return;
            }
        }

        // Otherwise the label is checked on the private carrier, which counts as reaching the
        // target only if it ends at the last point.
        MultiwayCarrierLabel(id, box, pin, pts[carrier], fromSource: false, carrier == pts.Length - 1, t);
    }

    /// <summary>
    /// Only two-point routes are checked here, as one carrier from source to target; other route
    /// lengths get no check.
    /// </summary>
    private void MultiwayDirectLabel(string id, Box box, P[] pts)
    {
        if (pts.Length == 2)
        {
            MultiwayCarrierLabel(id, box, pts[0], pts[1], fromSource: true, toTarget: true, null);
        }
    }

    /// <summary>
    /// Measures the box in carrier terms. near and far are the distances from start to the box's
    /// edges along the direction of travel, and ch is the line's cross coordinate. Example: start
    /// (0,0), end (100,0), box X 20 to 40 gives near 20 and far 40.
    /// </summary>
    private void MultiwayCarrierLabel(string id, Box box, P start, P end, bool fromSource, bool toTarget, TreeInfo? t)
    {
        _meter.Charge(1L);
        var (ex, ey) = Direction(start, end);
        bool isX = ey == 0;
        var length = Length(start, end);
        var (s1, s2) = isX ? (box.X1, box.X2) : (box.Y1, box.Y2);
        var (c1, c2) = isX ? (box.Y1, box.Y2) : (box.X1, box.X2);
        var ch = isX ? start.Y : start.X;
        var c = isX ? start.X : start.Y;
        // When the carrier runs in the negative direction, distances are measured from the box's
        // upper edge, so near is c minus s2.
        var near = (isX ? ex : ey) > 0 ? X.Sub(s1, c) : X.Sub(c, s2);
        var far = (isX ? ex : ey) > 0 ? X.Sub(s2, c) : X.Sub(c, s1);
        string own = "its first private carrier from " + start + " to " + end;

        // The label is off the carrier if the line misses the box's cross span, the box starts
        // behind start, or it runs past the end.
        if (ch < c1 || ch > c2 || near.Sign < 0 || far > length)
        {
            if (t != null && OnSharedInk(t, box))
            {
                Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " lies on the shared ink of " + t.Declared.TreeId + ", not on " + own, new[] { id });
            }
            else
            {
                Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " is not on " + own, new[] { id });
            }

            return;
        }

        var (el, eh, ct) = MultiwayInterval(length, fromSource, toTarget);
        var span = X.Sub(s2, s1);
        var allowed = X.Sub(eh, el);

        // The label's length must first fit the eligible interval. Only then is its position
        // checked against the interval bounds.
        if (allowed < span)
        {
            Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " is " + X.S(span) + " along " + own + ", which holds " + X.S(allowed) + "; the label needs " + X.S(span), new[] { id });
            return;
        }

        if (near < el || far > eh)
        {
            Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " spans [" + X.S(near) + ", " + X.S(far) + "] along " + own + "; the eligible interval is [" + X.S(el) + ", " + X.S(eh) + "]", new[] { id });
        }

        // The centre is the midpoint of near and far and must equal ct exactly. With near 20 and
        // far 40 it is 30.
        var center = X.Half(X.Add(far, near));

        if (center != ct)
        {
            Bad(ValidationRule.MultiwayLabelCentre, "label " + id + " is " + X.S(center) + " along " + own + "; the exact centre is " + X.S(ct), new[] { id });
        }

        if (fromSource)
        {
            // The departure check applies only when _departure holds a value.
            if (_departure is Dyadic dep && near < dep)
            {
                Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " has its near edge " + X.S(near) + " from its source along " + own + "; at least D, " + X.S(dep) + ", is needed", new[] { id });
            }

            return;
        }

        // Beyond this point t is the tree: only MultiwayCarrierLabel callers that pass null also
        // set fromSource, and those return above.
        if (near < LabelToJunction)
        {
            Bad(ValidationRule.TreeLabel, "label " + id + " is " + X.S(near) + " along its carrier from its private start " + start + " of " + t!.Declared.TreeId + "; at least 13.5 is needed", new[] { id });
        }

        // The split point at start is skipped because the check above already covers it. For the
        // others, past is the gap along the axis between the box and the point, and a point within
        // the box's span counts as zero.
        foreach (var sp in t!.SplitPoints)
        {
            _meter.Charge(1L);
            if (sp.At == start)
            {
                continue;
            }

            var ch2 = isX ? sp.At.Y : sp.At.X;

            if (ch2 < c1 || ch2 > c2)
            {
                continue;
            }

            var c3 = isX ? sp.At.X : sp.At.Y;
            var past = c3 < s1 ? X.Sub(s1, c3) : c3 > s2 ? X.Sub(c3, s2) : X.Zero;

            if (past < LabelToJunction)
            {
                Bad(ValidationRule.TreeLabel, "label " + id + " is " + X.S(past) + " along its carrier from split point " + sp.At + " of " + t.Declared.TreeId + "; at least 13.5 is needed", new[] { id });
            }
        }
    }

    /// <summary>
    /// True when any shared interval runs through the box: its line lies within the box's cross
    /// span and the spans overlap with positive length. Touching only at an edge is not shared ink.
    /// </summary>
    private bool OnSharedInk(TreeInfo t, Box s)
    {
        foreach (var r in t.Shared)
        {
            _meter.Charge(1L);
            bool h = Horizontal(r.Start, r.End);
            var (a, b, cc) = Span(r.Start, r.End);
            var (c1, c2) = h ? (s.X1, s.X2) : (s.Y1, s.Y2);
            var (s1, s2) = h ? (s.Y1, s.Y2) : (s.X1, s.X2);

            if (cc >= s1 && cc <= s2 && X.Max(a, c1) < X.Min(b, c2))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts three per member of every valid multiway tree. It is zero when the capability is not
    /// structural, no multiway tree is declared, or there are no valid trees.
    /// </summary>
    private int MultiwayRowCapacity()
    {
        if (!ValidationCapabilities.Structural(Capability) || !_multiwayDeclared || _validTrees == null)
        {
            return 0;
        }

        int r = 0;

        for (int t = 0; t < _validTrees.Count; t++)
        {
            _meter.Charge(1L);
            if (_validTrees[t].Multiway)
            {
                r += 3 * _validTrees[t].Members.Length;
            }
        }

        return r;
    }

    /// <summary>
    /// Adds ordering pairs for each multiway tree to later, and joins ends through union.
    /// </summary>
    private void MultiwayRows(List<(string A, string B, string Tr)> later, Action<string, string> union)
    {
        if (!_multiwayDeclared || _validTrees == null)
        {
            return;
        }

        for (int o = 0; o < _validTrees.Count; o++)
        {
            var t = _validTrees[o];
            _meter.Charge(1L);
            if (!t.Multiway)
            {
                continue;
            }

            int n = t.Members.Length;

            // The trunk case is a tree placed at the bottom; the bus case is a declared "bus"
            // topology.
            if (PlanPlace(t.Node, t.Place!.Value) == Model.Frames.Side.Bottom || string.Equals(t.Declared.Topology, "bus", StringComparison.Ordinal))
            {
                // On a trunk or a bus the free members are linked together, and each of them
                // is ordered before every constrained member.
                string? head = null;

                for (int i = 0; i < n; i++)
                {
                    _meter.Charge(1L);
                    if (Free(t, i))
                    {
                        if (head == null)
                        {
                            // The first free member's end becomes the group head, and every later
                            // free end is united with it.
                            head = FreeEnd(t, i);
                            continue;
                        }

                        union(head, FreeEnd(t, i));
                    }
                }

                if (head != null)
                {
                    for (int i = 0; i < n; i++)
                    {
                        for (int j = 0; j < n; j++)
                        {
                            _meter.Charge(1L);
                            if (Free(t, i) && !Free(t, j))
                            {
                                // One row is added per pair of a free member and a constrained
                                // member.
                                InputSized.Append(later, (FreeEnd(t, i), FreeEnd(t, j), t.Declared.TreeId));
                            }
                        }
                    }
                }

                continue;
            }

            // Otherwise only members whose routes have more than two points join the spine, so
            // straight two-point members get no rows.
            var spine = InputSized.Array<int>(_meter, n, "Run.multiway.spine");
            int v = 0;

            for (int i = 0; i < n; i++)
            {
                _meter.Charge(1L);
                if (_routes[t.Members[i]].Points.Length > 2)
                {
                    spine[v++] = i;
                }
            }

            // The copy has exactly v entries, so the sort sees only spine members.
            var s3 = InputSized.Array<int>(_meter, v, "Run.multiway.spineOrder");

            for (int i = 0; i < v; i++)
            {
                _meter.Charge(1L);
                s3[i] = spine[i];
            }

            // Dist is the rank of the split point where a member's private ink starts, nearest the
            // anchor first; Tie puts a member that turns there before one running straight on.
            int Dist(int i)
            {
                for (int k = 0; k < t.SplitPoints.Length; k++)
                    if (t.SplitPoints[k].Distance == t.Private[i] && t.SplitPoints[k].At == t.PrivateAt[i]) return k;
                return t.SplitPoints.Length;
            }
            int Tie(int i) => OnAlong(t, i);

            Sorting.Sort(_meter, s3, Comparer<int>.Create((a, b) =>
            {
                int fa = Dist(a), fb = Dist(b);

                if (fa != fb)
                {
                    return fa.CompareTo(fb);
                }

                int ta = Tie(a), tb = Tie(b);
                // The last tie-breaker is the ordinal member id, which keeps the order fixed for
                // equal ranks.
                return ta != tb ? ta.CompareTo(tb) : string.CompareOrdinal(t.Members[a], t.Members[b]);
            }));

            // Adjacent spine members are chained, so v members give v-1 rows.
            for (int i = 0; i + 1 < v; i++)
            {
                _meter.Charge(1L);
                InputSized.Append(later, (FreeEnd(t, s3[i]), FreeEnd(t, s3[i + 1]), t.Declared.TreeId));
            }
        }
    }
    /// <summary>
    /// Returns 0 when the route turns at the private start and 1 when it runs straight on, so
    /// turning members sort first.
    /// </summary>
    private int OnAlong(TreeInfo t, int i)
    {
        var p = _routes[t.Members[i]].Points;
        var (h, v) = DirectionAfter(p, t.Private[i]);
        var (hx, hy) = DirectionBefore(p, t.Private[i]);
        if (h != hx || v != hy)
        {
            return 0;
        }

        return 1;
    }

    /// <summary>
    /// Returns at once when there are no partition records and no multiway tree is declared. Site
    /// counts size the named set, and each record is checked by MultiwayPartition. Afterwards every
    /// valid multiway tree must have been named.
    /// </summary>
    private void MultiwayPartitions(FinalDrawing d)
    {
        if (d.MultiwayPartitions.IsEmpty && !_multiwayDeclared)
        {
            return;
        }

        int captured = 0;

        foreach (var r in d.MultiwayPartitions)
        {
            _meter.Charge(1L);
            captured += r.Sites.Length;
        }

        _multiwayDirect = InputSized.Set(_meter, _routes.Count, "Run.multiway.partition.direct");
        _multiwayTargets = InputSized.Set(_meter, _routes.Count, "Run.multiway.partition.targets");
        var decisions = InputSized.Set(_meter, d.MultiwayPartitions.Length, "Run.multiway.partition.decisions");
        var named = InputSized.Set(_meter, captured, "Run.multiway.partition.named");
        foreach (var rp in d.MultiwayPartitions)
        {
            _meter.Charge(1L);
            // The violation count is taken before each record, so a record's targets are recorded
            // only if checking it raised no new violation.
            int before = Violations.Count;
            var captured2 = MultiwayPartition(rp, decisions, named);

            if (Violations.Count == before && captured2 != null)
            {
                foreach (string e in captured2)
                {
                    _meter.Charge(1L);
                    InputSized.Add(_multiwayTargets, _reqEdges[e].To.Value);
                }
            }
        }
        // The null test sits in the loop condition, so the loop does nothing when there are no
        // valid trees.
        for (int i = 0; _validTrees != null && i < _validTrees.Count; i++)
        {
            _meter.Charge(1L);
            var t = _validTrees[i];
            if (t.Multiway && !named.Contains(t.Declared.TreeId))
            {
                Bad(ValidationRule.MultiwayPartition, "split tree " + t.Declared.TreeId + " is named by no multiway partition record of " + t.Node, new[] { t.Declared.TreeId });
            }
        }
    }
}
