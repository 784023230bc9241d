using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

using Dy = Dyadic;

internal sealed partial class Run
{
    /// <summary>Whether the context carries a kind reading, so outline kinds are read.</summary>
    private bool OutlineKindsAdmitted => _context.KindReading is not null;

    /// <summary>
    /// Only these three kinds are outline kinds.
    /// </summary>
    private static bool IsOutlineKind(string kind)
        => kind is "4" or "5" or "17";

    /// <summary>Whether the context's kind reading admits the preset kinds.</summary>
    private bool PresetKindsAdmitted => Torsavan.Layout.Scoring.PresetKinds.Admits(_context.KindReading);
    private bool IsPresetKind(string kind) => PresetKindsAdmitted && PresetKindsTable.Describes(kind);

    /// <summary>Whether a kind has an inside port at the place: the data kind on its left and
    /// right, the wave at its bottom, and the preset kinds where their table says so.</summary>
    private static bool PortInside(string kind, PlaceName place)
        => (string.Equals(kind, "5", StringComparison.Ordinal)
                && place is PlaceName.Left or PlaceName.Right)
            || (string.Equals(kind, "4", StringComparison.Ordinal) && place == PlaceName.Bottom)
            || PresetPortInside(kind, place);

    /// <summary>The place's inside port over the source box, as the exact pair and its
    /// snapped point, or null with the reason: the data kind's slanted side, a fraction
    /// kind's share along the side, or the wave's depth at its middle. A point outside the
    /// representation domain is refused.</summary>
    internal static (Rat X, Rat Y, P Point)? InsidePort(string kind, Box box, PlaceName place, out string? why)
    {
        why = null;
        var x0 = Rat.Of(box.X1);
        var y0 = Rat.Of(box.Y1);
        var w = Rat.Of(X.Sub(box.X2, box.X1));
        var h = Rat.Of(X.Sub(box.Y2, box.Y1));
        var midxD = X.Half(X.Add(box.X1, box.X2));
        var midyD = X.Half(X.Add(box.Y1, box.Y2));
        Rat px;
        Rat py;
        P point;
        if (string.Equals(kind, "5", StringComparison.Ordinal))
        {
            // The data kind's port sits halfway across its slant: the slant times the width, times
            // one half.
            var slant = Rat.Of(PresetOutlineTable.DataSlant.Value);
            var slantForm = new Rat(1, 2);
            py = Rat.Of(midyD);
            if (place == PlaceName.Left)
            {
                px = x0 + (w * slant) * slantForm;
                // The left port is rounded up and the right port down, so each snapped point moves
                // inward and never lands outside the outline.
                point = new P(px.CeilingEighth(), midyD);
            }
            else
            {
                // The right port mirrors the left one, measured from the right edge of the box.
                px = x0 + w * (new Rat(1, 1) - slant * slantForm);
                point = new P(px.FloorEighth(), midyD);
            }
        }
        else if (PresetPortFraction(kind, place) is { } fraction)
        {
            var horizontal = place is PlaceName.Left or PlaceName.Right;
            var along = horizontal ? x0 + w * fraction : y0 + h * fraction;
            // Right and bottom ports round down and left and top ports round up, so the snap
            // always moves toward the inside of the box.
            var snapped = place is PlaceName.Right or PlaceName.Bottom ? along.FloorEighth() : along.CeilingEighth();
            px = horizontal ? along : Rat.Of(midxD);
            py = horizontal ? Rat.Of(midyD) : along;
            point = horizontal ? new P(snapped, midyD) : new P(midxD, snapped);
        }
        else
        {
            var (shoulder, depth) = Wave(new Rat(1, 2));
            // The wave port depends on the wave's midpoint sitting at half the width; when the
            // table puts it elsewhere the port is refused rather than placed off centre.
            if (shoulder != new Rat(1, 2))
            {
                why = "the table's Document wave lies at x " + shoulder + " of the width at t = 1/2, not 1/2";
                return null;
            }
            px = Rat.Of(midxD);
            py = y0 + h * depth;
            // Flooring the depth moves the wave port upward onto the 1/8 grid, into the shape.
            point = new P(midxD, py.FloorEighth());
        }
        // Both snapped coordinates must stay below 2^DomainBits in magnitude, or the port is
        // refused.
        if (!InDomain(point.X) || !InDomain(point.Y))
        {
            why = "the " + place + " port " + point + " lies outside the representation domain of magnitude below 2^" + DomainBits;
            return null;
        }
        return (px, py, point);
    }

