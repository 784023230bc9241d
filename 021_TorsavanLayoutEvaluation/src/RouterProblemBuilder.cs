/*
 * Turns an admitted layout proposal into a RoutingProblem for the router once RouterScopeGates has
 * cleared it. Build runs the gates and then Project, which converts usable bounds, keepouts, node
 * boxes, rows and edges into binary32 router types, charging one shared RouterMeter as it goes. A
 * failed charge or allocation yields a Halted outcome. A value that cannot be held exactly as a
 * float, or a route that disagrees with the candidate, yields a Gated outcome naming the gate and,
 * in most cases, the offending id. Nodes and edges are emitted in ordinal id order, row ties are
 * broken by that same order, and identities are computed last, over the otherwise finished
 * structures.
 */
using System.Collections.Immutable;
namespace Torsavan.Layout.Evaluation;
using System.Numerics;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Routing;
using Side = Torsavan.Layout.Routing.Side;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using FlowDirection = Torsavan.Layout.Routing.FlowDirection;

/// <summary>
/// Outcome of the scope gates: Passed has no gate and is not stopped, Halted is stopped with no
/// gate, and Of records a gate with a detail string; Build ends early on either a stop or any gate
/// other than None.
/// </summary>
internal readonly struct RouterGateResult
{
    private RouterGateResult(RouterGate gate, string detail, bool stopped) =>
        (Gate, Detail, Stopped) = (gate, detail, stopped);

    public RouterGate Gate { get; }
    public string Detail { get; }
    public bool Stopped { get; }

    public static RouterGateResult Passed => new(RouterGate.None, "", false);
    public static RouterGateResult Halted => new(RouterGate.None, "", true);

    public static RouterGateResult Of(RouterGate gate, string detail) =>
        new(gate, detail, false);
}

internal static class RouterProblemBuilder
{
    private const string Site = "Evaluation.router.problem";
    /// <summary>
    /// Meter charge per node and per edge; EdgeUnits is also the flat charge at the start of
    /// Project and the per-keepout charge.
    /// </summary>
    private const long NodeUnits = 6, EdgeUnits = 4;

    internal static RouterProblemOutcome Build(ProposalSeam seam, RouterMeter meter)
    {
        var gates = RouterScopeGates.Check(seam, meter);
        if (gates.Stopped || gates.Gate != RouterGate.None)
            return RouterProblemOutcome.From(gates);
        return Project(seam, meter);
    }

