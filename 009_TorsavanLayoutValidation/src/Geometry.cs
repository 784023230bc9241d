using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

/// <summary>A point with exact dyadic coordinates.</summary>
/// <param name="X">Horizontal coordinate.</param>
/// <param name="Y">Vertical coordinate.</param>
internal readonly record struct P(Dyadic X, Dyadic Y)
{
    /// <summary>Decimal rendering for detail strings.</summary>
    public override string ToString() => "(" + Validation.X.S(X) + ", " + Validation.X.S(Y) + ")";
}

/// <summary>An axis-aligned rectangle, used as both an occupied box and a
/// boundary rectangle.</summary>
/// <param name="X1">Left edge.</param>
/// <param name="Y1">Top edge.</param>
/// <param name="X2">Right edge.</param>
/// <param name="Y2">Bottom edge.</param>
internal readonly record struct Box(Dyadic X1, Dyadic Y1, Dyadic X2, Dyadic Y2)
{
    /// <summary>Anchor plus extents, each addition checked against the
    /// domain.</summary>
    public static Box FromXywh(Dyadic x, Dyadic y, Dyadic w, Dyadic h)
        => new(x, y, X.Add(x, w), X.Add(y, h));

    /// <summary>The rectangle's corners as a convex polygon.</summary>
    public P[] Poly() => [new P(X1, Y1), new P(X2, Y1), new P(X2, Y2), new P(X1, Y2)];

    /// <summary>Whether the rectangle contains the other, edges included.</summary>
    public bool Contains(Box inner)
        => inner.X1 >= X1 && inner.Y1 >= Y1 && inner.X2 <= X2 && inner.Y2 <= Y2;

    /// <summary>Point containment for convex vertex lists.</summary>
    public bool ContainsPoints(P[] poly)
    {
        // An empty vertex list is contained in any box.
        foreach (var q in poly)
            if (q.X < X1 || q.X > X2 || q.Y < Y1 || q.Y > Y2) return false;
        return true;
    }

    /// <summary>Decimal rendering for detail strings.</summary>
    public override string ToString()
        => "[" + X.S(X1) + ", " + X.S(Y1) + ", " + X.S(X2) + ", " + X.S(Y2) + "]";
}

/// <summary>Exact separation and clearance predicates on convex polygons
/// over dyadic coordinates.</summary>
internal static class Geo
{
    /// <summary>Projection of a polygon onto an axis; exact.</summary>
    private static (Dyadic Min, Dyadic Max) Project(P[] poly, Dyadic nx, Dyadic ny)
    {
        // The polygon must have at least one vertex, because the first one seeds both bounds.
        var (px, py) = poly[0];
        var lo = X.Add(X.Mul(px, nx), X.Mul(py, ny));
        var hi = lo;
        for (var i = 1; i < poly.Length; i++)
        {
            var (qx, qy) = poly[i];
            var dot = X.Add(X.Mul(qx, nx), X.Mul(qy, ny));
            lo = X.Min(lo, dot);
            hi = X.Max(hi, dot);
        }
        return (lo, hi);
    }

