using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The foreground keep-out rule and the usable rectangles it leaves inside the inner rectangle.
/// A foreground obstacle excludes its grown rectangle from the region; background and placeholder
/// obstacles never subtract. The inner rectangle is cut along every keep-out edge on each axis;
/// every free grid rectangle that still lies inside a larger free one is dropped, so what
/// survives is maximal. The survivors are ranked by rules the inputs alone decide. The rule ranks
/// the rectangles only; whether one is too small is a cheap bound over the request under the same
/// budget, which never withdraws maximality.
/// </summary>
public static class UsableArea
{
    /// <summary>Discover the usable rectangles. `b` is mutated; the set, the facts and the
    /// ignored obstacles are the pure part.</summary>
    public static UsableAreaDiscovery Discover(AdmittedContext context, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(b);

        var readings = ImmutableArray<ObstacleReading>.Empty;
        var facts = new List<string>();
        var ignored = new List<string>();
        var keepouts = new List<UsableAreaKeepout>();
        var gridX = 0;
        var gridY = 0;
        long gridRectangles = 0;
        long freeRectangles = 0;

        try
        {
            var n = context.ObstacleCount;
            // One unit per obstacle plus n * ceil(log2 n) for ordering them, charged before any
            // reading. An exhausted budget therefore stops the stage before it does any work.
            b.Charge(n + (long)n * CeilLog2(n));
            readings = context.ObstacleReadings();
            if (context.InnerRectangle() is not { } inner)
                return Ball(UsableAreaStop.MissingInnerRectangle,
                    "the request has no inner rectangle", ImmutableArray<UsableRectangle>.Empty);

            foreach (var o in readings)
            {
                b.Charge(2);
                switch (o.Role)
                {
                    case ObstacleRole.Background:
                        facts.Add($"obstacle {o.Id} is background: it excludes no space and the drawing may lie over it");
                        continue;
                    case ObstacleRole.EmptyPlaceholder:
                        facts.Add($"obstacle {o.Id} is an empty {o.PlaceholderKind} placeholder: it excludes no space");
                        continue;
                }

                b.Step();
                var (X0, Y0, X1, Y1) = (o.GrownMinX, o.GrownMinY, o.GrownMaxX, o.GrownMaxY);
                var record = $"obstacle {o.Id} grown by {o.Clearance.ToFractionString()} "
                    + $"({(o.ClearanceAuthored ? "authored" : "default, derived")}) to x {X0.ToFractionString()}..{X1.ToFractionString()}, "
                    + $"y {Y0.ToFractionString()}..{Y1.ToFractionString()}";
                // The comparisons are strict, so a keep-out that only touches the inner
                // rectangle's edge, or has zero width or height, meets nothing. It is reported as
                // ignored and is never cut along.
                var meets = X0 < inner.Right && X1 > inner.X && Y0 < inner.Bottom && Y1 > inner.Y;
                if (meets)
                {
                    // The keep-out is clipped to the inner rectangle, so every cut it adds lies
                    // within the inner edges.
                    keepouts.Add(new UsableAreaKeepout(o.Id, o.Clearance, o.ClearanceAuthored,
                        Max(X0, inner.X), Max(Y0, inner.Y), Min(X1, inner.Right), Min(Y1, inner.Bottom)));
                }
                else
                    ignored.Add(record + ": misses the inner rectangle's interior");
            }

            // Keep-outs give at most 2k + 2 cuts per axis, and the four nested loops below grow
            // with the fourth power of the cut count. With 8 keep-outs that is 18 cuts per axis,
            // and 153 x 153 grid rectangles before any freedom test.
            const int ceiling = 8;
            if (keepouts.Count > ceiling)
                return Ball(UsableAreaStop.ObstacleLimitExceeded,
                    $"{keepouts.Count.ToString(CultureInfo.InvariantCulture)} foreground keep-outs meet the inner rectangle's interior, more than the declared limit of {ceiling.ToString(CultureInfo.InvariantCulture)}",
                    ImmutableArray<UsableRectangle>.Empty);

            // Cut positions: both keep-out edges and both inner-rectangle edges on each axis,
            // deduplicated per axis.
            var k = 2 * keepouts.Count + 2;
            // This covers the sort of both cut lists, each of k values.
            b.Charge(2L * k * CeilLog2(k));
            var xs = new List<Dyadic> { inner.X, inner.Right };
            xs.AddRange(keepouts.SelectMany(c => new[] { c.MinX, c.MaxX }));
            var cutsX = Distinct(xs.ToArray());
            var ys = new List<Dyadic> { inner.Y, inner.Bottom };
            ys.AddRange(keepouts.SelectMany(c => new[] { c.MinY, c.MaxY }));
            var cutsY = Distinct(ys.ToArray());
            var xCount = cutsX.Length;
            var yCount = cutsY.Length;
            gridY = yCount;
            gridX = xCount;

            var survivors = new List<(Dyadic X0, Dyadic Y0, Dyadic X1, Dyadic Y1)>();
            // The grid sizes are recorded before the loops. A stop inside the loops still reports
            // them, together with the counts reached so far.
            for (var i0 = 0; i0 < cutsX.Length; i0++)
            for (var i1 = i0 + 1; i1 < cutsX.Length; i1++)
            for (var j0 = 0; j0 < cutsY.Length; j0++)
            for (var j1 = j0 + 1; j1 < cutsY.Length; j1++)
            {
                // The free test and the four maximality tests charge their own units; a stop
                // discards the whole list as the top-level interruption does.
                b.Charge(1 + keepouts.Count);
                gridRectangles++;
                var x0 = cutsX[i0]; var y0 = cutsY[j0]; var x1 = cutsX[i1]; var y1 = cutsY[j1];
                // The edges come from the deduplicated cuts, so x0 < x1 and y0 < y1, and every
                // grid rectangle has a positive area.
                if (!FreeOf(x0, y0, x1, y1, keepouts))
                    continue;
                freeRectangles++;
                b.Charge(4L * (1 + keepouts.Count));
                // A free grid rectangle is kept only when no single step outward to the next cut
                // on any of its four sides is still free. Every enlargement of a free rectangle
                // inside the grid passes through one of those four steps, so the kept ones are
                // exactly the maximal free rectangles.
                var extendable = !(i0 > 0 && FreeOf(cutsX[i0 - 1], y0, x1, y1, keepouts)
                    || i1 < cutsX.Length - 1 && FreeOf(x0, y0, cutsX[i1 + 1], y1, keepouts)
                    || j0 > 0 && FreeOf(x0, cutsY[j0 - 1], x1, y1, keepouts)
                    || j1 < cutsY.Length - 1 && FreeOf(x0, y0, x1, cutsY[j1 + 1], keepouts));
                if (extendable)
                {
                    b.Step();
                    survivors.Add((x0, y0, x1, y1));
                }
            }

            if (survivors.Count == 0)
                return Ball(UsableAreaStop.UsableAreaEmpty,
                    "the foreground keep-outs leave no free rectangle with an area inside the inner rectangle",
                    ImmutableArray<UsableRectangle>.Empty);

            b.Charge(survivors.Count * (long)CeilLog2(survivors.Count));
            // The distance rank's reference point is the doubled inner center.
            var cx = Add(inner.X, inner.Right);
            var cy = Add(inner.Y, inner.Bottom);
            var sorted = survivors.ToArray();
            // Rank compares all four edges last, so two distinct survivors never tie. The order,
            // and with it the index each rectangle gets, depends only on the inputs.
            Array.Sort(sorted, (p, q) => Rank(p, q, cx, cy));
            b.Charge(8);
            var rectangles = sorted.Select((r, i) => new UsableRectangle(i, r.X0, r.Y0, r.X1, r.Y1))
                .ToImmutableArray();
            return Ball(UsableAreaStop.Found,
                $"{rectangles.Length.ToString(CultureInfo.InvariantCulture)} maximal free rectangle(s) from {keepouts.Count.ToString(CultureInfo.InvariantCulture)} keep-out(s)",
                rectangles);
        }
        catch (StageBudget.StopException stop)
        {
            // The facts, ignored obstacles and keep-outs collected before the stop are still
            // reported. The rectangle list is always empty.
            return Ball(UsableAreaStop.Interrupted,
                $"the discovery stopped: {stop.Stop}", ImmutableArray<UsableRectangle>.Empty);
        }

        // This reads the lists and counters at the moment of return, so each outcome reports as
        // far as discovery got.
        UsableAreaDiscovery Ball(UsableAreaStop stop, string detail,
            ImmutableArray<UsableRectangle> rectangles)
            => new(stop, detail, readings, ImmutableCollectionsMarshal.AsImmutableArray(facts.ToArray()),
                ImmutableCollectionsMarshal.AsImmutableArray(ignored.ToArray()),
                ImmutableCollectionsMarshal.AsImmutableArray(keepouts.ToArray()),
                gridX, gridY, gridRectangles, freeRectangles, rectangles,
                b.Spent);
    }

