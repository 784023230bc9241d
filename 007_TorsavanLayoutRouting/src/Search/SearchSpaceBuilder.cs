/*
 * Builds the candidate coordinate sets the router searches over: a shared base set per axis, plus
 * per-edge track and label-start sets made on request. Build computes the lane-need targets once,
 * fills the X and Y base arrays through BuildState, stores them with SetBase, and hands a
 * SearchSpace the CreateEdgeSpace delegate, which reads those stored bases and so needs SetBase to
 * have run first. Every candidate is an exact RouterDyadic offset from scene geometry, rounded to
 * float in a stated direction by ValueCollector, which drops values outside a window and meters
 * each one against the MeterGate. Collected values are sorted and deduplicated, and per-edge track
 * sets also gain representable midpoints.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

/// <summary>Extract phase (1.b.2). Stateless splitter.</summary>
internal static class SearchSpaceBuilder
{
    /// <summary>
    /// Per-value unit count passed to AdmitBulk for each ordinary derived value, both in
    /// WithMidpoints and in ValueCollector.Admit.
    /// </summary>
    private const long DerivedValueUnits = 6;
    /// <summary>
    /// Unit count passed to MeteredSort for each comparison.
    /// </summary>
    private const long SortComparisonUnits = 1;

    /// <summary>
    /// Returns a SearchSpace whose base arrays are fixed here while per-edge spaces come from the
    /// CreateEdgeSpace delegate; a null context throws ArgumentNullException before anything is
    /// charged.
    /// </summary>
    public static SearchSpace Build(RuleContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Lane-need targets are computed once and shared by the base collection and every later
        // per-edge collection.
        BuildState build = new(ctx, LaneNeedTargets.Compute(ctx));
        ImmutableArray<float> baseX = build.BuildBase(Axis.X);
        ImmutableArray<float> baseY = build.BuildBase(Axis.Y);
        // Must happen before any CreateEdgeSpace call, since labelled tracks, label starts and the
        // unlabelled cache all read the stored bases.
        build.SetBase(baseX, baseY);
        ctx.Gate.Charge(ctx.Scene.Edges.Length);
        return new SearchSpace(baseX, baseY, ctx.Scene.Edges.Length, build.CreateEdgeSpace);
    }

    /// <summary>
    /// Sorts the array in place with metered comparisons, then keeps each value that differs from
    /// its predecessor, so the result is strictly ascending; for example 3, 1, 3, 2 becomes 1, 2,
    /// 3. An empty array yields an empty result, and because == treats 0 and -0 as equal only one
    /// zero survives.
    /// </summary>
    private static ImmutableArray<float> SortAndDeduplicate(
        MeterGate gate,
        float[] values)
    {
        MeteredSort.Sort(
            gate,
            values,
            FloatAscending.Instance,
            SortComparisonUnits);
        // The dedupe scan is metered separately, one tick per element, including dropped
        // duplicates.
        BulkAdmission scan = gate.AdmitBulk(values.Length);
        ImmutableArray<float>.Builder result = ImmutableArray.CreateBuilder<float>(values.Length);
        for (int index = 0; index < values.Length; index++)
        {
            scan.Tick();
            if (index == 0 || values[index] != values[index - 1])
            {
                result.Add(values[index]);
            }
        }

        return result.ToImmutable();
    }

    // Insert each midpoint lattice-representably when one exists
    // (Torsavan.Layout.Routing.spec.md 1.5).
    private static ImmutableArray<float> WithMidpoints(
        MeterGate gate,
        ImmutableArray<float> sorted)
    {
        // With fewer than two values there is no gap to split, so the input is returned without
        // any metering.
        if (sorted.Length < 2)
        {
            return sorted;
        }
        // A sorted array of n values has n - 1 gaps, so at most n - 1 midpoints are inserted and
        // the builder's capacity of 2n - 1 is never exceeded.
        int midpoints = sorted.Length - 1;
        BulkAdmission admission = gate.AdmitBulk(midpoints, DerivedValueUnits);
        ImmutableArray<float>.Builder result =
            ImmutableArray.CreateBuilder<float>(sorted.Length + midpoints);
        // Charges for the full output size up front, even when some midpoints are later rejected.
        gate.Charge(MeterGate.Add(sorted.Length, midpoints));
        result.Add(sorted[0]);
        for (int i = 1; i < sorted.Length; i++)
        {
            admission.Tick();
            RouterDyadic low = RouterDyadic.FromFloat(sorted[i - 1]);
            RouterDyadic high = RouterDyadic.FromFloat(sorted[i]);
            // The midpoint is computed exactly as (low + high) / 2 in dyadic arithmetic and only
            // then rounded; for neighbours 1 and 2 it is 1.5, and an input of 1, 2, 4 becomes 1,
            // 1.5, 2, 3, 4.
            if (((low + high).Half()).TryRoundToFloat(RoundingDirection.NearestEven, out float rounded))
            {
                RouterDyadic exact = RouterDyadic.FromFloat(rounded);
                // Rounding lands on an endpoint when the two floats are adjacent; the strict check
                // rejects that, so the output stays strictly ascending with no duplicates.
                if (low < exact && exact < high)
                {
                    result.Add(rounded);
                }
            }

            result.Add(sorted[i]);
        }

        return result.ToImmutable();
    }

/// <summary>
/// Holds the context and lane targets for one Build call and produces the base arrays and per-edge
/// spaces; the base fields stay default until SetBase runs.
/// </summary>
private sealed class BuildState(
        RuleContext ctx,
        ImmutableArray<LaneNeedTarget> laneTargets)
    {
        private Scene Scene => ctx.Scene;

        private MeterGate Gate => ctx.Gate;

        /// <summary>
        /// Sorted, deduplicated base coordinates without midpoints; midpoints are added only when
        /// an edge space is made.
        /// </summary>
        private ImmutableArray<float> _baseX;

        private ImmutableArray<float> _baseY;

        /// <summary>
        /// Shared EdgeSpace for every unlabelled edge, built on the first request and reused, so
        /// its midpoint work is metered once.
        /// </summary>
        private EdgeSpace? _unlabelled;

        public void SetBase(ImmutableArray<float> baseX, ImmutableArray<float> baseY)
        {
            _baseX = baseX;
            _baseY = baseY;
        }

        private ImmutableArray<float> Base(Axis axis) =>
            axis == Axis.X ? _baseX : _baseY;

        // 1.b.2: lane-usable band on axis a.
        private (RouterDyadic Low, RouterDyadic High) TrackWindow(Axis axis) => (
            Scene.Pool.Min(axis) + GeometryConstants.HalfStroke,
            Scene.Pool.Max(axis) - GeometryConstants.HalfStroke);

        /// <summary>
        /// Collects base candidates clipped to the track window (pool bounds inset by half a
        /// stroke) and returns them sorted and deduplicated, without midpoints.
        /// </summary>
        public ImmutableArray<float> BuildBase(Axis axis)
        {
            (RouterDyadic low, RouterDyadic high) = TrackWindow(axis);
            ValueCollector values = new(Gate, low, high);
            AddBaseValues(values, axis);
            return SortAndDeduplicate(Gate, values.ToArray());
        }

        /// <summary>
        /// Adds, for one axis, rounded coordinates at fixed clearances from each scene feature;
        /// low-side values round toward negative and high-side values toward positive, so rounding
        /// never shrinks a clearance. Lane-related values are added only when axis is the frame's
        /// cross axis.
        /// </summary>
        private void AddBaseValues(ValueCollector values, Axis axis)
        {
            Scene scene = Scene;
            RouterDyadic h = GeometryConstants.HalfStroke;
            RouterDyadic corridor = GeometryConstants.CorridorDistance(scene.D);
            RouterDyadic header = GeometryConstants.RouteHeaderClearance + h;
            RouterDyadic parallelSpacing = GeometryConstants.ParallelTrackSpacing;
            RouterDyadic routeClearance = GeometryConstants.RouteClearance + h;
            RouterDyadic labelClearance = GeometryConstants.LabelClearance + h;
            RouterDyadic laneItemInset = GeometryConstants.LaneItemInset + h;
            // C_x(a): port coordinates of nodes.
            values.Admit(MeterGate.Multiply(scene.Nodes.Length, 4));
            // Port values share one admission of four per node, so the collector throws if the
            // ports across all nodes outnumber four times the node count.
            foreach (SceneNode node in scene.Nodes)
            {
                foreach (ExactPoint port in node.Ports)
                {
                    values.Add(port.Get(axis), RoundingDirection.NearestEven);
                }
            }

            // Route-to-block, header, and fixed-ink clearance references.
            values.Admit(MeterGate.Multiply(scene.Nodes.Length, 2));
            foreach (SceneNode node in scene.Nodes)
            {
                values.AddBelowAbove(
                    node.Rect.Min(axis),
                    node.Rect.Max(axis),
                    corridor);
            }

            values.Admit(MeterGate.Multiply(scene.Keepouts.Length, 2));
            foreach (SceneKeepout keepout in scene.Keepouts)
            {
                values.AddBelowAbove(
                    keepout.Rect.Min(axis),
                    keepout.Rect.Max(axis),
                    h);
            }

            values.Admit(MeterGate.Multiply(scene.Headers.Length, 2));
            foreach (SceneHeader frameHeader in scene.Headers)
            {
                values.AddBelowAbove(
                    frameHeader.Rect.Min(axis),
                    frameHeader.Rect.Max(axis),
                    header);
            }

            foreach (FixedRouteInk route in scene.FixedRoutes)
            {
                // Each fixed route admits two values per segment.
                values.Admit(MeterGate.Multiply(route.Segments.Length, 2));
                foreach (RouteSegment segment in route.Segments)
                {
                    // A segment lying along this axis contributes its extent ends, while a
                    // crossing segment contributes its track coordinate on both sides, each at the
                    // parallel track spacing.
                    if (segment.Axis == axis)
                    {
                        values.AddBelowAbove(
                            segment.AlongLow,
                            segment.AlongHigh,
                            parallelSpacing);
                    }
                    else
                    {
                        values.AddBelowAbove(
                            segment.Track,
                            segment.Track,
                            parallelSpacing);
                    }
                }
            }

            values.Admit(MeterGate.Multiply(scene.FixedArrows.Length, 2));
            foreach (FixedArrowShape arrow in scene.FixedArrows)
            {
                values.AddBelowAbove(
                    arrow.Triangle.Bounds.Min(axis),
                    arrow.Triangle.Bounds.Max(axis),
                    routeClearance);
            }

            values.Admit(MeterGate.Multiply(scene.FixedLabels.Length, 2));
            foreach (FixedLabelBox label in scene.FixedLabels)
            {
                values.AddBelowAbove(
                    label.Rect.Min(axis),
                    label.Rect.Max(axis),
                    labelClearance);
            }

            // Pool interior, for tracks constrained only by fixed ink.
            values.Admit(2);
            // Inset by h, these two values equal the track window ends whenever those round
            // exactly.
            values.AddInside(scene.Pool.Min(axis), scene.Pool.Max(axis), h);

            // Lane values (spec 1.b.2) belong to the cross axis only.
            if (axis != scene.Frame.CrossAxis)
            {
                return;
            }

            // Lane-item inset: inner extensions of lane edges keep
            // their lane.
            values.Admit(MeterGate.Multiply(scene.Lanes.Length, 2));
            foreach (SceneLane lane in scene.Lanes)
            {
                values.AddInside(
                    lane.Cross.Low,
                    lane.Cross.High,
                    laneItemInset);
            }

            // §6.5.5: exact cross references with both edge clearances.
            values.AdmitTargets(MeterGate.Multiply(laneTargets.Length, 2));
            // AdmitTargets is required because AddTarget throws under a plain Admit; each target
            // yields at most two tracks, inset from its ends and rounded inward, kept only if a
            // stroke from exact - h to exact + h realizes the target.
            foreach (LaneNeedTarget target in laneTargets)
            {
                values.AddTarget(
                    target,
                    target.Low + laneItemInset,
                    RoundingDirection.TowardPositive,
                    h,
                    h,
                    exactLowEnd: false);
                values.AddTarget(
                    target,
                    target.High - laneItemInset,
                    RoundingDirection.TowardNegative,
                    h,
                    h,
                    exactLowEnd: false);
            }

            // Return-lane cross span inset for edges with a return lane
            // (spec 1.b.2 and 6.5.3).
            BulkAdmission returnLanes = Gate.AdmitBulk(scene.Edges.Length);
            // Every edge ticks this bulk admission, including edges without a return lane.
            foreach (SceneEdge edge in scene.Edges)
            {
                returnLanes.Tick();
                if (edge.ReturnLanes is not { } ret)
                {
                    continue;
                }
                // Admits two values for the source span alone and four when a target span is also
                // present, matching the AddInside calls below.
                values.Admit(ret.Target is null ? 2 : 4);
                values.AddInside(ret.Source.Low, ret.Source.High, laneItemInset);
                if (ret.Target is ExactInterval target)
                {
                    values.AddInside(target.Low, target.High, laneItemInset);
                }
            }
        }

        /// <summary>
        /// An unlabelled edge gets the shared base-with-midpoints space and no label starts; a
        /// labelled edge gets its own track arrays built now, with label starts built only when the
        /// delegate is called for an axis.
        /// </summary>
        public EdgeSpace CreateEdgeSpace(int edgeIndex)
        {
            SceneEdge edge = Scene.Edges[edgeIndex];
            if (!edge.HasLabel)
            {
                return _unlabelled ??= new EdgeSpace(
                    WithMidpoints(Gate, _baseX),
                    WithMidpoints(Gate, _baseY),
                    static _ => ImmutableArray<float>.Empty);
            }

            ImmutableArray<float> xMain = LabelledTracks(edge, Axis.X);
            ImmutableArray<float> yMain = LabelledTracks(edge, Axis.Y);
            // The lambda captures edge, so LabelStarts runs, and is metered, again on each
            // invocation.
            return new EdgeSpace(xMain, yMain, axis => LabelStarts(edge, axis));
        }

        /// <summary>
        /// Refinement of end-carrier layers so the carrier's standard
        /// encoding arrives exactly, per the spec 6.5.3 derivation.
        /// </summary>
        private void AddEndCarrierBends(
            ValueCollector values,
            SceneEdge edge,
            Axis axis)
        {
            Scene scene = Scene;
            RouterDyadic along = axis == Axis.X
                ? edge.LabelWidth
                : edge.LabelHeight;
            // A source-side bend clears the port by D plus the full label extent plus the bend
            // trim; the target side uses the label terminal zone in place of D.
            RouterDyadic bendAway = scene.D + along + GeometryConstants.BendTrim;
            RouterDyadic terminalBend = GeometryConstants.LabelTerminalZone + along
                + GeometryConstants.BendTrim;
            SceneNode source = scene.Nodes[edge.FromNode];
            SceneNode target = scene.Nodes[edge.ToNode];
            values.Admit(MeterGate.Multiply(edge.PortPairs.Length, 2));
            // Only ports whose outward normal lies on this axis contribute, so each pair adds
            // zero, one or two values within its admitted two.
            foreach (PortPair pair in edge.PortPairs)
            {
                if (pair.From.NormalAxis() == axis)
                {
                    values.AddAway(
                        source.Port(pair.From).Get(axis),
                        pair.From.OutwardSign(),
                        bendAway);
                }

                if (pair.To.NormalAxis() == axis)
                {
                    values.AddAway(
                        target.Port(pair.To).Get(axis),
                        pair.To.OutwardSign(),
                        terminalBend);
                }
            }
        }

        /// <summary>
        /// Clearances are widened by half the label extent so a label centred on the track still
        /// keeps them; the base is then appended and the union sorted, deduplicated and given
        /// midpoints.
        /// </summary>
        private ImmutableArray<float> LabelledTracks(SceneEdge edge, Axis axis)
        {
            Scene scene = Scene;
            (RouterDyadic low, RouterDyadic high) = TrackWindow(axis);
            ValueCollector values = new(Gate, low, high);

            // C_y(L) (6.5.7): labels admit the shared base too.
            RouterDyadic size = (axis == Axis.X ? edge.LabelWidth : edge.LabelHeight).Half();
            // With D = 4 and a label height of 6, size is 3 and Y tracks sit 7 below and 7 above
            // each node.
            RouterDyadic nodeAndCorridorClearance = scene.D + size;
            RouterDyadic labelClearance = GeometryConstants.LabelClearance + size;
            // "The same derived constant with the anchor extent added":
            // the derivation's label side of the end-carrier bend
            // (6.5.3); without it the label reference b_t + s lands on
            // a node corner+corridor and no fixed label term encodes a
            // label box equal to that node's corner box.
            RouterDyadic bendTrim = GeometryConstants.BendTrim + size;

            // Node and header and keepout values around label boxes
            // (spec §4.4, §4.5, §4.8).
            values.Admit(MeterGate.Multiply(scene.Nodes.Length, 2));
            foreach (SceneNode node in scene.Nodes)
            {
                values.AddBelowAbove(
                    node.Rect.Min(axis),
                    node.Rect.Max(axis),
                    nodeAndCorridorClearance);
            }

            values.Admit(MeterGate.Multiply(scene.Headers.Length, 2));
            foreach (SceneHeader header in scene.Headers)
            {
                values.AddBelowAbove(
                    header.Rect.Min(axis),
                    header.Rect.Max(axis),
                    labelClearance);
            }

            values.Admit(MeterGate.Multiply(scene.Keepouts.Length, 2));
            foreach (SceneKeepout keepout in scene.Keepouts)
            {
                values.AddBelowAbove(
                    keepout.Rect.Min(axis),
                    keepout.Rect.Max(axis),
                    size);
            }

            // Admit fixed label values around this edge's anchors.
            values.Admit(MeterGate.Multiply(scene.FixedLabels.Length, 2));
            foreach (FixedLabelBox fixedLabel in scene.FixedLabels)
            {
                values.AddBelowAbove(
                    fixedLabel.Rect.Min(axis),
                    fixedLabel.Rect.Max(axis),
                    labelClearance);
            }

            // Fixed-route segment values (spec §4.7): tracks of segments
            // crossing this axis, with the bend trim.
            foreach (FixedRouteInk route in scene.FixedRoutes)
            {
                values.Admit(MeterGate.Multiply(route.Segments.Length, 2));
                foreach (RouteSegment segment in route.Segments)
                {
                    // Only crossing segments produce values, yet two per segment are admitted for
                    // all of them; the admission is an upper bound, not an exact count.
                    if (segment.Axis != axis)
                    {
                        values.AddBelowAbove(
                            segment.Track,
                            segment.Track,
                            bendTrim);
                    }
                }
            }

            // Pool interior: rect at b respects the pool's far edge.
            values.Admit(2);
            values.AddInside(scene.Pool.Min(axis), scene.Pool.Max(axis), size);
            // End-carrier bends share this window and open their own admission inside
            // AddEndCarrierBends.
            AddEndCarrierBends(values, edge, axis);

            // Spec mentions label values on the cross axis only.
            if (axis == scene.Frame.CrossAxis)
            {
                // Label bands, return-lane sources and lane targets feed tracks only on the cross
                // axis.
                if (edge.LabelCrossBand is ExactInterval band)
                {
                    values.Admit(2);
                    values.AddInside(band.Low, band.High, labelClearance);
                }

                if (edge.ReturnLanes is { } returnLane)
                {
                    values.Admit(2);
                    values.AddInside(returnLane.Source.Low, returnLane.Source.High, labelClearance);
                }

                values.AdmitTargets(MeterGate.Multiply(laneTargets.Length, 2));
                foreach (LaneNeedTarget target in laneTargets)
                {
                    // The checked span is exact ± size, the label box centred on the track, and
                    // exactLowEnd drops a candidate whose low edge is not itself a float.
                    values.AddTarget(
                        target,
                        target.Low + labelClearance,
                        RoundingDirection.TowardPositive,
                        size,
                        size, exactLowEnd: true);
                    values.AddTarget(
                        target,
                        target.High - labelClearance,
                        RoundingDirection.TowardNegative,
                        size,
                        size, exactLowEnd: true);
                }
            }

            // Base values skip the window check and the Admit budget; they were already clipped to
            // the same track window when the base was built.
            values.AppendAll(Base(axis));
            return WithMidpoints(Gate, SortAndDeduplicate(Gate, values.ToArray()));
        }

        // V_x(u, c): rect anchors at candidates near node b_c ± h (§4.8);
        // the anchor extent is the label's full size on the axis.
        private ImmutableArray<float> LabelStarts(SceneEdge edge, Axis axis)
        {
            Scene scene = Scene;
            RouterDyadic along = axis == Axis.X ? edge.LabelWidth : edge.LabelHeight;
            // The window runs from the pool's low edge to its high edge minus the label extent, so
            // any kept start leaves the whole label box inside the pool.
            ValueCollector values = new(
                Gate,
                scene.Pool.Min(axis),
                scene.Pool.Max(axis) - along);
            RouterDyadic clear = GeometryConstants.LabelClearance;
            RouterDyadic bendTrim = GeometryConstants.BendTrim;
            values.Admit(MeterGate.Multiply(scene.Nodes.Length, 2));
            foreach (SceneNode node in scene.Nodes)
            {
                // AddStarts places one box wholly below the feature and one wholly above; for a
                // node spanning 10 to 20 with D = 2 and along = 5, the starts are 3 (box 3 to 8)
                // and 22 (box 22 to 27).
                values.AddStarts(node.Rect.Min(axis), node.Rect.Max(axis), scene.D, along);
            }

            values.Admit(MeterGate.Multiply(scene.Headers.Length, 2));
            foreach (SceneHeader header in scene.Headers)
            {
                values.AddStarts(
                    header.Rect.Min(axis),
                    header.Rect.Max(axis),
                    clear,
                    along);
            }

            values.Admit(MeterGate.Multiply(scene.Keepouts.Length, 2));
            foreach (SceneKeepout keepout in scene.Keepouts)
            {
                values.AddStarts(
                    keepout.Rect.Min(axis),
                    keepout.Rect.Max(axis),
                    RouterDyadic.Zero,
                    along);
            }

            values.Admit(MeterGate.Multiply(scene.FixedLabels.Length, 2));
            foreach (FixedLabelBox fixedLabel in scene.FixedLabels)
            {
                values.AddStarts(
                    fixedLabel.Rect.Min(axis),
                    fixedLabel.Rect.Max(axis),
                    clear,
                    along);
            }

            // Per-segment fixed-route ink starts (spec §7.8, §6.3.4,
            // §4.8.3): a label rect clears every drawn segment, not
            // just the route's bounding extent.
            foreach (FixedRouteInk route in scene.FixedRoutes)
            {
                values.Admit(MeterGate.Multiply(route.SegmentInks.Length, 2));
                foreach (ConvexShape segment in route.SegmentInks)
                {
                    values.AddStarts(
                        segment.Bounds.Min(axis),
                        segment.Bounds.Max(axis),
                        clear,
                        along);
                }
            }

            values.Admit(MeterGate.Multiply(scene.FixedArrows.Length, 2));
            foreach (FixedArrowShape arrow in scene.FixedArrows)
            {
                values.AddStarts(
                    arrow.Triangle.Bounds.Min(axis),
                    arrow.Triangle.Bounds.Max(axis),
                    clear,
                    along);
            }

            ImmutableArray<float> basis = Base(axis);
            values.Admit(MeterGate.Multiply(basis.Length, 2));
            foreach (float baseValue in basis)
            {
                RouterDyadic value = RouterDyadic.FromFloat(baseValue);
                // Each base track gives a start whose box ends the bend trim before it and one
                // whose box begins the bend trim after it.
                values.AddStarts(value, value, bendTrim, along);
            }

            // Starts clearing the arrowheads at every node port, across
            // and along the arrow.
            RouterDyadic arrowAcross = GeometryConstants.ArrowHalfBase + clear;
            RouterDyadic arrowAlong = GeometryConstants.ArrowLength + clear;
            // Four starts per port are admitted as sixteen per node, so total ports must not
            // exceed four times the node count.
            values.Admit(MeterGate.Multiply(scene.Nodes.Length, 16));
            foreach (SceneNode node in scene.Nodes)
            {
                foreach (ExactPoint port in node.Ports)
                {
                    RouterDyadic coordinate = port.Get(axis);
                    // Each port yields starts clearing the arrow half-base and the arrow length,
                    // each below and above the port coordinate.
                    values.AddStarts(coordinate, coordinate, arrowAcross, along);
                    values.AddStarts(coordinate, coordinate, arrowAlong, along);
                }
            }

            values.Admit(2);
            // These two starts put the box flush with each pool end, rounded inward; they equal
            // the window bounds when those are floats.
            values.Add(
                scene.Pool.Min(axis),
                RoundingDirection.TowardPositive);
            values.Add(
                scene.Pool.Max(axis) - along,
                RoundingDirection.TowardNegative);

            // Lane-based starts belong to the cross axis only
            // (spec 1.b.3).
            if (axis == scene.Frame.CrossAxis)
            {
                values.AdmitTargets(MeterGate.Multiply(laneTargets.Length, 2));
                foreach (LaneNeedTarget target in laneTargets)
                {
                    // Starts are checked as boxes from exact to exact + along; the low start
                    // clears the target's low end by clear and the high start's box ends clear
                    // before its high end.
                    values.AddTarget(
                        target,
                        target.Low + clear,
                        RoundingDirection.TowardPositive,
                        RouterDyadic.Zero,
                        along,
                        exactLowEnd: false);
                    values.AddTarget(
                        target,
                        target.High - clear - along,
                        RoundingDirection.TowardNegative,
                        RouterDyadic.Zero,
                        along,
                        exactLowEnd: false);
                }
            }

            // Label starts get no midpoints, unlike tracks.
            return SortAndDeduplicate(Gate, values.ToArray());
        }
    }

    /// <summary>
    /// Accumulates rounded float candidates inside the inclusive window from low to high. Every
    /// value must be pre-admitted: Admit or AdmitTargets opens a budget of count values, each
    /// TryRound spends one whether the value is kept or not, and exceeding the budget throws
    /// InvalidOperationException.
    /// </summary>
    private sealed class ValueCollector(
        MeterGate gate,
        RouterDyadic low,
        RouterDyadic high)
    {
        /// <summary>
        /// Per-value unit count for target admissions, used in place of DerivedValueUnits.
        /// </summary>
        private const long TargetValueUnits = 19;

        private readonly List<float> _values = [];

        /// <summary>
        /// Current admission; each Admit or AdmitTargets replaces it, discarding any unspent
        /// budget.
        /// </summary>
        private BulkAdmission? _admission;

        private long _remaining;

        /// <summary>
        /// True only under an AdmitTargets budget; AddTarget checks it, and a later Admit clears
        /// it.
        /// </summary>
        private bool _rechecksAdmitted;

        public void Admit(long count)
        {
            _admission = gate.AdmitBulk(count, DerivedValueUnits);
            _remaining = count;
            _rechecksAdmitted = false;
        }

        public void AdmitTargets(long count)
        {
            _admission = gate.AdmitBulk(
                count,
                TargetValueUnits);
            _remaining = count;
            _rechecksAdmitted = true;
        }

        /// <summary>
        /// Keeps the value only when it rounds to a float that lands in the window; rejected values
        /// still consume budget.
        /// </summary>
        public void Add(RouterDyadic value, RoundingDirection direction)
        {
            if (TryRound(value, direction, out float rounded, out _))
            {
                _values.Add(rounded);
            }
        }

        /// <summary>
        /// Rounds the candidate, then keeps it only if the span from exact - below to exact + above
        /// realizes the target; with exactLowEnd the span's low end must also be exactly a float.
        /// </summary>
        public void AddTarget(
            LaneNeedTarget target,
            RouterDyadic value,
            RoundingDirection direction,
            RouterDyadic below,
            RouterDyadic above,
            bool exactLowEnd)
        {
            if (!_rechecksAdmitted)
            {
                throw new InvalidOperationException(
                    "A lane-need target value was not admitted with its recheck.");
            }
            if (!TryRound(
                    value,
                    direction,
                    out float rounded,
                    out RouterDyadic exact))
            {
                return;
            }
            RouterDyadic derivedLow = exact - below;
            if (exactLowEnd && !derivedLow.TryToFloatExact(out _))
            {
                return;
            }

            if (target.IsRealizedBy(derivedLow, exact + above))
            {
                _values.Add(rounded);
            }
        }

        /// <summary>
        /// The window test uses the rounded value converted back to exact form, so rounding
        /// direction decides edge cases: a value just below low rounded toward positive can still
        /// pass. exact stays zero when rounding fails.
        /// </summary>
        private bool TryRound(
            RouterDyadic value,
            RoundingDirection direction,
            out float rounded,
            out RouterDyadic exact)
        {
            if (_admission is null || _remaining <= 0)
            {
                throw new InvalidOperationException(
                    "A derived value was not admitted before it was computed.");
            }

            // Budget is spent before rounding, so failed and out-of-window values count too.
            _remaining--;
            _admission.Tick();
            exact = RouterDyadic.Zero;
            if (!value.TryRoundToFloat(direction, out rounded))
            {
                return false;
            }

            exact = RouterDyadic.FromFloat(rounded);
            return low <= exact && exact <= high;
        }

        /// <summary>
        /// Adds one value offset below low, rounded down, and one above high, rounded up, so each
        /// keeps at least the offset from the span.
        /// </summary>
        public void AddBelowAbove(
            RouterDyadic low,
            RouterDyadic high,
            RouterDyadic offset)
        {
            Add(
                low - offset,
                RoundingDirection.TowardNegative);
            Add(
                high + offset,
                RoundingDirection.TowardPositive);
        }

        /// <summary>
        /// Adds values inset from both ends and rounded inward, so they stay at least offset inside
        /// the span; for a span 0 to 10 with offset 1 they are 1 and 9.
        /// </summary>
        public void AddInside(RouterDyadic low, RouterDyadic high, RouterDyadic offset)
        {
            Add(low + offset, RoundingDirection.TowardPositive);
            Add(high - offset, RoundingDirection.TowardNegative);
        }

        /// <summary>
        /// Moves from origin by offset toward positive for a positive sign and toward negative
        /// otherwise, including zero, rounding in the direction of the move.
        /// </summary>
        public void AddAway(RouterDyadic origin, int sign, RouterDyadic offset)
        {
            if (sign > 0)
            {
                Add(origin + offset, RoundingDirection.TowardPositive);
            }
            else
            {
                Add(origin - offset, RoundingDirection.TowardNegative);
            }
        }

        /// <summary>
        /// Produces start coordinates for a box of length size: one whose box ends clear below low,
        /// one whose box starts clear above high.
        /// </summary>
        public void AddStarts(
            RouterDyadic low,
            RouterDyadic high,
            RouterDyadic clear,
            RouterDyadic size)
        {
            Add(
                low - clear - size,
                RoundingDirection.TowardNegative);
            Add(high + clear, RoundingDirection.TowardPositive);
        }

        /// <summary>
        /// Skips both the window filter and the Admit budget, metering one tick per value through a
        /// separate bulk admission.
        /// </summary>
        public void AppendAll(ImmutableArray<float> values)
        {
            BulkAdmission scan = gate.AdmitBulk(values.Length);
            foreach (float value in values)
            {
                scan.Tick();
                _values.Add(value);
            }
        }

        /// <summary>
        /// Charges the gate for the current count and returns a copy, so later adds do not change
        /// the returned array.
        /// </summary>
        public float[] ToArray()
        {
            gate.Charge(_values.Count);
            return [.. _values];
        }
    }

    private sealed class FloatAscending : IComparer<float>
    {
        public static readonly FloatAscending Instance = new();

        /// <summary>
        /// Orders ascending and returns 0 for equal values, which includes 0 and -0.
        /// </summary>
        public int Compare(float x, float y) =>
            x < y ? -1 : x > y ? 1 : 0;
    }
}