    /// <summary>The unit-free normals of every edge; for a two-vertex polygon
    /// the single edge contributes both its perpendiculars.</summary>
    private static IEnumerable<(Dyadic X, Dyadic Y)> Normals(P[] poly)
    {
        var n = poly.Length;
        // A two-vertex polygon is a segment; walking it as a closed loop would visit the same edge
        // twice, so only one edge is taken.
        var edges = n == 2 ? 1 : n;
        for (var i = 0; i < edges; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % n];
            var dx = X.Sub(b.X, a.X);
            var dy = X.Sub(b.Y, a.Y);
            // A repeated vertex gives a zero-length edge, and its zero normal would project both
            // shapes to a single point, so it is skipped.
            if (!dx.IsZero || !dy.IsZero)
            {
                yield return (-dy, dx);
                // A segment has no area, so the axis along it is also needed to separate it from
                // shapes past its ends.
                if (n == 2) yield return (dx, dy);
            }
        }
    }

    /// <summary>Convex SAT separation over the edge normals of both shapes.
    /// Strict separation requires a gap; non-strict also accepts shapes that
    /// touch.</summary>
    public static bool Separated(P[] a, P[] b, bool strict)
        => SeparatedAlong(a, a, b, strict) || SeparatedAlong(b, a, b, strict);

    /// <summary>
    /// The normals come from one shape, but both shapes are projected onto each one.
    /// </summary>
    private static bool SeparatedAlong(P[] normalsOf, P[] a, P[] b, bool strict)
    {
        foreach (var (nx, ny) in Normals(normalsOf))
        {
            var (aMin, aMax) = Project(a, nx, ny);
            var (bMin, bMax) = Project(b, nx, ny);
            // In non-strict mode, projections that share only an endpoint count as separated; this
            // is why shapes that merely touch do not meet.
            if (strict ? aMax < bMin || bMax < aMin : aMax <= bMin || bMax <= aMin)
                return true;
        }
        return false;
    }

    /// <summary>Whether the interiors meet: the negation of non-strict
    /// separation, so shapes that only touch do not meet.</summary>
    public static bool InteriorsMeet(P[] a, P[] b) => !Separated(a, b, false);

    private static bool PointSegmentAtLeast(P p, P a, P b, Dyadic clearanceSquared)
    {
        var dxE = X.Sub(b.X, a.X);
        var dyE = X.Sub(b.Y, a.Y);
        var dxP = X.Sub(p.X, a.X);
        var dyP = X.Sub(p.Y, a.Y);
        var lenSq = Dot(dxE, dyE, dxE, dyE);
        var distSq = Dot(dxP, dyP, dxP, dyP);
        // A degenerate segment is treated as the point a.
        if (lenSq.IsZero) return distSq >= clearanceSquared;
        var t = Dot(dxP, dyP, dxE, dyE);
        // When the projection falls before a or past b, the nearest point is that endpoint, so the
        // endpoint distance is used.
        if (t.Sign <= 0) return distSq >= clearanceSquared;
        if (t >= lenSq)
        {
            var dxE2 = X.Sub(p.X, b.X);
            var dyE2 = X.Sub(p.Y, b.Y);
            return Dot(dxE2, dyE2, dxE2, dyE2) >= clearanceSquared;
        }
        // Squared perpendicular distance, scaled by the squared length to avoid division.
        return X.Sub(X.Mul(distSq, lenSq), X.Mul(t, t)) >= X.Mul(clearanceSquared, lenSq);
    }

    private static Dyadic Dot(Dyadic ax, Dyadic ay, Dyadic bx, Dyadic by)
        => X.Add(X.Mul(ax, bx), X.Mul(ay, by));

    /// <summary>
    /// A two-vertex polygon yields its single segment once instead of the segment and its reverse.
    /// </summary>
    private static IEnumerable<(P A, P B)> Edges(P[] poly)
    {
        if (poly.Length == 2) { yield return (poly[0], poly[1]); yield break; }
        for (var i = 0; i < poly.Length; i++)
            yield return (poly[i], poly[(i + 1) % poly.Length]);
    }

    /// <summary>
    /// Clearance c is met when every vertex of each shape is at least c from every edge of the
    /// other and the shapes are strictly apart. Comparing squares keeps the arithmetic exact.
    /// Overlapping or touching shapes fail before any distance is computed.
    /// </summary>
    public static bool AtLeast(P[] a, P[] b, Dyadic c)
    {
        if (!Separated(a, b, true)) return false;
        // The result does not depend on the sign of c, because only c squared is used.
        var cc = X.Mul(c, c);
        foreach (var p in a)
            foreach (var (s, e) in Edges(b))
                if (!PointSegmentAtLeast(p, s, e, cc)) return false;
        foreach (var q in b)
            foreach (var (s, e) in Edges(a))
                if (!PointSegmentAtLeast(q, s, e, cc)) return false;
        return true;
    }
}