    /// <summary>
    /// The test is |num| &lt; 2^DomainBits times den, which avoids dividing the rational.
    /// </summary>
    private static bool InDomain(Dy v) => BigInteger.Abs(Rat.Of(v).Num) < (BigInteger.One << DomainBits) * Rat.Of(v).Den;
    /// <summary>The dyadic as a single, when the single holds it exactly.</summary>
    private static bool ToBinary32(Dy d, out float f)
    {
        f = (float)((double)d.Mantissa * Math.Pow(2, d.Exponent));
        // The round trip back to the dyadic confirms that the float is exact, not merely close.
        return float.IsFinite(f) && Dy.FromBinary32(f) == d;
    }

    /// <summary>The four place points of a node's placed box as binary32 pairs, in place
    /// order: the side's default point, or an inside-port kind's port on each side it
    /// declares one; a port that cannot be given is reported and left NaN.</summary>
    private (float X, float Y)[] PlacesOf(DrawnNode n, string kind, Box box)
    {
        var pts = new (float X, float Y)[4];
        for (var i = 0; i < 4; i++)
        {
            var place = (PlaceName)i;
            // Sides with no inside port keep the default side point.
            if (!OutlineKindsAdmitted || !IsInsidePortKind(kind) || !PortInside(kind, place))
            {
                pts[i] = PlaceF32.Point(n.X, n.Y, n.Width, n.Height, place);
                continue;
            }
            _meter.Charge(1);
            var port = InsidePort(kind, box, place, out var why);
            if (port is not null && ToBinary32(port.Value.Point.X, out var px) && ToBinary32(port.Value.Point.Y, out var py))
                pts[i] = (px, py);
            else
            {
                Bad(ValidationRule.OutlinePort, "node " + n.Id + " kind " + kind + ": its " + place
                    + " outline-port/inward-eighth/1 port is not given: " + (why ?? "it is not a binary32 value"), n.Id);
                // A port that cannot be given is left NaN after it is reported, so no real
                // coordinate is handed on for it.
                pts[i] = (float.NaN, float.NaN);
            }
        }
        return pts;
    }

    /// <summary>A route's end at an inside port lies on the port's cross line, on the 1/8
    /// grid, and less than 1/8 inward of the port (outline-port/inward-eighth/1).</summary>
    private void OutlinePortDisplacement(string route, string end, NodeInfo n, PlaceName place, P at)
    {
        _meter.Charge(1);
        var port = InsidePort(n.Request.Kind, n.Box, place, out _);
        // A refused port is already reported by PlacesOf, so it is not reported again here.
        if (port is null) return;
        // along is +1 for left and top and -1 for right and bottom, so a positive displacement
        // always points into the box.
        var (point, cross, portPoint, portCross, along) = place switch
        {
            PlaceName.Left => (Rat.Of(at.X), Rat.Of(at.Y), port.Value.X, port.Value.Y, 1),
            PlaceName.Right => (Rat.Of(at.X), Rat.Of(at.Y), port.Value.X, port.Value.Y, -1),
            PlaceName.Top => (Rat.Of(at.Y), Rat.Of(at.X), port.Value.Y, port.Value.X, 1),
            _ => (Rat.Of(at.Y), Rat.Of(at.X), port.Value.Y, port.Value.X, -1),
        };
        var displacement = (point - portPoint) * new Rat(along, 1);
        var onGrid = (point * new Rat(8, 1)).Den.IsOne;
        // The end is accepted only on the port's cross coordinate, on the 1/8 grid, and in [0,
        // 1/8) inward; for example a left port at x 3 allows ends at x 3 up to but not including 3
        // 1/8.
        if (cross != portCross || !onGrid || displacement < new Rat(0, 1) || !(displacement < new Rat(1, 8)))
            Bad(ValidationRule.OutlinePort, "route " + route + " " + end + " at " + at
                + " is not the outline-port/inward-eighth/1 port of the " + place + " place of " + n.Drawn.Id
                + ": its inward displacement from the outline point (" + port.Value.X + ", " + port.Value.Y
                + ") is " + displacement + (onGrid ? "" : ", off the 1/8 grid") + (cross != portCross ? ", off the side's midline" : ""),
                route, n.Drawn.Id);
    }

