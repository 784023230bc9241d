using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Torsavan.Layout.Search;

/// <summary>
/// TSK-1783's census of the one nudge over the real corpus: which routes a
/// short terminal jog admits, which of those are free.  It replays the static
/// battery (node standoff, lane and pool containment, ink and label clearance,
/// the moved stubs, the node's own legs, run regions and flow, gridrow, lane
/// centring) against two families of candidate on every route: the jog
/// family, and a corner family — a terminal corner whose stub leaves the
/// node's edge centre, moved by its offset from that centre.
/// Versioned: string members of the compared note, never fields.
/// </summary>
internal static class NudgeCensus
{
    internal const string Version = "nudge-census/1";
    private const double Short = 24.0;
    private const double Eps = 1e-6;
    private const double Stroke = 0.75;

    internal sealed record Box(double X0, double Y0, double X1, double Y1)
    {
        public Box Shift((double, double) d) => new Box(X0 + d.Item1, Y0 + d.Item2, X1 + d.Item1, Y1 + d.Item2);
    }

    /// <summary>Two boxes' edge-to-edge distance — zero when they share an edge.</summary>
    private static double Dist(Box a, Box b) =>
        Math.Sqrt(Math.Pow(Math.Max(Math.Max(a.X0 - b.X1, b.X0 - a.X1), 0.0), 2) +
                  Math.Pow(Math.Max(Math.Max(a.Y0 - b.Y1, b.Y0 - a.Y1), 0.0), 2));

    /// <summary>The adjacency predicate: boxes grown by <paramref name="g"/> strictly overlap.</summary>
    private static bool GrownOverlap(Box a, Box b, double g) =>
        a.X0 < b.X1 + g - Eps && b.X0 - g + Eps < a.X1 && a.Y0 < b.Y1 + g - Eps && b.Y0 - g + Eps < a.Y1;

    private sealed record Route(string From, string To, string FromSide, string ToSide, List<(double X, double Y)> Points);

    private static Box SegBox((double X, double Y) p, (double X, double Y) q) =>
        new Box(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Max(p.X, q.X), Math.Max(p.Y, q.Y));

    private static bool Inside(Box a, Box outer, double inset) =>
        a.X0 >= outer.X0 + inset - Eps && a.Y0 >= outer.Y0 + inset - Eps &&
        a.X1 <= outer.X1 - inset + Eps && a.Y1 <= outer.Y1 - inset + Eps;

    /// <summary>'v' for vertical (constant x), 'h' for horizontal, '-' for zero-length.</summary>
    private static char Axis((double X, double Y) p, (double X, double Y) q)
    {
        if (Math.Abs(p.X - q.X) < Eps && Math.Abs(p.Y - q.Y) > Eps) return 'v';
        if (Math.Abs(p.Y - q.Y) < Eps && Math.Abs(p.X - q.X) > Eps) return 'h';
        return '-';
    }

    private static int Sgn(double x) => (x > Eps ? 1 : 0) - (x < -Eps ? 1 : 0);

    private static double SegLen((double X, double Y) p, (double X, double Y) q) =>
        Math.Abs(p.X - q.X) + Math.Abs(p.Y - q.Y);

