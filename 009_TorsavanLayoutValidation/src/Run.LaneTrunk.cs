/*
 * Checks drawn multiway trees of the lane-bus and lane-trunk topologies against their shape,
 * caption and label rules, and reports each breach through Bad with a ValidationRule and the ids
 * involved. Exact rational helpers test polygons against ellipses, cut lines and boxes without
 * rounding. The approach checks walk each member's routed points, record per-member offsets along
 * and across the trunk, and then compare the members pairwise. LaneTrunkSharedLabel reads the
 * _captionOf map that SharedCaptions fills; while that map is null, every covered member is
 * reported as covered by no caption record. Work is charged to _meter step by step, and per-input
 * arrays and maps are sized through InputSized against the same meter.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>
    /// Returns true as soon as one vertex has Form above 1, that is, strictly outside the ellipse.
    /// A vertex exactly on the boundary gives 1 and does not count. An empty polygon gives false.
    /// </summary>
    private static bool AnyOutside(
        (Rat Left, Rat Top, Rat SemiX, Rat SemiY) e,
        List<(Rat X, Rat Y)> poly)
    {
        foreach (var p in poly)
        {
            if (Form(e, p) > new Rat(1, 1)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true if any vertex's X is strictly greater than cut. A vertex lying on the cut does
    /// not count, and an empty polygon gives false.
    /// </summary>
    private static bool Beyond(List<(Rat X, Rat Y)> poly, Rat cut)
    {
        foreach (var p in poly)
        {
            if (p.X > cut) return true;
        }
        return false;
    }

    /// <summary>
    /// Normalised ellipse form with the centre at (Left, Top) and semi-axes SemiX and SemiY. It is
    /// below 1 inside, exactly 1 on the boundary and above 1 outside. Both semi-axes are divisors,
    /// so they must be nonzero. Example: centre (0,0), semi-axes 2 and 1, point (1,1) gives (1/2)²
    /// + 1² = 5/4, which is outside.
    /// </summary>
    private static Rat Form((Rat Left, Rat Top, Rat SemiX, Rat SemiY) e,
        (Rat X, Rat Y) p)
    {
        var dx = (p.X - e.Left) / e.SemiX;
        var dy = (p.Y - e.Top) / e.SemiY;
        return dx * dx + dy * dy;
    }

    // Ink meets the open ellipse iff a vertex or a point of an edge is
    // strictly inside it, or the ellipse's centre lies strictly inside the
    // polygon (vertices and edges are exact, so the tests are exact).
    private static bool MeetsOpenEllipse(List<(Rat X, Rat Y)> poly, (Rat Left, Rat Top, Rat SemiX, Rat SemiY) e)
    {
        var one = new Rat(1, 1); var zero = new Rat(0, 1);
        foreach (var p in poly)
        {
            // A vertex strictly inside already settles the question, so the edge pass below only
            // needs the interior points of each edge.
            if (Form(e, p) < one) return true;
        }
        var n = poly.Count;
        // Every edge is rescaled by the semi-axes, which turns the ellipse into the unit circle
        // around the origin. A single-point polygon has no edges, so n > 1 skips the loop.
        for (var i = 0; i < n && n > 1; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % n];
            var dx = (b.X - a.X) / e.SemiX;
            var dy = (b.Y - a.Y) / e.SemiY;
            var wx = (a.X - e.Left) / e.SemiX;
            var wy = (a.Y - e.Top) / e.SemiY;
            var len2 = dx * dx + dy * dy;
            // A zero-length edge, such as a repeated vertex, has no foot point and would divide by
            // zero, so it is skipped.
            if (len2 == zero) continue;
            // t is the edge parameter of the foot of the perpendicular from the centre: t =
            // -(w·d)/|d|². Only 0 < t < 1 is checked, because the endpoints were tested above.
            // Example: scaled a = (-2, 1/2) and b = (2, 1/2) give d = (4, 0) and t = 8/16 = 1/2.
            // The foot is (0, 1/2), and 1/4 < 1 means the edge meets the ellipse.
            var t = zero - (wx * dx + wy * dy) / len2;
            if (t > zero && t < one)
            {
                var cx = wx + dx * t; var cy = wy + dy * t;
                if (cx * cx + cy * cy < one) return true;
            }
        }
        // Fewer than three vertices enclose no interior, so a centre-inside test cannot apply.
        if (n < 3) return false;
        var sign = 0;
        // The centre counts as inside only when it lies strictly on the same side of every edge
        // line. That is strict insideness for a convex polygon of either winding. A zero cross
        // product, meaning the centre is on an edge line, returns false.
        for (var i = 0; i < n; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % n];
            var cross = (b.X - a.X) * (e.Top - a.Y) - (b.Y - a.Y) * (e.Left - a.X);
            var s = cross > zero ? 1 : cross < zero ? -1 : 0;
            if (s == 0) return false;
            if (sign == 0) sign = s;
            else if (s != sign) return false;
        }
        return true;
    }

    /// <summary>
    /// Converts both point lists with ToPoint and leaves the interior test to Geo.InteriorsMeet.
    /// </summary>
    private static bool PolygonMeets(List<(Rat X, Rat Y)> piece, params (Rat X, Rat Y)[] outline)
    {
        return Geo.InteriorsMeet(System.Array.ConvertAll(piece.ToArray(), ToPoint),
            System.Array.ConvertAll(outline, ToPoint));
    }

    /// <summary>
    /// Averages the vertices, which is not the area centroid, so a repeated vertex pulls the result
    /// toward itself. Example: (0,0), (2,0), (2,2), (0,2) gives (1,1). The polygon must be
    /// nonempty, because its count is the divisor.
    /// </summary>
    private static (Rat X, Rat Y) Centroid(List<(Rat X, Rat Y)> poly)
    {
        var sx = new Rat(0, 1); var sy = new Rat(0, 1);
        foreach (var p in poly) { sx += p.X; sy += p.Y; }
        var n = new Rat(poly.Count, 1);
        return (sx / n, sy / n);
    }

    /// <summary>
    /// The test is strict on all four sides, so a point on the box's edge is not inside.
    /// </summary>
    private static bool StrictlyInside((Rat X, Rat Y) p, Box box) =>
        Rat.Of(box.X1) < p.X && p.X < Rat.Of(box.X2) && Rat.Of(box.Y1) < p.Y && p.Y < Rat.Of(box.Y2);

    private static bool StrictlyInside((Rat X, Rat Y) p, Rat unused, Rat left, Rat right) =>
        left < p.X && p.X < right;

    /// <summary>
    /// The comparison is ordinal, so only the exact, case-sensitive string matches.
    /// </summary>
    private static bool IsLaneBus(TreeInfo t) =>
        string.Equals(t.Declared.Topology, "lane-bus", System.StringComparison.Ordinal);

    /// <summary>
    /// One unit is charged whatever the outcome. The tree is admitted only for a Right plan, a
    /// requested source node found under t.NodeId, a lane on that node, and that lane being known
    /// in _lanes. The conditions short-circuit in that order.
    /// </summary>
    private bool LaneBusAdmitted(DrawnTree t, Side? plan)
    {
        _meter.Charge(1);
        return plan == Side.Right
               && _reqNodes.TryGetValue(t.NodeId, out var source)
               && source.Lane is { } lane
               && _lanes.ContainsKey(lane.Value);
    }

    /// <summary>
    /// Each member path must be either a two-point straight run in the trunk direction, allowed for
    /// at most one member, or four points. The four-point form runs in the trunk direction, crosses
    /// once perpendicular, then runs in the trunk direction again. Shaped members record their
    /// junction offset, crossing length and crossing side for the pairwise pass.
    /// </summary>
    private void LaneBusApproaches(string id, TreeInfo info, P[][] paths)
    {
        int n = paths.Length;
        // The trunk runs along X when Dx is nonzero and along Y otherwise. Every along and across
        // below follows that choice.
        bool horizontal = info.Dx != 0;
        var along = InputSized.Array<Dyadic>(_meter, n, "Run.laneBus.along");
        var across = InputSized.Array<Dyadic>(_meter, n, "Run.laneBus.across");
        var arm = InputSized.Array<int>(_meter, n, "Run.laneBus.arms");
        var ok = InputSized.Array<bool>(_meter, n, "Run.laneBus.shaped");
        int straight = -1;
        for (int i = 0; i < n; i++)
        {
            _meter.Charge(1);
            var pts = paths[i];
            bool touchesTrunk = pts.Length == 2 && Direction(pts[0], pts[1]) == (info.Dx, info.Dy);
            // The middle leg must be perpendicular to the trunk and of nonzero length. A zero
            // Direction component on both axes fails either branch.
            bool leftHome = pts.Length == 4
                            && Direction(pts[1], pts[2]) is var dir
                            && (horizontal ? dir.Dx == 0 && dir.Dy != 0 : dir.Dy == 0 && dir.Dx != 0);
            if (pts.Length == 2 && touchesTrunk)
            {
                // The second straight member is reported together with the first; straight then
                // moves to the later index.
                if (straight >= 0)
                    Bad(ValidationRule.MultiwayTreeShape, "members " + info.Members[straight] + " and " + info.Members[i]
                        + " of " + id + " both run straight on lane-bus/1's trunk; one continuing member at most",
                        id, info.Members[i]);
                straight = i;
                continue;
            }
            // Any other point count or direction mix is reported, and the member is left out of
            // the pairwise checks.
            if (!(pts.Length == 4 && Direction(pts[0], pts[1]) == (info.Dx, info.Dy) && leftHome
                  && Direction(pts[2], pts[3]) == (info.Dx, info.Dy)))
            {
                Bad(ValidationRule.MultiwayTreeShape, "member " + info.Members[i] + " of " + id
                    + " leaves lane-bus/1's shape: along the trunk's line to its own junction, once across, then"
                    + " into its target along the site's outward direction", id, info.Members[i]);
                continue;
            }
            ok[i] = true;
            // along is the junction's distance from the anchor on the trunk axis. Example: anchor
            // X 10 and junction X 40 give 30.
            along[i] = horizontal ? X.Abs(X.Sub(pts[1].X, info.Anchor.X)) : X.Abs(X.Sub(pts[1].Y, info.Anchor.Y));
            // The crossing leg is signed. Its sign picks the arm, meaning the side of the trunk,
            // and its absolute value is the distance across.
            var turn = horizontal ? X.Sub(pts[2].Y, pts[1].Y) : X.Sub(pts[2].X, pts[1].X);
            arm[i] = turn.Sign;
            across[i] = X.Abs(turn);
        }
        // Every pair of shaped members is compared once. The cost is quadratic in the member count
        // and is charged per pair.
        for (int i = 0; i < n; i++) for (int k = i + 1; k < n; k++)
        {
            _meter.Charge(1);
            if (!ok[i] || !ok[k]) continue;
            // Equal junction offsets are reported, and the ordering check is skipped for that
            // pair.
            if (along[i] == along[k])
            {
                Bad(ValidationRule.TreeJunction, "members " + info.Members[i] + " and " + info.Members[k] + " of "
                    + id + " leave lane-bus/1's trunk at one junction " + X.S(along[i])
                    + " from the anchor; each member has its own", id, info.Members[i], info.Members[k]);
                continue;
            }
            // Same arm: the member whose target lies farther across the trunk
            // leaves nearer the decision.
            if (arm[i] != arm[k]) continue;
            // Equal crossing lengths on one arm are reported. Otherwise the farther-across member
            // must have the smaller along. Example: across 20 with along 30 and across 10 with
            // along 50 give true == true, which passes. Raising the first along to 60 gives true
            // != false, which is reported.
            if (across[i] == across[k])
                Bad(ValidationRule.MultiwayTreeShape, "members " + info.Members[i] + " and " + info.Members[k]
                    + " of " + id + " reach one distance across on one arm of lane-bus/1", id,
                    info.Members[i], info.Members[k]);
            else if ((across[i] > across[k]) != (along[i] < along[k]))
                Bad(ValidationRule.MultiwayTreeShape, "members " + info.Members[i] + " and " + info.Members[k]
                    + " of " + id + " leave lane-bus/1's trunk out of order: on one arm the member whose target"
                    + " lies farther across leaves nearer the decision", id, info.Members[i], info.Members[k]);
        }
    }

    /// <summary>
    /// The label must sit on its member's crossing leg. Box coordinates are split into q, along
    /// that leg, and p, across it. The checks run in order: on the leg, off shared ink, fitting its
    /// interval, within it, centred, then clear of other members.
    /// </summary>
    private void LaneBusLabel(TreeInfo t, int i, string id, Box box, P[] pts)
    {
        _meter.Charge(1);
        // lane-bus/1's label box: on its member's own stretch from its
        // junction to its bend, inside the interval its source lane leaves,
        // and clear of every other member's ink by 8.
        var junction = pts[1];
        var bend = pts[2];
        // The crossing leg is horizontal when the junction and bend share Y, and in that case q is
        // X.
        var horizontal = junction.Y == bend.Y;
        var q0b = horizontal ? box.X1 : box.Y1;
        var q1b = horizontal ? box.X2 : box.Y2;
        var p0b = horizontal ? box.Y1 : box.X1;
        var p1b = horizontal ? box.Y2 : box.X2;
        var start = horizontal ? junction.Y : junction.X;
        var jacross = horizontal ? junction.X : junction.Y;
        var toward = horizontal ? X.Sub(bend.X, junction.X) : X.Sub(bend.Y, junction.Y);
        bool right = toward.Sign > 0;
        var legLength = Length(junction, bend);
        // lo and hi measure the box from the junction toward the bend, mirrored when the bend lies
        // on the negative side. Example: junction X 100, bend X 160 and box X 110–140 give lo 10
        // and hi 40. With the bend at X 40 and box X 60–90, lo = 100−90 = 10 and hi = 40.
        var lo = right ? X.Sub(q0b, jacross) : X.Sub(jacross, q1b);
        var hi = right ? X.Sub(q1b, jacross) : X.Sub(jacross, q0b);
        var part = "its own lane-bus/1 stretch from its junction " + junction + " to its bend " + bend;
        // The leg's line must pass within the box's p extent, and the box must lie between the
        // junction and the bend.
        if (start < p0b || start > p1b || lo.Sign < 0 || hi > legLength)
        {
            Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " is not on " + part, id);
            return;
        }
        if (OnSharedInk(t, box))
        {
            Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " lies on the shared ink of " + t.Declared.TreeId
                + ", not on " + part, id);
            return;
        }
        // The usable interval starts LabelToJunction after the junction and ends BendTrim before
        // the bend.
        var from = LabelToJunction;
        var to = X.Sub(legLength, BendTrim);
        // When the source lane is found, the end is also capped at the lane's far edge less
        // LaneBusInset, measured from the junction. Example: a lane spanning 120 to 200 with
        // jacross 100 going rightward caps the end at 100 − LaneBusInset.
        if (_reqNodes.TryGetValue(t.Node, out var src) && src.Lane is { } srcLane
                                                        && _lanes.TryGetValue(srcLane.Value, out var carrier))
        {
            var lo2 = horizontal ? X.F(carrier.X) : X.F(carrier.Y);
            var hi2 = X.Add(lo2, horizontal ? X.F(carrier.Width) : X.F(carrier.Height));
            var reserved = right ? X.Sub(X.Sub(hi2, LaneBusInset), jacross) : X.Sub(X.Sub(jacross, lo2), LaneBusInset);
            to = X.Min(to, reserved);
        }
        // When the interval is shorter than the box, the label cannot fit, and checking placement
        // further would only repeat the fault. The reported room is clamped at zero.
        var capacity = X.Sub(q1b, q0b);
        if (X.Sub(to, from) < capacity)
        {
            Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " is " + X.S(capacity) + " along " + part
                + ", whose interval in its source lane [" + X.S(from) + ", " + X.S(to) + "] holds "
                + X.S(X.Max(X.Zero, X.Sub(to, from))), id);
            return;
        }
        // Out-of-interval placement is reported without returning, so the centre check still runs.
        if (lo < from || hi > to)
            Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " spans [" + X.S(lo) + ", " + X.S(hi) + "] along "
                + part + "; its interval in its source lane is [" + X.S(from) + ", " + X.S(to) + "]", id);
        // Centring is exact: the box midpoint must equal the interval midpoint. Example: from 10
        // and to 50 give 30, and a box spanning 15 to 45 has midpoint 30, which passes.
        var midpoint = X.Half(X.Add(lo, hi));
        var mid = X.Half(X.Add(from, to));
        if (midpoint != mid)
            Bad(ValidationRule.MultiwayLabelCentre, "label " + id + " is " + X.S(midpoint) + " along " + part
                + "; the exact centre of its interval in its source lane is " + X.S(mid), id);
        // Clearance is checked against every other member with a usable route. Segments start at
        // p[1], so the first leg of each other route is not tested. Each near segment produces its
        // own report.
        for (int m = 0; m < t.Members.Length; m++)
        {
            _meter.Charge(1);
            if (m == i || !_routes.TryGetValue(t.Members[m], out var r) || !r.Usable) continue;
            var p = r.Points;
            for (int j = 1; j + 1 < p.Length; j++)
            {
                _meter.Charge(1);
                if (BoxSegmentNearer(box, p[j], p[j + 1], LaneBusBranchClearance))
                    Bad(ValidationRule.LabelClearance, "label " + id + " is closer than 8 to the ink of "
                        + t.Members[m] + ", another member of lane-bus/1 tree " + t.Declared.TreeId,
                        id, t.Members[m]);
            }
        }
    }

    private static bool IsLaneTrunk(TreeInfo t) =>
        string.Equals(t.Declared.Topology, LaneTrunkTopology, System.StringComparison.Ordinal);

    /// <summary>
    /// A null from SameTree fails the property pattern, so unrelated edges give false.
    /// </summary>
    private bool SameLaneTrunk(string e, string f)
    {
        var t = SameTree(e, f);
        return t is { Multiway: true, Declared.SharedLabel: not null } && IsLaneTrunk(t);
    }

    // One label of the two may speak for both.
    private bool OneLabelOf(string e, string f) => SameSplit(e, f) || SameLaneTrunk(e, f);

    // Lane-trunk/1's trunk has exactly one turn, so it is every member's.
    private static P? LaneTrunkTurn(P[][] paths)
    {
        // Returns the second point of the first four-point path. The result is null when no path
        // has four points.
        foreach (var r in paths)
            if (r.Length == 4) return r[1];
        return null;
    }

    /// <summary>
    /// Uses the same per-member shape rule as the lane-bus check, without its junction-order pass.
    /// In addition, every shaped member must leave the trunk at the single turn taken from the
    /// first four-point path.
    /// </summary>
    private void LaneTrunkApproaches(string id, TreeInfo info, P[][] paths)
    {
        // Without any four-point member there is no turn to compare against, and nothing is
        // checked.
        if (LaneTrunkTurn(paths) is not { } turn) return;
        bool horizontal = info.Dx != 0;
        int straight = -1;
        for (int i = 0; i < paths.Length; i++)
        {
            _meter.Charge(1);
            var pts = paths[i];
            bool touchesTrunk = pts.Length == 2 && Direction(pts[0], pts[1]) == (info.Dx, info.Dy);
            bool leftHome = pts.Length == 4
                            && Direction(pts[1], pts[2]) is var dir
                            && (horizontal ? dir.Dx == 0 && dir.Dy != 0 : dir.Dy == 0 && dir.Dx != 0);
            if (pts.Length == 2 && touchesTrunk)
            {
                if (straight >= 0)
                    Bad(ValidationRule.MultiwayTreeShape, "members " + info.Members[straight] + " and " + info.Members[i]
                        + " of " + id + " both run straight on lane-trunk/1's trunk; one continuing member at most",
                        id, info.Members[i]);
                straight = i;
                continue;
            }
            if (!(pts.Length == 4 && Direction(pts[0], pts[1]) == (info.Dx, info.Dy) && leftHome
                  && Direction(pts[2], pts[3]) == (info.Dx, info.Dy)))
            {
                Bad(ValidationRule.MultiwayTreeShape, "member " + info.Members[i] + " of " + id
                    + " leaves lane-trunk/1's shape: along the one trunk, once across on the one bus, then"
                    + " into its target along the site's outward direction", id, info.Members[i]);
                continue;
            }
            if (pts[1] != turn)
                Bad(ValidationRule.MultiwayTreeShape, "member " + info.Members[i] + " of " + id
                    + " turns off lane-trunk/1's trunk at " + pts[1] + "; every member turns at the one turn "
                    + turn, id, info.Members[i]);
        }
    }

    /// <summary>
    /// The checks run in order and each stops at its first report. An uneven-column mark is
    /// accepted only on a lane trunk. Any mark other than "lane-bus" is rejected. A lane-bus mark
    /// needs a lane bus whose members all carry the first member's nonempty label.
    /// </summary>
    private void LastResortMark(DrawnTree t, string mark, bool laneTrunk, bool laneBus,
        string[] members)
    {
        var id = t.TreeId;
        _meter.Charge(1);
        if (string.Equals(mark, UnevenColumnMark, System.StringComparison.Ordinal))
        {
            if (!laneTrunk)
                Bad(ValidationRule.TreeRecord, "multiway tree " + id + " marks the uneven-column last resort; only a"
                    + " lane trunk takes it", id);
            return;
        }
        if (!string.Equals(mark, "lane-bus", System.StringComparison.Ordinal))
        {
            Bad(ValidationRule.TreeRecord, "multiway tree " + id + " names the last resort " + mark
                + ", which is neither uneven-column nor lane-bus", id);
            return;
        }
        if (!laneBus)
        {
            Bad(ValidationRule.TreeRecord, "multiway tree " + id + " marks the lane-bus last resort; only a lane"
                + " bus takes it", id);
            return;
        }
        // members must be nonempty, because the head label comes from members[0].
        var head = _reqEdges[members[0]].Label;
        foreach (var m in members)
        {
            _meter.Charge(1);
            var l = _reqEdges[m].Label;
            // The first member is compared with itself too, so an empty head label is still
            // caught. Equality is whatever the label type's Equals defines.
            if (l is not { Text.Length: > 0 } || !Equals(l, head))
            {
                Bad(ValidationRule.TreeRecord, "lane bus " + id + " marks the lane-bus last resort, but its member "
                    + m + " does not carry " + members[0] + "'s nonempty label; the mark stands only for a tree"
                    + " lane-trunk/1 would take", id, m);
                return;
            }
        }
    }

    private void SharedCaptions(FinalDrawing d)
    {
        // Maps every member a shared caption covers to the caption's
        // carrier, its first owner.
        if (!ValidationCapabilities.Structural(Capability)) return;
        // The first pass counts the covered members so the map can be sized before it is filled.
        int lanes = 0;
        int covered = 0;
        foreach (var t in d.Trees)
        {
            if (CaptionRecord(t) is not { } c) continue;
            _meter.Charge(1);
            lanes++;
            // Owners[0] is the carrier and is not itself covered. Example: owners [a, b, c] add 2
            // and later map b→a and c→a.
            covered += c.Owners.Length - 1;
        }
        // With no caption records, _captionOf is left unbuilt.
        if (lanes == 0) return;
        _captionOf = InputSized.Map<string>(_meter, covered, "Run.sharedCaptions.covered");
        foreach (var t in d.Trees)
        {
            if (CaptionRecord(t) is not { } c) continue;
            for (int i = 1; i < c.Owners.Length; i++)
            {
                _meter.Charge(1);
                InputSized.PutNew(_captionOf, c.Owners[i], c.Owners[0]);
            }
        }
    }

    /// <summary>
    /// Only a multiway split of the lane-trunk topology whose caption lists at least one owner
    /// yields a record.
    /// </summary>
    private static DrawnSharedLabel? CaptionRecord(DrawnTree t) =>
        t.Kind == MultiwaySplitKind && t.Topology == LaneTrunkTopology
                                    && t.SharedLabel is { Owners.Length: > 0 } caption
            ? caption : null;

    /// <summary>
    /// Label faults are reported for every member without stopping. Then the caption's presence,
    /// owner count, owner order, carrier box and each covered member's entries are checked in turn.
    /// </summary>
    private void LaneTrunkSharedLabel(DrawnTree t, string[] members)
    {
        var id = t.TreeId;
        var head = _reqEdges[members[0]].Label;
        foreach (var m in members)
        {
            _meter.Charge(1);
            var l = _reqEdges[m].Label;
            if (l is not { Text.Length: > 0 })
                Bad(ValidationRule.MultiwayLabelCarrier, "member " + m + " of lane trunk " + id + " has no label;"
                    + " shared-caption/1 covers members of one nonempty label only", id, m);
            else if (!Equals(l, head))
                Bad(ValidationRule.MultiwayLabelCarrier, "member " + m + " of lane trunk " + id + " has a label"
                    + " other than " + members[0] + "'s (text or formatting); shared-caption/1 merges one identical"
                    + " label only", id, m);
        }
        if (t.SharedLabel is not { } c)
        {
            Bad(ValidationRule.TreeRecord, "lane trunk " + id + " declares no shared caption", id);
            return;
        }
        if (c.Owners.Length != members.Length)
            Bad(ValidationRule.TreeRecord, "the shared caption of " + id + " covers " + c.Owners.Length
                + " member(s); the tree has " + members.Length, id);
        // The loop runs to the longer list, so surplus entries on either side are reported as
        // "nothing". Example: members [a, b] and owners [a] report drawn null where b is wanted.
        for (int i = 0; i < System.Math.Max(members.Length, c.Owners.Length); i++)
        {
            _meter.Charge(1);
            string? drawn = i < c.Owners.Length ? c.Owners[i] : null;
            string? want = i < members.Length ? members[i] : null;
            if (!string.Equals(drawn, want, System.StringComparison.Ordinal))
                Bad(ValidationRule.TreeRecord, "the shared caption of " + id + " lists " + (drawn ?? "nothing")
                    + " where the tree lists " + (want ?? "nothing") + "; it covers exactly the members, in their"
                    + " order", id);
            // A surplus owner with no matching member has nothing further to check.
            if (want is null) continue;
            // Index 0 is the carrier. The box comparison below uses SingleToInt32Bits, so 0 and −0
            // count as different and an identical NaN counts as equal, unlike float ==.
            if (i == 0)
            {
                // The carrier's own label entry must be the caption's box,
                // bit for bit, so that the drawing shows one label, not a
                // caption plus a second, doubled entry at that place.
                if (!_labels.TryGetValue(want, out var own))
                    Bad(ValidationRule.MultiwayLabelCarrier, "the shared caption of " + id + " is drawn by no label"
                        + " entry of its carrier " + want, id, want);
                else if (System.BitConverter.SingleToInt32Bits(own.X) != System.BitConverter.SingleToInt32Bits(c.X)
                      || System.BitConverter.SingleToInt32Bits(own.Y) != System.BitConverter.SingleToInt32Bits(c.Y)
                      || System.BitConverter.SingleToInt32Bits(own.Width) != System.BitConverter.SingleToInt32Bits(c.Width)
                      || System.BitConverter.SingleToInt32Bits(own.Height) != System.BitConverter.SingleToInt32Bits(c.Height))
                    Bad(ValidationRule.MultiwayLabelCarrier, "the label entry of " + want + ", the carrier of " + id
                        + "'s shared caption, is not the caption's box", id, want);
                continue;
            }
            // A covered member's ink must not also carry a label/1 entry of
            // the same label: the caption would be drawn twice.
            if (_labels.ContainsKey(want))
                Bad(ValidationRule.MultiwayLabelCarrier, "member " + want + " of " + id + " has a label entry of its"
                    + " own; the shared caption is drawn once, by " + members[0], id, want);
            // A null map means no caption record was built, so every covered member is reported.
            if (_captionOf == null || !_captionOf.TryGetValue(want, out var carrier))
                Bad(ValidationRule.TreeRecord, "member " + want + " of " + id + " is covered by no caption record",
                    id, want);
            else if (!string.Equals(carrier, members[0], System.StringComparison.Ordinal))
                Bad(ValidationRule.TreeRecord, "member " + want + " of " + id + " is covered by another caption record"
                    + " too, carried by " + carrier, id, want);
        }
    }

    // Lane-trunk/1's way: one label, on the one trunk between its anchor
    // and its turn, at least 13.5 from the turn, its near edge at least D
    // from the decision, and centred exactly on the trunk.
    private void LaneTrunkLabel(TreeInfo t, string id, Box box)
    {
        // The label must lie on the trunk between the anchor and the shared turn.
        _meter.Charge(1);
        // Every member's route is gathered first. A missing or unusable route returns without any
        // label check.
        var trunk = InputSized.Array<P[]>(_meter, t.Members.Length, "Run.laneTrunk.paths");
        for (int s = 0; s < trunk.Length; s++)
        {
            _meter.Charge(1);
            if (!_routes.TryGetValue(t.Members[s], out var r) || !r.Usable) return;
            trunk[s] = r.Points;
        }
        if (LaneTrunkTurn(trunk) is not { } turn) return;
        var anchor = t.Anchor;
        bool horizontal = t.Dx != 0;
        var q0 = horizontal ? box.X1 : box.Y1;
        var q1 = horizontal ? box.X2 : box.Y2;
        var p0 = horizontal ? box.Y1 : box.X1;
        var p1 = horizontal ? box.Y2 : box.X2;
        // The trunk runs along q, and anchorAlong is the trunk line's coordinate across the box,
        // which the box must straddle in p.
        var anchorAlong = horizontal ? anchor.Y : anchor.X;
        var anchorAcross = horizontal ? anchor.X : anchor.Y;
        var turnAlong = horizontal ? turn.Y : turn.X;
        int toward = horizontal ? t.Dx : t.Dy;
        // start and end measure the box from the anchor toward the turn, mirrored by the sign of
        // the trunk direction. Example: anchor X 0, Dx 1, turn X 100 and box X 30–60 give start
        // 30, end 60 and length 100.
        var start = toward > 0 ? X.Sub(q0, anchorAcross) : X.Sub(anchorAcross, q1);
        var end = toward > 0 ? X.Sub(q1, anchorAcross) : X.Sub(anchorAcross, q0);
        var length = Length(anchor, turn);
        var part = "the trunk of lane trunk " + t.Declared.TreeId + " from its anchor " + anchor
                   + " to its turn " + turn;
        // A turn off the anchor's line, a box missing the line, or a box reaching past either end
        // is not on the trunk.
        if (turnAlong != anchorAlong || anchorAlong < p0 || anchorAlong > p1 || start.Sign < 0 || end > length)
        {
            Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " is not on " + part, id);
            return;
        }
        // gap is the room between the box's far edge and the turn. In the example above it is 100
        // − 60 = 40, compared against LabelToJunction.
        var gap = X.Sub(length, end);
        if (gap < LabelToJunction)
            Bad(ValidationRule.TreeLabel, "label " + id + " is " + X.S(gap) + " along " + part
                + " from the turn; at least 13.5 is needed", id);
        // The near-edge check runs only when a departure distance D is set.
        if (_departure is { } departure && start < departure)
            Bad(ValidationRule.MultiwayLabelCarrier, "label " + id + " has its near edge " + X.S(start)
                + " from the decision along " + part + "; at least D, " + X.S(departure) + ", is needed", id);
        var midpoint = X.Half(X.Add(start, end));
        // The trunk's centre is half its length from the anchor. In the example, the box midpoint
        // 45 against a centre of 50 is reported.
        var mid = X.Half(length);
        if (midpoint != mid)
            Bad(ValidationRule.MultiwayLabelCentre, "label " + id + " is " + X.S(midpoint) + " along " + part
                + "; the trunk's exact centre is " + X.S(mid), id);
    }

    // A lane trunk that marks the uneven-column last resort must actually
    // stand off its even column; otherwise the mark is a Bad.
    private void LaneTrunkEvenColumns()
    {
        // Without a list of valid trees there is nothing to check.
        if (_validTrees == null) return;
        for (int k = 0; k < _validTrees.Count; k++)
        {
            var t = _validTrees[k];
            if (!t.Multiway || !IsLaneTrunk(t)) continue;
            _meter.Charge(1);
            // laneBus is true exactly when the tree declares UnevenColumnMark as its last resort,
            // and it is passed on to LaneTrunkColumns.
            bool laneBus = string.Equals(t.Declared.LastResort, UnevenColumnMark,
                System.StringComparison.Ordinal);
            bool evenColumns = LaneTrunkColumns(_validTrees, t, laneBus);
            // A report is made only when the mark is present and LaneTrunkColumns returns false.
            if (!evenColumns && laneBus)
                Bad(ValidationRule.LaneTrunkEvenColumn, "lane trunk " + t.Declared.TreeId
                    + " marks the uneven-column last resort, but no arrival bank of its targets stands off its even"
                    + " column; the mark is taken only where the even column is given up",
                    t.Declared.TreeId);
        }
    }
}