    internal static RouterProblemOutcome Project(ProposalSeam seam, RouterMeter meter)
    {
        var request = seam.Candidate.Request;
        var drawing = seam.Drawing;
        var sizes = seam.Adapted.Sizes;
        var direction = Flow(request.Map.Direction);
        // Sign is +1 for LeftRight and TopDown and -1 for the two reversed directions; Rows uses
        // it to flip the order of rows along the flow axis.
        var horizontal = direction is FlowDirection.LeftRight
                                   or FlowDirection.RightLeft;
        var sign = direction is FlowDirection.LeftRight
                             or FlowDirection.TopDown ? 1 : -1;
        if (!meter.TryCharge(EdgeUnits))
            return RouterProblemOutcome.Halted;

        // All four inner bounds must convert exactly; one inexact coordinate gates the whole build
        // with PoolNotBinary32 and no detail.
        if (!Exact(sizes.Inner.MinX, out var minX)
            || !Exact(sizes.Inner.MinY, out var minY)
            || !Exact(sizes.Inner.MaxX, out var maxX)
            || !Exact(sizes.Inner.MaxY, out var maxY))
            return RouterProblemOutcome.Gated(RouterGate.PoolNotBinary32);
        var usable = new Rect(minX, minY, maxX, maxY);
        var keepouts = Keepouts(seam.Context, meter, out var preGate);
        if (preGate is not null)
            return preGate;

        var count = drawing.Nodes.Length;
        var order = InputSized.Slots<int>(meter, count, $"{Site}.order");
        var centres = InputSized.Slots<Dyadic>(meter, count, $"{Site}.centres");
        var along = InputSized.Slots<Dyadic>(meter, count, $"{Site}.rowCentres");
        // Charges six units per node plus an n·⌈log2 n⌉ sorting estimate, before the loop and the
        // sort it pays for.
        if (order is null || centres is null || along is null
                          || !meter.TryCharge(count * NodeUnits + Sorting(count)))
            return RouterProblemOutcome.Halted;
        for (var i = 0; i < count; i++)
        {
            order[i] = i;
            var b = drawing.Nodes[i].Box;
            // The centre is kept doubled (2·pos + size) so it stays an exact dyadic without
            // halving; e.g. Y=10, Height=5 gives 25 rather than 12.5. Straight edges compare these
            // doubled cross-axis values, rows the flow-axis ones, so only equality and order matter.
            var centre = Dyadic.FromBinary32(horizontal ? b.Y : b.X);
            var flow = Dyadic.FromBinary32(horizontal ? b.X : b.Y);
            // A failed addition gates the build with PoolNotBinary32 and names the node whose box
            // caused it.
            if (!Dyadic.TryAdd(centre, centre, out var doubled)
                || !Dyadic.TryAdd(doubled,
                    Dyadic.FromBinary32(horizontal ? b.Height : b.Width),
                    out centres[i])
                || !Dyadic.TryAdd(flow, flow, out var twice)
                || !Dyadic.TryAdd(twice, Dyadic.FromBinary32(horizontal ? b.Width : b.Height), out along[i]))
                return RouterProblemOutcome.Gated(
                    RouterGate.PoolNotBinary32,
                    drawing.Nodes[i].Id.Value);
        }
        // Only the index array is sorted by id; centres and along stay indexed by drawing order,
        // which Edges relies on when it looks them up by node index.
        Array.Sort(order, new NodeOrder(drawing.Nodes));

        var nodes = InputSized.Builder<RouterNode>(meter, count,
            $"{Site}.nodes");
        if (nodes is null) return RouterProblemOutcome.Halted;
        foreach (var index in order)
        {
            var node = drawing.Nodes[index];
            var b = node.Box;
            var kind = request.Node(node.Id).Kind;
            // Port points are produced by the same Port helper that Edges uses to check route
            // endpoints bit for bit, so both sides agree on every node's four ports.
            InputSized.Append(nodes,
                new RouterNode(
                    node.Id.Value,
                    KindOf(kind),
                    null,
                    0,
                    new Box(b.X, b.Y, b.Width, b.Height),
                    Port(b, PlaceF32Port.Place.Left),
                    Port(b, PlaceF32Port.Place.Right),
                    Port(b, PlaceF32Port.Place.Top),
                    Port(b, PlaceF32Port.Place.Bottom)));
        }

        // Rows are grouped on the doubled flow-axis values in along, while Edges receives the
        // doubled cross-axis centres.
        var rows = Rows(drawing, order, along, sign, meter);
        if (rows is null) return RouterProblemOutcome.Halted;
        var classed = Edges(seam, centres, out var edgeGate, meter);
        // Edges sets its gate on halts as well as on refusals, so this check catches both and the
        // null test below is only a fallback.
        if (edgeGate is not null) return edgeGate;
        if (classed is not { } edges) return RouterProblemOutcome.Halted;
        var bands = InputSized.Builder<FoldBand>(meter, 1, $"{Site}.bands");
        var banded = InputSized.Builder<BandRows>(meter, 1, $"{Site}.rows");
        if (bands is null || banded is null) return RouterProblemOutcome.Halted;
        // A single unfolded band spans all rows, index 0 with count 1, so every row sits in band 0.
        InputSized.Append(bands, new FoldBand(0, 1, BoundaryForm.None));
        InputSized.Append(banded, new BandRows(0, rows.Value));
        // An empty fixed aggregate is built with an empty identity, its identity is computed from
        // that, and the key is then stamped on with a with expression.
        var fixes = new FixedAggregate(
            "",
            ImmutableArray<FixedRoute>.Empty,
            ImmutableArray<PlacedLabel>.Empty,
            ImmutableArray<FixedArrow>.Empty,
            ImmutableArray<OccupiedPort>.Empty);
        var fixedIdentity = RouterIdentities.Fixed(fixes, meter);
        if (fixedIdentity.Identity is not { } fixedKey)
            return IdentityFailed(fixedIdentity);
        // The problem is first built with an empty identity string; its identity is computed from
        // that value and then copied in, so the identity step must come after every other field is
        // set.
        var problem = new RoutingProblem(
            "",
            seam.Context.Identity,
            direction,
            seam.DepartureLengthPt,
            usable,
            keepouts.Value,
            ImmutableArray<RouterLane>.Empty,
            ImmutableArray<HeaderBand>.Empty,
            InputSized.Freeze(bands),
            InputSized.Freeze(banded),
            InputSized.Freeze(nodes),
            edges,
            fixes with { Identity = fixedKey });
        var identity = RouterIdentities.Problem(problem, meter);
        return identity.Identity is { } key
            ? RouterProblemOutcome.Built(problem with { Identity = key })
            : IdentityFailed(identity);
    }