    /// <summary>The rank key: fraction-exact descending area, ascending Manhattan distance from
    /// the inner center, ascending (minY, minX, maxY, maxX).</summary>
    private static int Rank((Dyadic X0, Dyadic Y0, Dyadic X1, Dyadic Y1) p,
        (Dyadic X0, Dyadic Y0, Dyadic X1, Dyadic Y1) q, Dyadic cx, Dyadic cy)
    {
        int c;
        if ((c = Area(q).CompareTo(Area(p))) != 0) return c;
        if ((c = Distance(p, cx, cy).CompareTo(Distance(q, cx, cy))) != 0) return c;
        if ((c = p.Y0.CompareTo(q.Y0)) != 0) return c;
        if ((c = p.X0.CompareTo(q.X0)) != 0) return c;
        if ((c = p.Y1.CompareTo(q.Y1)) != 0) return c;
        return p.X1.CompareTo(q.X1);
    }

    /// <summary>
    /// Whether one usable rectangle is too small for the request — cheap bounds over the
    /// admission, not the realization tests: the whole check stays in the bounded dyadic
    /// arithmetic. Only a user-declared minimum size decides.
    /// <para>
    /// Every node box must fit the admissible region between the pool, the lane padding and the
    /// lanes' attested header sizes along the flow and across it even alone, and the sum of the
    /// minimum node areas must fit the region's area. The bounds are necessary, not sufficient,
    /// so a surviving rectangle still gets its exact tests at realization; the stop names which
    /// bound decided.
    /// </para></summary>
    public static string? TooSmall(AdmittedContext context, UsableRectangle r, StageBudget b,
        out bool interrupted)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(b);
        interrupted = false;
        // A budget stop is reported as not too small, with interrupted set, so the caller can tell
        // it apart from a pass.
        try { return Bounds(context, r, b); }
        catch (StageBudget.StopException) { interrupted = true; return null; }
    }

    private static string? Bounds(AdmittedContext context, UsableRectangle r, StageBudget b)
    {
        var n = context.NodeCount;
        var lc = context.LaneCount;
        // One O(1) test per node and per lane: the user minimum, the direction-dependent padding
        // sum, the two subtractions, the pair product and the running sums.
        b.Charge(n + (long)n * CeilLog2(n) + lc + (long)lc * CeilLog2(lc));
        // The flow runs vertically for the top-down and bottom-up directions, so "along" means
        // height there and width otherwise.
        var c = context.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        var poolWidth = Add(r.PoolMaxX, -r.PoolMinX);
        var poolHeight = Add(r.PoolMaxY, -r.PoolMinY);
        var alongPool = c ? poolHeight : poolWidth;
        var across = c ? poolWidth : poolHeight;
        var headers = context.LaneHeaders();
        var laneLeft = Dyadic.FromInteger(16);
        var header = new Dictionary<string, Dyadic>(StringComparer.Ordinal);
        Dyadic? largest = null;
        foreach (var (id, side, attested) in headers)
        {
            b.Step();
            // Only a header on a side lying across the flow takes space along it. A header on any
            // other side counts as zero.
            var vertical = c
                ? side is "Top" or "Bottom"
                : side is "Left" or "Right";
            // A lane with a matching side but no attested size also counts as zero.
            var size = vertical ? attested ?? Dyadic.Zero : Dyadic.Zero;
            header[id] = size;
            if (largest is null || largest.Value > size) largest = size;
        }
        var anyLanes = headers.Length > 0;
        var areaSum = Dyadic.Zero;
        foreach (var (id, lane, origin, width, height) in context.NodeFloors())
        {
            b.Step();
            // Nodes whose size does not come from a user minimum are skipped entirely. They add
            // neither a box test nor any area.
            if (!SizeOrigin.IsUserMinimum(origin))
                continue;
            var along = c ? height : width;
            var across2 = c ? width : height;
            var minAlong = anyLanes
                ? Add(Add(alongPool, -(lane is not null && header.TryGetValue(lane, out var ck) ? ck : largest ?? Dyadic.Zero)), -laneLeft)
                : alongPool;
            // The 16-point lane padding is taken once across the flow per node. The area bound
            // below takes it once per lane.
            var minAcross = anyLanes ? Add(across, -laneLeft) : across;
            if (along > minAlong || across2 > minAcross)
                return "UsableRectangleTooSmall: box bound: node " + id + "'s user minimum "
                    + width.ToFractionString() + " x " + height.ToFractionString()
                    + " does not fit the admissible region, " + minAlong.ToFractionString()
                    + " along the flow and " + minAcross.ToFractionString() + " across it, of " + r.Text;
            areaSum = Add(areaSum, Mul(width, height));
        }
        // The reachable flow extent: the pool less the declared padding around the lane block.
        var flowExtent = !anyLanes
            ? alongPool
            : Add(Add(alongPool, -(largest ?? Dyadic.Zero)), -laneLeft);
        var reachable = anyLanes ? Add(across, -Mul(laneLeft, Dyadic.FromInteger(headers.Length))) : across;
        // A non-positive extent on either axis gives zero capacity, so any positive area sum is
        // then reported as too small.
        var capacity = flowExtent.Sign > 0 && reachable.Sign > 0 ? Mul(flowExtent, reachable) : Dyadic.Zero;
        if (areaSum > capacity)
            return "UsableRectangleTooSmall: area bound: the user-minimum node boxes need "
                + areaSum.ToFractionString() + " square points and the admissible region of "
                + r.Text + " holds " + flowExtent.ToFractionString() + " x "
                + reachable.ToFractionString() + " = " + capacity.ToFractionString();
        return null;
    }

    /// <summary>
    /// The slide imbalance: how far the drawing's outside bounding box sits off center in the
    /// inner rectangle — the difference between the right and the left slack plus the difference
    /// between the bottom and the top slack, each in absolute terms, so zero when the drawing is
    /// centered. The outside box is the nodes, the labels, the lanes and the route segments, each
    /// segment grown by half a line width and the last one also by the end pad across it.
    /// </summary>
    public static Dyadic SlideImbalance(MaterializedDrawing d, AdmittedContext context)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(context);
        // The null-forgiving unwrap requires an inner rectangle. Without one, reading Value
        // throws.
        var ir = context.InnerRectangle()!.Value;
        Dyadic halfLine = Dyadic.Create(3, -2);
        Dyadic pad = Dyadic.FromInteger(3);
        (Dyadic X0, Dyadic Y0, Dyadic X1, Dyadic Y1)? box = null;
        void Take(Dyadic lx, Dyadic ly, Dyadic hx, Dyadic hy)
        {
            if (box is { } cur) box = (Min(cur.X0, lx), Min(cur.Y0, ly), Max(cur.X1, hx), Max(cur.Y1, hy));
            else box = (lx, ly, hx, hy);
        }
        // This converts each float exactly to a dyadic, so the box keeps the drawing's coordinates
        // without rounding.
        void Box(Box32 r) => Take(F(r.X), F(r.Y), Add(F(r.X), F(r.Width)), Add(F(r.Y), F(r.Height)));
        foreach (var node in d.Nodes) Box(node.Box);
        foreach (var label in d.Labels) Box(label.Box);
        foreach (var lane in d.Lanes) Box(lane.Bounds);
        foreach (var route in d.Routes)
        {
            for (var i = 0; i + 1 < route.Points.Length; i++)
            {
                var (ax, ay) = route.Points[i];
                var (bx, by) = route.Points[i + 1];
                // Each segment grows by 3/4 point, which is 3 x 2^-2, on every side, including
                // along its own length.
                Take(Add(Min(F(ax), F(bx)), -halfLine), Add(Min(F(ay), F(by)), -halfLine),
                    Add(Max(F(ax), F(bx)), halfLine), Add(Max(F(ay), F(by)), halfLine));
            }
            // This needs at least two points in every route. A route with fewer makes the index
            // negative and throws.
            var (lx, ly) = route.Points[route.Points.Length - 1];
            var (px, py) = route.Points[route.Points.Length - 2];
            // The end pad is added across the last segment. For a horizontal last segment it grows
            // y by 3 points each way, and otherwise it grows x.
            if (ly == py)
                Take(Min(F(lx), F(px)), Add(F(ly), -pad), Max(F(lx), F(px)), Add(F(ly), pad));
            else
                Take(Add(F(lx), -pad), Min(F(ly), F(py)), Add(F(lx), pad), Max(F(ly), F(py)));
        }
        // With nothing drawn, the imbalance is zero.
        if (box is not { } b) return Dyadic.Zero;
        // Right slack minus left slack. For example, inner x 0..100 and box x 10..80 give (100 -
        // 80) - (10 - 0) = 10.
        var right = Add(Add(ir.Right, -b.X1), -Add(b.X0, -ir.X));
        var bottom = Add(Add(ir.Bottom, -b.Y1), -Add(b.Y0, -ir.Y));
        return Add(Abs(right), Abs(bottom));
    }

    /// <summary>The abstract work of one slide-imbalance evaluation: one unit per node, label,
    /// lane, route and route point, and one more for the inner rectangle itself.</summary>
    public static long SlideImbalanceWork(long nodes, long labels, long lanes, long routes,
        long routePoints) => nodes + labels + lanes + routes + routePoints + 1;

    /// <summary>Charge the given units, answering whether the budget still allowed them; the
    /// caller keeps the usable rectangle without its slide cost at a stop.</summary>
    public static bool TryCharge(StageBudget b, long units)
    {
        ArgumentNullException.ThrowIfNull(b);
        // Charge either takes all the units or throws. A false result therefore means none of this
        // charge was kept as a stop result here.
        try { b.Charge(units); return true; }
        catch (StageBudget.StopException) { return false; }
    }

    private static readonly Comparer<Dyadic> DyadicOrder = Comparer<Dyadic>.Create((p, q) => p.CompareTo(q));

    private static ImmutableArray<Dyadic> Distinct(Dyadic[] values)
    {
        Array.Sort(values, DyadicOrder);
        var list = new List<Dyadic>();
        foreach (var v in values)
            if (list.Count == 0 || list[^1] != v) list.Add(v);
        return list.ToImmutableArray();
    }

    /// <summary>
    /// For example, n = 5 gives 32 - lzcnt(4) = 32 - 29 = 3, and n = 8 gives 32 - lzcnt(7) = 3.
    /// Zero and one give 0, so an empty or single list costs nothing extra.
    /// </summary>
    private static int CeilLog2(int n) => n <= 1 ? 0 : 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)(n - 1));

    private static Dyadic Area((Dyadic X0, Dyadic Y0, Dyadic X1, Dyadic Y1) r)
        => Mul(Add(r.X1, -r.X0), Add(r.Y1, -r.Y0));

    private static Dyadic Distance((Dyadic X0, Dyadic Y0, Dyadic X1, Dyadic Y1) r, Dyadic cx, Dyadic cy)
        => Add(Abs(Add(Add(r.X0, r.X1), -cx)), Abs(Add(Add(r.Y0, r.Y1), -cy)));

    private static Dyadic F(float f) => Dyadic.FromBinary32(f);

    private static Dyadic Add(Dyadic a, Dyadic b)
        => Dyadic.TryAdd(a, b, out var r) ? r : throw new InvalidOperationException("a rectangle value left the Dyadic domain");

    private static Dyadic Mul(Dyadic a, Dyadic b)
        => Dyadic.TryCreate(a.Mantissa * b.Mantissa, a.Exponent + b.Exponent, out var r)
            ? r : throw new InvalidOperationException("an area left the Dyadic domain");

    private static Dyadic Abs(Dyadic a) => a.Sign < 0 ? -a : a;
    private static Dyadic Min(Dyadic a, Dyadic b) => a <= b ? a : b;
    private static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;

    /// <summary>
    /// This uses strict overlap, so rectangles that only share an edge with a keep-out count as
    /// free.
    /// </summary>
    private static bool FreeOf(Dyadic ax, Dyadic ay, Dyadic bx, Dyadic by, List<UsableAreaKeepout> keepouts)
    {
        foreach (var c in keepouts)
            if (ax < c.MaxX && c.MinX < bx && ay < c.MaxY && c.MinY < by)
                return false;
        return true;
    }
}
