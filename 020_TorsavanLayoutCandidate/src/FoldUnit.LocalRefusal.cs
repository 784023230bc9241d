/*
 * Runs a local geometric re-check on a band layout, builds the band's original view once and
 * caches it, and starts segment folds over a composition. LocalRefusal tests pairs of node boxes,
 * label boxes, stroke-widened route segments and route tracks. It charges one budget step per pair
 * tested and returns a message for the first breach found, or null. Original takes a topological
 * order of the forward edges and derives longest-path depth and distance-to-sink from it, then
 * stores the resulting BandView in _original so later calls reuse it. Compose opens a fresh
 * FoldStream and takes its first yield or else its final result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public sealed partial class FoldUnit
{
    /// <summary>The local re-check on the unit's band: nodes at least 16 apart, labels at least
    /// 4 from each other and from foreign ink, labels and ink at least D from rectangular nodes,
    /// and no two routes of different trees on one track over a shared stretch. Returns the
    /// first refusal found, or null.</summary>
    private string? LocalRefusal(List<NodeId> nodes, BandLayout layout, StageBudget b)
    {
        // Measures the gap along one axis only when the two boxes' projections overlap on the
        // other axis, with the result clamped at zero. For example, x spans [0,10] and [5,20]
        // overlap, and y spans [0,4] and [10,14] give max(6, -14, 0) = 6. Boxes overlapping on
        // both axes give 0. Boxes overlapping on neither axis, which lie diagonally apart, give
        // null, so such pairs are never refused.
        static Dyadic? AxisGap(Dyadic px0, Dyadic px1, Dyadic qx0, Dyadic qx1, Dyadic py0, Dyadic py1, Dyadic qy0, Dyadic qy1)
        {
            bool xo = px1.CompareTo(qx0) >= 0 && qx1.CompareTo(px0) >= 0;
            bool yo = py1.CompareTo(qy0) >= 0 && qy1.CompareTo(py0) >= 0;
            if (xo) return Max(new[] { Sub(qy0, py1), Sub(py0, qy1), Zero });
            if (yo) return Max(new[] { Sub(qx0, px1), Sub(px0, qx1), Zero });
            return null;
        }
        // Each entry holds the node's box as x0, x1, y0, y1, taken from its centre plus or minus
        // its half size. Tight marks every shape kind except Decision. Ordinal ordering keeps the
        // first reported refusal the same from run to run.
        var nodeBoxes = new List<(string Name, bool Tight, Dyadic, Dyadic, Dyadic, Dyadic)>();
        foreach (var id in nodes.OrderBy(n => n, NodeId.Ordinal))
        {
            var (hw, hh) = HalfOf(id);
            var (cx, cy) = layout.Centres[id];
            nodeBoxes.Add((id.Value, _req.Node(id).Kind != ShapeKind.Decision, Sub(cx, hw), Add(cx, hw), Sub(cy, hh), Add(cy, hh)));
        }
        var gap = NodeGap;
        for (int i = 0; i < nodeBoxes.Count; i++)
            for (int j = i + 1; j < nodeBoxes.Count; j++)
            {
                b.Step();
                var nd = nodeBoxes[i];
                var apart = AxisGap(nd.Item3, nd.Item4, nodeBoxes[j].Item3, nodeBoxes[j].Item4, nd.Item5, nd.Item6, nodeBoxes[j].Item5, nodeBoxes[j].Item6);
                // The message states 16, so it must be kept in step with the value of NodeGap.
                if (apart is { } r && r.CompareTo(gap) < 0)
                    return "nodes " + nd.Name + " and " + nodeBoxes[j].Name + " are " + r.ToFractionString() + " apart, below 16";
            }
        // Each route contributes one entry per pair of consecutive points, so a route with fewer
        // than two points adds nothing. Each box is widened by HalfStroke on every side. Target
        // holds the track coordinate and the low and high ends of the run along it.
        var inks = new List<(EdgeId Edge, int Segment, Dyadic, Dyadic, Dyadic, Dyadic, bool Horizontal, (Dyadic, Dyadic, Dyadic) Target)>();
        foreach (var (e, pts) in layout.Routes.OrderBy(kv => kv.Key, EdgeId.Ordinal))
            for (int s = 0; s + 1 < pts.Count; s++)
            {
                var a = pts[s];
                var c = pts[s + 1];
                // A segment is horizontal when both ends share y. A zero-length segment therefore
                // counts as horizontal.
                bool horizontal = a.Item2 == c.Item2;
                inks.Add((e, s,
                    Sub(Min(new[] { a.Item1, c.Item1 }), HalfStroke), Add(Max(new[] { a.Item1, c.Item1 }), HalfStroke),
                    Sub(Min(new[] { a.Item2, c.Item2 }), HalfStroke), Add(Max(new[] { a.Item2, c.Item2 }), HalfStroke), horizontal,
                    (horizontal ? a.Item2 : a.Item1, horizontal ? Min(new[] { a.Item1, c.Item1 }) : Min(new[] { a.Item2, c.Item2 }), horizontal ? Max(new[] { a.Item1, c.Item1 }) : Max(new[] { a.Item2, c.Item2 }))));
            }
        var labelGap = Dyadic.FromInteger(4);
        var labels = layout.Labels.OrderBy(kv => kv.Key, EdgeId.Ordinal).ToList();
        for (int i = 0; i < labels.Count; i++)
        {
            // onSegment is the index of the segment the label sits on, and it is used below to
            // excuse that one piece of its own edge's ink.
            var (a0, a1, a2, a3, onSegment, _) = layout.Labels[labels[i].Key];
            for (int j = i + 1; j < labels.Count; j++)
            {
                b.Step();
                var (c0, c1, c2, c3, _, _) = layout.Labels[labels[j].Key];
                var apart = AxisGap(a0, a1, c0, c1, a2, a3, c2, c3);
                if (apart is { } r && r.CompareTo(labelGap) < 0)
                    return "labels " + labels[i].Key.Value + " and " + labels[j].Key.Value + " are " + r.ToFractionString() + " apart, below 4";
            }
            foreach (var (edge, segment, ix0, ix1, iy0, iy1, _, _) in inks)
            {
                b.Step();
                // Only the labelled segment of the label's own edge is skipped. Other segments of
                // the same edge are still checked against the label.
                if (edge.Equals(labels[i].Key) && segment == onSegment) continue;
                var labelInk = AxisGap(a0, a1, ix0, ix1, a2, a3, iy0, iy1);
                if (labelInk is { } v && v.CompareTo(labelGap) < 0)
                    return "label " + labels[i].Key.Value + " and the ink of " + edge.Value + "#" + Inv.S(segment) + " are " + v.ToFractionString() + " apart, below 4";
            }
            foreach (var nd in nodeBoxes)
            {
                b.Step();
                // Decision nodes are exempt from the label-to-node distance test.
                if (!nd.Tight) continue;
                var labelNode = AxisGap(a0, a1, nd.Item3, nd.Item4, a2, a3, nd.Item5, nd.Item6);
                if (labelNode is { } v && v.CompareTo(_spacing) < 0)
                    return "label " + labels[i].Key.Value + " and node " + nd.Name + " are " + v.ToFractionString() + " apart, below D";
            }
        }
        // Each ink segment keeps D, less half the stroke, from every rectangular node, bar the
        // node its first segment leaves or its last segment lands on.
        foreach (var ink in inks)
        {
            var spec = _req.Edge(ink.Edge);
            // Gives the index of the route's final segment. On a two-point route it is 0, so the
            // single segment is excused at both ends.
            int last = layout.Routes[ink.Edge].Count - 2;
            foreach (var nd in nodeBoxes)
            {
                b.Step();
                if (!nd.Tight) continue;
                if (ink.Segment == 0 && string.Equals(nd.Name, spec.From.Value, System.StringComparison.Ordinal)) continue;
                if (ink.Segment == last && string.Equals(nd.Name, spec.To.Value, System.StringComparison.Ordinal)) continue;
                var pointToNode = AxisGap(ink.Item3, ink.Item4, nd.Item3, nd.Item4, ink.Item5, ink.Item6, nd.Item5, nd.Item6);
                // The ink box is already widened by HalfStroke, so the bound is _spacing minus
                // HalfStroke.
                if (pointToNode is { } v && v.CompareTo(Sub(_spacing, HalfStroke)) < 0)
                    return "the ink of " + ink.Edge.Value + "#" + Inv.S(ink.Segment) + " and node " + nd.Name + " are closer than D";
            }
        }
        // Routes of different trees never share a stretch of one track.
        var treeOf = new Dictionary<EdgeId, int>();
        // An edge listed in several trees keeps the last tree's index. An edge in no tree has no
        // entry, so the test at the skip below fails for it and its segments are still checked.
        for (int t = 0; t < layout.Trees.Count; t++)
            foreach (var e in layout.Trees[t].Item4)
                treeOf[e] = t;
        for (int i = 0; i < inks.Count; i++)
            for (int j = i + 1; j < inks.Count; j++)
            {
                b.Step();
                var (edge, _, a0, a1, a2, a3, ah, at) = inks[i];
                var (oEdge, _, b0, b1, b2, b3, bh, bt) = inks[j];
                // Only segments of different edges that have the same orientation and lie on the
                // same track coordinate can collide.
                if (edge.Equals(oEdge) || ah != bh || at.Item1 != bt.Item1) continue;
                if (treeOf.TryGetValue(edge, out int ta) && treeOf.TryGetValue(oEdge, out int tb) && ta == tb) continue;
                // The two runs share [lo, hi] when lo <= hi, which includes touching at a single
                // point. For example, [0,10] and [10,20] give lo = hi = 10 and are refused.
                var lo = Max(new[] { at.Item2, bt.Item2 });
                var hi = Min(new[] { at.Item3, bt.Item3 });
                if (lo.CompareTo(hi) <= 0)
                    return "routes " + edge.Value + "#" + Inv.S(inks[i].Segment) + " and " + oEdge.Value + "#" + Inv.S(inks[j].Segment) + " lie on one track over a shared stretch";
            }
        return null;
    }

    /// <summary>The original band, computed once and cached.</summary>
    private BandView Original(StageBudget b)
    {
        // Later calls return the cached view without spending any budget.
        if (_original is not null) return _original;
        var depth = _req.Nodes.ToDictionary(n => n.Id, _ => 0);
        var forwardOut = _req.Nodes.ToDictionary(n => n.Id, _ => 0);
        var toSink = _req.Nodes.ToDictionary(n => n.Id, _ => 0);
        var forwardIn = _req.Nodes.ToDictionary(n => n.Id, _ => 0);
        var entries = _req.Nodes.ToDictionary(n => n.Id, _ => 0);
        var exits = _req.Nodes.ToDictionary(n => n.Id, _ => 0);
        var indeg = _req.Nodes.ToDictionary(n => n.Id, _ => 0);

        // Entries and exits count every edge, while the forward counts below count only _forward.
        foreach (var e in _req.Edges)
        {
            b.Step();
            entries[e.To]++;
            exits[e.From]++;
        }
        foreach (var e in _forward)
        {
            b.Step();
            forwardIn[e.To]++;
            indeg[e.To]++;
            forwardOut[e.From]++;
        }

        var order = new List<NodeId>();
        // Kahn's order starts from nodes with no forward in-edges. A node left on a forward cycle
        // never reaches zero in-degree, so it is not added to order and keeps depth and toSink at
        // 0.
        var queue = new Queue<NodeId>(_req.Nodes.Where(n => indeg[n.Id] == 0).Select(n => n.Id));
        while (queue.Count > 0)
        {
            b.Step();
            var v = queue.Dequeue();
            order.Add(v);
            foreach (var e in _forward.Where(e => e.From.Equals(v)))
            {
                indeg[e.To]--;
                if (indeg[e.To] == 0) queue.Enqueue(e.To);
            }
        }
        // Topological order finishes every predecessor's depth before its successors use it. For
        // example, with a→b, b→c and a→c, depth[c] = max(0+1, 1+1) = 2.
        foreach (var v in order)
            foreach (var e in _forward.Where(e => e.To.Equals(v)))
            {
                b.Step();
                depth[v] = Math.Max(depth[v], depth[e.From] + 1);
            }
        // The reverse order finishes successors first, so toSink holds the longest forward path
        // down to a node with no forward out-edge.
        for (int i = order.Count - 1; i >= 0; i--)
            foreach (var e in _forward.Where(e => e.From.Equals(order[i])))
            {
                b.Step();
                toSink[order[i]] = Math.Max(toSink[order[i]], toSink[e.To] + 1);
            }
        var x02 = _prepass.X02;
        // Takes the first boundary edge of each pendant attachment in the first decomposition. The
        // set is empty when the prepass found no decomposition.
        var emanating = x02.Decomposed
            ? x02.Decompositions[0].Attachments.Where(a => a.Kind == "pendant").Select(a => a.Boundary[0]).ToHashSet()
            : new HashSet<EdgeId>();
        // The callback charges the licence computation to the same budget.
        var licences = BendLicences.Compute(_req, _ctx, _adapted.Sizes.Inner, () => b.Step());
        _original = new BandView(_req, depth, toSink, entries, exits, forwardIn, forwardOut, _req.Analysis.IsSeriesParallel, emanating, licences);
        return _original;
    }

    // ------------------------------------------------------------------
    // Segment fold
    // ------------------------------------------------------------------

    /// <summary>Runs the composition through a fresh stream: the first component the stream
    /// yields, or else its final result.</summary>
    public FoldComposed Compose(FoldComposition c, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(b);
        var s = Stream(c);
        // A null from the first Next falls back to the stream's Final result.
        return s.Next(b) ?? s.Final;
    }

    /// <summary>A stream over the composition, folding it component by component.</summary>
    public FoldStream Stream(FoldComposition c)
    {
        ArgumentNullException.ThrowIfNull(c);
        return new FoldStream(this, c);
    }
}