    /// <summary>Proper-or-touching segment ∩ of axis-parallel segments: boxes meet, and a shared endpoint is exempt exactly when the axes differ.</summary>
    private static bool Crosses((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        var (ab, cd) = (SegBox(a, b), SegBox(c, d));
        // Boxes apart by more than Eps cannot meet, so the endpoint test is skipped.
        if (ab.X0 > cd.X1 + Eps || cd.X0 > ab.X1 + Eps || ab.Y0 > cd.Y1 + Eps || cd.Y0 > ab.Y1 + Eps) return false;
        bool shared = false;
        foreach (var p in new[] { a, b })
            foreach (var q in new[] { c, d })
                if (Math.Abs(p.X - q.X) < Eps && Math.Abs(p.Y - q.Y) < Eps) shared = true;
        // Shared endpoints are exempt only between perpendicular segments that meet at a corner;
        // collinear segments sharing a point still count as meeting.
        return !shared || Axis(a, b) == Axis(c, d);
    }

    private static (double X, double Y) Round4((double X, double Y) v) => (Math.Round(v.X, 4), Math.Round(v.Y, 4));

    /// <summary>Points in source-first order, whichever end the geometry lists first.</summary>
    private static List<(double X, double Y)> From(List<(double X, double Y)> pts, bool first)
    {
        if (first) return pts;
        var r = new List<(double, double)>(pts);
        r.Reverse();
        return r;
    }

    /// <summary>The offset of a terminal jog at one end: the middle leg's vector, when the stub is shorter than <see cref="Short"/>, the far leg longer than the stub, and both run the same way.</summary>
    private static (double, double)? JogAt(List<(double X, double Y)> pts, bool first)
    {
        var p = From(pts, first);
        if (p.Count < 4) return null;
        char a = Axis(p[0], p[1]), m = Axis(p[1], p[2]), b = Axis(p[2], p[3]);
        // A jog needs stub and far leg on one axis with the middle leg across it; a zero-length
        // leg anywhere disqualifies the end.
        if (a == '-' || m == '-' || b == '-' || a != b || m == a) return null;
        int s0 = a == 'v' ? Sgn(p[1].Y - p[0].Y) : Sgn(p[1].X - p[0].X);
        int s1 = a == 'v' ? Sgn(p[3].Y - p[2].Y) : Sgn(p[3].X - p[2].X);
        // Stub and far leg must run the same way, else the shape is a U-turn and not a jog.
        if (s0 != s1) return null;
        double stub = SegLen(p[0], p[1]), len = SegLen(p[2], p[3]);
        // For example a 10 pt stub with a 30 pt far leg qualifies; a 24 pt stub, or a far leg of
        // 10 pt or less, does not.
        if (stub >= Short || len <= stub) return null;
        var d = (p[2].X - p[1].X, p[2].Y - p[1].Y);
        // Offsets below 0.01 are treated as no move.
        return SegLen((0, 0), d) >= 0.01 ? d : (ValueTuple<double, double>?)null;
    }

    /// <summary>(corner offset from the node's centre, side the far leg turns to) of a terminal corner whose stub leaves an edge centre and whose far leg reaches at least half the node plus <paramref name="d"/>.</summary>
    private static ((double, double), string)? CornerAt(
        List<(double X, double Y)> pts, bool first, Box box, double d)
    {
        var p = From(pts, first);
        if (p.Count < 3) return null;
        char a = Axis(p[0], p[1]), b = Axis(p[1], p[2]);
        if (a == '-' || b == '-' || a == b) return null;
        double cx = (box.X0 + box.X1) / 2, cy = (box.Y0 + box.Y1) / 2;
        double stub = SegLen(p[1], p[2]), inset;
        (double X, double Y) dir;
        string side;
        if (a == 'v')
        {
            // The stub must leave within 0.01 of the edge centre; the offset is then the corner's
            // distance from the node centre along the stub axis.
            if (Math.Abs(p[1].X - cx) > 0.01) return null;
            inset = (box.X1 - box.X0) / 2;
            dir = (0, p[1].Y - cy);
            side = Sgn(p[2].X - p[1].X) > 0 ? "Right" : "Left";
        }
        else
        {
            if (Math.Abs(p[1].Y - cy) > 0.01) return null;
            inset = (box.Y1 - box.Y0) / 2;
            dir = (p[1].X - cx, 0);
            side = Sgn(p[2].Y - p[1].Y) > 0 ? "Bottom" : "Top";
        }
        // The far leg must be long enough to take the node's half-size plus d once the node moves
        // onto the corner, so a 40 pt wide node with d 10 needs a far leg of at least 30.
        return stub >= inset + d - Eps && SegLen((0, 0), dir) >= 0.01 ? (Round4(dir), side) : null;
    }

    /// <summary>One endpoint of a nudgeable jog or corner on an evaluated geometry run.</summary>
    private sealed record End(string Family, string Edge, bool First, string Node, int Segments, (double X, double Y) Offset, char Axis, string? Side);

    /// <summary>One offset of one node with its static verdict.</summary>
    internal sealed record Candidate(
        string Family, string Node, (double X, double Y) Offset, char Axis, double Distance,
        int Fixes, bool Free8, bool Strict, int? Net, string? StrictWhy,
        IReadOnlyList<(string Edge, bool First)> Ends);

    internal sealed record Family(int Routes, int Ends, int Upper, int Free8, int Free8Routes, int Strict, List<Candidate> Plan);

    internal sealed record Result(Family Jog, Family Corner, List<Candidate> Candidates);

    /// <summary>
    /// Read one round's geometry witness (the key order <c>NudgeEvidence.Note</c> serializes) and run
    /// both census families against the full static battery.  Scope note: readings come from the
    /// witness — plus the request's <paramref name="laneOf"/>/<paramref name="forward"/>/<paramref name="requestFlow"/> and the rendered pool — so the legibility terms are out of this module's reach.
    /// </summary>
    internal static Result Of(
        string geometryJson, IReadOnlyDictionary<string, string> laneOf,
        IReadOnlySet<string>? forward, char requestFlow, double d, Box pool)
    {
        static Box B(System.Text.Json.JsonElement b) => new Box(
            b.GetProperty("x").GetDouble(), b.GetProperty("y").GetDouble(),
            b.GetProperty("x").GetDouble() + b.GetProperty("width").GetDouble(),
            b.GetProperty("y").GetDouble() + b.GetProperty("height").GetDouble());

        using var doc = System.Text.Json.JsonDocument.Parse(geometryJson);
        var root = doc.RootElement;

        // — Boxes and routes from the witness —
        var nodes = new SortedDictionary<string, Box>(StringComparer.Ordinal);
        foreach (var n in root.GetProperty("nodes").EnumerateArray())
            nodes[n.GetProperty("nodeId").GetString()!] = B(n.GetProperty("box"));
        var lanes = new Dictionary<string, (Box Bounds, Box? Header)>(StringComparer.Ordinal);
        if (root.TryGetProperty("lanes", out var lna))
            foreach (var l in lna.EnumerateArray())
                lanes[l.GetProperty("laneId").GetString()!] = (B(l.GetProperty("bounds")),
                    l.TryGetProperty("headerBand", out var h) && h.ValueKind == System.Text.Json.JsonValueKind.Object ? B(h) : null);
        string? LaneOf(string node) => laneOf.TryGetValue(node, out var l) ? l : null;

        var routes = new SortedDictionary<string, Route>(StringComparer.Ordinal);
        foreach (var r in root.GetProperty("routes").EnumerateArray())
            routes[r.GetProperty("edgeId").GetString()!] = new Route(
                r.GetProperty("from").GetProperty("nodeId").GetString()!,
                r.GetProperty("to").GetProperty("nodeId").GetString()!,
                r.GetProperty("from").GetProperty("side").GetString()!,
                r.GetProperty("to").GetProperty("side").GetString()!,
                r.GetProperty("points").EnumerateArray()
                    .Select(p => (p.GetProperty("x").GetDouble(), p.GetProperty("y").GetDouble())).ToList());
        var labels = new SortedDictionary<string, Box>(StringComparer.Ordinal);
        if (root.TryGetProperty("labels", out var labs))
            foreach (var l in labs.EnumerateArray())
                labels[l.GetProperty("edgeId").GetString()!] = B(l.GetProperty("box"));
        var tree = new HashSet<string>(StringComparer.Ordinal);
        if (root.TryGetProperty("mergeTrees", out var trs) && trs.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var t in trs.EnumerateArray())
                if (t.TryGetProperty("members", out var ms))
                    foreach (var m in ms.EnumerateArray()) tree.Add(m.GetString()!);
        var atNode = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (e, r) in routes)
        {
            (atNode.TryGetValue(r.From, out var a) ? a : atNode[r.From] = new List<string>()).Add(e);
            // A self-loop is listed once at its node, not twice.
            if (r.To != r.From) (atNode.TryGetValue(r.To, out var b) ? b : atNode[r.To] = new List<string>()).Add(e);
        }
        bool free = root.TryGetProperty("freePlacement", out var fp);
        var runs = new List<(string Id, string Dir, List<string> Members)>();
        if (free)
            foreach (var r in fp.GetProperty("runs").EnumerateArray())
                runs.Add((r.GetProperty("runId").GetString()!, r.GetProperty("direction").GetString()!,
                    r.GetProperty("members").EnumerateArray().Select(m => m.GetString()!).ToList()));
        var runDir = runs.ToDictionary(r => r.Id, r => r.Dir, StringComparer.Ordinal);
        // With no forward set given, every route counts as forward for the flow replay.
        forward ??= routes.Keys.ToHashSet(StringComparer.Ordinal);

        // Base per-(run, lane) regions — the frame the census replays against.
        var BaseRegions = RunRegions(nodes);
        var ends = new List<End>();
        var cand = new List<(Candidate, List<End>)>();

        // Each region is the bounding box of the run's members in one lane; members missing from
        // boxes are skipped.
        SortedDictionary<(string Run, string Lane), Box> RunRegions(IReadOnlyDictionary<string, Box> boxes)
        {
            var regions = new SortedDictionary<(string Run, string Lane), Box>(
                Comparer<(string, string)>.Create((p, q) =>
                    string.CompareOrdinal(p.Item1, q.Item1) != 0
                        ? string.CompareOrdinal(p.Item1, q.Item1) : string.CompareOrdinal(p.Item2, q.Item2)));
            foreach (var (rid, _, mem) in runs)
                foreach (var m in mem)
                    if (boxes.TryGetValue(m, out var b))
                    {
                        // Nodes with no lane fall into the "" lane, so their run still gets one
                        // region.
                        var key = (rid, LaneOf(m) ?? "");
                        regions[key] = regions.TryGetValue(key, out var prev)
                            ? new Box(Math.Min(prev.X0, b.X0), Math.Min(prev.Y0, b.Y0), Math.Max(prev.X1, b.X1), Math.Max(prev.Y1, b.Y1)) : b;
                    }
            return regions;
        }

        // — The bends a selection of ends takes away, per (family, route) —
        (int Added, int Ents) GridrowSpans(IEnumerable<End> sel)
        {
            var spans = new SortedDictionary<(string, string), HashSet<bool>>(Comparer<(string, string)>.Create((p, q) =>
                string.CompareOrdinal(p.Item1, q.Item1) != 0 ? string.CompareOrdinal(p.Item1, q.Item1) : string.CompareOrdinal(p.Item2, q.Item2)));
            foreach (var e in sel)
            {
                if (!spans.TryGetValue((e.Family, e.Edge), out var fs)) spans[(e.Family, e.Edge)] = fs = new HashSet<bool>();
                fs.Add(e.First);
            }
            int added = 0;
            foreach (var ((fam, eid), fs) in spans)
            {
                int k = routes[eid].Points.Count - 1;
                // A jog removes two bends per end, so both ends of a route with at least five
                // segments give four; a corner removes one per end, and both ends of a route with
                // at least three segments give two. Any other selection of ends counts one end
                // only.
                added += fam == "jog"
                    ? (fs.Count == 2 && k >= 5 ? 4 : 2)
                    : (fs.Count == 2 && k >= 3 ? 2 : 1);
            }
            return (added, spans.Count);
        }

        // — The static battery, on a node's candidate box —
        // lane containment → header overlap → pool containment.
        string? RegionFinding(string node, Box mb, bool insetPool)
        {
            string? lane = LaneOf(node);
            if (lane != null && lanes.TryGetValue(lane, out var ln))
            {
                // The moved box must sit 8 pt inside its lane and clear the lane header grown by 8
                // pt; the pool is checked only for the stricter battery.
                if (!Inside(mb, ln.Bounds, 8.0)) return "lane";
                if (ln.Header is Box hb && GrownOverlap(mb, hb, 8.0)) return "header";
                if (insetPool && !Inside(mb, pool, 0.0)) return "pool";
            }
            else if (!Inside(mb, pool, 0.0)) return "pool";
            return null;
        }

        string? Statics(string node, (double X, double Y) off)
        {
            var mb = nodes[node].Shift(off);
            foreach (var (other, ob) in nodes)
                if (other != node && GrownOverlap(mb, ob, 8.0)) return "node " + other;
            return RegionFinding(node, mb, false);
        }

        // How the node's legs the offer does not carry take the shift: a
        // stretched leg adds two bends, a straightened one removes two; a
        // flipped join or a stub cut below d rules the offer out.
        (int? Fixes, string? Miss) OwnFixes(string node, (double X, double Y) off, HashSet<string> fixedEdges)
        {
            int fixes = 0;
            char axis = Math.Abs(off.X) < Eps ? 'v' : 'h';
            double along = axis == 'v' ? off.Y : off.X;
            foreach (var e in (atNode.TryGetValue(node, out var es) ? es : []).Order(StringComparer.Ordinal))
            {
                if (fixedEdges.Contains(e)) continue;
                var rt = routes[e];
                var p = From(rt.Points, rt.From == node);
                char ax = Axis(p[0], p[1]);
                if (ax == '-') continue;
                if (ax != axis)
                {
                    // A two-point leg across the shift axis has no join to absorb it, so it gains
                    // a dog-leg of two bends.
                    if (p.Count == 2) { fixes += 2; continue; } // stretch
                    double join = axis == 'v' ? p[2].Y - p[1].Y : p[2].X - p[1].X;
                    double rem = join - along;
                    // A join within 0.01 of the shift collapses to nothing, so two bends leave the
                    // leg.
                    if (Math.Abs(rem) < 0.01) { fixes -= 2; continue; } // straighten
                    // The join shortens but keeps its direction, so the bend count is unchanged.
                    if (Sgn(rem) == Sgn(join)) continue; // free
                    return (null, "flips " + e);
                }
                double stub = axis == 'v' ? p[1].Y - p[0].Y : p[1].X - p[0].X;
                double proj = Sgn(stub - along) == Sgn(stub) ? Math.Abs(stub - along) : -1.0;
                // A same-axis leg's stub must keep its sign after the shift; a leg longer than two
                // points must also keep at least d, while a bare two-point leg may shrink to any
                // length that does not reverse. For example stub 20 and along 12 leave 8, which
                // fails when d is 10.
                if (proj < 0 || (p.Count > 2 && proj < d - Eps)) return (null, "stub " + e);
            }
            return (fixes, null);
        }

        // — The static battery, on the node's offered box and legs —
        (int? Fixes, string? Miss) OwnLegs(string family, string node, (double X, double Y) off, List<End> es,
            List<((double X, double Y), (double X, double Y), HashSet<string>)> stretches)
        {
            var eset = es.Select(e => e.Edge).ToHashSet(StringComparer.Ordinal);
            var mb = nodes[node].Shift(off);
            // A standoff collapse: a candidate standing within 16 pt of another node.
            foreach (var (other, ob) in nodes)
                if (other != node && Dist(mb, ob) < 16.0 - Eps) return (null, "node16 " + other);
            var region = RegionFinding(node, mb, true);
            if (region != null) return (null, region);
            var own = (atNode.TryGetValue(node, out var owns) ? owns : []).ToHashSet(StringComparer.Ordinal);
            // Nodes with any edge in a merge tree are never moved.
            if (own.Overlaps(tree)) return (null, "tree");
            if (family == "corner")
            {
                // Two tips in one side: a port names one side; another edge
                // already on the side pushes this one out.
                var sides = es.Select(e => e.Side).ToHashSet(StringComparer.Ordinal);
                // Two corner ends of one offer that turn to the same side would both need that
                // side's single port.
                if (sides.Count != es.Count) return (null, "side shared");
                foreach (var o in own.Except(eset, StringComparer.Ordinal).Order(StringComparer.Ordinal))
                {
                    var ro = routes[o];
                    var taken = new HashSet<string>(StringComparer.Ordinal);
                    if (ro.From == node) taken.Add(ro.FromSide);
                    if (ro.To == node) taken.Add(ro.ToSide);
                    if (sides.Overlaps(taken)) return (null, "side taken " + o);
                }
            }
            // The moved box keeps d plus the stroke from every other route's
            // ink and d from every other label.
            foreach (var (oe, rt) in routes)
            {
                if (own.Contains(oe)) continue;
                for (int k = 0; k + 1 < rt.Points.Count; k++)
                    if (Dist(mb, SegBox(rt.Points[k], rt.Points[k + 1])) < d + Stroke - Eps)
                        return (null, "ink " + oe);
            }
            foreach (var (lbl, lb) in labels)
                if (!own.Contains(lbl) && Dist(mb, lb) < d - Eps) return (null, "label " + lbl);
            // The moved node's stretches, at their final geometry.
            foreach (var (init, tail, hn) in stretches)
            {
                foreach (var (id, b) in nodes)
                    if (!hn.Contains(id) && Dist(SegBox(init, tail), b) < d + Stroke - Eps)
                        return (null, "stretch near " + id);
                foreach (var (oe, rt) in routes)
                {
                    if (own.Contains(oe)) continue;
                    for (int k = 0; k + 1 < rt.Points.Count; k++)
                        if (Crosses(init, tail, rt.Points[k], rt.Points[k + 1]))
                            return (null, "stretch meets " + oe);
                }
            }
            var (fixes, finding) = OwnFixes(node, off, eset);
            if (finding != null) return (null, finding);
            char axis = Math.Abs(off.X) < Eps ? 'v' : 'h';
            // With free placement the run checks replace the gridrow and lane-centring checks.
            if (free)
            {
                // Two replays: the ordered-pair regions (the runs' own terms)
                // and the forward flow through a changed region, composed
                // with the candidate's shifted box.
                var boxes = new SortedDictionary<string, Box>(nodes, StringComparer.Ordinal) { [node] = mb };
                var regions = RunRegions(boxes);
                var keys = regions.Keys.ToList();
                for (int i = 0; i < keys.Count; i++)
                    for (int j = i + 1; j < keys.Count; j++)
                    {
                        var a = regions[keys[i]]; var b = regions[keys[j]];
                        bool inter = a.X0 < b.X1 - Eps && b.X0 < a.X1 - Eps && a.Y0 < b.Y1 - Eps && b.Y0 < a.Y1 - Eps;
                        // Overlap between regions is tolerated only when both regions are exactly
                        // as they were in the base layout; any pair touched by the move must be
                        // disjoint.
                        if (inter && !(BaseRegions.TryGetValue(keys[i], out var ba) && ba == a &&
                                       BaseRegions.TryGetValue(keys[j], out var bb) && bb == b))
                            return (null, "regions " + keys[i].Item1 + "/" + keys[j].Item1);
                    }
                foreach (var key in keys)
                {
                    var cur = regions[key];
                    // Flow is replayed only through regions the move changed, since unchanged
                    // regions were already accepted.
                    if (BaseRegions.TryGetValue(key, out var orig) && orig == cur) continue;
                    bool col = runDir[key.Run] == "Down" || runDir[key.Run] == "Up";
                    int dir = runDir[key.Run] == "Down" || runDir[key.Run] == "Right" ? 1 : -1;
                    foreach (var (oid, rt) in routes)
                    {
                        if (own.Contains(oid) || !forward.Contains(oid)) continue;
                        for (int k = 0; k + 1 < rt.Points.Count; k++)
                        {
                            var (p, q) = (rt.Points[k], rt.Points[k + 1]);
                            if (Axis(p, q) != (col ? 'v' : 'h')) continue;
                            double lat = col ? p.X : p.Y;
                            double lo = col ? Math.Min(p.Y, q.Y) : Math.Min(p.X, q.X);
                            double hi = col ? Math.Max(p.Y, q.Y) : Math.Max(p.X, q.X);
                            double a0 = col ? cur.X0 : cur.Y0, a1 = col ? cur.X1 : cur.Y1;
                            double t0 = col ? cur.Y0 : cur.X0, t1 = col ? cur.Y1 : cur.X1;
                            // A segment counts only if its lateral coordinate lies within the
                            // region across the run and its span strictly overlaps the region
                            // along the run; merely touching the ends does not count.
                            if (lat < a0 - Eps || lat > a1 + Eps || !(lo < t1 - Eps) || !(t0 < hi - Eps)) continue;
                            // Any forward route running through a changed region against the run's
                            // direction rules the offer out.
                            if (Sgn(col ? q.Y - p.Y : q.X - p.X) != dir)
                                return (null, "flow " + oid + " in " + key.Run);
                        }
                    }
                }
            }
            else if (axis == requestFlow)
            {
                // Gridrow: the node's centre line across the flow against
                // every other node's.
                var co = nodes[node];
                // The centre line is taken from the unmoved box; a move along the flow must not
                // leave this node aligned with another node's centre.
                double line = requestFlow == 'v' ? (co.Y0 + co.Y1) / 2 : (co.X0 + co.X1) / 2;
                foreach (var (other, bo) in nodes)
                    if (other != node && Math.Abs((requestFlow == 'v' ? (bo.Y0 + bo.Y1) / 2 : (bo.X0 + bo.X1) / 2) - line) < 0.01)
                        return (null, "gridrow with " + other);
            }
            else
            {
                // Across a box move, the lane's occupied span must not change.
                if (LaneOf(node) is string ln2 && lanes.ContainsKey(ln2))
                {
                    var box = nodes.Where(x => LaneOf(x.Key) == ln2).Select(x => x.Value).ToList();
                    var others = nodes.Where(x => LaneOf(x.Key) == ln2).Select(x => x.Key == node ? mb : x.Value).ToList();
                    // For example lane boxes spanning 100 to 300 across the flow must still span
                    // 100 to 300 once the node moves.
                    double cr0 = box.Min(b => requestFlow == 'v' ? b.X0 : b.Y0), cr1 = box.Max(b => requestFlow == 'v' ? b.X1 : b.Y1);
                    double cl0 = others.Min(b => requestFlow == 'v' ? b.X0 : b.Y0), cl1 = others.Max(b => requestFlow == 'v' ? b.X1 : b.Y1);
                    if (Math.Abs(cr0 - cl0) > 0.01 || Math.Abs(cr1 - cl1) > 0.01) return (null, "lanecentring");
                }
            }
            return (fixes, null);
        }

        // — Per-family totals and the greedy plan —
        Family FamilyRun(string family)
        {
            var fam = ends.Where(e => e.Family == family).ToList();
            var members = cand.Where(c => c.Item1.Family == family).ToList();
            var (cr, cle) = GridrowSpans(fam);
            var fixing = members.Where(c => c.Item1.Free8).SelectMany(c => c.Item2);
            var (fr, fle) = GridrowSpans(fixing);

            var plan = new List<Candidate>();
            var left = new HashSet<string>(StringComparer.Ordinal);
            var switched = new HashSet<string>(StringComparer.Ordinal);
            var packed = new List<Box>();
            int net = 0;
            // The greedy order is best net first, then shortest move, then node, axis and offset,
            // so the plan is deterministic for equal scores.
            foreach (var c in members.Where(c => c.Item1.Strict).Select(c => c.Item1)
                         .OrderByDescending(c => c.Net).ThenBy(c => c.Distance)
                         .ThenBy(c => c.Node, StringComparer.Ordinal).ThenBy(c => c.Axis)
                         .ThenBy(c => c.Offset, Comparer<(double X, double Y)>.Create(OffsetOrder)))
            {
                // One move per node: a node's later offers are skipped once it is in the plan.
                if (left.Contains(c.Node)) continue;
                // Shared fan: two switched nodes never share an edge.
                var own = atNode.TryGetValue(c.Node, out var owns) ? owns.ToHashSet(StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
                if (own.Overlaps(switched)) continue;
                var mb = nodes[c.Node].Shift(c.Offset);
                // Boxes already placed in the plan must also stay 16 pt apart, just as each
                // candidate is checked against the unmoved nodes.
                if (packed.Any(b => Dist(mb, b) < 16.0 - Eps)) continue; // standoff collapse
                plan.Add(c);
                left.Add(c.Node);
                switched.UnionWith(own);
                packed.Add(mb);
                // Net is never null here, because only strict candidates are iterated and strict
                // requires a positive net.
                net += c.Net!.Value;
            }
            // Routes is the number of distinct (family, route) spans that have ends, Upper the
            // bends all ends could remove, Free8 the bends only statically free candidates could
            // remove, and Strict the plan's total net.
            return new Family(cle, fam.Count, cr, fr, fle, net, plan);
        }

        // — The ends both families consume —
        foreach (var (eid, r) in routes)
        {
            // A self-loop has no end that can move independently of the other end.
            if (r.From == r.To) continue; // loops have no free end
            foreach (var first in new[] { true, false })
            {
                string node = first ? r.From : r.To;
                if (JogAt(r.Points, first) is { } jog)
                {
                    var off = Round4(jog);
                    ends.Add(new End("jog", eid, first, node, r.Points.Count - 1, off, Math.Abs(off.X) < Eps ? 'v' : 'h', null));
                }
                if (nodes.TryGetValue(node, out var boxn) && CornerAt(r.Points, first, boxn, d) is { } corner)
                    ends.Add(new End("corner", eid, first, node, r.Points.Count - 1, corner.Item1, Math.Abs(corner.Item1.Item1) < Eps ? 'v' : 'h', corner.Item2));
            }
        }

        // One candidate per (family, node, offset).
        var by = new SortedDictionary<(int Fam, string Node, (double X, double Y) Offset),
            List<End>>(Comparer<(int, string, (double X, double Y) Offset)>.Create((p, q) =>
                p.Item1 != q.Item1 ? p.Item1.CompareTo(q.Item1)
                    : string.CompareOrdinal(p.Item2, q.Item2) != 0 ? string.CompareOrdinal(p.Item2, q.Item2)
                    : OffsetOrder(p.Item3, q.Item3)));
        foreach (var e in ends)
        {
            // Ends of the same family, node and offset share one candidate, so moving one node can
            // repair several routes at once.
            var key = (e.Family == "jog" ? 0 : 1, e.Node, e.Offset);
            if (!by.TryGetValue(key, out var es)) by[key] = es = new List<End>();
            es.Add(e);
        }
        foreach (var ((fam, node, off), es) in by)
        {
            string family = fam == 0 ? "jog" : "corner";
            // A jog end's new stub: from the shifted terminal to the jog's far corner.
            var stretches = new List<((double X, double Y), (double X, double Y), HashSet<string>)>();
            if (family == "jog")
                foreach (var e in es)
                {
                    var rt = routes[e.Edge];
                    var p = From(rt.Points, e.First);
                    // The shifted jog end runs straight from the moved terminal to the far corner
                    // of the middle leg; the route's own two nodes are exempt from the clearance
                    // check.
                    stretches.Add(((p[0].X + off.X, p[0].Y + off.Y), p[2],
                        new HashSet<string>(StringComparer.Ordinal) { rt.From, rt.To }));
                }
            int fixes = GridrowSpans(es).Added;
            string? statics = Statics(node, off);
            var (own, reason) = OwnLegs(family, node, off, es, stretches);
            // Net is the bends the offer removes minus the bends its other legs gain; a null own
            // count means the battery ruled the offer out, so net is null too.
            int? net = own.HasValue ? fixes - own.Value : null;
            // Only a strictly positive net may be strict, so an offer that passes every check but
            // gains nothing still gets a reason.
            if (net is int n && n <= 0) reason = "net " + n.ToString(CultureInfo.InvariantCulture);

            cand.Add((new Candidate(family, node, off, es[0].Axis, Math.Round(SegLen((0, 0), off), 3),
                fixes, statics == null, reason == null, net, reason,
                [.. es.Select(e => (e.Edge, e.First))]), es));
        }

        return new Result(FamilyRun("jog"), FamilyRun("corner"), cand.Select(c => c.Item1).ToList());
    }

    /// <summary>The compared census note: one clause per family after the version, with its counts and its plan.</summary>
    internal static string Note(Result r)
    {
        var sb = new StringBuilder(Version);
        foreach (var (tag, fam) in new[] { ("jog", r.Jog), ("corner", r.Corner) })
        {
            sb.Append(tag == "jog" ? ": " : "; ").Append(tag)
              .Append(" routes ").Append(fam.Routes)
              .Append(", bends upper ").Append(fam.Upper)
              .Append(" free8 ").Append(fam.Free8)
              .Append(" strict ").Append(fam.Strict);
            foreach (var c in fam.Plan)
                sb.Append(", ").Append(c.Node).Append(' ').Append(c.Axis == 'v' ? "dy " : "dx ")
                  .Append(Math.Round(c.Axis == 'v' ? c.Offset.Y : c.Offset.X, 2).ToString("+0.##;-0.##", CultureInfo.InvariantCulture))
                  .Append(" net ").Append(c.Net);
        }
        return sb.ToString();
    }

    private static readonly Comparison<(double X, double Y)> OffsetOrder =
        (p, q) => p.X != q.X ? p.X.CompareTo(q.X) : p.Y.CompareTo(q.Y);

    /// <summary>Recover the composed pool the corpus gates render at (the checks carry it as a JSON map).</summary>
    internal static Box? PoolFromChecks(IEnumerable<string> checks)
    {
        var joined = string.Join(" | ", checks);
        // The first "pool [x0, y0, x1, y1]" in any check is used; fewer than four numbers or a
        // non-number throws.
        var m = Regex.Match(joined, @"pool \[([^\]]*)\]");
        if (!m.Success) return null;
        var v = m.Groups[1].Value.Split(',').Select(x => double.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
        return new Box(v[0], v[1], v[2], v[3]);
    }
}
