using System;
using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Metering;

namespace Torsavan.Layout.Routing.Geometry;

/// <summary>
/// An exact point on the dyadic routing lattice, used by the router's own
/// geometry. Every routing coordinate is a dyadic rational, so every distance in
/// this file is computed without rounding.
/// </summary>
internal readonly record struct ExactPoint(RouterDyadic X, RouterDyadic Y)
{
    /// <summary>
    /// Both coordinates go through the same conversion, so an exact point built from a float pair
    /// keeps that pair's lattice position.
    /// </summary>
    public static ExactPoint FromPoint(Point point) => new(
        RouterDyadic.FromFloat(point.X),
        RouterDyadic.FromFloat(point.Y));

    /// <summary>
    /// Maps an along and cross coordinate pair back to X and Y. With alongAxis X, along becomes X;
    /// otherwise along becomes Y.
    /// </summary>
    public static ExactPoint FromAxes(Axis alongAxis, RouterDyadic along, RouterDyadic cross) =>
        alongAxis == Axis.X ? new ExactPoint(along, cross) : new ExactPoint(cross, along);

    public RouterDyadic Get(Axis axis) => axis == Axis.X ? X : Y;

    /// <summary>
    /// Fails when either coordinate has no exact float form. The out point is then default, so
    /// callers must check the result before using it.
    /// </summary>
    public bool TryToPoint(out Point point)
    {
        if (X.TryToFloatExact(out var x) && Y.TryToFloatExact(out var y))
        {
            point = new Point(x, y);
            return true;
        }

        point = default;
        return false;
    }

    public static ExactPoint operator +(ExactPoint a, ExactPoint b) => new(a.X + b.X, a.Y + b.Y);
    public static ExactPoint operator -(ExactPoint a, ExactPoint b) => new(a.X - b.X, a.Y - b.Y);

    /// <summary>Dot product of two vectors.</summary>
    public static RouterDyadic Dot(ExactPoint a, ExactPoint b) => a.X * b.X + a.Y * b.Y;

    /// <summary>Two-dimensional cross product of two vectors.</summary>
    public static RouterDyadic Cross(ExactPoint a, ExactPoint b) => a.X * b.Y - a.Y * b.X;
}