    /// <summary>
    /// A Stopped refusal means the meter ran out and becomes Halted; any other refusal becomes the
    /// Identity gate.
    /// </summary>
    private static RouterProblemOutcome IdentityFailed(RouterIdentityOutcome o) =>
        o.Refusal == RouterIdentityRefusal.Stopped
            ? RouterProblemOutcome.Halted
            : RouterProblemOutcome.Gated(RouterGate.Identity);

    /// <summary>
    /// Estimates a comparison sort as n times the bit length of n−1, which is ⌈log2 n⌉ for n ≥ 2;
    /// e.g. n=5 gives 5·3=15, n=8 gives 8·3=24, and n below 2 costs nothing.
    /// </summary>
    private static long Sorting(int n) =>
        n < 2 ? 0 : (long)n * (64 - BitOperations.LeadingZeroCount((ulong)(n - 1)));

    /// <summary>
    /// Any model direction other than the three named ones maps to BottomUp.
    /// </summary>
    private static FlowDirection Flow(Torsavan.Layout.Model.Frames.FlowDirection f) =>
        f switch
        {
            Torsavan.Layout.Model.Frames.FlowDirection.LeftRight => FlowDirection.LeftRight,
            Torsavan.Layout.Model.Frames.FlowDirection.RightLeft => FlowDirection.RightLeft,
            Torsavan.Layout.Model.Frames.FlowDirection.TopDown => FlowDirection.TopDown,
            _ => FlowDirection.BottomUp,
        };

    internal static Side SideOf(PhysicalPlace p) => p switch
    {
        PhysicalPlace.Left => Side.Left,
        PhysicalPlace.Right => Side.Right,
        PhysicalPlace.Top => Side.Top,
        _ => Side.Bottom,
    };

    /// <summary>
    /// Process maps to 1, Decision to 2 and every other shape kind to 3.
    /// </summary>
    private static int KindOf(ShapeKind k) => k switch
    {
        ShapeKind.Process => 1,
        ShapeKind.Decision => 2,
        _ => 3,
    };

    private static PlaceF32Port.Place PlaceOf(PhysicalPlace p) => p switch
    {
        PhysicalPlace.Left => PlaceF32Port.Place.Left,
        PhysicalPlace.Right => PlaceF32Port.Place.Right,
        PhysicalPlace.Top => PlaceF32Port.Place.Top,
        _ => PlaceF32Port.Place.Bottom,
    };

    /// <summary>
    /// Computes a port point from the box's float fields, passing false for both trailing flags of
    /// PlaceF32Port.Point.
    /// </summary>
    private static Point Port(Box32 b, PlaceF32Port.Place place)
    {
        var (x, y) = PlaceF32Port.Point(
            b.X, b.Y, b.Width, b.Height, place, false, false);
        return new Point(x, y);
    }

    /// <summary>
    /// Scales the mantissa by the exponent in double, narrows to float, rejects non-finite results,
    /// folds negative zero to positive zero, and returns true only when converting the float back
    /// gives a Dyadic equal to d.
    /// </summary>
    internal static bool Exact(Dyadic d, out float f)
    {
        var value = (double)d.Mantissa;
        f = (float)Math.ScaleB(value, d.Exponent);
        if (!float.IsFinite(f)) return false;
        if (f == 0) f = 0f;
        return Dyadic.FromBinary32(f) == d;
    }

