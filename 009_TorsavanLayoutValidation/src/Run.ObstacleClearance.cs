/*
 * Checks a bound run against every foreground keep-out, reporting each node, lane, lane header
 * band, label and usable route that meets a keep-out's grown box. Each report names both the item
 * and the obstacle. UsableAreaText writes the note that goes with that check, and writes nothing
 * for an unbound run.
 */
using System.Globalization;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>Every node, lane, lane header band, label and route of a bound run stays clear
    /// of every foreground keep-out's grown box (slide-obstacles/1).</summary>
    private void ObstacleClearance()
    {
        // An unbound run is not checked at all.
        if (!Bound) return;
        foreach (var keepout in Keepouts(_request, null, _meter))
        {
            // The grown box is turned into a polygon once per keep-out for the route tests. Boxes
            // are compared with the grown box directly.
            var grown = keepout.Grown.Poly();
            foreach (var (id, node) in _nodes)
            {
                _meter.Charge(1);
                if (InteriorsMeet(node.Box, keepout.Grown))
                    Bad(ValidationRule.ObstacleClearance, "node " + id + " " + node.Box + " meets the keep-out of obstacle " + keepout.Id
                        + " " + keepout.Grown + " (its bounds grown by " + X.S(keepout.Clearance) + ")", id, keepout.Id);
            }
            foreach (var (id, lane) in _lanes)
            {
                _meter.Charge(1);
                if (InteriorsMeet(LaneBox(lane), keepout.Grown))
                    Bad(ValidationRule.ObstacleClearance, "lane " + id + " " + LaneBox(lane) + " meets the keep-out of obstacle " + keepout.Id
                        + " " + keepout.Grown, id, keepout.Id);
                if (lane.HeaderBand is { } band)
                {
                    // The header band tuple is read as x, y, width and height.
                    var header = Box.FromXywh(X.F(band.Item1), X.F(band.Item2), X.F(band.Item3), X.F(band.Item4));
                    if (InteriorsMeet(header, keepout.Grown))
                        Bad(ValidationRule.ObstacleClearance, "the header band of lane " + id + " " + header + " meets the keep-out of obstacle "
                            + keepout.Id + " " + keepout.Grown, id, keepout.Id);
                }
            }
            foreach (var (id, label) in _labels)
            {
                _meter.Charge(1);
                if (InteriorsMeet(LabelBox(label), keepout.Grown))
                    Bad(ValidationRule.ObstacleClearance, "label " + id + " " + LabelBox(label) + " meets the keep-out of obstacle " + keepout.Id
                        + " " + keepout.Grown, id, keepout.Id);
            }
            foreach (var (id, route) in Usable())
            {
                // Each route is charged by its point count; the piece loop below also polls.
                _meter.Charge(route.Points.Length);
                var met = false;
                foreach (var (_, piece) in SegmentInk(route.Points))
                {
                    _meter.Poll();
                    if (Geo.InteriorsMeet(piece, grown))
                    {
                        // Scanning stops at the first ink piece that meets the keep-out. Because
                        // of the short-circuit below, the arrowhead is tested only if no piece
                        // met, so each route gets at most one report per keep-out.
                        met = true;
                        break;
                    }
                }
                if (met || Geo.InteriorsMeet(Arrow(route.Points), grown))
                    Bad(ValidationRule.ObstacleClearance, "route " + id + " ink or arrowhead meets the keep-out of obstacle " + keepout.Id
                        + " " + keepout.Grown, id, keepout.Id);
            }
        }
    }

    /// <summary>The usable-area note of a bound run: the pool of the bound rectangle, every
    /// ink item clear of every foreground keep-out; empty when the run is not bound.</summary>
    internal string UsableAreaText()
    {
        // An unbound run contributes an empty note.
        if (!Bound) return "";
        var pool = PoolOf(_context.Pool);
        // The pool named here is the one of the context's bound rectangle, whose index is printed
        // alongside it.
        return "; slide-obstacles/1 and usable-rectangle/2: pool " + pool + " of the bound rectangle "
            + _context.Pool.Index.ToString(CultureInfo.InvariantCulture)
            + ", every ink item clear of every foreground keep-out";
    }
}