/// <summary>An exact axis-aligned rectangle whose fields are the two corners.</summary>
internal readonly record struct ExactRect(
    RouterDyadic MinX, RouterDyadic MinY, RouterDyadic MaxX, RouterDyadic MaxY)
{
    /// <summary>
    /// The max corner is the origin plus the size, so a negative width or height gives a rect that
    /// is not well formed.
    /// </summary>
    public static ExactRect FromBox(Box box)
    {
        var x = RouterDyadic.FromFloat(box.X);
        var y = RouterDyadic.FromFloat(box.Y);
        return new ExactRect(x, y, x + RouterDyadic.FromFloat(box.Width), y + RouterDyadic.FromFloat(box.Height));
    }

    public static ExactRect FromRect(Rect rect) => new(
        RouterDyadic.FromFloat(rect.MinX),
        RouterDyadic.FromFloat(rect.MinY),
        RouterDyadic.FromFloat(rect.MaxX),
        RouterDyadic.FromFloat(rect.MaxY));

    /// <summary>The box whose corners are two presented points.</summary>
    public static ExactRect FromPoints(ExactPoint a, ExactPoint b) => new(
        RouterDyadic.Min(a.X, b.X), RouterDyadic.Min(a.Y, b.Y),
        RouterDyadic.Max(a.X, b.X), RouterDyadic.Max(a.Y, b.Y));

    /// <summary>
    /// This is the rectangle counterpart of ExactPoint.FromAxes. The along bounds land on alongAxis
    /// and the cross bounds on the other axis.
    /// </summary>
    public static ExactRect FromAxes(
        Axis alongAxis, RouterDyadic alongLow, RouterDyadic alongHigh,
        RouterDyadic crossLow, RouterDyadic crossHigh) =>
        alongAxis == Axis.X
            ? new ExactRect(alongLow, crossLow, alongHigh, crossHigh)
            : new ExactRect(crossLow, alongLow, crossHigh, alongHigh);

    public RouterDyadic Min(Axis axis) => axis == Axis.X ? MinX : MinY;
    public RouterDyadic Max(Axis axis) => axis == Axis.X ? MaxX : MaxY;

    public RouterDyadic Width => MaxX - MinX;
    public RouterDyadic Height => MaxY - MinY;
    public RouterDyadic Extent(Axis axis) => Max(axis) - Min(axis);
    /// <summary>
    /// The midpoint is exact because halving a dyadic value stays on the lattice.
    /// </summary>
    public RouterDyadic Centre(Axis axis) => (Min(axis) + Max(axis)).Half();

    public bool IsWellFormed => MinX <= MaxX && MinY <= MaxY;

    /// <summary>True only when both the width and the height are positive.</summary>
    public bool HasInterior => MinX < MaxX && MinY < MaxY;

    /// <summary>
    /// A negative amount shrinks the rect and can leave it not well formed.
    /// </summary>
    public ExactRect Expand(RouterDyadic amount) =>
        new(MinX - amount, MinY - amount, MaxX + amount, MaxY + amount);

    public ExactRect Union(ExactRect other) => new(
        RouterDyadic.Min(MinX, other.MinX), RouterDyadic.Min(MinY, other.MinY),
        RouterDyadic.Max(MaxX, other.MaxX), RouterDyadic.Max(MaxY, other.MaxY));

    /// <summary>
    /// The bounds are closed, so touching edges still count as containment.
    /// </summary>
    public bool ContainsClosed(ExactRect other) =>
        MinX <= other.MinX && MinY <= other.MinY && other.MaxX <= MaxX && other.MaxY <= MaxY;

    public bool ContainsPoint(ExactPoint point) =>
        MinX <= point.X && point.X <= MaxX && MinY <= point.Y && point.Y <= MaxY;

    /// <summary>
    /// The bounds are closed, so rectangles that only share an edge or a corner count as
    /// intersecting.
    /// </summary>
    public bool IntersectsClosed(ExactRect other) =>
        MinX <= other.MaxX && other.MinX <= MaxX && MinY <= other.MaxY && other.MinY <= MaxY;
}

internal static class GeometryConstants
{
    /// <summary>Route endpoints sit on dyadic quarter-points.</summary>
    public const int QuarterPointPower = -2;

    /// <summary>Half of the rendered borderline's thickness.</summary>
    public static readonly RouterDyadic HalfStroke = RouterDyadic.FromDouble(0.75);

    /// <summary>Arrowhead length, measured back from the tip.</summary>
    public static readonly RouterDyadic ArrowLength = RouterDyadic.FromInt(8);

    /// <summary>Arrowhead base half-width.</summary>
    public static readonly RouterDyadic ArrowHalfBase = RouterDyadic.FromInt(3);

    /// <summary>Minimum distance from any attached route to any other node.</summary>
    public static readonly RouterDyadic RouteClearance = RouterDyadic.FromInt(8);

    /// <summary>Clearance between a route and every node header band.</summary>
    public static readonly RouterDyadic RouteHeaderClearance = RouterDyadic.FromInt(8);

    /// <summary>Clearance between a route and a label.</summary>
    public static readonly RouterDyadic LabelClearance = RouterDyadic.FromInt(4);

    /// <summary>Last segment of an attached route: one and three quarter token columns.</summary>
    public static readonly RouterDyadic FinalSegmentMinimum = RouterDyadic.FromInt(14);

    /// <summary>Final segment of a contact-verified internal arrow.</summary>
    public static readonly RouterDyadic TargetContactZone = RouterDyadic.FromInt(14);

    /// <summary>Label terminal zone is the contact-verified final-segment length.</summary>
    public static readonly RouterDyadic LabelTerminalZone = RouterDyadic.FromInt(14);

