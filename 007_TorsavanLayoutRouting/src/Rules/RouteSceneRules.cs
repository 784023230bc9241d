/*
 * Checks the geometry of one edge's route against the scene and reports each violation to a
 * ViolationSink while charging work to the context's MeterGate. Check covers a whole finished
 * route. CheckSegment covers only the newest segment during incremental placement. CheckPairEnds
 * tests a port pair before any ink exists. The first two build Piece arrays, which hold ink shapes
 * plus variants clipped for the own endpoints, and Penetration tests, then pass them to Run. Run
 * applies the clauses in a fixed order, uses rectangle envelopes to skip distant obstacles
 * cheaply, and stops as soon as the sink refuses a report.
 */
using System;
using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

/// <summary>
/// The CheckScene clauses evaluated per concrete route: pool containment,
/// keep-out interiors, penetration of the own endpoints, clearance from nodes
/// and headers, occupied ports, and clearance from fixed routes, arrows and
/// labels.
/// </summary>
internal static class RouteSceneRules
{
    /// <summary>A single ink piece with its contact-zone clipped variants used
    /// against the own source and target endpoints.</summary>
    private readonly record struct Piece(
        int Segment,
        ConvexShape General,
        ConvexShape? AgainstSource,
        ConvexShape? AgainstTarget)
    {
        /// <summary>
        /// A Segment of -1 marks the arrow piece. The invariant culture keeps the digits of the
        /// segment number independent of the current culture.
        /// </summary>
        public string Name => Segment >= 0 ? $"segment {Segment.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : "the arrow";
    }

    /// <summary>
    /// Fixed work charge for CheckSegment's shape construction, paid up front before any shape is
    /// built: 16 plus four ShapeBuild(4) units and one ShapeBuild(3) unit.
    /// </summary>
    private static readonly long SegmentPieceBuild = 16 + 4 * WorkUnits.ShapeBuild(4) + WorkUnits.ShapeBuild(3);
    /// <summary>
    /// Fixed work charge for CheckPairEnds: 8 plus two ShapeBuild(4) units and one ShapeBuild(3)
    /// unit, paid before its stubs and arrow are built.
    /// </summary>
    private static readonly long PairEndPieceBuild = 8 + 2 * WorkUnits.ShapeBuild(4) + WorkUnits.ShapeBuild(3);

    /// <summary>
    /// Geometry obligations of one concrete route; returns false when a
    /// violation is found or the sink refuses a further report.
    /// </summary>
    public static bool Check(RuleContext ctx, RouteShape route, ViolationSink sink)
    {
        int segs = route.SegmentCount;
        // Charges for segs + 1 pieces through MeterGate.Add before the piece array is allocated.
        ctx.Gate.Charge(MeterGate.Add(segs, 1), 1);
        // There is one slot per segment plus a final slot for the arrow. For example, a 3-segment
        // route fills pieces 0 to 2 with segments and puts the arrow at index 3.
        var pieces = new Piece[segs + 1];
        for (int i = 0; i < segs; i++)
            pieces[i] = new Piece(i, route.Inks[i], i == 0 ? route.SourceRemainderInk : route.Inks[i], i == segs - 1 ? route.TargetRemainderInk : route.Inks[i]);
        // AgainstTarget is null, so Run skips the arrow in the clearance test against the own
        // target node. Against the own source node the full arrow is still used.
        pieces[segs] = new Piece(-1, route.Arrow, route.Arrow, null);
        // The butt-ended inks are asserted non-null here. The source test uses the first segment
        // and the target tests use the last segment and the arrow.
        var penetration = new[]
        {
            new Penetration(route.FirstButtInk!, IsSource: true, "the first segment's ink"),
            new Penetration(route.LastButtInk!, IsSource: false, "the last segment's ink"),
            new Penetration(route.Arrow, IsSource: false, "the arrow"),
        };
        return Run(ctx, route.Edge, route.FromSide, route.ToSide, pieces, route.Bounds, penetration,
            checkSourcePort: true, checkTargetPort: true, sink);
    }