    /// <summary>
    /// Guards against magnitudes that would overflow binary32, checked before the Down and Up
    /// rounding in Keepouts.
    /// </summary>
    private static bool Roundable(Dyadic d)
    {
        var value = (double)d.Mantissa;
        return Math.Abs(Math.ScaleB(value, d.Exponent)) < float.MaxValue;
    }

    private static ImmutableArray<Keepout>? Keepouts(
        AdmittedContext context,
        RouterMeter meter,
        out RouterProblemOutcome? gate)
    {
        gate = null;
        // Pays for scanning every obstacle before the readings are taken.
        if (!meter.TryCharge(context.ObstacleCount))
        {
            gate = RouterProblemOutcome.Halted;
            return null;
        }
        var all = context.ObstacleReadings();
        var count = 0;
        // Only foreground obstacles become keepouts; counting them first sizes the builder and the
        // per-keepout charge exactly.
        foreach (var obstacle in all)
            if (obstacle.Role == ObstacleRole.Foreground) count++;
        var boxes = InputSized.Builder<Keepout>(meter, count,
            $"{Site}.keepouts");
        if (boxes is null || !meter.TryCharge(EdgeUnits * count))
        {
            gate = RouterProblemOutcome.Halted;
            return null;
        }
        foreach (var obstacle in all)
        {
            if (obstacle.Role != ObstacleRole.Foreground) continue;
            var minX = obstacle.GrownMinX;
            var minY = obstacle.GrownMinY;
            var maxX = obstacle.GrownMaxX;
            var maxY = obstacle.GrownMaxY;
            // Min edges pass through UsableRectangle.Down and max edges through Up, and each
            // result must then convert exactly; any failure gates the build with
            // KeepoutNotBinary32 and the obstacle id.
            if (!Roundable(minX) || !Roundable(minY) || !Roundable(maxX)
                || !Roundable(maxY)
                || !Exact(UsableRectangle.Down(minX), out var minXf)
                || !Exact(UsableRectangle.Down(minY), out var minYf)
                || !Exact(UsableRectangle.Up(maxX), out var maxXf)
                || !Exact(UsableRectangle.Up(maxY), out var maxYf))
            {
                gate = RouterProblemOutcome.Gated(
                    RouterGate.KeepoutNotBinary32,
                    obstacle.Id);
                return null;
            }
            InputSized.Append(boxes,
                new Keepout(
                    obstacle.Id,
                    new Rect(minXf, minYf, maxXf, maxYf)));
        }
        // Keepouts keep the order in which ObstacleReadings yields them, not id order.
        return InputSized.Freeze(boxes);
    }

    private static ImmutableArray<ImmutableArray<string>>? Rows(
        MaterializedDrawing drawing,
        int[] order,
        Dyadic[] centres,
        int sign,
        RouterMeter meter)
    {
        // Returns null on any failed charge or allocation, which Project treats as Halted.
        var count = order.Length;
        var working = InputSized.Slots<int>(meter, count,
            $"{Site}.rowOrder");
        if (working is null
            || !meter.TryCharge(count + Sorting(count)))
            return null;
        for (var i = 0; i < count; i++) working[i] = order[i];
        var rank = InputSized.Slots<int>(meter, count, $"{Site}.rank");
        if (rank is null) return null;
        // rank maps a drawing index to its position in id order, so RowOrder can break ties by id
        // without comparing strings again.
        for (var i = 0; i < count; i++) rank[order[i]] = i;
        // Array.Sort is not stable, so the rank tie-break is what makes the order within a row
        // deterministic.
        Array.Sort(working, new RowOrder(centres, rank, sign));
        var rowCount = 0;
        // Counting runs of equal values after the sort gives the exact row count, so the outer
        // builder can be sized before any row is filled.
        for (var i = 0; i < count; i++)
            if (i == 0 || centres[working[i]] != centres[working[i - 1]])
                rowCount++;
        var rows = InputSized.Builder<ImmutableArray<string>>(meter,
            rowCount, $"{Site}.rows");
        if (rows is null) return null;
        // Each pass takes the maximal run of equal flow-axis values starting at start and emits it
        // as one row of node ids; e.g. values 4,4,9 form rows [a,b] and [c].
        for (var start = 0; start < count;)
        {
            var end = start + 1;
            while (end < count
                   && centres[working[end]] == centres[working[start]]) end++;
            var row = InputSized.Builder<string>(meter, end - start,
                $"{Site}.row");
            if (row is null) return null;
            for (var i = start; i < end; i++)
                InputSized.Append(row,
                    drawing.Nodes[working[i]].Id.Value);
            InputSized.Append(rows, InputSized.Freeze(row));
            start = end;
        }
        return InputSized.Freeze(rows);
    }