    /// <summary>Minimum length of an interior segment.</summary>
    public static readonly RouterDyadic InteriorSegmentMinimum = RouterDyadic.FromInt(2);

    /// <summary>Trim applied at interior bends.</summary>
    public static readonly RouterDyadic BendTrim = RouterDyadic.FromDouble(4.75);

    /// <summary>Parallel component spacing: two token columns.</summary>
    public static readonly RouterDyadic RowSpacing = RouterDyadic.FromInt(16);

    /// <summary>Spine lane inset from a node edge: one token column.</summary>
    public static readonly RouterDyadic LaneNodeInset = RouterDyadic.FromInt(8);

    /// <summary>Spine lane offset from an item row: one half token column.</summary>
    public static readonly RouterDyadic LaneItemInset = RouterDyadic.FromInt(4);

    /// <summary>Fold terminal half-width: three eighths of a token column.</summary>
    public static readonly RouterDyadic FoldTerminalHalfWidth = RouterDyadic.FromInt(3);

    /// <summary>Serpentine overshoot: three sixteenths of a token column.</summary>
    public static readonly RouterDyadic SerpentineExtra = RouterDyadic.FromDouble(1.5);

    /// <summary>Parallel-track spacing: nineteen sixteenths of a token column.</summary>
    public static readonly RouterDyadic ParallelTrackSpacing = RouterDyadic.FromDouble(9.5);

    /// <summary>Horizontal and self-loop internal departures.</summary>
    public static readonly RouterDyadic DepartureLong = RouterDyadic.FromInt(14);

    /// <summary>Vertical internal departures: one token column.</summary>
    public static readonly RouterDyadic DepartureShort = RouterDyadic.FromInt(8);

    /// <summary>Corridor distance: departure length plus half a stroke.</summary>
    public static RouterDyadic CorridorDistance(RouterDyadic departureLength) =>
        departureLength + HalfStroke;
}

/// <summary>
/// Metering wrappers around the scan routines in <see cref="ExactGeometry"/>.
///
/// Every scan routine charges its work before it runs.
/// </summary>
internal static class MeteredGeometry
{
    /// <summary>Whether two shapes are at least <paramref name="clearance"/> apart.</summary>
    public static bool DistanceAtLeast(
        MeterGate gate, ConvexShape a, ConvexShape b, RouterDyadic clearance)
    {
        // CompareDistance is read as a sign against the clearance. Zero, meaning exactly at the
        // clearance, passes.
        return CompareDistance(gate, a, b, clearance) >= 0;
    }

    /// <summary>
    /// Charges 16 units for the bounding-box test, then the full shape cost only if the shortcut
    /// cannot decide.
    /// </summary>
    public static int CompareDistance(
        MeterGate gate, ConvexShape a, ConvexShape b, RouterDyadic clearance)
    {
        gate.Charge(16);
        var bounds = ExactGeometry.CompareRectDistance(a.Bounds, b.Bounds, clearance);
        // Box distance never exceeds shape distance. So bounds strictly beyond the clearance prove
        // the shapes are too. When both shapes are axis rects, their bounds are the shapes
        // themselves and the box answer is exact. An at-or-below answer from boxes of other shapes
        // proves nothing, so it falls through to the exact test.
        if ((a.IsAxisRect && b.IsAxisRect) || bounds > 0)
        {
            return bounds;
        }

        // The budget is charged before the vertex-by-vertex test runs, so an exhausted gate stops
        // the work before it starts.
        gate.Charge(WorkUnits.ShapeDistance(a.VertexCount, b.VertexCount));
        return ExactGeometry.CompareDistance(a, b, clearance);
    }

    /// <summary>Exact distance test for two rectangles.</summary>
    public static bool RectDistanceAtLeast(
        MeterGate gate, ExactRect a, ExactRect b, RouterDyadic clearance)
    {
        gate.Charge(16);
        return ExactGeometry.CompareRectDistance(a, b, clearance) >= 0;
    }