    /// <summary>
    /// Obligations that depend only on the most recently placed segment — the
    /// incremental path.  Ports are checked only for the terminal segments.
    /// </summary>
    public static bool CheckSegment(
        RuleContext ctx,
        SceneEdge edge,
        Side fromSide,
        Side toSide,
        int segmentIndex,
        int segmentCount,
        ExactPoint start,
        ExactPoint end,
        ViolationSink sink)
    {
        MeterGate gate = ctx.Gate;
        Scene scene = ctx.Scene;
        gate.Charge(SegmentPieceBuild);
        // If the segment cannot be formed, nothing is checked and the call reports success.
        if (!RouteSegment.TryCreate(segmentIndex, start, end, segmentIndex > 0, segmentIndex < segmentCount - 1, out RouteSegment box))
            return true;
        bool source = segmentIndex == 0;
        bool target = segmentIndex == segmentCount - 1;
        var inkGeneral = Shapes.SegmentInk(start, end, CapStyle.Square, CapStyle.Square);
        ExactRect envelope = inkGeneral.Bounds;
        // The source remainder is clipped using the scene's D, while the target remainder uses the
        // fixed TargetContactZone.
        ConvexShape inkSource = source ? RouteShape.RemainderInk(box, true, scene.D) : inkGeneral;
        ConvexShape inkTarget = target ? RouteShape.RemainderInk(box, false, GeometryConstants.TargetContactZone) : inkGeneral;
        // The array holds just this segment, plus an arrow slot when the segment is the last one.
        var pieces = new Piece[target ? 2 : 1];
        pieces[0] = new Piece(segmentIndex, inkGeneral, inkSource, inkTarget);
        // Sized 1 for a source segment and 2 for a target segment. A one-segment route, with index
        // 0 and count 1, gets all 3 tests and both pieces.
        var penetration = new Penetration[(source ? 1 : 0) + (target ? 2 : 0)];
        int n = 0;
        if (source || target)
        {
            // One butt-ended shape serves both the source and the target penetration tests.
            ConvexShape butt = RouteShape.ButtEndInk(box, source, target)!;
            if (source)
                penetration[n++] = new Penetration(butt, IsSource: true, "the first segment's ink");
            if (target)
            {
                ConvexShape arrow = Shapes.Arrow(end, box.Axis, box.Sign);
                penetration[n++] = new Penetration(butt, IsSource: false, "the last segment's ink");
                penetration[n++] = new Penetration(arrow, IsSource: false, "the arrow");
                // Widening the envelope to the arrow keeps Run's rectangle prefilters from
                // skipping obstacles that are near only the arrow.
                envelope = envelope.Union(arrow.Bounds);
                pieces[1] = new Piece(-1, arrow, arrow, null);
            }
        }
        // Ports are checked only when this segment touches them, so a middle segment never
        // triggers a PortOccupied report.
        return Run(ctx, edge, fromSide, toSide, pieces, envelope, penetration, source, target, sink);
    }

    /// <summary>
    /// Contact-only obligations of a port pair with no ink yet: the first and
    /// last segment stubs and the arrow against their own endpoint outlines.
    /// </summary>
    public static bool CheckPairEnds(RuleContext ctx, SceneEdge edge, Side fromSide, Side toSide, ViolationSink sink)
    {
        MeterGate gate = ctx.Gate;
        Scene scene = ctx.Scene;
        gate.Charge(PairEndPieceBuild);
        SceneNode src = scene.Nodes[edge.FromNode];
        SceneNode dst = scene.Nodes[edge.ToNode];
        ExactPoint sp = src.Port(fromSide);
        ExactPoint tp = dst.Port(toSide);
        Axis sAxis = fromSide.NormalAxis();
        Axis tAxis = toSide.NormalAxis();
        // The first stub runs D outward from the source port along its normal, and the last stub
        // runs FinalSegmentMinimum outward from the target port. With an outward sign of -1 and D
        // = 10, bend1 lies 10 below the port on that axis.
        RouterDyadic bendS = fromSide.OutwardSign() > 0 ? scene.D : -scene.D;
        RouterDyadic bendT = toSide.OutwardSign() > 0 ? GeometryConstants.FinalSegmentMinimum : -GeometryConstants.FinalSegmentMinimum;
        // The coordinate on the normal axis is shifted by the stub length, and the other
        // coordinate is copied from the port.
        ExactPoint bend1 = ExactPoint.FromAxes(sAxis, sp.Get(sAxis) + bendS, sp.Get(sAxis.Other()));
        ExactPoint bend2 = ExactPoint.FromAxes(tAxis, tp.Get(tAxis) + bendT, tp.Get(tAxis.Other()));
        // The arrow's sign is the negated outward sign, so it points into the target node.
        var penetration = new[]
        {
            new Penetration(Shapes.SegmentInk(sp, bend1, CapStyle.Butt, CapStyle.Butt), IsSource: true, "the first segment's ink"),
            new Penetration(Shapes.SegmentInk(bend2, tp, CapStyle.Butt, CapStyle.Butt), IsSource: false, "the last segment's ink"),
            new Penetration(Shapes.Arrow(tp, tAxis, -toSide.OutwardSign()), IsSource: false, "the arrow"),
        };
        // Every penetrating stub is reported, not just the first. The wording says "every route"
        // because these stubs are shared by all routes of the pair.
        bool clean = true;
        foreach (var p in penetration)
        {
            SceneNode node = p.IsSource ? src : dst;
            if (MeteredGeometry.IntersectsInterior(gate, p.Shape, node.Outline))
            {
                clean = false;
                string what = p.What;
                if (!sink.Report(
                        "EndpointPenetration",
                        edge.Id,
                        node.Id,
                        () => $"{what} penetrates its own endpoint outline on every route of this port pair."))
                    return false;
            }
        }
        return clean;
    }

