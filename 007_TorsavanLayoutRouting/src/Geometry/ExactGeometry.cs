using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;

namespace Torsavan.Layout.Routing.Geometry;

/// <summary>
/// An axis-aligned direction: along the X line (horizontal travel) or the Y line (vertical
/// travel). The extension methods below carry the routing sign and axis conventions.
/// </summary>
internal static class AxisExtensions
{
    /// <summary>The axis perpendicular to this one.</summary>
    public static Axis Other(this Axis axis) => axis is Axis.X ? Axis.Y : Axis.X;

    /// <summary>The travel axis a port or label normal on <paramref name="side"/> runs along:
    /// Left/Right are X-normal ports (horizontal travel), Top/Bottom are Y-normal.</summary>
    public static Axis NormalAxis(this Side side) => side is Side.Left or Side.Right ? Axis.X : Axis.Y;

    /// <summary>The outward sign of <paramref name="side"/> on its own axis: the +1/-1
    /// direction a port pokes out along its normal.</summary>
    public static int OutwardSign(this Side side) => side is Side.Right or Side.Bottom ? 1 : -1;

    /// <summary>True when <paramref name="side"/> is one of the four defined sides.</summary>
    public static bool IsDefinedSide(this Side side) => (uint)side <= (uint)Side.Bottom;

    /// <summary>The port side whose outward normal is <paramref name="axis"/> +/-1.</summary>
    public static Side SideFacing(this Axis axis, int sign) => axis is Axis.X
        ? (sign > 0 ? Side.Right : Side.Left)
        : (sign > 0 ? Side.Bottom : Side.Top);

    /// <summary>Index into per-side fixed tables.</summary>
    public static int Index(this Side side) => (int)side;
}

/// <summary>A convex polygon with exact bounds: the routing model's node, port, gap and label box.</summary>
internal sealed class ConvexShape
{
    private ConvexShape(ImmutableArray<ExactPoint> vertices, ExactRect bounds, bool isAxisRect)
    {
        Vertices = vertices;
        Bounds = bounds;
        IsAxisRect = isAxisRect;
    }

    public ImmutableArray<ExactPoint> Vertices { get; }

    public ExactRect Bounds { get; }

    public bool IsAxisRect { get; }

    public int VertexCount => Vertices.Length;

    public static ConvexShape FromRect(ExactRect rect)
    {
        // An inverted rect is rejected here because the vertex order below assumes Min <= Max.
        if (!rect.IsWellFormed)
        {
            throw new ArgumentException("Rectangle bounds are inverted.", nameof(rect));
        }
        return new ConvexShape(
            ImmutableArray.Create<ExactPoint>(
                new(rect.MinX, rect.MinY),
                new(rect.MaxX, rect.MinY),
                new(rect.MaxX, rect.MaxY),
                new(rect.MinX, rect.MaxY)),
            rect,
            true);
    }

    /// <summary>
    /// Accepts vertices in either orientation, reversing them when their signed area is
    /// negative. A non-convex or degenerate shape is still accepted as a closed polygon: its
    /// bounds are exact regardless.
    /// </summary>
    public static ConvexShape FromVertices(ImmutableArray<ExactPoint> vertices)
    {
        if (vertices.IsDefaultOrEmpty)
        {
            throw new ArgumentException("A shape needs at least one vertex.", nameof(vertices));
        }
        var minX = vertices[0].X;
        var minY = vertices[0].Y;
        var maxX = minX;
        var maxY = minY;
        var signedArea = RouterDyadic.Zero;
        for (var i = 0; i < vertices.Length; i++)
        {
            var point = vertices[i];
            var next = vertices[(i + 1) % vertices.Length];
            signedArea += ExactPoint.Cross(point, next);
            minX = RouterDyadic.Min(minX, point.X);
            minY = RouterDyadic.Min(minY, point.Y);
            maxX = RouterDyadic.Max(maxX, point.X);
            maxY = RouterDyadic.Max(maxY, point.Y);
        }
        // Reversal makes the stored order counterclockwise in the signed-area sense; zero area
        // keeps the given order.
        if (signedArea.Sign < 0)
        {
            var reversed = ImmutableArray.CreateBuilder<ExactPoint>(vertices.Length);
            for (var i = vertices.Length - 1; i >= 0; i--)
            {
                reversed.Add(vertices[i]);
            }
            vertices = reversed.MoveToImmutable();
        }
        return new ConvexShape(vertices, new ExactRect(minX, minY, maxX, maxY), false);
    }
}