    public static bool ClosedIntersect(MeterGate gate, ConvexShape a, ConvexShape b)
    {
        gate.Charge(4);
        // Disjoint bounds prove disjoint shapes, so only the 4-unit charge is spent.
        if (!a.Bounds.IntersectsClosed(b.Bounds)) return false;
        // Two axis rects equal their bounds, so overlapping bounds settle the answer.
        if (a.IsAxisRect && b.IsAxisRect) return true;

        gate.Charge(WorkUnits.ShapeDistance(a.VertexCount, b.VertexCount));
        return ExactGeometry.ClosedIntersect(a, b);
    }

    /// <summary>
    /// Only the open interior of rect counts. Ink that merely touches its boundary does not
    /// intersect.
    /// </summary>
    public static bool IntersectsOpenInterior(MeterGate gate, ConvexShape shape, ExactRect rect)
    {
        gate.Charge(4);
        if (!OpenBoundsOverlap(shape.Bounds, rect)) return false;
        // An axis-rect shape equals its bounds, so the open overlap already found is the answer.
        if (shape.IsAxisRect) return true;

        gate.Charge(WorkUnits.OpenInteriorTest(shape.VertexCount));
        return ExactGeometry.IntersectsOpenInterior(shape, rect);
    }

    public static bool IntersectsInterior(MeterGate gate, ConvexShape shape, ConvexShape region)
    {
        gate.Charge(4);
        if (!OpenBoundsOverlap(shape.Bounds, region.Bounds)) return false;
        // A region with no interior is already rejected by OpenBoundsOverlap.
        if (shape.IsAxisRect && region.IsAxisRect) return true;

        gate.Charge(WorkUnits.ShapeDistance(shape.VertexCount, region.VertexCount));
        return ExactGeometry.IntersectsInterior(shape, region);
    }

    public static bool ContainedIn(MeterGate gate, ConvexShape shape, ExactRect rect)
    {
        // There is no bounds shortcut here, so the full containment cost is always charged.
        gate.Charge(WorkUnits.ContainmentTest(shape.VertexCount));
        return ExactGeometry.ContainedIn(shape, rect);
    }

    /// <summary>
    /// The inequalities are strict, so shared edges do not overlap. A b with zero width or height
    /// has no open interior, so nothing overlaps it.
    /// </summary>
    private static bool OpenBoundsOverlap(ExactRect a, ExactRect b) =>
        b.HasInterior
        && a.MinX < b.MaxX && b.MinX < a.MaxX
        && a.MinY < b.MaxY && b.MinY < a.MaxY;
}

/// <summary>Exact constructors for the router's concrete shapes.</summary>
internal static class Shapes
{
    /// <summary>
    /// The exact rectangle of the closed ink of an axis-parallel stroke: its centreline
    /// widened by half a stroke on each side, and on each end whose cap extends it.
    ///
    /// This is the rectangle behind <see cref="SegmentInk">the shape constructor</see>.
    /// </summary>
    public static ExactRect SegmentInkRect(ExactPoint start, ExactPoint end, CapStyle startCap, CapStyle endCap)
    {
        // A zero-length or diagonal segment is rejected, so every ink rect has a single along
        // axis.
        Axis alongAxis;
        if (start.Y == end.Y && start.X != end.X) alongAxis = Axis.X;
        else if (start.X == end.X && start.Y != end.Y) alongAxis = Axis.Y;
        else throw new ArgumentException("A segment must be axis-aligned with positive length.", nameof(end));

        var alongLow = start.Get(alongAxis);
        var alongHigh = end.Get(alongAxis);
        var halfStroke = GeometryConstants.HalfStroke;

        // A Flat cap pushes its end out by half a stroke; any other cap leaves the end at the
        // centreline point. For example, (0,0) to (10,0) with both ends Flat gives
        // (-0.75,-0.75)-(10.75,0.75).
        var lowExtension = startCap == CapStyle.Flat ? halfStroke : RouterDyadic.Zero;
        var highExtension = endCap == CapStyle.Flat ? halfStroke : RouterDyadic.Zero;
        RouterDyadic axisLow, axisHigh;
        // When the segment runs downward, the extensions swap sides, so each cap still extends its
        // own endpoint.
        if (alongLow < alongHigh)
        {
            axisLow = alongLow - lowExtension;
            axisHigh = alongHigh + highExtension;
        }
        else
        {
            axisLow = alongHigh - highExtension;
            axisHigh = alongLow + lowExtension;
        }

        // The track is read from start, which is valid because the check above made both ends
        // share it.
        var track = start.Get(alongAxis.Other());
        return ExactRect.FromAxes(
            alongAxis, axisLow, axisHigh,
            track - halfStroke, track + halfStroke);
    }