    /// <summary>A place's inward inset of the point from the box's side, zero when the
    /// place has no inside port or the inset is not positive.</summary>
    private Dy PortInset(NodeInfo n, PlaceName place, P at)
    {
        if (!OutlineKindsAdmitted || !IsInsidePortKind(n.Request.Kind) || !PortInside(n.Request.Kind, place)) return Dy.Zero;
        var inset = place switch
        {
            PlaceName.Left => X.Sub(at.X, n.Box.X1),
            PlaceName.Right => X.Sub(n.Box.X2, at.X),
            PlaceName.Top => X.Sub(at.Y, n.Box.Y1),
            _ => X.Sub(n.Box.Y2, at.Y),
        };
        // An end outside or on the side gives zero, never a negative inset.
        return inset.Sign > 0 ? inset : Dy.Zero;
    }

    /// <summary>Whether the place has a real inside port of an inside-port kind.</summary>
    private bool RealOutlineContact(NodeInfo n, PlaceName place) => OutlineKindsAdmitted && IsInsidePortKind(n.Request.Kind) && PortInside(n.Request.Kind, place);
    /// <summary>Whether the piece, beyond the port allowance on either side of its port
    /// coordinate, meets the outline's interior. preset-geometry/2.</summary>
    private bool OutlineContactMeets(NodeInfo n, PlaceName place, P[] piece)
        => OutlineContactMeetsCore(n.Request.Kind, n.Box, place, piece, _meter.Charge);

    /// <summary>The body of OutlineContactMeets over a kind and box, charging through the
    /// given action; true when the place has no port. preset-geometry/2.</summary>
    internal static bool OutlineContactMeetsCore(string kind, Box box, PlaceName place, P[] piece, Action<long> charge)
    {
        charge(1);
        var port = InsidePort(kind, box, place, out _);
        // When no port can be given, the piece is treated as meeting the outline, so the check
        // fails closed.
        if (port is null) return true;
        var pts = piece.Select(p => (X: Rat.Of(p.X), Y: Rat.Of(p.Y))).ToList();
        var horizontal = place is PlaceName.Left or PlaceName.Right;
        var level = horizontal ? port.Value.X : port.Value.Y;
        var allowance = Rat.Of(PortAllowance);
        // Only the parts of the piece beyond the allowance on each side of the port level are
        // tested, so ink inside the allowance band is forgiven.
        foreach (var (cut, keepAbove) in new[] { (cut: level - allowance, keepAbove: false), (cut: level + allowance, keepAbove: true) })
        {
            var inter = Clip(pts, horizontal, cut, keepAbove);
            if (inter.Count == 0) continue;
            // closing is true for the half that lies outward of the port: below the cut for left
            // and top, above it for right and bottom.
            var closing = place is PlaceName.Left or PlaceName.Top ? !keepAbove : keepAbove;
            var meets = kind switch
            {
                "5" => DataInteriorMeets(box, inter),
                "4" => WaveInteriorMeets(box, inter, charge),
                _ => PresetInteriorMeets(kind, box, place, inter, closing, charge),
            };
            if (meets) return true;
        }
        return false;
    }