    /// <summary>
    /// Builds one RouterEdge per drawn route in ordinal id order; on a refusal or a halt it returns
    /// null and sets gate.
    /// </summary>
    private static ImmutableArray<RouterEdge>? Edges(
        ProposalSeam seam,
        Dyadic[] centres,
        out RouterProblemOutcome? gate,
        RouterMeter meter)
    {
        gate = null;
        var candidate = seam.Candidate;
        var request = candidate.Request;
        var drawing = seam.Drawing;
        var routes = drawing.Routes;
        var count = routes.Length;
        // Candidate edges are matched to routes by position, so their counts must agree.
        if (candidate.Edges.Length != count)
        {
            gate = RouterProblemOutcome.Gated(RouterGate.PortPair);
            return null;
        }
        // Total sideways entries across all role choices, paid once per edge because Sideways
        // scans them all for each route.
        long detours = 0;
        foreach (var choice in candidate.RoleChoices)
            detours += choice.Sideways.Length;
        var order = InputSized.Slots<int>(meter, count,
            $"{Site}.edgeOrder");
        // The per-edge charge also covers the two linear IndexOf scans over the nodes.
        if (order is null
            || !meter.TryCharge(count
                * (EdgeUnits + drawing.Nodes.Length + detours)
                + Sorting(count)))
        {
            gate = RouterProblemOutcome.Halted;
            return null;
        }
        for (var i = 0; i < count; i++) order[i] = i;
        Array.Sort(order, new RouteOrder(routes));
        var edges = InputSized.Builder<RouterEdge>(meter, count,
            $"{Site}.edges");
        if (edges is null)
        {
            gate = RouterProblemOutcome.Halted;
            return null;
        }
        foreach (var routeIndex in order)
        {
            var route = routes[routeIndex];
            var choice = candidate.Edges[routeIndex];
            // The candidate edge at the same position must name the same route and the same two
            // sides, or the build is gated with PortPair.
            if (!choice.Edge.Equals(route.Id)
                || choice.From != route.FromSide
                || choice.To != route.ToSide)
            {
                gate = RouterProblemOutcome.Gated(
                    RouterGate.PortPair,
                    route.Id.Value);
                return null;
            }
            var from = IndexOf(drawing, route.From);
            var to = IndexOf(drawing, route.To);
            // Both endpoints must exist, the route needs at least two points, and its first and
            // last points must equal the computed ports bit for bit, or the build is gated with
            // PortArithmetic.
            if (from < 0 || to < 0 || route.Points.Length < 2
                || !SamePoint(Port(drawing.Nodes[from].Box,
                    PlaceOf(route.FromSide)), route.Points[0])
                || !SamePoint(Port(drawing.Nodes[to].Box,
                    PlaceOf(route.ToSide)), route.Points[^1]))
            {
                gate = RouterProblemOutcome.Gated(
                    RouterGate.PortArithmetic,
                    route.Id.Value);
                return null;
            }
            var spec = request.Edge(route.Id);
            var pair = request.Analysis.IsReturn(route.Id);
            var gateway = request.Node(route.From).Kind == ShapeKind.Decision;
            // An edge is marked valid only when it is not a return edge and either leaves a
            // Decision node or joins nodes whose doubled cross-axis centres are equal; e.g.
            // centres 25 and 25 qualify, 25 and 27 do not.
            var valid = !pair
                && (gateway || centres[from] == centres[to]);
            LabelSize? label = null;
            if (spec.HasLabel)
            {
                // Label sizes must convert exactly to floats, or the build is gated with
                // LabelNotBinary32 and the route id.
                var size = seam.Adapted.Sizes.Labels[route.Id];
                if (!Exact(size.Width, out var width)
                    || !Exact(size.Height, out var height))
                {
                    gate = RouterProblemOutcome.Gated(
                        RouterGate.LabelNotBinary32,
                        route.Id.Value);
                    return null;
                }
                label = new LabelSize(width, height);
            }
            // Each edge gets exactly one preferred port pair: the sides the drawn route already
            // uses.
            var preferred = InputSized.Builder<PortPair>(meter, 1,
                $"{Site}.pairs");
            if (preferred is null)
            {
                gate = RouterProblemOutcome.Halted;
                return null;
            }
            InputSized.Append(preferred,
                new PortPair(SideOf(route.FromSide), SideOf(route.ToSide)));
            // Departure length is set only for edges listed as sideways in some role choice; other
            // edges get null.
            InputSized.Append(edges,
                new RouterEdge(
                    route.Id.Value,
                    route.From.Value,
                    route.To.Value,
                    pair,
                    valid,
                    InputSized.Freeze(preferred),
                    label,
                    null,
                    Sideways(candidate, route.Id)
                        ? seam.DepartureLengthPt : null,
                    null));
        }
        return InputSized.Freeze(edges);
    }