    /// <summary>The ink of an axis-parallel stroke, see <see cref="SegmentInkRect"/>.</summary>
    public static ConvexShape SegmentInk(
        ExactPoint start, ExactPoint end, CapStyle startCap, CapStyle endCap) =>
        ConvexShape.FromRect(SegmentInkRect(start, end, startCap, endCap));

    /// <summary>Exact rectangle of the ink of the run along an axis.</summary>
    public static ExactRect InkAlongRect(
        Axis alongAxis, RouterDyadic track, RouterDyadic alongLow, RouterDyadic alongHigh)
    {
        // The along bounds are used as given, with no cap extension and no reordering. Callers
        // pass low then high.
        var halfStroke = GeometryConstants.HalfStroke;
        return ExactRect.FromAxes(
            alongAxis, alongLow, alongHigh, track - halfStroke, track + halfStroke);
    }

    /// <summary>
    /// The triangle of a route's arrowhead: its tip, and a base set back by the arrow
    /// length against the direction of travel.
    /// </summary>
    public static ConvexShape Arrow(ExactPoint tip, Axis travelAxis, int travelSign)
    {
        // The sign picks the travel direction. Any other value would misplace the base, so it is
        // rejected.
        if (travelSign is not (-1 or 1)) throw new ArgumentOutOfRangeException(nameof(travelSign));
        var tipAlong = tip.Get(travelAxis);
        var cross = tip.Get(travelAxis.Other());

        // The base lies behind the tip. For example, a tip at (20,5) travelling +X puts the base
        // at x=12, with corners (12,2) and (12,8).
        var baseAlong = travelSign > 0
            ? tipAlong - GeometryConstants.ArrowLength
            : tipAlong + GeometryConstants.ArrowLength;

        var halfBase = GeometryConstants.ArrowHalfBase;
        return ConvexShape.FromVertices(ImmutableArray.Create(
            tip,
            ExactPoint.FromAxes(travelAxis, baseAlong, cross - halfBase),
            ExactPoint.FromAxes(travelAxis, baseAlong, cross + halfBase)));
    }

    /// <summary>The diamond inscribed in a node's box: its closed solid.</summary>
    public static ConvexShape Diamond(ExactRect box)
    {
        // The vertices are the four edge midpoints, listed top, right, bottom, left.
        var centreX = box.Centre(Axis.X);
        var centreY = box.Centre(Axis.Y);
        return ConvexShape.FromVertices(ImmutableArray.Create(
            new ExactPoint(centreX, box.MinY),
            new ExactPoint(box.MaxX, centreY),
            new ExactPoint(centreX, box.MaxY),
            new ExactPoint(box.MinX, centreY)));
    }

    /// <summary>The closed solid of a node of the given kind within its box.</summary>
    public static ConvexShape NodeOutline(int kind, ExactRect box) => kind switch
    {
        1 or 3 => ConvexShape.FromRect(box),
        2 => Diamond(box),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), "Only node kinds 1, 2 and 3 are supported."),
    };

    /// <summary>A rectangle, for nodes, header bands and label boxes alike.</summary>
    public static ConvexShape Rectangle(ExactRect rect) => ConvexShape.FromRect(rect);

    public static ConvexShape Triangle(ExactPoint a, ExactPoint b, ExactPoint c) =>
        ConvexShape.FromVertices(ImmutableArray.Create(a, b, c));
}
