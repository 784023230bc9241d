/*
 * Decides, for one leaf, on which side of each other the objects of the sketched layout must lie.
 * Derive first places the sketch: it computes row y coordinates (through FoldRows for a folded
 * request) and the y tracks of the routes, on top of the x tracks stored when the frame was built.
 * It then visits each pair of the sorted nodes, segments and labels and asks NeedsDerivedSide
 * whether the pair needs a side. If it does, FromSketch picks one through ForcedProofs, WordSide,
 * the stated clearances and finally the centre fallback, and every decision is logged in LastTrace
 * and the counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Search;

// The relative side of each pair that needs one is decided by the first
// rule that holds: forced proofs, then the route words, then the stated
// clearances in the sketch (the last two swap places below side rule
// revision 3), and finally the sketch's centres as the fallback.
internal sealed partial class Space
{
    /// <summary>
    /// Returns the derived separations for the leaf's frame. For each object in sorted order, its
    /// pairs with later objects come first, then its relations to the lane headers. The gaps must
    /// be the leaf's chosen track orders listed in the order of f.Gaps, because the band lookups
    /// pair gaps[g] with f.Gaps[g]. It reads the x tracks already on the routes and overwrites
    /// their y tracks.
    /// </summary>
    private List<SeparationChoice> Derive(Frame f, List<TrackGap> gaps, Leaf leaf)
    {
        // Row y coordinates: each rank is as tall as its tallest node, with
        // a gap sized to its tracks above and below.
        double[] rowY;
        // A folded request stacks each band separately, so its rows and y tracks come from
        // FoldRows instead of the single stack below.
        if (_fold != null)
        {
            rowY = FoldRows(f, gaps);
        }
        else
        {
            int maxRank = f.MaxRank;
            var height = new double[maxRank + 1];
            // _halfH holds half heights, so height[r] is half the tallest node of rank r; a rank
            // with no node keeps 0.
            for (int v = 0; v < G.Nodes.Length; v++) height[f.Ranks[v]] = Math.Max(height[f.Ranks[v]], _halfH[v]);
            // Band key bk names the gap below rank bk, and key -1 the gap above rank 0, matching
            // how k is filled below.
            var bandTracks = new Dictionary<int, List<SegmentRef>>();
            for (int g = 0; g < gaps.Count; g++)
                if (f.Gaps[g].Band is int bk) bandTracks[bk] = gaps[g].Order.ToList();
            double pad = _margin;
            var k = new double[maxRank + 2];
            var m = new double[maxRank + 1];
            {
                double y = 0;
                k[0] = 0;
                // Example with _margin 64 and no tracks in gap -1: the top gap is 2*64 +
                // max(1,0)*64 = 192 tall, so an empty gap still reserves one track.
                y += 2 * pad + Math.Max(1, bandTracks.TryGetValue(-1, out var t) ? t.Count : 0) * _margin;
                for (int i = 0; i <= maxRank; i++)
                {
                    // m[i] is the row's centre line and k[i+1] the top of the gap below it: with y
                    // at 192 and a tallest half height of 20, m[0] is 212 and k[1] is 232.
                    m[i] = y + height[i];
                    y = m[i] + height[i];
                    k[i + 1] = y;
                    y += 2 * pad + Math.Max(1, bandTracks.TryGetValue(i, out var u) ? u.Count : 0) * _margin;
                }
            }
            rowY = new double[G.Nodes.Length];
            for (int v = 0; v < G.Nodes.Length; v++) rowY[v] = m[f.Ranks[v]];

            // y tracks: terminal horizontal segments at their node sides,
            // inner ones at their slot in the gap of their band.
            foreach (var ri in f.Routes)
            {
                var (s1, s2) = PlacePoint(ri.Source, ri.FromSide, f.NodeX, rowY);
                var (t1, t2) = PlacePoint(ri.Target, ri.ToSide, f.NodeX, rowY);
                for (int i = 0; i < ri.Segments; i++)
                {
                    if (ri.Step(i).TrackAxis != Axis.Y) continue;
                    // Terminal segments take the y of the point where they meet their node's side.
                    if (i == 0) ri.Track[i] = s2;
                    else if (i == ri.Segments - 1) ri.Track[i] = t2;
                    else
                    {
                        int bk = ri.Band[i].Value;
                        int t = bandTracks[bk].IndexOf(Seg(ri.Edge, i));
                        // The slot index t in the chosen gap order puts the track in the middle of
                        // its own track band: with k[1] 232, pad 64 and t 0, the track is 232 + 64
                        // + 32 = 328.
                        ri.Track[i] = k[bk + 1] + pad + (t + 0.5) * _margin;
                    }
                }
            }
        }

        // Only the per-derivation results are reset; Fallbacks, FallbackByKind, SketchTies,
        // ForcedSides and WordDecided are not cleared here.
        LastFallbacks.Clear();
        LastTrace.Clear();
        LastContradiction = null;
        // Lane headers are kept out of objs, so they never enter the pairwise test and only get
        // the fixed relation added at the end of each outer step.
        var objs = new List<ObjRef>();
        foreach (var v in G.Nodes) objs.Add(ObjRef.Node(v));
        foreach (var ri in f.Routes)
            for (int i = 0; i < ri.Segments; i++)
                objs.Add(ObjRef.Segment(G.Edges[ri.Edge].Id, i));
        foreach (var e in G.Edges.Where(e => e.HasLabel)) objs.Add(ObjRef.Label(e.Id));
        var lanesWithHeaders = Request.Lanes.Where(l => l.HasHeader).Select(l => ObjRef.Header(l.Id)).ToList();
        // Sorting fixes the pair order, and each pair is visited once with a earlier than b;
        // NeedsDerivedSide answers false for any kind combination it does not list.
        objs.Sort((p, q) => p.CompareTo(q));
        // Each segment of the frame sits in one gap, either its band gap or its own single-segment
        // gap, so this map covers every segment.
        var gapOf = new Dictionary<SegmentRef, string>();
        foreach (var g in gaps)
            foreach (var r in g.Order) gapOf[r] = g.Name;
        // Keyed by edge id, because segment and label references carry the id rather than the
        // route index.
        var routeOf = f.Routes.ToDictionary(x => G.Edges[x.Edge].Id, x => x, EdgeId.Ordinal);

        // The sketch's extent of an object on an axis: a node's box, a
        // segment's track or its travel between its neighbours, a label's
        // box placed along its route's first step.
        (double Lo, double Hi) DimsAt(ObjRef o, Axis a)
        {
            switch (o.Kind)
            {
                case ObjKind.Node:
                    {
                        int n = G.Index[(NodeId)o.Id];
                        double c = a == Axis.X ? f.NodeX[n] : rowY[n];
                        double hw = a == Axis.X ? _halfW[n] : _halfH[n];
                        return (c - hw, c + hw);
                    }
                case ObjKind.Segment:
                    {
                        var s = (SegmentRef)o.Id;
                        var ri = routeOf[s.Edge];
                        // On its own track axis a segment is the single track coordinate; on the
                        // other axis it spans between its neighbours' tracks or its end points.
                        if (ri.Step(s.K).TrackAxis == a) return (ri.Track[s.K], ri.Track[s.K]);
                        return TravelExtent(ri, s.K, a, f.NodeX, rowY);
                    }
                case ObjKind.Label:
                    {
                        var edge = ((LabelRef)o.Id).Edge;
                        var ri = routeOf[edge];
                        var lb = _labelHalf[edge];
                        var first = ri.Step(0);
                        // The label's centre lies LabelAlong from the source side point along the
                        // first step, and on the first segment's track across it.
                        double along = Dbl(LabelAlong(ri));
                        var (px, py) = PlacePoint(ri.Source, ri.FromSide, f.NodeX, rowY);
                        double x, ty;
                        if (first.Axis == Axis.X) { x = px + first.Sign * along; ty = ri.Track[0]; }
                        else { ty = py + first.Sign * along; x = ri.Track[0]; }
                        double c = a == Axis.X ? x : ty;
                        // The x half extent comes from Along and the y half extent from Away,
                        // whichever way the first step runs.
                        double hw = Dbl(a == Axis.X ? lb.Along : lb.Away);
                        return (c - hw, c + hw);
                    }
                default: throw new InvalidOperationException("no sketch extent for " + o);
            }
        }
        // Whether a segment runs against its own step sign in the sketch.
        bool RunsAgainst(ObjRef o)
        {
            if (o.Kind != ObjKind.Segment) return false;
            var s = (SegmentRef)o.Id;
            var ri = routeOf[s.Edge];
            var st = ri.Step(s.K);
            int n = ri.Segments;
            double Along((double X, double Y) p) => st.Axis == Axis.X ? p.X : p.Y;
            double prev = s.K == 0 ? Along(PlacePoint(ri.Source, ri.FromSide, f.NodeX, rowY)) : ri.Track[s.K - 1];
            double next = s.K == n - 1 ? Along(PlacePoint(ri.Target, ri.ToSide, f.NodeX, rowY)) : ri.Track[s.K + 1];
            // Example: a +X step with prev 100 and next 80 gives (80 - 100) * 1 = -20, so the
            // segment runs against its sign; a zero-length travel counts too.
            return (next - prev) * st.Sign <= 0;
        }
        // Names the diagnostic bucket of a fallback pair; the wording relies on NeedsDerivedSide
        // having already excluded terminal own segments, consecutive segments and parallel
        // segments sharing a gap.
        string KindsOf(ObjRef a, ObjRef b)
        {
            if (a.Kind == ObjKind.Node && b.Kind == ObjKind.Segment)
            {
                var e = Request.Edge(((SegmentRef)b.Id).Edge); var n = (NodeId)a.Id;
                return e.From.Equals(n) || e.To.Equals(n) ? "node and a non-terminal segment of its own route" : "node and a foreign segment";
            }
            if (a.Kind == ObjKind.Segment && b.Kind == ObjKind.Segment)
                return ((SegmentRef)a.Id).Edge.Equals(((SegmentRef)b.Id).Edge) ? "two non-consecutive segments of one route" : "parallel segments of different routes in different gaps";
            return a.Kind + " and " + b.Kind;
        }
        // Records every decision and counts the forced and sketch-based ones.
        SeparationChoice Decide(SeparationChoice c, SideBasis basis, string proof)
        {
            LastTrace.Add(new SideDecision(c.A, c.B, c.Axis, c.ABeforeB, basis, proof));
            // Fallback decisions count here as well as in Fallbacks.
            if (basis is SideBasis.Sketch or SideBasis.Fallback) SketchTies++;
            if (basis == SideBasis.Forced) ForcedSides++;
            return c;
        }
        // The first side whose stated clearance the sketch already keeps.
        SeparationChoice SketchSideAB(ObjRef a, ObjRef b)
        {
            // PairSpec.Sides fixes the order in which axes and directions are tried, so the first
            // side that already has room wins.
            foreach (var (axis, aBefore) in PairSpec.Sides)
            {
                if (Convention.StatedClearance(f.Bare, a, b, axis) is not { } need) continue;
                var da = DimsAt(a, axis);
                var db = DimsAt(b, axis);
                // Example: a spans [0,40] and b [100,140] on x with a stated clearance of 32; for
                // a before b the room is 100 - 40 = 60 ≥ 32, so that side is chosen. Sides without
                // a stated clearance are skipped, and null means no side has room.
                if ((aBefore ? db.Lo - da.Hi : da.Lo - db.Hi) >= Dbl(need))
                    return new SeparationChoice(a, b, axis, aBefore);
            }
            return null;
        }
        SeparationChoice FromSketch(ObjRef a, ObjRef b)
        {
            _m.Step();
            // From revision 3 the forced proofs come first and the route words precede the sketch;
            // older revisions try the sketch first and use the words only from revision 2 on.
            if (_opt.SideRuleRevision >= 3)
            {
                var stated = ForcedProofs(a, b, routeOf);
                // The external proof is asked only while BuildLeaf has set _building.
                if (_building != null && ExtraForcedProof?.Invoke(_building, a, b) is { } external)
                    stated.Add(external);
                if (stated.Count > 0)
                {
                    _m.Charge(stated.Count);
                    // Only the first contradiction of a derivation is kept: two proofs on one axis
                    // with opposite order. Once one is recorded, the scan stops, and later pairs
                    // skip it altogether.
                    for (int i = 0; i < stated.Count && LastContradiction == null; i++)
                        for (int j = i + 1; j < stated.Count; j++)
                            if (stated[i].Axis == stated[j].Axis && stated[i].ABeforeB != stated[j].ABeforeB)
                            {
                                LastContradiction = new Contradiction(a, b, stated[i].Axis, stated[i].Proof, stated[j].Proof);
                                break;
                            }
                    // The pair takes the first proof's side even when the proofs disagree; all
                    // proof texts are joined into the trace.
                    return Decide(new SeparationChoice(a, b, stated[0].Axis, stated[0].ABeforeB), SideBasis.Forced,
                                  string.Join(" + ", stated.Select(p => p.Proof)));
                }
                var v = WordSide(a, b, routeOf);
                if (v != null) { WordDecided++; return Decide(v, SideBasis.Word, ""); }
                var so = SketchSideAB(a, b);
                if (so != null) return Decide(so, SideBasis.Sketch, "");
            }
            else
            {
                var so = SketchSideAB(a, b);
                if (so != null) return Decide(so, SideBasis.Sketch, "");
                if (_opt.SideRuleRevision >= 2)
                { var v = WordSide(a, b, routeOf); if (v != null) { WordDecided++; return Decide(v, SideBasis.Word, ""); } }
            }
            // Centre fallback: Lo + Hi over 2 is an extent's centre, so dh and dv are b's centre
            // minus a's on x and y.
            var A = DimsAt(a, Axis.X); var B = DimsAt(a, Axis.Y);
            var C = DimsAt(b, Axis.X); var D = DimsAt(b, Axis.Y);
            double dh = (C.Lo + C.Hi - A.Lo - A.Hi) / 2;
            double dv = (D.Lo + D.Hi - B.Lo - B.Hi) / 2;
            Fallbacks++;
            bool carried = RunsAgainst(a) || RunsAgainst(b);
            // The bucket only labels diagnostics; it does not change the side chosen.
            string bucket = KindsOf(a, b) + (carried ? "; a segment of the pair runs against its step sign in the sketch" : "; sketch consistent with the words");
            FallbackByKind[bucket] = FallbackByKind.GetValueOrDefault(bucket) + 1;
            LastFallbacks.Add((a, b));
            FallbackLog?.Add(bucket + " | " + a + " " + b + " | words " + string.Join(" ; ", f.Routes.Select(x => x.Choice.From + ">" + x.Choice.To + " " + x.Choice.Word.Text)) + " | A x[" + A.Lo + "," + A.Hi + "] y[" + B.Lo + "," + B.Hi + "] B x[" + C.Lo + "," + C.Hi + "] y[" + D.Lo + "," + D.Hi + "]");
            // The axis with the larger centre distance wins, ties go to y, and a is before b when
            // the distance is zero or positive. Example: centres (100,200) and (300,250) give dh
            // 200 and dv 50, so x with a before b.
            return Decide(Math.Abs(dv) >= Math.Abs(dh) ? new(a, b, Axis.Y, dv >= 0) : new(a, b, Axis.X, dh >= 0), SideBasis.Fallback, "");
        }
        var chosen = new List<SeparationChoice>();
        for (int i = 0; i < objs.Count; i++)
        {
            _m.Poll();
            var a = objs[i];
            for (int j = i + 1; j < objs.Count; j++)
            {
                var b = objs[j];
                // Pairs the test rejects get no separation here at all, neither a trace entry nor
                // a count.
                if (NeedsDerivedSide(a, b, routeOf, gapOf)) chosen.Add(FromSketch(a, b));
            }
            // Segments and labels stay below every lane header.
            if (a.Kind is ObjKind.Segment or ObjKind.Label)
                foreach (var l in lanesWithHeaders) { _m.Step(); chosen.Add(new(a, l, Axis.Y, false)); }
        }
        return chosen;
    }

    /// <summary>
    /// Incremented once for each pair decided by the centre fallback.
    /// </summary>
    public long Fallbacks { get; private set; }
    public Dictionary<string, long> FallbackByKind { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Fallback pairs that BuildLeaf stored under a built leaf's key; an unknown key gives an empty
    /// set.
    /// </summary>
    public HashSet<(ObjRef, ObjRef)> FallbacksOf(string key)
        => _fallbacksByKey.TryGetValue(key, out var v) ? v : [];
    // When set, every fallback appends its bucket, the pair, the route words
    // and both sketch extents.
    internal List<string> FallbackLog { get; set; }

    // Pairs decided by the fallback in the last derivation.
    public HashSet<(ObjRef, ObjRef)> LastFallbacks { get; } = [];

    /// <summary>
    /// Counts pairs decided by the route words.
    /// </summary>
    public long WordDecided { get; private set; }

    // Forced sides of a node and a segment of its own route: when the
    // route's steps on the shared axis between the segment and the node all
    // keep one sign, the segment lies on that side of the node.
    private List<(Axis Axis, bool ABeforeB, string Proof)> ForcedProofs(ObjRef a, ObjRef b, Dictionary<EdgeId, RouteInfo> routeOf)
    {
        // Proof text of one step, such as "step 3 -Y" for a negative step along Y.
        string StepText(int i, Step st) => "step " + i.ToString(CultureInfo.InvariantCulture) + " " + (st.Sign > 0 ? "+" : "-") + st.Axis;
        var proofs = new List<(Axis Axis, bool ABeforeB, string Proof)>();
        // Only a node paired with a segment can be forced; ownership is checked below, and every
        // other pair gets an empty list.
        if (a.Kind != ObjKind.Node || b.Kind != ObjKind.Segment) return proofs;
        var v = (NodeId)a.Id;
        var s = (SegmentRef)b.Id;
        var ri = routeOf[s.Edge];
        var e = Request.Edge(s.Edge);
        int n = ri.Segments, k = s.K;
        // A one-segment route has nothing besides its terminal segment.
        if (n < 2) return proofs;
        // The node is the route's target.
        if (e.To.Equals(v) && k <= n - 2)
        {
            var arriveStep = ri.Step(n - 1); var bAxis = arriveStep.Axis;
            // The proof needs both the penultimate segment and segment k to have their track on
            // the arrival axis, so that the steps between them decide the segment's position on
            // that axis.
            if (ri.Step(n - 2).TrackAxis == bAxis && ri.Step(k).TrackAxis == bAxis)
            {
                var list = new List<string>();
                bool monotone = true;
                for (int i = k + 1; i <= n - 1; i++)
                {
                    _m.Step();
                    var st = ri.Step(i);
                    if (st.Axis != bAxis) continue;
                    list.Add(StepText(i, st));
                    if (st.Sign != arriveStep.Sign) monotone = false;
                }
                // If every arrival-axis step after k moves like the arrival step, the node lies
                // past the segment in that direction. A negative arrival puts the node before the
                // segment; steps +Y, +Y into the target give ABeforeB false.
                if (monotone)
                    proofs.Add((bAxis, arriveStep.Sign < 0,
                                (k == n - 2 ? "14.1 target, penultimate segment" : "14.2 target, sign-proved segment " + k.ToString(CultureInfo.InvariantCulture))
                                + ": " + string.Join(", ", list)));
            }
        }
        // The node is the route's source.
        if (e.From.Equals(v) && k >= 1)
        {
            var leaveStep = ri.Step(0); var aAxis = leaveStep.Axis;
            // Mirror of the target case over the steps before k, where a positive leaving step
            // puts the node before the segment. A route from a node to itself can yield one proof
            // from each case, and FromSketch then checks the two for contradiction.
            if (ri.Step(1).TrackAxis == aAxis && ri.Step(k).TrackAxis == aAxis)
            {
                var list = new List<string>();
                bool monotone = true;
                for (int i = 0; i <= k - 1; i++)
                {
                    _m.Step();
                    var st = ri.Step(i);
                    if (st.Axis != aAxis) continue;
                    list.Add(StepText(i, st));
                    if (st.Sign != leaveStep.Sign) monotone = false;
                }
                if (monotone)
                    proofs.Add((aAxis, leaveStep.Sign > 0,
                                (k == 1 ? "14.1 source, second segment" : "14.2 source, sign-proved segment " + k.ToString(CultureInfo.InvariantCulture))
                                + ": " + string.Join(", ", list)));
            }
        }
        return proofs;
    }

    // The route word's side for two segments of one route, or a node and a
    // segment of its own route: on the first axis (vertical, then
    // horizontal) where the steps between them exist and all keep one sign,
    // that sign orders the pair.
    private SeparationChoice WordSide(ObjRef a, ObjRef b, Dictionary<EdgeId, RouteInfo> routeOf)
    {
        // tlo..thi are the steps strictly between the two objects; aux holds the objects' own
        // steps, which must agree in sign but do not count as between.
        int tlo, thi;
        var aux = new List<int>();
        RouteInfo ri;
        bool aFirst;
        if (a.Kind == ObjKind.Segment && b.Kind == ObjKind.Segment)
        {
            var s = (SegmentRef)a.Id; var sb = (SegmentRef)b.Id;
            if (!s.Edge.Equals(sb.Edge)) return null;
            ri = routeOf[s.Edge];
            int lo = Math.Min(s.K, sb.K), hi = Math.Max(s.K, sb.K);
            tlo = lo + 1; thi = hi - 1; aux = [lo, hi];
            // aFirst tells whether a comes earlier along the route.
            aFirst = s.K < sb.K;
        }
        else if (a.Kind == ObjKind.Node && b.Kind == ObjKind.Segment)
        {
            var v = (NodeId)a.Id; var s = (SegmentRef)b.Id;
            ri = routeOf[s.Edge];
            var e = Request.Edge(s.Edge);
            int n = ri.Segments;
            // Only the node's own route gives a word side: after the source, segment k ≥ 1 is
            // preceded by steps 0..k-1; before the target, segment k ≤ n-2 is followed by steps
            // k+1..n-1.
            if (e.From.Equals(v) && s.K >= 1) { thi = s.K - 1; tlo = 0; aFirst = true; }
            else if (e.To.Equals(v) && s.K <= n - 2) { tlo = s.K + 1; thi = n - 1; aFirst = false; }
            else return null;
            aux = [s.K];
        }
        else return null;

        var axes = new[] { Axis.Y, Axis.X };
        for (int ai = 0; ai < 2; ai++)
        {
            var axis = axes[ai];
            {
                int sign = 0, between = 0;
                // sign stays 0 until a step on the axis is seen and becomes 2 once two such steps
                // disagree.
                void See(int i, bool isBetween)
                {
                    var st = ri.Step(i);
                    if (st.Axis != axis) return;
                    if (isBetween) between++;
                    if (sign == 0) sign = st.Sign;
                    else if (sign != st.Sign) sign = 2; // mixed
                };
                for (int i = tlo; i <= thi; i++) See(i, true);
                foreach (int i in aux) See(i, false);
                // Example: segments 1 and 4, with steps 2 and 3 both +Y and steps 1 and 4 along X,
                // give sign +1 and between 2 on Y, so segment 1 is before segment 4. An axis with
                // no step between gives no decision.
                if (sign != 2 && between != 0)
                    return new SeparationChoice(a, b, axis, aFirst == (sign > 0));
            }
        }
        return null;
    }

    /// <summary>
    /// Decides whether a sorted pair needs a side from FromSketch. Node pairs never do here, and
    /// the cases below drop pairs that touch or that a gap already orders.
    /// </summary>
    private bool NeedsDerivedSide(ObjRef a, ObjRef b, Dictionary<EdgeId, RouteInfo> routeOf, Dictionary<SegmentRef, string> gapOf)
    {
        switch (a.Kind, b.Kind)
        {
            case (ObjKind.Node, ObjKind.Node):
                return false;
            case (ObjKind.Node, ObjKind.Segment):
                {
                    // A node's own terminal segments touch it.
                    var v = (NodeId)a.Id; var s = (SegmentRef)b.Id;
                    var e = Request.Edge(s.Edge);
                    int n = routeOf[s.Edge].Segments;
                    // Segment 0 at the source and the last segment at the target are excluded;
                    // every other segment, of any route, needs a side from the node.
                    return !(s.K == 0 && e.From.Equals(v) || s.K == n - 1 && e.To.Equals(v));
                }
            case (ObjKind.Node, ObjKind.Label):
            case (ObjKind.Label, ObjKind.Label):
                return true;
            case (ObjKind.Segment, ObjKind.Segment):
                {
                    // Consecutive segments meet; parallel segments in one gap
                    // are ordered by the gap.
                    var sa = (SegmentRef)a.Id; var sb = (SegmentRef)b.Id;
                    bool sameRoute = sa.Edge.Equals(sb.Edge);
                    if (sameRoute && Math.Abs(sa.K - sb.K) == 1) return false;
                    bool parallel = routeOf[sa.Edge].Step(sa.K).Axis == routeOf[sb.Edge].Step(sb.K).Axis;
                    if (parallel && string.Equals(gapOf[sa], gapOf[sb], StringComparison.Ordinal)) return false;
                    // Past those cases, a pair needs a side only if it belongs to one route or
                    // runs parallel in different gaps; perpendicular segments of different routes
                    // are the frame's crossing pairs instead.
                    return sameRoute || parallel;
                }
            case (ObjKind.Segment, ObjKind.Label):
                {
                    // A label sits on its own route's first segment.
                    var s = (SegmentRef)a.Id; var l = (LabelRef)b.Id;
                    // Every other segment, including later segments of the label's own route, is
                    // separated from the label.
                    return !s.Edge.Equals(l.Edge) || s.K != 0;
                }
            default:
                return false;
        }
    }
}