    /// <summary>
    /// Linear search by node id; returns -1 when the id is absent, which Edges treats as a port
    /// failure.
    /// </summary>
    private static int IndexOf(MaterializedDrawing drawing, NodeId id)
    {
        for (var i = 0; i < drawing.Nodes.Length; i++)
            if (drawing.Nodes[i].Id.Equals(id)) return i;
        return -1;
    }

    /// <summary>
    /// Compares raw bit patterns rather than float values, so 0f and -0f differ, and a NaN matches
    /// only a NaN with the same bits.
    /// </summary>
    private static bool SamePoint(Point p, (float X, float Y) q) =>
        BitConverter.SingleToInt32Bits(p.X)
            == BitConverter.SingleToInt32Bits(q.X)
        && BitConverter.SingleToInt32Bits(p.Y)
            == BitConverter.SingleToInt32Bits(q.Y);

    /// <summary>
    /// True when any role choice lists the edge as sideways.
    /// </summary>
    private static bool Sideways(Torsavan.Layout.Candidate.Candidate c, EdgeId e)
    {
        foreach (var choice in c.RoleChoices)
            foreach (var id in choice.Sideways)
                if (id.Equals(e)) return true;
        return false;
    }

    /// <summary>
    /// Orders node indices by ordinal comparison of their ids.
    /// </summary>
    private sealed class NodeOrder(ImmutableArray<DrawnNode32> nodes)
        : IComparer<int>
    {
        public int Compare(int a, int b) =>
            string.CompareOrdinal(nodes[a].Id.Value, nodes[b].Id.Value);
    }

    /// <summary>
    /// Orders route indices by ordinal comparison of their ids.
    /// </summary>
    private sealed class RouteOrder(ImmutableArray<DrawnRoute32> routes)
        : IComparer<int>
    {
        public int Compare(int a, int b) =>
            string.CompareOrdinal(routes[a].Id.Value, routes[b].Id.Value);
    }

    /// <summary>
    /// Orders node indices by flow-axis value, ascending for sign +1 and descending for -1, and
    /// orders equal values by id rank in either direction.
    /// </summary>
    private sealed class RowOrder(Dyadic[] centres, int[] rank, int sign)
        : IComparer<int>
    {
        public int Compare(int a, int b)
        {
            var measure = centres[a].CompareTo(centres[b]);
            return measure != 0
                ? (sign > 0 ? measure : -measure)
                : rank[a].CompareTo(rank[b]);
        }
    }
}