    /// <summary>
    /// Returns false when any violation was found or when the sink refused a report, so the return
    /// value alone does not tell those cases apart. Most clauses report at most one piece per
    /// obstacle.
    /// </summary>
    private static bool Run(
        RuleContext ctx,
        SceneEdge edge,
        Side fromSide,
        Side toSide,
        Piece[] pieces,
        ExactRect bounds,
        Penetration[] penetration,
        bool checkSourcePort,
        bool checkTargetPort,
        ViolationSink sink)
    {
        MeterGate gate = ctx.Gate;
        Scene scene = ctx.Scene;
        string edgeId = edge.Id;
        bool clean = true;

        // Clause 2(e): every ink piece inside the declared drawing pool.
        foreach (Piece piece in pieces)
        {
            gate.Charge(1);
            if (!MeteredGeometry.ContainedIn(gate, piece.General, scene.Pool))
            {
                clean = false;
                string name = piece.Name;
                if (!sink.Report("PoolContainment", edgeId, null, () => $"The ink of {name} leaves the pool."))
                    return false;
                // Stops after the first piece that leaves the pool, giving at most one
                // PoolContainment report per route.
                break;
            }
        }
        // Clause 2(f): no ink piece may enter a declared keep-out's interior.
        foreach (SceneKeepout keepout in scene.Keepouts)
        {
            gate.Charge(MeterGate.Add(1, 4));
            // Rectangles that only touch, or keep-outs without interior, skip the exact per-piece
            // test.
            if (!OpenOverlap(bounds, keepout.Rect))
                continue;
            foreach (Piece piece in pieces)
            {
                if (MeteredGeometry.IntersectsOpenInterior(gate, piece.General, keepout.Rect))
                {
                    clean = false;
                    string name = piece.Name;
                    if (!sink.Report("KeepoutInterior", edgeId, keepout.Id, () => $"The ink of {name} enters the keep-out interior."))
                        return false;
                    break;
                }
            }
        }
        // Clause 2(g): the first and last segments against the own endpoint's outline.
        foreach (var p in penetration)
        {
            SceneNode node = scene.Nodes[p.IsSource ? edge.FromNode : edge.ToNode];
            if (MeteredGeometry.IntersectsInterior(gate, p.Shape, node.Outline))
            {
                clean = false;
                string what = p.What;
                if (!sink.Report("EndpointPenetration", edgeId, node.Id, () => $"{what} penetrates its own endpoint outline."))
                    return false;
            }
        }
        // Clause 2(i): D against every node outline; against the own endpoints
        // the contact-zone clipped ink is used.
        RouterDyadic d = scene.D;
        foreach (SceneNode node in scene.Nodes)
        {
            gate.Charge(1);
            // The exact shape distance is computed only when the envelopes lie closer than d.
            if (MeteredGeometry.RectDistanceAtLeast(gate, bounds, node.Outline.Bounds, d))
                continue;
            bool ownSource = node.Index == edge.FromNode;
            bool ownTarget = node.Index == edge.ToNode;
            foreach (Piece piece in pieces)
            {
                // When FromNode equals ToNode, the source variant takes precedence. A null
                // variant, which is the arrow against its own target, is not tested.
                ConvexShape? shape = ownSource ? piece.AgainstSource : ownTarget ? piece.AgainstTarget : piece.General;
                if (shape is not null && !MeteredGeometry.DistanceAtLeast(gate, shape, node.Outline, d))
                {
                    clean = false;
                    string name = piece.Name;
                    if (!sink.Report("NodeClearance", edgeId, node.Id, () => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"The ink of {name} is closer than D = {d} to the node.")))
                        return false;
                    break;
                }
            }
        }
        // Clause 2(j): the route header clearance against every header shape.
        foreach (SceneHeader header in scene.Headers)
        {
            gate.Charge(1);
            // A false result means the sink refused a report, so evaluation stops at once.
            if (!ClearOf(ctx, sink, edgeId, header.Source.LaneId, "HeaderClearance", header.Shape, GeometryConstants.RouteHeaderClearance, pieces, bounds, ref clean))
                return false;
        }
        // A chosen port must not be occupied by fixed geometry.
        if (checkSourcePort && !CheckPort(ctx, sink, edgeId, edge.FromNode, fromSide, ref clean))
            return false;
        if (checkTargetPort && !CheckPort(ctx, sink, edgeId, edge.ToNode, toSide, ref clean))
            return false;
        // Clause 2(k): route clearance from every fixed route segment.
        RouterDyadic clearance = GeometryConstants.RouteClearance;
        foreach (FixedRouteInk route in scene.FixedRoutes)
        {
            gate.Charge(1);
            if (MeteredGeometry.RectDistanceAtLeast(gate, bounds, route.Bounds, clearance))
                continue;
            // The reported flag ends the segment loop after the first violating segment, giving at
            // most one report per fixed route. Each segment is also prefiltered by its own bounds.
            bool reported = false;
            for (int s = 0; s < route.SegmentInks.Length && !reported; s++)
            {
                gate.Charge(1);
                ConvexShape seg = route.SegmentInks[s];
                if (MeteredGeometry.RectDistanceAtLeast(gate, bounds, seg.Bounds, clearance))
                    continue;
                foreach (Piece piece in pieces)
                {
                    if (!MeteredGeometry.DistanceAtLeast(gate, piece.General, seg, clearance))
                    {
                        clean = false;
                        reported = true;
                        string name = piece.Name;
                        int segmentIndex = s;
                        if (!sink.Report("FixedRouteClearance", edgeId, route.EdgeId, () => $"The ink of {name} is closer than 8 to fixed segment {segmentIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)}."))
                            return false;
                        break;
                    }
                }
            }
        }
        // Clause 2(l): clearance from fixed arrows and fixed labels.
        foreach (FixedArrowShape arrow in scene.FixedArrows)
        {
            gate.Charge(1);
            // A default or empty EdgeIds list gives no other id. Otherwise the first id names the
            // arrow's owner.
            string? arrowId = arrow.EdgeIds.IsDefaultOrEmpty ? null : arrow.EdgeIds[0];
            if (!ClearOf(ctx, sink, edgeId, arrowId, "FixedArrowClearance", arrow.Triangle, clearance, pieces, bounds, ref clean))
                return false;
        }
        foreach (FixedLabelBox label in scene.FixedLabels)
        {
            gate.Charge(1);
            if (!ClearOf(ctx, sink, edgeId, label.EdgeId, "FixedLabelClearance", label.Shape, GeometryConstants.LabelClearance, pieces, bounds, ref clean))
                return false;
        }
        return clean;
    }

    /// <summary>
    /// Returns true to let Run continue. After a violation it returns the sink's answer, and only
    /// the first piece closer than the clearance is reported.
    /// </summary>
    private static bool ClearOf(
        RuleContext ctx,
        ViolationSink sink,
        string edgeId,
        string? otherId,
        string code,
        ConvexShape obstacle,
        RouterDyadic clearance,
        Piece[] pieces,
        ExactRect bounds,
        ref bool clean)
    {
        MeterGate gate = ctx.Gate;
        if (MeteredGeometry.RectDistanceAtLeast(gate, bounds, obstacle.Bounds, clearance))
            return true;
        foreach (Piece piece in pieces)
        {
            if (!MeteredGeometry.DistanceAtLeast(gate, piece.General, obstacle, clearance))
            {
                clean = false;
                string name = piece.Name;
                return sink.Report(code, edgeId, otherId, () => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"The ink of {name} is closer than {clearance}."));
            }
        }
        return true;
    }

    private static bool CheckPort(RuleContext ctx, ViolationSink sink, string edgeId, int nodeIndex, Side side, ref bool clean)
    {
        ctx.Gate.Charge(1);
        Scene scene = ctx.Scene;
        // Ports on undefined sides and unoccupied ports pass with no charge beyond the single unit
        // above.
        if (!side.IsDefinedSide() || !scene.IsPortOccupied(nodeIndex, side))
            return true;
        clean = false;
        // PortOccupancy stores four slots per node, indexed by nodeIndex * 4 + side index. For
        // example, node 2 and side index 3 give slot 11, which holds an index into OccupiedPorts.
        OccupiedPortInfo owner = scene.OccupiedPorts[scene.PortOccupancy[nodeIndex * 4 + side.Index()]];
        string nodeId = scene.Nodes[nodeIndex].Id;
        return sink.Report("PortOccupied", edgeId, owner.EdgeId, () => $"The {side} port of node {nodeId} is occupied by fixed geometry.");
    }

    /// <summary>
    /// Exact open-interval overlap: rectangles that only touch do not overlap,
    /// and a rectangle without interior overlaps nothing.
    /// </summary>
    private static bool OpenOverlap(ExactRect a, ExactRect b) =>
        b.HasInterior && a.MinX < b.MaxX && b.MinX < a.MaxX && a.MinY < b.MaxY && b.MinY < a.MaxY;

    /// <summary>A penetration test: a terminal shape of the route against the
    /// outline of its own source or target endpoint.</summary>
    private readonly record struct Penetration(ConvexShape Shape, bool IsSource, string What);
}