    /// <summary>A polygon clipped to the closed half-plane on one side of a coordinate.</summary>
    private static List<(Rat X, Rat Y)> Clip(List<(Rat X, Rat Y)> poly, bool xAxis, Rat cut, bool keepAbove)
    {
        bool Keep((Rat X, Rat Y) p) => keepAbove ? (xAxis ? p.X : p.Y) >= cut : (xAxis ? p.X : p.Y) <= cut;
        var output = new List<(Rat X, Rat Y)>();
        var n = poly.Count;
        for (var i = 0; i < n; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % n];
            var keepA = Keep(a);
            var keepB = Keep(b);
            if (keepA) output.Add(a);
            // The n > 1 test stops a single point from being paired with itself and dividing by
            // zero.
            if (keepA != keepB && n > 1)
            {
                var (low, high) = xAxis ? (a.X, b.X) : (a.Y, b.Y);
                // keepA differs from keepB only when the points lie on opposite sides of the cut,
                // so high minus low is never zero here.
                var t = (cut - low) / (high - low);
                output.Add((a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
            }
        }
        // Drop a point equal to the one before it or to the first.
        var distinct = new List<(Rat X, Rat Y)>();
        foreach (var p in output)
        {
            if (distinct.Count > 0 && distinct[^1].X == p.X && distinct[^1].Y == p.Y) continue;
            // This also drops a last point equal to the first, so the polygon does not close on a
            // repeated vertex.
            if (distinct.Count > 1 && distinct[0].X == p.X && distinct[0].Y == p.Y) continue;
            distinct.Add(p);
        }
        return distinct;
    }

    /// <summary>Whether the piece's interior meets the data kind's slanted quadrilateral.
    /// preset-geometry/2.</summary>
    private static bool DataInteriorMeets(Box box, List<(Rat X, Rat Y)> piece)
    {
        var slant = Rat.Of(PresetOutlineTable.DataSlant.Value);
        // Scaling by twice the slant's denominator before flooring to eighths keeps the slanted
        // corners on the grid at a common scale for both shapes.
        var scale = new Rat(2L * PresetOutlineTable.DataSlant.Value.Denominator, 1);
        P Q((Rat X, Rat Y) p) => new((p.X * scale).FloorEighth(), (p.Y * scale).FloorEighth());
        var x0 = Rat.Of(box.X1);
        var y0 = Rat.Of(box.Y1);
        var w = Rat.Of(X.Sub(box.X2, box.X1));
        var h = Rat.Of(X.Sub(box.Y2, box.Y1));
        var polygon = new[]
        {
            (X: x0, Y: y0 + h), (X: x0 + slant * w, Y: y0),
            (X: x0 + w, Y: y0), (X: x0 + (new Rat(1, 1) - slant) * w, Y: y0 + h),
        };
        return Geo.InteriorsMeet(piece.Select(Q).ToArray(), polygon.Select(Q).ToArray());
    }

    /// <summary>Whether the piece's interior reaches above the wave's upper bound in some
    /// strip of its x-range inside the box, strip by strip; true when the wave's control
    /// points do not decrease. A range that only touches the box's sides does not meet.</summary>
    private static bool WaveInteriorMeets(Box box, List<(Rat X, Rat Y)> piece, Action<long> charge)
    {
        // If the wave's control points do not decrease, the strip bound cannot be used, so the
        // piece counts as meeting.
        if (!WaveDecreasing()) return true;
        var minX = piece[0].X;
        var maxX = piece[0].X;
        foreach (var p in piece)
        {
            minX = Rat.Min(minX, p.X);
            maxX = Rat.Max(maxX, p.X);
        }
        var lo = Rat.Max(minX, Rat.Of(box.X1));
        var hi = Rat.Min(maxX, Rat.Of(box.X2));
        // A range of zero width meets only when that single x lies strictly inside the box; a
        // range that touches only a side does not.
        if (lo >= hi && !(lo == hi && Rat.Of(box.X1) < lo && lo < Rat.Of(box.X2))) return false;
        // A zero-width range still makes one pass, with x equal to y1; the break at the end of the
        // loop then ends it.
        for (var x = lo; x <= hi; x += WaveStrip)
        {
            var y1 = Rat.Min(x + WaveStrip, hi);
            charge(28);
            var sliver = Clip(Clip(piece, true, x, true), true, y1, false);
            if (sliver.Count == 0)
            {
                if (x == y1) break;
                continue;
            }
            var low = sliver[0].Y;
            foreach (var p in sliver) low = Rat.Min(low, p.Y);
            // Comparing the wave's upper bound over the strip with the piece's lowest point leans
            // toward reporting a meet.
            if (WaveUpperBound(box, x, y1) > low) return true;
            if (x == y1) break;
        }
        return false;
    }

    /// <summary>Whether the document wave's two control abscissas lie in order within the
    /// unit width: the second at least zero and at most the first, the first at most one.</summary>
    private static bool WaveDecreasing()
    {
        var a = Rat.Of(PresetOutlineTable.DocumentControl1X.Value);
        var b = Rat.Of(PresetOutlineTable.DocumentControl2X.Value);
        return a <= new Rat(1, 1) && b >= new Rat(0, 1) && b <= a;
    }
}
