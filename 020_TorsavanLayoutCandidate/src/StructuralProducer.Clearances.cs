/*
 * Checks solved node positions against clearance rules. In single-demand mode it returns the first
 * breach as an order constraint to add, and in counting mode it tallies every breach. The checks
 * run in a fixed order: path segments against nodes, then the loose-part scan, then node pairs in
 * one lane, so the earliest stage with a breach supplies the demand. The x and y maps hold node
 * centres, and half extents come from HW and HH. Scan uses single-demand mode and Recompute uses
 * counting mode.
 */
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Each clearance it needs is an order relation between two nodes' extents,
/// handed to the caller as a <see cref="ClearanceDemand"/>.
/// </summary>
public static partial class StructuralProducer
{
    private sealed partial class Run
    {

        /// <returns>The clearance the walls demand of the solved skeleton, counts, and the first violation's account.</returns>
        private (ClearanceDemand Next, string Why, int N, int Total, string FirstAccount) Clearances(
            Dictionary<NodeId, Dyadic> x, Dictionary<NodeId, Dyadic> y, bool all)
        {
            // n counts breaches and total counts checks, but only in counting mode; why keeps the
            // first breach's account.
            int n = 0, total = 0;
            string why = "";
            // Sorting ids ordinally keeps the first breach found independent of collection order.
            var ns = _req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal).Select(n => n.Id).ToList();
            foreach (var p in AllSorted())
            {
                var pts = Points(p);
                for (int s = 0; s + 1 < pts.Count; s++)
                {
                    _b.Step();
                    var a = pts[s]; var b = pts[s + 1];
                    var xa = Value(a.X, x); var xb = Value(b.X, x);
                    var ya = Value(a.Y, y); var yb = Value(b.Y, y);
                    var vert = ya == yb;
                    // Along its run each segment is padded by HalfStroke; across it, the last
                    // segment uses ArrowHalfBase so the arrowhead counts as ink.
                    var hb = s + 2 == pts.Count ? ArrowHalfBase : HalfStroke;
                    var bx0 = Sub(Min(xa, xb), vert ? HalfStroke : hb);
                    var bx1 = Add(Max(xa, xb), vert ? HalfStroke : hb);
                    var by0 = Sub(Min(ya, yb), vert ? hb : HalfStroke);
                    var by1 = Add(Max(ya, yb), vert ? hb : HalfStroke);
                    foreach (var m in ns)
                    {
                        // The first segment may touch its source node and the last may touch its
                        // target, so those pairs are not checked.
                        if ((s == 0 && m.Equals(p.Spec.From)) || (s + 2 == pts.Count && m.Equals(p.Spec.To))) continue;
                        if (all) { _b.Step(); total++; }
                        // On each axis the gap is the larger one-sided gap, which is negative when
                        // the boxes overlap on that axis. Reaching _d on either axis is enough for
                        // clearance.
                        var dx = Max(Sub(Sub(x[m], HW(m)), bx1), Sub(bx0, Add(x[m], HW(m))));
                        var dy = Max(Sub(Sub(y[m], HH(m)), by1), Sub(by0, Add(y[m], HH(m))));
                        if (dx >= _d || dy >= _d) continue;
                        var account = $"ink of {p.Spec.Id.Value}#{Inv.S(s)} beside {m.Value}";
                        if (all) { if (n++ == 0) why = account; continue; }
                        var (vn, dn, kf, kc) = vert
                            ? (a.Y, HH(m), y[m], ya) : (a.X, HW(m), x[m], xa);
                        // Example: with HH(m) 10, _d 4, hb 3 and track offset 2, a track at or
                        // before the node's centre gives 10+4+3+2 = 19.
                        var rawNext = Add(Add(Add(dn, _d), hb), kc <= kf ? vn.Offset : -vn.Offset);
                        var constant = CeilInt(rawNext);
                        // A track fixed to m itself cannot be ordered against m, so the failure
                        // text goes out in Why instead of a demand.
                        if (vn.Node is { } nextNode && nextNode.Equals(m))
                            return (null!, $"{account}: the segment's track is fixed to the node itself", 0, 0, "");
                        // The side with the lower coordinate comes first, so the track precedes m
                        // when the segment lies at or before m's centre.
                        var next = kc <= kf
                            ? new ClearanceDemand(vert ? Axis.Y : Axis.X, vn.Node?.Value, m.Value, constant, account)
                            : new ClearanceDemand(vert ? Axis.Y : Axis.X, m.Value, vn.Node?.Value, constant, account);
                        return (next, null!, 0, 0, "");
                    }
                }
            }
            // A demand or fixed detail from the loose part ends the scan. Otherwise its counts are
            // added, and its summary becomes the first account when no segment breached.
            if (_a.Sizes.LooseTwo is { } loosePart)
            {
                var w = LooseTwoProducer.Scan(loosePart, ns, _half, _items, x, y, _d, all, _b);
                if (w.Demand is not null || w.FixedDetail is not null) return w;
                if (n == 0 && w.Witnesses > 0) why = w.Summary;
                n += w.Witnesses; total += w.Total;
            }
            foreach (var a in ns)
                foreach (var b in ns)
                {
                    // Each unordered pair is checked once.
                    if (NodeId.Ordinal.Compare(a, b) >= 0) continue;
                    if (LaneOf(a) != LaneOf(b)) continue;
                    _b.Step();
                    if (all) total++;
                    var dx = Max(Sub(Sub(x[b], HW(b)), Add(x[a], HW(a))), Sub(Sub(x[a], HW(a)), Add(x[b], HW(b))));
                    var dy = Max(Sub(Sub(y[b], HH(b)), Add(y[a], HH(a))), Sub(Sub(y[a], HH(a)), Add(y[b], HH(b))));
                    if (dx >= NodePair || dy >= NodePair) continue;
                    // Example: HH values 5 and 7 with NodePair 6 demand a centre distance of 18,
                    // with the higher node placed first.
                    var (top, next) = y[a] <= y[b] ? (a, b) : (b, a);
                    var account = $"nodes {top.Value} and {next.Value} in one lane";
                    if (all) { if (n++ == 0) why = account; continue; }
                    var demand = new ClearanceDemand(Axis.Y, top.Value, next.Value,
                        Add(Add(HH(top), NodePair), HH(next)), account);
                    return (demand, null!, 0, 0, "");
                }
            // The first account is returned in the last element, and Why stays null here.
            return (null!, null!, n, total, why);
        }

        private (ClearanceDemand Next, string Why) Scan(Dictionary<NodeId, Dyadic> x, Dictionary<NodeId, Dyadic> y)
        {
            var r = Clearances(x, y, false);
            return (r.Next, r.Why);
        }

        private (int Count, int Total, string FirstAccount) Recompute(Dictionary<NodeId, Dyadic> x, Dictionary<NodeId, Dyadic> y)
        {
            var r = Clearances(x, y, true);
            return (r.N, r.Total, r.FirstAccount);
        }
    }
}
