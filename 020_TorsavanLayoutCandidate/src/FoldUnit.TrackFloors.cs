/*
 * Lines up row spacing across a chain of bands and measures drawn extents. TrackFloors sorts each
 * band's distinct node Ys into rows and chains consecutive bands into track groups while the
 * crossing edges agree on one offset. It maps a band's row j to the global column bases[band] +
 * signs[band]*j and returns the row gaps that fall short of their group's largest gap, or null
 * when none do. Envelope bounds nodes, labels and stroked route segments.
 */
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public sealed partial class FoldUnit
{
    Dictionary<int, Dictionary<int, Dyadic>>? TrackFloors(
        List<Placed> bands, List<List<EdgeSpec>> turns, List<FoldTurn> shapes,
        int[] signs, StageBudget b, List<string> notes)
    {
        int count = bands.Count;
        var rowY = new List<List<Dyadic>>();
        var col = new Dictionary<NodeId, int>();
        foreach (var band in bands)
        {
            // Rows are the band's distinct centre Ys in ascending order, so nodes that share a Y
            // share a row index in col.
            var rows = band.Nodes
                .Select(n => band.Layout.Centres[n].Y)
                .Distinct()
                .OrderBy(y => y, Comparer<Dyadic>.Create(
                    (p, q) => p.CompareTo(q)))
                .ToList();
            rowY.Add(rows);
            foreach (var n in band.Nodes)
            { b.Step(); col[n] = rows.IndexOf(band.Layout.Centres[n].Y); }
        }
        // Boundaries whose couplings disagree cannot share a chain. A group
        // runs while one coupling offset continues.
        var group = new int[count];
        var bases = new int[count];
        for (int l = 0; l + 1 < count; l++)
        {
            b.Step();
            var cs = turns[l];
            // A boundary can continue the current group only if it has at least one edge and every
            // edge's shape is straight-join or end-around; an edge with no shape entry fails.
            bool same = cs.Count > 0 && cs.All(e => shapes.FirstOrDefault(
                s => s.Edge.Equals(e.Id))?.Shape
                    is "straight-join" or "end-around");
            int? offset = null;
            foreach (var e in cs)
            {
                if (!same) break;
                // Solves bases[l] + signs[l]*col[From] = bases[l+1] + signs[l+1]*col[To] for
                // bases[l+1], so both ends of the edge land on one global column.
                int turnOffset = bases[l] + signs[l] * col[e.From]
                    - signs[l + 1] * col[e.To];
                if (offset is { } o && o != turnOffset) { same = false; break; }
                offset = turnOffset;
            }
            group[l + 1] = same ? group[l] : group[l] + 1;
            // When same holds, the loop ran at least once, so offset has a value. A new group
            // restarts at base 0.
            bases[l + 1] = same ? offset!.Value : 0;
            if (!same) notes.Add("boundary " + Inv.S(l + 1) +
                " starts its own track group (" +
                string.Join(", ", cs.Select(e => e.Id.Value + " " +
                    (shapes.FirstOrDefault(s => s.Edge.Equals(e.Id))?.Shape
                        ?? "none"))) + ")");
        }
        // Each global column of a group needs the largest row gap any of
        // its bands gives it.
        var need = new Dictionary<(int Group, int Col), Dyadic>();
        for (int band = 0; band < count; band++)
            for (int j = 0; j + 1 < rowY[band].Count; j++)
            {
                b.Step();
                // A gap is keyed by the smaller global column of its two rows. With sign -1 and
                // base 2, the gap between rows 0 and 1 (columns 2 and 1) is column 1.
                int c = Math.Min(bases[band] + signs[band] * j,
                    bases[band] + signs[band] * (j + 1));
                var gap = Sub(rowY[band][j + 1], rowY[band][j]);
                if (!need.TryGetValue((group[band], c), out var cur) ||
                    gap > cur) need[(group[band], c)] = gap;
            }
        Dictionary<int, Dictionary<int, Dyadic>>? floors = null;
        // Every key read here was filled by the first pass. Example: band 0 has gaps 4 and 6 at
        // columns 0 and 1, and band 1 in the same group has gaps 8 and 3 at columns 1 and 0. The
        // needs are then 4 and 8, so band 0 row 1 floors to 8 and band 1 row 1 floors to 4.
        for (int band = 0; band < count; band++)
            for (int j = 0; j + 1 < rowY[band].Count; j++)
            {
                b.Step();
                int c = Math.Min(bases[band] + signs[band] * j,
                    bases[band] + signs[band] * (j + 1));
                var groupNeed = need[(group[band], c)];
                if (Sub(rowY[band][j + 1], rowY[band][j]) >= groupNeed) continue;
                // floors stays null unless some gap is short, which tells the caller that no row
                // needs widening.
                floors ??= new Dictionary<int, Dictionary<int, Dyadic>>();
                if (!floors.TryGetValue(band, out var bandFloors))
                    floors[band] = bandFloors = new Dictionary<int, Dyadic>();
                bandFloors[j] = groupNeed;
            }
        if (floors is null) notes.Add("tracks " +
            string.Join("; ", Enumerable.Range(0, count).Select(i =>
                "band " + Inv.S(i) + " group " + Inv.S(group[i]) + " base " +
                Inv.S(bases[i]) + " rows " + Inv.S(rowY[i].Count))));
        else notes.Add("rows widened: " +
            string.Join("; ", floors.OrderBy(kv => kv.Key, IntOrder)
                .Select(kv => "band " + Inv.S(kv.Key) + " " +
                    string.Join(",", kv.Value.OrderBy(x => x.Key, IntOrder)
                        .Select(x => "row " + Inv.S(x.Key) + " to " +
                            x.Value.ToFractionString())))));
        return floors;
    }

    (Dyadic W, Dyadic H) HalfOf(NodeId n)
    {
        var s = _req.Map.ToPlan(_adapted.Sizes.Nodes[n]);
        // Node size is mapped to plan units and halved, giving the reach from centre to edge.
        // LabelOf below keeps the size whole.
        return (Half(s.Width), Half(s.Height));
    }
    (Dyadic W, Dyadic H) LabelOf(EdgeId e)
    {
        var s = _req.Map.ToPlan(_adapted.Sizes.Labels[e]);
        return (s.Width, s.Height);
    }

    (Dyadic MinX, Dyadic MaxX, Dyadic MinY, Dyadic MaxY)
        LocalBox(List<NodeId> nodes, BandLayout layout, StageBudget b) =>
        Envelope(nodes.ToDictionary(n => n, n => layout.Centres[n]),
            layout.Routes,
            layout.Labels,
            b);

    (Dyadic MinX, Dyadic MaxX, Dyadic MinY, Dyadic MaxY) Envelope(
        Dictionary<NodeId, (Dyadic X, Dyadic Y)> centres,
        Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>> routes,
        Dictionary<EdgeId, (Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic)> labels,
        StageBudget b)
    {
        // Take keeps the lower minimum and the higher maximum. With no node, label or route
        // segment, the final .Value calls throw.
        Dyadic? x0 = null, x1 = null, y0 = null, y1 = null;
        void Take(Dyadic lowX, Dyadic highX, Dyadic lowY, Dyadic highY)
        { x0 = x0 is { } a && a <= lowX ? a : lowX; x1 = x1 is { } c && c >= highX ? c : highX;
          y0 = y0 is { } d && d <= lowY ? d : lowY; y1 = y1 is { } e && e >= highY ? e : highY; }
        foreach (var (n, (x, y)) in centres)
        { b.Step(); var (w, h) = HalfOf(n); Take(Sub(x, w), Add(x, w), Sub(y, h), Add(y, h)); }
        // Only the first four label values, its low and high bounds, are used.
        foreach (var (_, (lowX, highX, lowY, highY, _, _)) in labels)
        { b.Step(); Take(lowX, highX, lowY, highY); }
        foreach (var (_, route) in routes)
            for (int i = 0; i + 1 < route.Count; i++)
            {
                b.Step();
                var (ax, ay) = route[i]; var (bx, by) = route[i + 1];
                bool horizontal = ay == by;
                // The last segment of a route is padded across its direction by ArrowHalf instead
                // of HalfStroke.
                var arrow = i + 2 == route.Count ? ArrowHalf : HalfStroke;
                var x = Min(ax, bx); var xm = Max(ax, bx);
                var y = Min(ay, by); var ym = Max(ay, by);
                // Equal Ys, including a zero-length segment, count as horizontal. Such a segment
                // gets HalfStroke along x and the cross padding in y; any other segment is padded
                // the other way round.
                if (horizontal)
                    Take(Sub(x, HalfStroke), Add(xm, HalfStroke), Sub(y, arrow), Add(ym, arrow));
                else
                    Take(Sub(x, arrow), Add(xm, arrow), Sub(y, HalfStroke), Add(ym, HalfStroke));
            }
        return (x0!.Value, x1!.Value, y0!.Value, y1!.Value);
    }
}
