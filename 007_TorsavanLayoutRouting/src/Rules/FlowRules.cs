/*
 * Checks routed edges against flow rules and sends each violation found to a ViolationSink.
 * CheckRoute runs structural checks on one route and then, by the route's shape and its edge's
 * flags, the private same-row return, forward jog, return corridor and return lane checks.
 * CheckOwnLabel, CheckRoutePair and CheckRouteVsLabel cover a route with its own label, with
 * another route, and with another edge's label. Each entry point charges its work on the context's
 * MeterGate before the loops that do it. Within a check, a false result from sink.Report ends it
 * at once; otherwise it goes on and returns false once anything failed.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

/// <summary>
/// Flow-owned geometry rules: route shape, straightness, monotone local run,
/// same-row returns and forward jogs, natural-return corridors, return-lane
/// containment, the label-specific checks, and the flow-end-side pair rule.
/// A rule reports only violations it actually found.
/// </summary>
/// <remarks>
/// A route's own label is excluded from the route-versus-label check. The
/// monotone check is per axis: only flow-axis segments must travel with the
/// local sign.
/// </remarks>
internal static class FlowRules
{
    /// <summary>
    /// Fixed work-unit charges for the per-call overhead of the route, shape, own-label and pair
    /// checks; LaneSegmentUnits is also the per-tick cost of every per-segment bulk admission here.
    /// </summary>
    private const long StructuralUnits = 8;
    private const long ShapeConditionUnits = 12;
    private const long LaneSegmentUnits = 6;
    private const long OwnLabelUnits = 12;
    private const long PairUnits = 16;

    /// <summary>
    /// Returns true only when no rule failed. Its own checks report directly, while the shape
    /// helpers report for themselves, so this method only records their failure and asks
    /// sink.StopAtFirst whether to stop.
    /// </summary>
    public static bool CheckRoute(RuleContext ctx, RouteShape route, ViolationSink sink)
    {
        Scene scene = ctx.Scene;
        MeterGate gate = ctx.Gate;
        FlowFrame frame = scene.Frame;
        SceneEdge edge = route.Edge;
        int sign = edge.LocalSign;
        bool forward = !edge.NaturalReturn;
        int segments = route.SegmentCount;
        RouteSegment firstSegment = route.FirstSegment;

        bool clean = true;
        // One charge covers the structural part: StructuralUnits plus one unit per segment, for
        // the monotone scan below.
        gate.Charge(MeterGate.Add(StructuralUnits, MeterGate.Multiply(segments, 1)));

        if (edge.Straight && segments != 1)
        {
            clean = false;
            if (!sink.Report("Straight", edge.Id, null, () =>
                    "A straight edge has exactly two points; this route has " + FlowRuleGeometry.Text(segments) + " segments."))
            {
                return false;
            }
        }

        if (edge.IsDecisionForward && segments != 1)
        {
            clean = false;
            if (!sink.Report("DecisionBranchStraight", edge.Id, null, () =>
                    "A forward decision branch is one straight segment; this route has "
                    + FlowRuleGeometry.Text(segments) + " segments."))
            {
                return false;
            }
        }

        // A forward same-row edge must be exactly one segment running along the cross axis; a
        // three-segment route or a single flow-axis segment both fail here.
        if (forward && edge.SameRow
                    && (segments != 1 || firstSegment.Axis != frame.CrossAxis))
        {
            clean = false;
            if (!sink.Report("SameRowStraight", edge.Id, null, () =>
                    "A same-row forward edge must be one straight segment across the flow."))
            {
                return false;
            }
        }

        // The converse of the previous rule: a lone cross-axis forward segment is allowed only
        // between nodes that share a row.
        if (forward && segments == 1 && firstSegment.Axis == frame.CrossAxis && !edge.SameRow)
        {
            clean = false;
            if (!sink.Report("CrossFlowRows", edge.Id, null, () =>
                    "A straight cross-flow forward edge joins nodes of different rows."))
            {
                return false;
            }
        }

        // Monotone applies only to forward edges and only to flow-axis segments; cross-axis
        // segments may go either way.
        if (forward)
        {
            for (int index = 0; index < segments; index++)
            {
                RouteSegment seg = route.Segments[index];
                if (seg.Axis == frame.FlowAxis && seg.Sign != sign)
                {
                    clean = false;
                    int segmentIndex = index;
                    // A true Report breaks out of the loop, so at most one against-flow segment is
                    // reported per route; a false one ends the whole check.
                    if (sink.Report("Monotone", edge.Id, null, () =>
                            "Segment " + FlowRuleGeometry.Text(segmentIndex) + " travels against the local flow."))
                    {
                        break;
                    }

                    return false;
                }
            }
        }

        // Runs only for a natural return shaped +flow, cross, -flow; a natural return of any other
        // shape is not checked against the same-row rules.
        if (FlowRuleGeometry.IsSameRowReturnShape(scene, route)
            && !CheckSameRowReturn(ctx, route, sink))
        {
            clean = false;
            if (sink.StopAtFirst)
            {
                return false;
            }
        }

        if (FlowRuleGeometry.IsForwardJog(scene, route)
            && !CheckForwardJog(ctx, route, sink))
        {
            clean = false;
            if (sink.StopAtFirst)
            {
                return false;
            }
        }

        if (edge.NaturalReturn && !CheckReturnCorridor(ctx, route, sink))
        {
            clean = false;
            if (sink.StopAtFirst)
            {
                return false;
            }
        }

        // Lane containment runs only when the return edge carries effective return lanes; a null
        // ReturnLanes skips it.
        if (edge.NaturalReturn && edge.ReturnLanes is { } effective
            && !CheckReturnLanes(ctx, route, effective, sink))
        {
            clean = false;
            if (sink.StopAtFirst)
            {
                return false;
            }
        }

        return clean;
    }

    /// <summary>
    /// Checks a route against its own label: corridor clearance for a forward jog, source-lane fit
    /// for a natural return's label, and lane fit in an unfolded laned scene. Returns false if any
    /// of these failed.
    /// </summary>
    public static bool CheckOwnLabel(
        RuleContext ctx, RouteShape route, LabelPlacement label, ViolationSink sink)
    {
        Scene scene = ctx.Scene;
        MeterGate gate = ctx.Gate;
        SceneEdge edge = route.Edge;
        Axis crossAxis = scene.Frame.CrossAxis;
        bool clean = true;
        gate.Charge(OwnLabelUnits);

        // Every jog segment, the first and last included, must keep the corridor distance from the
        // jog's own label box.
        if (FlowRuleGeometry.IsForwardJog(scene, route))
        {
            RouterDyadic distance = GeometryConstants.CorridorDistance(scene.D);
            BulkAdmission bulk = gate.AdmitBulk(route.SegmentCount, LaneSegmentUnits);
            for (int index = 0; index < route.SegmentCount; index++)
            {
                bulk.Tick();
                if (!FlowRuleGeometry.CorridorHolds(route.Segments[index], label.Rect, distance))
                {
                    clean = false;
                    int segmentIndex = index;
                    if (sink.Report("ForwardJog", edge.Id, label.EdgeId, () =>
                            "The jog's own label lies within D + 0.75 of segment "
                            + FlowRuleGeometry.Text(segmentIndex) + "."))
                    {
                        break;
                    }

                    return false;
                }
            }
        }

        // Only the label's span on the cross axis is compared with the lanes; its flow-axis
        // position plays no part in the lane rules below.
        ExactInterval extent = ExactInterval.Of(label.Rect, crossAxis);
        if (edge.NaturalReturn && edge.ReturnLanes is { } lanes)
        {
            RouterDyadic inset = GeometryConstants.LaneItemInset;
            // The allowed span shrinks from both ends by the inset; a source lane [10, 90] with
            // inset i allows labels within [10 + i, 90 - i].
            RouterDyadic low = lanes.Source.Low + inset;
            RouterDyadic high = lanes.Source.High - inset;
            if (!(low <= extent.Low && extent.High <= high))
            {
                clean = false;
                if (!sink.Report("ReturnLabelLane", edge.Id, null, () =>
                        "The return label's cross extent [" + FlowRuleGeometry.Text(extent.Low) + ", "
                        + FlowRuleGeometry.Text(extent.High) + "] leaves the source lane inset ["
                        + FlowRuleGeometry.Text(low) + ", " + FlowRuleGeometry.Text(high) + "]."))
                {
                    return false;
                }
            }
        }

        // OwnerLane returns -1 when the endpoints are in different lanes or either has no lane,
        // and such an edge's label is then skipped.
        if (scene.IsUnfoldedLaned)
        {
            int laneIndex = FlowRuleGeometry.OwnerLane(scene, edge.FromNode, edge.ToNode);
            if (laneIndex >= 0)
            {
                SceneLane lane = scene.Lanes[laneIndex];
                // Widening the label by the inset and asking the lane to contain it is the same
                // test as the narrowed-lane comparison used for return labels.
                ExactInterval inset = extent.Expand(GeometryConstants.LaneItemInset);
                if (!lane.Cross.Contains(inset))
                {
                    clean = false;
                    if (!sink.Report("LaneLabelFit", edge.Id, lane.Id, () =>
                            "The label's cross extent with the 4-point inset ["
                            + FlowRuleGeometry.Text(inset.Low) + ", " + FlowRuleGeometry.Text(inset.High)
                            + "] does not fit its lane."))
                    {
                        return false;
                    }
                }
            }
        }

        return clean;
    }

    /// <summary>
    /// Applies the flow-end-side rule to a pair of different routes; a route paired with itself
    /// passes without a charge.
    /// </summary>
    public static bool CheckRoutePair(
        RuleContext ctx, RouteShape a, RouteShape b, ViolationSink sink)
    {
        if (a.EdgeIndex == b.EdgeIndex)
        {
            return true;
        }

        ctx.Gate.Charge(PairUnits);
        bool clean = true;
        // The rule is asymmetric, with x as the same-row return and y as the intruder, so each
        // route gets a turn in each role.
        if (!CheckFlowEndSidesUnused(ctx, a, b, sink))
        {
            clean = false;
            if (sink.StopAtFirst)
            {
                return false;
            }
        }

        // As the last step, no StopAtFirst test is needed; the result only clears the clean flag.
        if (!CheckFlowEndSidesUnused(ctx, b, a, sink))
        {
            clean = false;
        }

        return clean;
    }

    /// <summary>
    /// Checks a route against another edge's label; its own label is left to CheckOwnLabel. Only
    /// natural returns and forward jogs keep a corridor from labels, and any other route passes.
    /// </summary>
    public static bool CheckRouteVsLabel(
        RuleContext ctx, RouteShape route, LabelPlacement otherLabel, ViolationSink sink)
    {
        if (otherLabel.EdgeIndex == route.EdgeIndex)
        {
            return true;
        }

        Scene scene = ctx.Scene;
        SceneEdge edge = route.Edge;
        // Flat charge for the rule selection, before the per-segment bulk admission.
        ctx.Gate.Charge(8);
        string ruleId;
        if (edge.NaturalReturn)
        {
            ruleId = "ReturnCorridor";
        }
        else if (FlowRuleGeometry.IsForwardJog(scene, route))
        {
            ruleId = "ForwardJog";
        }
        else
        {
            return true;
        }

        RouterDyadic distance = GeometryConstants.CorridorDistance(scene.D);
        Axis flow = scene.Frame.FlowAxis;
        BulkAdmission bulk = ctx.Gate.AdmitBulk(route.SegmentCount, LaneSegmentUnits);
        for (int index = 0; index < route.SegmentCount; index++)
        {
            bulk.Tick();
            RouteSegment segment = route.Segments[index];
            // For a natural return only its against-flow runs must clear the label; for a jog
            // every segment must.
            if (edge.NaturalReturn && (segment.Axis != flow || segment.Sign != -edge.LocalSign))
            {
                continue;
            }

            if (!FlowRuleGeometry.CorridorHolds(segment, otherLabel.Rect, distance))
            {
                int segmentIndex = index;
                // The Report result is ignored, since this check always ends with false at its
                // first failing segment.
                sink.Report(ruleId, edge.Id, otherLabel.EdgeId, () =>
                    "Segment " + FlowRuleGeometry.Text(segmentIndex) + " lies within D + 0.75 of the label of "
                    + otherLabel.EdgeId + ".");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Tests the conditions in order and reports only the first that fails, so a route with several
    /// faults yields one SameRowReturn violation.
    /// </summary>
    private static bool CheckSameRowReturn(RuleContext ctx, RouteShape route, ViolationSink sink)
    {
        Scene scene = ctx.Scene;
        FlowFrame frame = scene.Frame;
        SceneEdge edge = route.Edge;
        int sign = edge.LocalSign;
        SceneNode from = scene.Nodes[edge.FromNode];
        SceneNode to = scene.Nodes[edge.ToNode];
        // Both ends of a same-row return must attach on the flow-end side for the edge's local
        // sign.
        Side side = frame.FlowEndSide(sign);
        ctx.Gate.Charge(12);

        string? failure = null;
        if (!edge.SameRow)
        {
            failure = "Its endpoints are not on one row.";
        }
        else if (!edge.SameLane)
        {
            failure = "Its endpoints are not in one lane.";
        }
        else if (from.Band != to.Band)
        {
            failure = "Its endpoints are not in one band.";
        }
        else if (route.FromSide != side || route.ToSide != side)
        {
            failure = "Both ends must use the flow-end side.";
        }
        else if (scene.IsPortOccupied(from.Index, side) || scene.IsPortOccupied(to.Index, side))
        {
            failure = "A flow-end side of an endpoint is occupied by fixed geometry.";
        }
        else
        {
            RouterDyadic distance = GeometryConstants.CorridorDistance(scene.D);
            Axis flow = frame.FlowAxis;
            // Segment 1 runs along the cross axis, so its Track is a coordinate on the flow axis,
            // the position of the cross run.
            RouterDyadic cross = route.Segments[1].Track;
            // With a positive sign the cross run must lie at least the corridor distance past the
            // larger flow-axis maximum of both boxes, otherwise that far before the smaller
            // minimum; with maxima 40 and 55 and distance d it needs cross >= 55 + d.
            bool below = (sign > 0 ? cross >= RouterDyadic.Max(from.Rect.Max(flow), to.Rect.Max(flow)) + distance
                                   : cross <= RouterDyadic.Min(from.Rect.Min(flow), to.Rect.Min(flow)) - distance);
            if (!below)
            {
                failure = "The cross run at " + FlowRuleGeometry.Text(cross)
                          + " is not D + 0.75 beyond both endpoint boxes.";
            }
        }

        if (failure is null)
        {
            return true;
        }

        // Report's result is not needed, as the method returns false either way.
        sink.Report("SameRowReturn", edge.Id, null, () => failure);
        return false;
    }

    /// <summary>
    /// Checks a forward jog's endpoints and sides, then the corridor distance from every scene node
    /// and fixed label to each jog segment.
    /// </summary>
    private static bool CheckForwardJog(RuleContext ctx, RouteShape route, ViolationSink sink)
    {
        Scene scene = ctx.Scene;
        MeterGate gate = ctx.Gate;
        FlowFrame frame = scene.Frame;
        SceneEdge edge = route.Edge;
        int sign = edge.LocalSign;
        SceneNode from = scene.Nodes[edge.FromNode];
        SceneNode to = scene.Nodes[edge.ToNode];
        bool clean = true;
        gate.Charge(OwnLabelUnits);

        string? failure = null;
        // Only the first failing condition is kept; a failure here is reported but, if the sink
        // lets it go on, the clearance scans still run.
        if (from.Kind == NodeKind.Decision)
        {
            failure = "A jog cannot leave a decision node.";
        }
        else if (!edge.SameLane)
        {
            failure = "A jog connects nodes in one lane or two lane-free nodes.";
        }
        else if (from.Band != to.Band)
        {
            failure = "A jog stays within one band.";
        }
        else if (route.FromSide != frame.FlowEndSide(sign) || route.ToSide != frame.FlowStartSide(sign))
        {
            failure = "A jog leaves the flow-end side and enters the flow-start side.";
        }
        else if (route.Segments[0].Sign != sign || route.Segments[2].Sign != sign)
        {
            failure = "Both flow segments of a jog travel with the local sign.";
        }

        if (failure is not null)
        {
            clean = false;
            if (!sink.Report("ForwardJog", edge.Id, null, () => failure))
            {
                return false;
            }
        }

        RouterDyadic distance = GeometryConstants.CorridorDistance(scene.D);
        int segmentCount = route.SegmentCount;
        // The admission sizes one tick per node and segment pair, and each inner iteration ticks
        // once, skipped pairs included.
        BulkAdmission nodes = gate.AdmitBulk(
            MeterGate.Multiply(scene.Nodes.Length, segmentCount), LaneSegmentUnits);
        foreach (SceneNode node in scene.Nodes)
        {
            for (int index = 0; index < segmentCount; index++)
            {
                nodes.Tick();

                // A node's own ignored start or end segment never reaches it.
                if ((index == 0 && node.Index == edge.FromNode)
                    || (index == segmentCount - 1 && node.Index == edge.ToNode))
                {
                    continue;
                }

                if (!FlowRuleGeometry.CorridorHolds(route.Segments[index], node.Rect, distance))
                {
                    clean = false;
                    int segmentIndex = index;
                    if (sink.Report("ForwardJog", edge.Id, node.Id, () =>
                            "Jog segment " + FlowRuleGeometry.Text(segmentIndex)
                            + " lies within D + 0.75 of node " + node.Id + "."))
                    {
                        // Break leaves only the segment loop, so each node reports at most one
                        // segment and the scan goes on with the next node.
                        break;
                    }

                    return false;
                }
            }
        }

        // Fixed labels are checked against every segment, with no endpoint exemption, unlike the
        // node scan.
        BulkAdmission labels = gate.AdmitBulk(
            MeterGate.Multiply(scene.FixedLabels.Length, segmentCount), LaneSegmentUnits);
        foreach (FixedLabelBox fixedLabel in scene.FixedLabels)
        {
            for (int index = 0; index < segmentCount; index++)
            {
                labels.Tick();
                if (!FlowRuleGeometry.CorridorHolds(route.Segments[index], fixedLabel.Rect, distance))
                {
                    clean = false;
                    int segmentIndex = index;
                    if (sink.Report("ForwardJog", edge.Id, fixedLabel.EdgeId, () =>
                            "Jog segment " + FlowRuleGeometry.Text(segmentIndex)
                            + " lies within D + 0.75 of the fixed label of " + fixedLabel.EdgeId + "."))
                    {
                        // As with nodes, each fixed label reports at most one segment before the
                        // scan moves to the next label.
                        break;
                    }

                    return false;
                }
            }
        }

        return clean;
    }

    /// <summary>
    /// Only against-flow runs, flow-axis segments moving opposite to the local sign, must keep the
    /// corridor distance from nodes and fixed labels.
    /// </summary>
    private static bool CheckReturnCorridor(RuleContext ctx, RouteShape route, ViolationSink sink)
    {
        Scene scene = ctx.Scene;
        MeterGate gate = ctx.Gate;
        SceneEdge edge = route.Edge;
        Axis flow = scene.Frame.FlowAxis;
        int segments = route.SegmentCount;
        RouterDyadic distance = GeometryConstants.CorridorDistance(scene.D);
        bool clean = true;
        // The first pass counts the runs so the bulk admissions below can be sized by runs rather
        // than by all segments.
        ctx.Gate.Charge(segments, 1);

        int runs = 0;
        for (int index = 0; index < segments; index++)
        {
            if (IsAgainstFlowRun(route.Segments[index], flow, edge.LocalSign))
            {
                runs++;
            }
        }

        // A return with no against-flow run has nothing to keep clear and skips both scans.
        if (runs == 0)
        {
            return true;
        }

        BulkAdmission nodes = gate.AdmitBulk(MeterGate.Multiply(scene.Nodes.Length, runs), LaneSegmentUnits);
        foreach (SceneNode node in scene.Nodes)
        {
            for (int index = 0; index < segments; index++)
            {
                RouteSegment segment = route.Segments[index];
                if (!IsAgainstFlowRun(segment, flow, edge.LocalSign))
                {
                    continue;
                }

                // Ticking after the run filter keeps the ticks per node equal to the run count
                // admitted above.
                nodes.Tick();
                // The endpoint exemption applies only when the first or last segment is itself an
                // against-flow run.
                if ((index == 0 && node.Index == edge.FromNode)
                    || (index == segments - 1 && node.Index == edge.ToNode))
                {
                    continue;
                }

                if (!FlowRuleGeometry.CorridorHolds(segment, node.Rect, distance))
                {
                    clean = false;
                    int segmentIndex = index;
                    if (sink.Report("ReturnCorridor", edge.Id, node.Id, () =>
                            "Return run " + FlowRuleGeometry.Text(segmentIndex)
                            + " lies within D + 0.75 of node " + node.Id + "."))
                    {
                        break;
                    }

                    return false;
                }
            }
        }

        BulkAdmission labels = gate.AdmitBulk(
            MeterGate.Multiply(scene.FixedLabels.Length, runs), LaneSegmentUnits);
        foreach (FixedLabelBox fixedLabel in scene.FixedLabels)
        {
            for (int index = 0; index < segments; index++)
            {
                RouteSegment segment = route.Segments[index];
                if (!IsAgainstFlowRun(segment, flow, edge.LocalSign))
                {
                    continue;
                }

                labels.Tick();
                if (!FlowRuleGeometry.CorridorHolds(segment, fixedLabel.Rect, distance))
                {
                    clean = false;
                    int segmentIndex = index;
                    if (sink.Report("ReturnCorridor", edge.Id, fixedLabel.EdgeId, () =>
                            "Return run " + FlowRuleGeometry.Text(segmentIndex)
                            + " lies within D + 0.75 of the fixed label of " + fixedLabel.EdgeId + "."))
                    {
                        break;
                    }

                    return false;
                }
            }
        }

        return clean;
    }

    /// <summary>
    /// Requires each segment's stroke span on the cross axis, widened by the lane inset, to lie
    /// inside the lane that segment belongs to.
    /// </summary>
    private static bool CheckReturnLanes(
        RuleContext ctx, RouteShape route, EffectiveReturnLanes lanes, ViolationSink sink)
    {
        FlowFrame frame = ctx.Scene.Frame;
        SceneEdge edge = route.Edge;
        int segments = route.SegmentCount;
        ImmutableArray<RouteSegment> segs = route.Segments;
        ctx.Gate.Charge(MeterGate.Add(ShapeConditionUnits,
            MeterGate.Multiply(segments, LaneSegmentUnits)));
        bool clean = true;
        int requestSign = frame.RequestSign;

        // Cross-flow exact shape with the underpass back lane:
        // +flow, ±cross, -flow, ∓cross.
        bool under = lanes.CrossLane && lanes.Target is not null && segments == 4
                     && segs[0].Axis == frame.FlowAxis && segs[0].Sign == requestSign
                     && segs[1].Axis == frame.CrossAxis
                     && segs[2].Axis == frame.FlowAxis && segs[2].Sign == -requestSign
                     && segs[3].Axis == frame.CrossAxis && segs[3].Sign == -segs[1].Sign;

        for (int index = 0; index < segments; index++)
        {
            ExactInterval lane;
            if (under)
            {
                // The first cross run leaves the lane; the first segment lies
                // in the source lane and the later ones in the target lane.
                if (index == 1)
                {
                    continue;
                }

                // Under this shape segment 0 uses the source lane and segments 2 and 3 the target
                // lane.
                lane = index == 0 ? lanes.Source : lanes.Target!.Value;
            }
            else
            {
                // A cross-lane return's last segment is exempt; every other
                // segment lies in the source lane.
                if (lanes.CrossLane && index == segments - 1)
                {
                    continue;
                }

                lane = lanes.Source;
            }

            // A flow-axis segment at track 50 with half stroke h and inset i gives [50 - h - i, 50
            // + h + i]; a cross-axis segment widens its along span the same way.
            ExactInterval extent = FlowRuleGeometry
                .StrokeCrossExtent(segs[index], frame.CrossAxis)
                .Expand(GeometryConstants.LaneItemInset);
            if (!lane.Contains(extent))
            {
                clean = false;
                int segmentIndex = index;
                // The rule id tells which shape the failing segment was judged under.
                string ruleId = under ? "UnderBackLane" : "ReturnLane";
                if (!sink.Report(ruleId, edge.Id, null, () =>
                        "Segment " + FlowRuleGeometry.Text(segmentIndex) + " with stroke and 4 clearance spans ["
                        + FlowRuleGeometry.Text(extent.Low) + ", " + FlowRuleGeometry.Text(extent.High)
                        + "] outside its lane [" + FlowRuleGeometry.Text(lane.Low) + ", "
                        + FlowRuleGeometry.Text(lane.High) + "]."))
                {
                    return false;
                }
            }
        }

        return clean;
    }

    /// <summary>Whether edge y leaves the flow-end sides of a same-row return's endpoints unused.</summary>
    private static bool CheckFlowEndSidesUnused(
        RuleContext ctx, RouteShape x, RouteShape y, ViolationSink sink)
    {
        // Only a route with the exact same-row return shape reserves its endpoints' flow-end
        // sides.
        if (!FlowRuleGeometry.IsSameRowReturnShape(ctx.Scene, x))
        {
            return true;
        }

        Side endSide = ctx.Scene.Frame.FlowEndSide(x.Edge.LocalSign);
        int xFrom = x.Edge.FromNode;
        int xTo = x.Edge.ToNode;
        int yFrom = y.Edge.FromNode;
        int yTo = y.Edge.ToNode;
        // Any end of y that attaches to either endpoint of x on x's flow-end side counts,
        // whichever direction y runs.
        bool touches = (y.FromSide == endSide && (yFrom == xFrom || yFrom == xTo))
                       || (y.ToSide == endSide && (yTo == xFrom || yTo == xTo));
        if (!touches)
        {
            return true;
        }

        sink.Report("SameRowReturn", x.EdgeId, y.EdgeId, () =>
            "Edge " + y.EdgeId + " uses a flow-end side of the same-row return's endpoints.");
        return false;
    }

    /// <summary>
    /// True for a flow-axis segment moving opposite to the local sign; cross-axis segments never
    /// count.
    /// </summary>
    private static bool IsAgainstFlowRun(RouteSegment segment, Axis flow, int localSign)
    {
        return segment.Axis == flow && segment.Sign == -localSign;
    }
}
