/*
 * Builds a list of boxes: one per node, one per edge label that Label returns, and one per chosen
 * route segment. Each box has a kind tag (0 node, 1 label, 2 segment), a string id, four terms, a
 * lane, a margin and a flag. Nodes are added in ordinal id order and edges in AllSorted order, so
 * the list order is fixed for a given request. Segment boxes come from consecutive route points:
 * Order sorts each coordinate pair, and the span is then widened by HalfStroke on both sides.
 */
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// y holds each node's solved position for the Y terms. Order indexes it directly, so every
        /// node named by a segment's Y term must have an entry, or the lookup throws.
        /// </summary>
        private List<Item> Items(Dictionary<NodeId, Dyadic> y)
        {
            var list = new List<Item>();

            // the nodes
            foreach (var n in _req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
                list.Add(new Item(0, "N:" + n.Id.Value,
                    new Term(n.Id, -HW(n.Id)), new Term(n.Id, HW(n.Id)),
                    new Term(n.Id, -HH(n.Id)), new Term(n.Id, HH(n.Id)),
                    LaneOf(n.Id), _laned ? LaneInset : Zero, true));

            // the edges: their labels and their segments
            foreach (var p in AllSorted())
            {
                var lab = Label(p, y);
                // An edge whose Label is null gets no label box, but its segments below are still
                // added.
                if (lab is { } l)
                {
                    // The band flag is set for an Across edge whose ends lie in different lanes, a
                    // licensed side bend, a split or multiway member, a returning or
                    // forward-around route, a bent label, or any far-side or looped shape.
                    var laned = p.Shape == Shape.Across && LaneOf(p.Spec.From) != LaneOf(p.Spec.To)
                        || (SideBend(p.Shape) && LicensedBend(p))
                        || SplitMember(p) || MultiwayMember(p);
                    var wide = p.Return || ForwardAround(p);
                    var bent = BentLabel(p);
                    var band = laned || wide || bent
                        || p.Shape is Shape.FarSideUp or Shape.FarSideDown or Shape.OverLoop or Shape.UnderLoop;
                    // a bent label on a side-down edge takes the target's lane
                    var lane = bent && p.Shape == Shape.SideDown ? LaneOf(p.Spec.To) : LaneOf(p.Spec.From);
                    // The four label terms are used as Label returns them, unsorted, with the
                    // LabelInk margin.
                    list.Add(new Item(1, "L:" + p.Spec.Id.Value, l.Item1, l.Item2, l.Item3, l.Item4, lane, LabelInk, band));
                }

                // the licensed detour's middle segment
                if (p.Shape == Shape.LicensedFarSide || (_v4 && _laned && p.Shape == Shape.LicensedNearSide))
                {
                    var pts = Points(p);
                    // Only the segment from the second to the third point is boxed, and it goes in
                    // the target's lane.
                    var (a, b) = Order(pts[1].X, pts[2].X, y, false);
                    var (q, r) = Order(pts[1].Y, pts[2].Y, y, true);
                    // Each bound moves outward by HalfStroke: the lower term loses it and the
                    // higher gains it, so the box covers the stroke's width.
                    list.Add(new Item(2, "S:" + p.Spec.Id.Value + "#1", a with { Offset = Sub(a.Offset, HalfStroke) }, b with { Offset = Add(b.Offset, HalfStroke) },
                        q with { Offset = Sub(q.Offset, HalfStroke) }, r with { Offset = Add(r.Offset, HalfStroke) }, LaneOf(p.Spec.To), LabelInk, true));
                }

                // the licensed streetwalk's last segment
                if (p.Shape is Shape.LicensedManhattan or Shape.DoglegManhattan)
                {
                    var pts = Points(p);
                    // Only the last segment, between the final two points, is boxed. Its id
                    // carries its first point's index, so four points give #2.
                    var (a, b) = Order(pts[pts.Count - 2].X, pts[pts.Count - 1].X, y, false);
                    var (q, r) = Order(pts[pts.Count - 2].Y, pts[pts.Count - 1].Y, y, true);
                    list.Add(new Item(2, "S:" + p.Spec.Id.Value + "#" + Inv.S(pts.Count - 2), a with { Offset = Sub(a.Offset, HalfStroke) }, b with { Offset = Add(b.Offset, HalfStroke) },
                        q with { Offset = Sub(q.Offset, HalfStroke) }, r with { Offset = Add(r.Offset, HalfStroke) }, LaneOf(p.Spec.To), LabelInk, true));
                }

                // the far-side and looped shapes' one middle segment
                if (p.Shape is Shape.FarSideUp or Shape.FarSideDown or Shape.OverLoop or Shape.UnderLoop)
                {
                    var pts = Points(p);
                    // A loop skips one more leading point, so it boxes pts[2] to pts[3] while a
                    // far-side shape boxes pts[1] to pts[2]. The id is #1 either way.
                    int j = p.Shape is Shape.OverLoop or Shape.UnderLoop ? 2 : 1;
                    var (a, b) = Order(pts[j].X, pts[j + 1].X, y, false);
                    var (q, r) = Order(pts[j].Y, pts[j + 1].Y, y, true);
                    // Unlike the licensed shapes above, this segment goes in the source's lane.
                    list.Add(new Item(2, "S:" + p.Spec.Id.Value + "#1", a with { Offset = Sub(a.Offset, HalfStroke) }, b with { Offset = Add(b.Offset, HalfStroke) },
                        q with { Offset = Sub(q.Offset, HalfStroke) }, r with { Offset = Add(r.Offset, HalfStroke) }, LaneOf(p.Spec.From), LabelInk, true));
                }

                // the returning and forward-around routes, segment by segment
                if (p.Return || ForwardAround(p))
                {
                    var pts = Points(p);
                    // t is the index of the last segment: with n points, segments run from 0 to
                    // n-2.
                    int t = pts.Count - 2;
                    for (int i = 0; i + 1 < pts.Count; i++)
                    {
                        // BackSide and SideBack leave their last segment out.
                        if ((p.Shape == Shape.BackSide || p.Shape == Shape.SideBack) && i == t) continue;
                        int k = p.Shape == Shape.AroundBack ? 2 : 1;
                        // UnderBack and AroundBack leave out segment k, and the segments after it
                        // go in the target's lane. For example, AroundBack with 5 points boxes
                        // segments 0 and 1 in the source lane, skips 2, and boxes 3 in the target
                        // lane.
                        if ((p.Shape == Shape.UnderBack || p.Shape == Shape.AroundBack) && i == k) continue;
                        if ((p.Shape == Shape.UnderBack || p.Shape == Shape.AroundBack) && i > k)
                        {
                            var (ua, ub) = Order(pts[i].X, pts[i + 1].X, y, false);
                            var (uq, ur) = Order(pts[i].Y, pts[i + 1].Y, y, true);
                            list.Add(new Item(2, "S:" + p.Spec.Id.Value + "#" + Inv.S(i), ua with { Offset = Sub(ua.Offset, HalfStroke) }, ub with { Offset = Add(ub.Offset, HalfStroke) },
                                uq with { Offset = Sub(uq.Offset, HalfStroke) }, ur with { Offset = Add(ur.Offset, HalfStroke) }, LaneOf(p.Spec.To), LabelInk, true));
                        }
                        else
                        {
                            var (fa, fb) = Order(pts[i].X, pts[i + 1].X, y, false);
                            var (fq, fr) = Order(pts[i].Y, pts[i + 1].Y, y, true);
                            list.Add(new Item(2, "S:" + p.Spec.Id.Value + "#" + Inv.S(i), fa with { Offset = Sub(fa.Offset, HalfStroke) }, fb with { Offset = Add(fb.Offset, HalfStroke) },
                                fq with { Offset = Sub(fq.Offset, HalfStroke) }, fr with { Offset = Add(fr.Offset, HalfStroke) }, LaneOf(p.Spec.From), LabelInk, true));
                        }
                    }
                }
            }
            return list;
        }

        // order two terms by their solved position (node position plus offset) when flow, else by offset alone
        private (Term A, Term B) Order(Term a, Term c, Dictionary<NodeId, Dyadic> y, bool flow)
        {
            if (flow)
            {
                // A term without a node counts as its offset alone, as if its position were zero.
                var ya = Add(a.Node is { } na ? y[na] : Zero, a.Offset);
                var yb = Add(c.Node is { } nb ? y[nb] : Zero, c.Offset);
                // On a tie the terms keep the order they were given in.
                return ya <= yb ? (a, c) : (c, a);
            }
            // Without flow the node is ignored and only the offsets decide the order.
            return a.Offset <= c.Offset ? (a, c) : (c, a);
        }
    }
}
