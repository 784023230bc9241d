/*
 * Runs the layout-rule checks on a final drawing and reports each failure through Bad, which adds
 * to Violations. CheckRules calls the checks in a fixed order, and many are gated by the
 * validation capability. Routes goes first among the route checks: it rewrites each entry of
 * _routes, setting Usable to false when the route's shape or endpoints fail. The later checks,
 * such as RouteToShapes and RouteToRoute, run after it on that updated map. Every step charges or
 * polls _meter. RequestMaps builds id-keyed maps of the request's nodes, lanes and edges.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>
    /// Identity, Sizes, ContentRegions, Routes, Places, OwnEndpoints, RouteToShapes, RouteToRoute,
    /// Labels, NodesApart, Lanes, Inner and ObstacleClearance run for every capability. The other
    /// checks run only for fourth-family or structural capabilities, for a named capability, or
    /// when R7 is set.
    /// </summary>
    private void CheckRules(FinalDrawing d)
    {
        Identity(d);
        Sizes();
        if (ValidationCapabilities.Fourth(Capability)) LanedFoldFrames(d);
        if (ValidationCapabilities.Fourth(Capability)) LaneColumnsFrames(d);
        ContentRegions();
        if (ValidationCapabilities.Fourth(Capability)) IconRules();
        if (ValidationCapabilities.Fourth(Capability)) RatioGrid();
        Routes();
        if (ValidationCapabilities.Fourth(Capability)) DeclareLayout(d);
        if (ValidationCapabilities.Fourth(Capability)) FreePlacementRecord(d);
        if (ValidationCapabilities.Fourth(Capability)) DeclaredAroundRoutes(d);
        if (ValidationCapabilities.Fourth(Capability)) SinkArrivalCandidates(d);
        // Trees and Connectivity also run for LinkCompactLanes3, not only for the fourth family.
        if (Capability == ValidationCapability.LinkCompactLanes3 || ValidationCapabilities.Fourth(Capability)) Trees(d);
        if (ValidationCapabilities.Fourth(Capability)) IncomingPartitions(d);
        if (ValidationCapabilities.Structural(Capability)) MultiwayPartitions(d);
        if (ValidationCapabilities.Structural(Capability)) LaneTrunkEvenColumns();
        Places();
        OwnEndpoints();
        RouteToShapes();
        RouteToRoute();
        if (Capability == ValidationCapability.LinkCompactLanes3 || ValidationCapabilities.Fourth(Capability)) Connectivity();
        Labels();
        if (R7) ClearancesAtD();
        NodesApart();
        Lanes();
        Inner();
        ObstacleClearance();
        if (ValidationCapabilities.Fourth(Capability)) NoCrossing();
        if (ValidationCapabilities.Fourth(Capability)) BendLicenceRules(d);
        // Three named capabilities count as compact-lane ones. CompactLaneRules is told whether
        // the drawing has a fold.
        bool compactLanes = Capability is ValidationCapability.LinkCompactLanes
            or ValidationCapability.LinkCompactLanes3
            or ValidationCapability.LinkCompactLanes4;
        if (compactLanes || ValidationCapabilities.Fourth(Capability)) CompactLaneRules(d.Fold is not null);
        if (ValidationCapabilities.Fourth(Capability)) FoldRules(d);
        if (ValidationCapabilities.Fourth(Capability)) ReturnCorridors();
        if (ValidationCapabilities.Fourth(Capability)) FourthFamilyRules(d);
        if (ValidationCapabilities.Fourth(Capability)) RoleRules(d);
        if (ValidationCapabilities.Structural(Capability)) RegionRules(d);
        if (ValidationCapabilities.Fourth(Capability)) GridRules(d);
        if (ValidationCapabilities.Fourth(Capability)) LanedFoldRules(d);
        if (ValidationCapabilities.Fourth(Capability)) LaneColumnsRules(d);
        if (ValidationCapabilities.Fourth(Capability)) PlacementRules(d);
        if (ValidationCapabilities.Structural(Capability)) MultiwayTransitions();
        if (ValidationCapabilities.Fourth(Capability)) FreePlacementFlow();
    }

    /// Every drawn rectangle and the inner rectangle must have a non-negative width and height.
    private bool RectanglesInDomain(FinalDrawing d)
    {
        // Counting from here makes the result true only when this method itself added no
        // violation, even if Violations already held some.
        int before = Violations.Count;
        foreach (var node in d.Nodes)
            One("the box of node " + node.Id, node.Id, node.Width, node.Height);
        foreach (var label in d.Labels)
            One("the box of the label of " + label.EdgeId, label.EdgeId, label.Width, label.Height);
        foreach (var lane in d.Lanes)
        {
            One("the bounds of lane " + lane.Id, lane.Id, lane.Width, lane.Height);
            if (lane.HeaderBand is { } band)
                One("the header band of lane " + lane.Id, lane.Id, band.Item3, band.Item4);
        }

        _meter.Charge(1);
        // The canvas's inner rectangle is used before the intent canvas's. When neither exists,
        // the check is skipped.
        var inner = _request.Canvas?.InnerRect ?? _request.IntentCanvas?.InnerRect;
        if (inner is not null && (inner.Width < Dyadic.Zero || inner.Height < Dyadic.Zero))
            Bad(ValidationRule.RectangleDomain, "the inner rectangle has a negative width or height: " + X.S(inner.Width) + " x " + X.S(inner.Height), ["inner"]);
        return Violations.Count == before;

        void One(string what, string id, float width, float height)
        {
            _meter.Charge(1);
            // The negated form also rejects NaN, because every comparison with NaN is false, so a
            // NaN size is reported as well.
            if (!(width >= 0f) || !(height >= 0f))
                Bad(ValidationRule.RectangleDomain, what + " has a negative width or height: " + F(width) + " x " + F(height), [id]);
        }
    }

    private static P Pt(float x, float y) => new(X.F(x), X.F(y));

    /// <summary>
    /// Each map is sized from the request's own count and filled keyed by id, with one meter read
    /// per entry.
    /// </summary>
    internal void RequestMaps()
    {
        _reqNodes = InputSized.Map<RequestNode>(_meter, _request.Nodes.Count, "Run.request.nodes");
        foreach (var n in _request.Nodes.Values) { _meter.Read(); InputSized.Put(_reqNodes, n.Id.Value, n); }
        _reqLanes = InputSized.Map<RequestLane>(_meter, _request.Lanes.Count, "Run.request.lanes");
        foreach (var l in _request.Lanes.Values) { _meter.Read(); InputSized.Put(_reqLanes, l.Id.Value, l); }
        _reqEdges = InputSized.Map<RequestEdge>(_meter, _request.Edges.Count, "Run.request.edges");
        foreach (var e in _request.Edges.Values) { _meter.Read(); InputSized.Put(_reqEdges, e.Id.Value, e); }
    }

    /// <summary>
    /// The round-trip format with the invariant culture prints the exact float, so messages show
    /// the value that was compared.
    /// </summary>
    private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);

    // ---- sizes -----------------------------------------------------------------------------------------

    private void Sizes()
    {
        foreach (var (id, d) in _nodes)
        {
            _meter.Charge(1);
            // Nodes with no context record, or with a width or height left unassigned, are
            // skipped. Only fully assigned sizes are checked.
            if (!_context.Nodes.TryGetValue(id, out var record)) continue;
            if (record.Width is not { } w || record.Height is not { } h) continue;
            // The drawn float is converted to a dyadic and compared exactly with the assignment,
            // with no tolerance.
            if (X.F(d.Drawn.Width) != w || X.F(d.Drawn.Height) != h)
                Bad(ValidationRule.Size, "node " + id + " is drawn " + F(d.Drawn.Width) + " x " + F(d.Drawn.Height)
                    + "; its assignment is " + X.S(w) + " x " + X.S(h), [id]);
        }

        foreach (var (id, l) in _labels)
        {
            _meter.Charge(1);
            if (!_context.Labels.TryGetValue(id, out var record)) continue;
            if (record.Width is not { } w || record.Height is not { } h) continue;
            if (X.F(l.Width) != w || X.F(l.Height) != h)
                Bad(ValidationRule.Size, "label " + id + " is drawn " + F(l.Width) + " x " + F(l.Height)
                    + "; its assignment is " + X.S(w) + " x " + X.S(h), [id]);
        }
    }

    // ---- the ratio grid --------------------------------------------------------------------------------

    private void RatioGrid()
    {
        (int Num, int Den)? resolved = null;
        // Each node must be box(k) for its kind's ratio num:den, meaning its width is num·k/4 and
        // its height den·k/4.
        foreach (var (id, d) in _nodes)
        {
            _meter.Charge(1);
            (int num, int den) = RatioOf(d.Request.Kind);
            var w = X.F(d.Drawn.Width);
            var h = X.F(d.Drawn.Height);
            // Every node whose kind has the default ratio shares one resolved ratio. The first
            // such node picks the first entry of BoxAspects.All that its own box fits. If none
            // fits, the default stays. Every later default-kind node is then held to that choice.
            if ((num, den) == Scoring.BoxAspects.Default)
            {
                if (resolved is null)
                {
                    resolved = Scoring.BoxAspects.Default;
                    foreach (var (n, q) in Scoring.BoxAspects.All)
                    {
                        // Example: a 3 x 1.5 box is 12 x 6 quarter units. For (2, 1), 12 % 2 == 0
                        // and 6 % 1 == 0, and 12·1 == 6·2, so it fits with k = 6.
                        if (OnRatioGrid(w, n) && OnRatioGrid(h, q)
                            && QuarterUnits(w) * q == QuarterUnits(h) * n) { resolved = (n, q); break; }
                    }
                }
                (num, den) = resolved.Value;
            }
            if (!OnRatioGrid(w, num) || !OnRatioGrid(h, den) || QuarterUnits(w) * den != QuarterUnits(h) * num)
                Bad(ValidationRule.NodeRatioOffGrid, "node " + id + " is drawn " + F(d.Drawn.Width) + " x " + F(d.Drawn.Height)
                    + ", which is not box(k) = (" + num + " k / 4, " + den + " k / 4) of its kind " + d.Request.Kind
                    + " for an integer k of at least 1", [id]);
        }
    }

    /// <summary>
    /// A value is on the grid only if it is positive, no finer than a quarter (exponent of at least
    /// -2), and its count of quarter units is a multiple of d.
    /// </summary>
    private static bool OnRatioGrid(Dyadic v, int d) =>
        v.Sign > 0 && v.Exponent >= -2 && QuarterUnits(v) % d == 0;

    /// The common quarter units of a positive dyadic: zero when it is finer than a quarter.
    private static BigInteger QuarterUnits(Dyadic v)
    {
        if (v.Exponent < -2) return BigInteger.Zero;
        // Example: 1.5 has mantissa 3 and exponent -1, so 3 << 1 gives 6 quarter units.
        return v.Mantissa << (v.Exponent + 2);
    }

    // ---- routes and ports ------------------------------------------------------------------------------

    private void Routes()
    {
        // The keys are copied first so the loop walks a fixed list while writing updated entries
        // back into _routes.
        var ids = InputSized.Array<string>(_meter, _routes.Count, "Run.routes.ids"); _meter.Charge(ids.Length);
        int ri = 0; foreach (var k in _routes.Keys) { _meter.Poll(); ids[ri++] = k; }
        foreach (var id in ids)
        {
            RouteInfo info = _routes[id];
            var p = info.Points;
            // A route with fewer than two points has no segments. It is reported once and its
            // per-segment checks are skipped.
            bool usable = p.Length >= 2;
            if (!usable) Bad(ValidationRule.RouteShape, $"route {id} has {p.Length} point(s); at least two are needed", [id]);

            // Checking stops at the first zero-length or diagonal segment, since usable is part of
            // the loop condition.
            for (int i = 0; usable && i + 1 < p.Length; i++)
            {
                _meter.Charge(1);
                var (dx, dy) = Direction(p[i], p[i + 1]);
                // A route of two points has one segment, and it counts as the last. Only the
                // terminal-length rule applies to it, not the departure rule.
                bool last = i + 2 == p.Length;
                if (dx == 0 && dy == 0)
                {
                    Bad(ValidationRule.MinimumSegment, $"route {id} segment {i} at {p[i]} has zero length", [id]);
                    usable = false;
                    continue;
                }
                if (dx != 0 && dy != 0)
                {
                    Bad(ValidationRule.RouteShape, $"route {id} segment {i} {p[i]} -> {p[i + 1]} is not axis-parallel", [id]);
                    usable = false;
                    continue;
                }

                var length = Length(p[i], p[i + 1]);
                if (last && length < LastSegment)
                    Bad(ValidationRule.TerminalSegment, $"route {id} last segment is {X.S(length)} long; at least {X.S(LastSegment)} is needed", [id]);
                // The departure minimum applies only when the chart sets _departure, and Floor
                // derives the required length from it.
                if (!last && i == 0 && _departure is { } d && length < Floor(d))
                    Bad(ValidationRule.DepartureStub, $"route {id} first segment is {X.S(length)} long; this chart departs with at least {X.S(Floor(d))}", [id]);
                if (!last && i > 0 && length < InteriorMinimum)
                    Bad(ValidationRule.MinimumSegment, $"route {id} segment {i} is {X.S(length)} long; at least 2 is needed", [id]);
                if (i > 0)
                {
                    var (pdx, pdy) = Direction(p[i - 1], p[i]);
                    // Consecutive segments must change axis. Two in a row on the same axis either
                    // turn back (directions opposite) or run straight on.
                    if ((pdx != 0) == (dx != 0))
                    {
                        var turn = pdx == -dx && pdy == -dy ? "reverses" : "continues on the same axis";
                        Bad(ValidationRule.RouteShape, $"route {id} {turn} at {p[i]} (segments {i - 1} and {i}); segments alternate axes", [id]);
                    }
                }
            }

            // The specification settles a point on a segment as a crossing, and a crossing is shared
            // arcs: consecutive segments meet at one point, the bend. Two segments that meet anywhere
            // else - another segment's end on a segment, a true reversal, a route back along itself -
            // are one point drawn twice, which it must not be.
            if (usable)
            {
                // Only pairs at least two segments apart are tested. Neighbouring segments share
                // their bend, which is allowed.
                for (int i = 0; i + 1 < p.Length; i++)
                    for (int j = i + 2; j + 1 < p.Length; j++)
                    {
                        _meter.Charge(1);
                        if (!Geo.Separated([p[i], p[i + 1]], [p[j], p[j + 1]], true))
                            Bad(ValidationRule.RouteSelfOverlap, $"route {id} segments {i} and {j} meet: {p[i]} -> {p[i + 1]} and {p[j]} -> {p[j + 1]}", [id]);
                    }
            }

            // An unusable route has no geometry to check and is not carried into crossing and clearance.
            if (!info.Usable || !usable) { InputSized.Put(_routes, id, info with { Usable = false }); continue; }

            bool endpointsOk = true;
            // The start pairs the first point with the second. The end pairs the last point with
            // the one before it.
            foreach (var (role, endpoint, side, tip, next) in new[]
            {
                ("start", info.Request.From.Value, info.From, p[0], p[1]),
                ("end", info.Request.To.Value, info.To, p[^1], p[^2]),
            })
            {
                _meter.Charge(1);
                var node = _nodes[endpoint];
                // The tip is read from the drawn float points, not the dyadic points, so it can be
                // compared bit for bit with the float place.
                var geometricTip = info.Drawn.Points[role == "start" ? 0 : p.Length - 1];
                // Place identity is measured in the IEEE `single`s the layout is written in, here as in
                // the solver: after serialisation the manifest's double and the layout's float are the
                // same number, so the comparison is the one the reader can reproduce.
                var place = node.Places[(int)side];
                string twins = "";
                // Other places of the same node with bit-identical coordinates are collected.
                // Example: if the chosen side shares both coordinates with one other place, that
                // place's name is listed and the collapse is reported.
                for (int o = 0; o < node.Places.Length; o++) if (o != (int)side && Bits(node.Places[o].X, place.X) && Bits(node.Places[o].Y, place.Y))
                    twins = twins.Length == 0 ? ((PlaceName)o).ToString() : twins + ", " + ((PlaceName)o).ToString();
                if (twins.Length > 0)
                {
                    Bad(ValidationRule.PlaceCollapse, "route " + id + " " + role + ": place " + side + " of " + endpoint
                        + " coincides with " + twins + " at (" + F(place.X) + ", " + F(place.Y) + ")", [id, endpoint]);
                    endpointsOk = false;
                }

                // A tip that differs from its place even by the sign of zero fails this test.
                if (!Bits(geometricTip.X, place.X) || !Bits(geometricTip.Y, place.Y))
                {
                    Bad(ValidationRule.EndAtPlace, "route " + id + " " + role + " (" + F(geometricTip.X) + ", " + F(geometricTip.Y)
                        + ") is not the " + side + " place of " + endpoint + ", which " + (RealOutlineContact(node, side) ? OutlineKindsContract : "place-f32") + " puts at (" + F(place.X) + ", " + F(place.Y) + ")", [id, endpoint]);
                    endpointsOk = false;
                }
                else if (RealOutlineContact(node, side))
                {
                    // The outline displacement check runs only when the tip sits exactly on the
                    // place.
                    OutlinePortDisplacement(id, role, node, side, role == "start" ? p[0] : p[^1]);
                }

                var outward = PlaceF32.Outward(side);
                // At the end the route must arrive moving inward, opposite to the side's outward
                // direction. If outward is (0, -1), the last segment must travel (0, 1).
                var expectedDirection = role == "start" ? outward : (-outward.Item1, -outward.Item2);
                var departure = role == "start" ? Direction(tip, next) : Direction(next, tip);
                var td = departure;
                var ed = expectedDirection;
                if (td != ed)
                    Bad(ValidationRule.Heading, "route " + id + " " + (role == "start" ? "leaves" : "enters") + " the " + side + " place of " + endpoint + " along "
                        + td + "; it must travel " + ed, [id, endpoint]);

                // An authored side is compared ordinally with the enum name of the side used, so
                // case must match.
                if ((role == "start" ? info.Request.FromSide : info.Request.ToSide) is { } authored
                    && !string.Equals(authored, side.ToString(), StringComparison.Ordinal))
                    Bad(ValidationRule.AuthoredSide, "route " + id + " " + role + " uses the " + side + " place of " + endpoint
                        + "; the request authors " + authored, [id, endpoint]);
            }

            // The flag is applied only after both ends are checked, so a faulty start does not
            // hide faults at the end.
            if (!endpointsOk) InputSized.Put(_routes, id, info with { Usable = false });
        }
    }

    /// <summary>
    /// True only for the first segment of a route with exactly four points.
    /// </summary>
    private static bool BusDrop(P[] pts, int k) => pts.Length == 4 && k == 0;

    // ---- directions, lengths, identity ------------------------------------------------------------------

    private static (int Dx, int Dy) Direction(P a, P b) =>
        (Math.Sign(b.X.CompareTo(a.X)), Math.Sign(b.Y.CompareTo(a.Y)));

    /// <summary>
    /// Manhattan length. For the axis-parallel segments checked above it is just the segment's
    /// length.
    /// </summary>
    private static Dyadic Length(P a, P b) => X.Add(X.Abs(X.Sub(b.X, a.X)), X.Abs(X.Sub(b.Y, a.Y)));

    /// Bit-identical float equality: 0.0f == -0.0f, so the bits - not the dyadics - are compared.
    private static bool Bits(float a, float b) => BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);
}