/// <summary>
/// Exact distance, intersection and containment between routing shapes.
/// </summary>
internal static class ExactGeometry
{
    /// <summary>
    /// Compares the true distance between two convex shapes against a nonnegative dyadic
    /// <paramref name="c"/>: -1 when the distance is less than <c>c</c>, 0 when it is exactly
    /// <c>c</c>, 1 when it is more. Rectangle pairs take the per-axis gap fast path; general
    /// shapes run a closed-intersection test then an exhaustive vertex-versus-edge scan.
    /// </summary>
    public static int CompareDistance(ConvexShape a, ConvexShape b, RouterDyadic c)
    {
        if (c.Sign < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(c), "Clearances are nonnegative.");
        }
        // For two rectangles the per-axis gap is exact, so no polygon work is needed.
        if (a.IsAxisRect && b.IsAxisRect)
        {
            return CompareRectDistance(a.Bounds, b.Bounds, c);
        }
        // For general shapes the bounds only give a lower bound on distance, so only a "farther"
        // result can be trusted.
        var boundsComparison = CompareRectDistance(a.Bounds, b.Bounds, c);
        if (boundsComparison > 0)
        {
            return 1; // the bounding boxes are already farther apart than c
        }
        if (ClosedIntersect(a, b))
        {
            // Touching or overlapping shapes have distance zero, which equals c only when c is
            // zero.
            return c.IsZero ? 0 : -1;
        }
        // Disjoint: the minimum distance is attained between a vertex of one shape and the
        // other shape's boundary, so both directions are scanned.
        var result = 1;
        // Comparisons run on squares so no square root is taken and results stay exact.
        var c2 = c * c;
        var step = ScanVertexEdge(a, b, c2);
        if (step < 0)
        {
            return -1;
        }
        result = Math.Min(result, step);
        step = ScanVertexEdge(b, a, c2);
        if (step < 0)
        {
            return -1;
        }
        return Math.Min(result, step);
    }

    /// <summary>True when the true distance is at least <paramref name="c"/>: the gap/clearance admission gate.</summary>
    public static bool DistanceAtLeast(ConvexShape a, ConvexShape b, RouterDyadic c) =>
        CompareDistance(a, b, c) >= 0;

    /// <summary>
    /// Compares the true distance between two axis-aligned rectangles against a dyadic
    /// <paramref name="c"/> without constructing either polygon. Same -1/0/1 sign convention
    /// as <see cref="CompareDistance"/>.
    /// </summary>
    public static int CompareRectDistance(ExactRect a, ExactRect b, RouterDyadic c)
    {
        var dx = Gap(a.MinX, a.MaxX, b.MinX, b.MaxX);
        var dy = Gap(a.MinY, a.MaxY, b.MinY, b.MaxY);
        // Two rects 3 apart in x and 4 in y have distance 5: 25 compared with c squared.
        return (dx * dx + dy * dy).CompareTo(c * c);
    }

    /// <summary>
    /// True when the closed shapes share at least one point: the Separating Axis Theorem over
    /// every edge direction of both (sufficient for convex shapes), with rectangles taking the
    /// per-axis interval shortcut.
    /// </summary>
    public static bool ClosedIntersect(ConvexShape a, ConvexShape b)
    {
        if (!a.Bounds.IntersectsClosed(b.Bounds))
        {
            return false;
        }
        if (a.IsAxisRect && b.IsAxisRect)
        {
            return true; // the bounds test was exact
        }
        // Strict mode lets touching projections count as contact, matching the closed-set meaning.
        return !HasSeparatingAxis(a, b, a, strict: true) && !HasSeparatingAxis(a, b, b, strict: true);
    }

    /// <summary>
    /// True when a closed shape has a point strictly inside the open rectangle
    /// <paramref name="rect"/>. Degenerate rectangles have no interior. For a rectangular
    /// shape this is exactly the axis interval test; for a general convex shape the
    /// separating axes of its edges are tested as well.
    /// </summary>
    public static bool IntersectsOpenInterior(ConvexShape shape, ExactRect rect)
    {
        if (!rect.HasInterior)
        {
            return false;
        }
        // Strict interval overlap is the only shape that can share open area with the
        // rectangle: endpoint-touching intervals pass the closed test and are rejected here.
        var bounds = shape.Bounds;
        // Touching bounds fail these strict tests, so boundary contact never counts as interior
        // overlap.
        if (!(bounds.MinX < rect.MaxX && rect.MinX < bounds.MaxX
            && bounds.MinY < rect.MaxY && rect.MinY < bounds.MaxY))
        {
            return false;
        }
        if (shape.IsAxisRect)
        {
            return true; // exact rect-vs-rect overlap
        }
        var box = ConvexShape.FromRect(rect);
        // Only the shape's edge normals are tested; the box's axis normals were already covered by
        // the strict bounds test.
        return !HasSeparatingAxis(shape, box, shape, strict: false);
    }

    /// <summary>
    /// True when the closed convex <paramref name="shape"/> has a point strictly inside the
    /// closed convex <paramref name="region"/>. Tangency does not count.
    /// </summary>
    public static bool IntersectsInterior(ConvexShape shape, ConvexShape region)
    {
        if (region.IsAxisRect)
        {
            return IntersectsOpenInterior(shape, region.Bounds);
        }
        if (!HasPositiveArea(region))
        {
            // Degenerate regions have boundary but no solid interior:
            // the separating-axis test would read mere boundary contact as interior
            // overlap. An axis rectangle short-circuits above because the bounds test
            // is exact for it.
            return false;
        }
        if (!(shape.Bounds.MinX < region.Bounds.MaxX && region.Bounds.MinX < shape.Bounds.MaxX
            && shape.Bounds.MinY < region.Bounds.MaxY && region.Bounds.MinY < shape.Bounds.MaxY))
        {
            return false; // strictly disjoint bounds cannot have overlapping interiors
        }
        // Non-strict separation means touching projections are treated as separated, so tangency
        // is excluded.
        return !HasSeparatingAxis(shape, region, shape, strict: false)
            && !HasSeparatingAxis(shape, region, region, strict: false);
    }

    private static bool HasPositiveArea(ConvexShape shape)
    {
        var vertices = shape.Vertices;
        var area = RouterDyadic.Zero;
        for (var i = 0; i < vertices.Length; i++)
        {
            // Twice the signed area; only its sign matters, so the factor of two is not removed.
            area += ExactPoint.Cross(vertices[i], vertices[(i + 1) % vertices.Length]);
        }
        return area.Sign != 0;
    }

    /// <summary>
    /// True when every point of the closed convex <paramref name="shape"/> is inside the
    /// closed rectangle <paramref name="rect"/>. Exact by construction.
    /// </summary>
    public static bool ContainedIn(ConvexShape shape, ExactRect rect) => rect.ContainsClosed(shape.Bounds);

    /// <summary>The positive gap between two 1D intervals, zero when they overlap or touch.</summary>
    private static RouterDyadic Gap(RouterDyadic aMin, RouterDyadic aMax, RouterDyadic bMin, RouterDyadic bMax)
    {
        if (aMax < bMin)
        {
            return bMin - aMax;
        }
        if (bMax < aMin)
        {
            return aMin - bMax;
        }
        return RouterDyadic.Zero;
    }

    /// <summary>
    /// True when some edge normal of <paramref name="axisSource"/> separates the two shapes:
    /// projections strictly apart when <paramref name="strict"/>, apart or touching otherwise.
    /// </summary>
    private static bool HasSeparatingAxis(
        ConvexShape a, ConvexShape b, ConvexShape axisSource, bool strict)
    {
        var vertices = axisSource.Vertices;
        for (var i = 0; i < vertices.Length; i++)
        {
            // Wrapping to index 0 closes the polygon with its last edge.
            var edge = vertices[(i + 1) % vertices.Length] - vertices[i];
            if (edge.X.IsZero && edge.Y.IsZero)
            {
                continue; // repeated vertex: no edge direction here
            }
            // Normal of the edge direction: (y, -x).
            var axis = new ExactPoint(edge.Y, -edge.X);
            Project(a, axis, out var aMin, out var aMax);
            Project(b, axis, out var bMin, out var bMax);
            if (strict ? (aMax < bMin || bMax < aMin) : (aMax <= bMin || bMax <= aMin))
            {
                return true;
            }
        }
        return false;
    }

    private static void Project(ConvexShape shape, ExactPoint axis, out RouterDyadic min, out RouterDyadic max)
    {
        var vertices = shape.Vertices;
        min = ExactPoint.Dot(vertices[0], axis);
        max = min;
        for (var i = 1; i < vertices.Length; i++)
        {
            var projection = ExactPoint.Dot(vertices[i], axis);
            if (projection < min)
            {
                min = projection;
            }
            else if (projection > max)
            {
                max = projection;
            }
        }
    }

    /// <summary>
    /// Scans <paramref name="points"/>' vertices against <paramref name="edges"/>' boundary:
    /// -1 if some vertex is closer than the clearance, 0 if the closest is exactly at it,
    /// otherwise 1.
    /// </summary>
    private static int ScanVertexEdge(ConvexShape points, ConvexShape edges, RouterDyadic clearanceSquared)
    {
        var result = 1;
        var edgeVertices = edges.Vertices;
        foreach (var p in points.Vertices)
        {
            for (var j = 0; j < edgeVertices.Length; j++)
            {
                var step = ComparePointSegmentSquared(
                    p, edgeVertices[j], edgeVertices[(j + 1) % edgeVertices.Length], clearanceSquared);
                if (step < 0)
                {
                    return -1;
                }
                if (step == 0)
                {
                    result = 0;
                }
            }
        }
        return result;
    }

    /// <summary>-1 / 0 / 1 comparison of the squared distance from a point to a closed segment against a squared clearance.</summary>
    internal static int ComparePointSegmentSquared(ExactPoint p, ExactPoint q1, ExactPoint q2, RouterDyadic clearanceSquared)
    {
        var through = q2 - q1;
        var fromStart = p - q1;
        var lengthSquared = ExactPoint.Dot(through, through);
        if (lengthSquared.IsZero)
        {
            return ExactPoint.Dot(fromStart, fromStart).CompareTo(clearanceSquared);
        }
        var along = ExactPoint.Dot(fromStart, through);
        // A nonpositive projection means the closest point is the start vertex.
        if (along.Sign <= 0)
        {
            return ExactPoint.Dot(fromStart, fromStart).CompareTo(clearanceSquared);
        }
        // A projection past the segment length means the closest point is the end vertex.
        if (along >= lengthSquared)
        {
            var toEnd = p - q2;
            return ExactPoint.Dot(toEnd, toEnd).CompareTo(clearanceSquared);
        }
        // Foot of the perpendicular strictly inside: cross/length squared against the clearance.
        var cross = ExactPoint.Cross(through, fromStart);
        // Squared perpendicular distance is cross squared over length squared; both sides are
        // multiplied by length squared to avoid division.
        return (cross * cross).CompareTo(clearanceSquared * lengthSquared);
    }
}
