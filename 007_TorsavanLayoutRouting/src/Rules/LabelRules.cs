/*
 * Checks one edge's label placement against its own route and the scene, and reports each broken
 * rule to a ViolationSink. Check runs the steps in order: label size, finding a carrier segment,
 * the per-carrier rules in CheckCarrier, the cross band, pool containment, keep-outs, clearances
 * to nodes, headers and the edge's own ink, and finally CheckFixed for fixed routes, arrows and
 * labels. Every step charges the MeterGate before or while it tests. A Report call that returns
 * false ends the check at once with false; otherwise failures accumulate in ok and checking goes
 * on. TryGetTrimmedInterval and TryGetEligibleInterval compute the along-axis range that
 * CheckCarrier tests.
 */
using System;
using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using static System.FormattableString;

namespace Torsavan.Layout.Routing.Rules;

internal static class LabelRules
{
    private const long CarrierTestUnits = 5;
    private const long SizeUnits = 2;
    private const long CentredUnits = 3;
    private const long TrimUnits = 3;
    private const long TerminalLimitUnits = 2;
    private const long ContainmentUnits = 2;
    private const long OffsetUnits = 2;
    private const long CrossBandUnits = 4;

    /// <summary>
    /// Returns the Index of the first segment, in route order, whose track lies within the label's
    /// cross extent (ends included) and whose along interval overlaps the label's along extent by
    /// positive length, or -1 if none does. The gate is charged once per segment tested, so a match
    /// found early costs less.
    /// </summary>
    public static int FindCarrier(MeterGate gate, RouteShape route, ExactRect label)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(route);
        var segments = route.Segments;
        for (var i = 0; i < segments.Length; i++)
        {
            gate.Charge(CarrierTestUnits);
            var segment = segments[i];
            var across = segment.Axis.Other();
            if (label.Min(across) <= segment.Track &&
                segment.Track <= label.Max(across) &&
                segment.AlongInterval.OverlapsPositively(ExactInterval.Of(label, segment.Axis)))
                return segment.Index;
        }
        return -1;
    }

    public static bool TryGetTrimmedInterval(
        RuleContext ctx,
        RouteShape route,
        int segmentIndex,
        out ExactInterval interval)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(route);
        // segmentIndex indexes route.Segments directly.
        var segment = route.Segments[segmentIndex];
        ctx.Gate.Charge(TrimUnits);
        var field = segment.AlongLow;
        var end = segment.AlongHigh;
        var bendTrim = GeometryConstants.BendTrim;
        // Sign tells which end of [AlongLow, AlongHigh] the segment starts at: with Sign > 0 the
        // start is the low end, otherwise the high end. For example, a positive segment over [0,
        // 100] with bends at both ends and trim t becomes [t, 100 - t].
        if (segment.StartIsBend)
        {
            if (segment.Sign > 0) field += bendTrim; else end -= bendTrim;
        }
        if (segment.EndIsBend)
        {
            if (segment.Sign > 0) end -= bendTrim; else field += bendTrim;
        }
        // interval is assigned even when it comes out inverted, so callers must check the return
        // value before using it.
        interval = new ExactInterval(field, end);
        return field <= end;
    }

    public static bool TryGetEligibleInterval(
        RuleContext ctx,
        RouteShape route,
        int segmentIndex,
        out ExactInterval interval)
    {
        if (!TryGetTrimmedInterval(ctx, route, segmentIndex, out interval))
            return false;
        // Only the route's last segment is kept clear of the target; any other segment's eligible
        // interval is the trimmed one.
        if (segmentIndex != route.SegmentCount - 1)
            return true;

        ctx.Gate.Charge(TerminalLimitUnits);
        var segment = route.Segments[segmentIndex];
        var target = segment.AlongEnd;
        var clearance = GeometryConstants.LabelTerminalZone;
        // The side facing the target is pulled back by the terminal zone. For example, with Sign >
        // 0, trimmed [10, 90], target 100 and zone z, the high end becomes min(90, 100 - z).
        interval = segment.Sign > 0
            ? new ExactInterval(
                interval.Low,
                RouterDyadic.Min(interval.High, target - clearance))
            : new ExactInterval(
                RouterDyadic.Max(interval.Low, target + clearance),
                interval.High);
        return interval.Low <= interval.High;
    }

    public static bool Check(
        RuleContext ctx,
        RouteShape route,
        LabelPlacement label,
        ViolationSink sink)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(sink);

        var gate = ctx.Gate;
        var scene = ctx.Scene;
        var edge = route.Edge;
        var edgeId = label.EdgeId;
        var rect = label.Rect;
        var ok = true;

        // The size test is charged even when the edge has no label, and a missing label is
        // reported as a size violation.
        gate.Charge(SizeUnits);
        if (!edge.HasLabel ||
            label.Box.Width != edge.Label.Width ||
            label.Box.Height != edge.Label.Height)
        {
            ok = false;
            // Messages are built by a lambda, so the strings are only formatted when the sink
            // actually asks for them.
            if (!sink.Report("LabelSize", edgeId, null, () =>
                !edge.HasLabel
                    ? "The edge has no label."
                    : Invariant($"Label size {label.Box.Width} x {label.Box.Height} ") +
                        Invariant($"differs from the measured {edge.Label.Width} x {edge.Label.Height}.")))
                return false;
        }

        var carrier = FindCarrier(gate, route, rect);
        // Without a carrier, CheckCarrier is skipped, so centring, fit, terminal-zone and
        // source-offset rules are not reported for this label.
        if (carrier < 0)
        {
            ok = false;
            if (!sink.Report("LabelCarrier", edgeId, null, () =>
                "No segment runs through the label by positive length."))
                return false;
        }
        else if (!CheckCarrier(ctx, route, label, carrier, sink))
        {
            ok = false;
            if (sink.StopAtFirst)
                return false;
        }

        if (edge.LabelCrossBand is { } band)
        {
            gate.Charge(CrossBandUnits);
            var cross = scene.Frame.CrossAxis;
            var margin = GeometryConstants.LabelClearance;
            // The margin is applied inward on both sides, so the label must sit at least that far
            // inside the band; touching the shrunk band edge passes.
            if (rect.Min(cross) < band.Low + margin ||
                rect.Max(cross) > band.High - margin)
            {
                ok = false;
                if (!sink.Report("LabelCrossBand", edgeId, null, () =>
                    Invariant($"Label cross extent [{rect.Min(cross)}, {rect.Max(cross)}] ") +
                        Invariant($"is not 4 inside the band [{band.Low}, {band.High}].")))
                    return false;
            }
        }

        if (!MeteredGeometry.ContainedIn(gate, label.Shape, scene.Pool))
        {
            ok = false;
            if (!sink.Report("LabelPoolContainment", edgeId, null, () =>
                "The label leaves the pool."))
                return false;
        }

        foreach (var keepout in scene.Keepouts)
        {
            // Only the open interior counts, so a label that just touches a keep-out's boundary is
            // not reported.
            if (MeteredGeometry.IntersectsOpenInterior(gate, label.Shape, keepout.Rect))
            {
                ok = false;
                if (!sink.Report("LabelKeepoutInterior", edgeId, keepout.Id, () =>
                    "The label enters the keep-out's interior."))
                    return false;
            }
        }

        // Node clearance uses the scene's D, while headers, the own route and arrows use
        // LabelClearance.
        var minimum = scene.D;
        foreach (var node in scene.Nodes)
        {
            if (!MeteredGeometry.DistanceAtLeast(gate, label.Shape, node.Outline, minimum))
            {
                ok = false;
                if (!sink.Report("LabelNodeClearance", edgeId, node.Id, () =>
                    "The label is closer than D to the node."))
                    return false;
            }
        }

        var clearance = GeometryConstants.LabelClearance;
        foreach (var header in scene.Headers)
        {
            if (!MeteredGeometry.DistanceAtLeast(gate, label.Shape, header.Shape, clearance))
            {
                ok = false;
                if (!sink.Report("LabelHeaderClearance", edgeId, header.Source.LaneId, () =>
                    "The label is closer than 4 to the header band."))
                    return false;
            }
        }

        for (var i = 0; i < route.Inks.Length; i++)
        {
            // The carrier segment runs through the label by construction, so it is excused. When
            // carrier is -1, every ink is tested.
            if (i == carrier)
                continue;
            if (!MeteredGeometry.DistanceAtLeast(gate, route.Inks[i], label.Shape, clearance))
            {
                ok = false;
                var index = i;
                if (!sink.Report("LabelRouteClearance", edgeId, edge.Id, () =>
                    Invariant($"Own non-carrier segment {index} is closer than 4 to the label.")))
                    return false;
            }
        }

        if (!MeteredGeometry.DistanceAtLeast(gate, route.Arrow, label.Shape, clearance))
        {
            ok = false;
            if (!sink.Report("LabelArrowClearance", edgeId, edge.Id, () =>
                "The own arrow is closer than 4 to the label."))
                return false;
        }

        // CheckFixed is evaluated before ok, so the fixed-object checks run even when an earlier
        // rule already failed.
        return CheckFixed(ctx, label, sink) && ok;
    }

    private static bool CheckCarrier(
        RuleContext ctx,
        RouteShape route,
        LabelPlacement label,
        int carrier,
        ViolationSink sink)
    {
        var gate = ctx.Gate;
        var edgeId = label.EdgeId;
        var rect = label.Rect;
        var segment = route.Segments[carrier];
        var along = segment.Axis;
        var across = along.Other();
        var ok = true;

        gate.Charge(CentredUnits);
        // The label's cross-axis centre must equal the carrier's track exactly; no tolerance is
        // allowed.
        var centre = rect.Centre(across);
        if (centre != segment.Track)
        {
            ok = false;
            if (!sink.Report("LabelCentred", edgeId, null, () =>
                Invariant($"Label centre {centre} differs from carrier {carrier} track {segment.Track}.")))
                return false;
        }

        var labelAlong = ExactInterval.Of(rect, along);
        var hasTrimmed = TryGetTrimmedInterval(ctx, route, carrier, out var trimmed);
        // OffsetUnits is charged only when a trimmed interval exists, on top of the TrimUnits
        // charged inside TryGetTrimmedInterval.
        if (hasTrimmed)
            gate.Charge(OffsetUnits);

        // The whole along extent of the label must lie inside the bend-trimmed carrier; a carrier
        // with no trimmed interval always fails.
        if (!hasTrimmed || !trimmed.Contains(labelAlong))
        {
            ok = false;
            if (!sink.Report("LabelCarrierFit", edgeId, null, () =>
                !hasTrimmed
                    ? Invariant($"Carrier {carrier} is too short to carry a label after trimming its bends.")
                    : Invariant($"Label extent [{labelAlong.Low}, {labelAlong.High}] is outside carrier {carrier}'s trimmed interval [{trimmed.Low}, {trimmed.High}].")))
                return false;
        }

        if (carrier == route.SegmentCount - 1)
        {
            gate.Charge(TerminalLimitUnits);
            var target = segment.AlongEnd;
            var clearance = GeometryConstants.LabelTerminalZone;
            // The comparisons are strict, so a label edge lying exactly on target minus the zone
            // (or plus it, when Sign is negative) passes; this matches the bound used in
            // TryGetEligibleInterval.
            var violates = segment.Sign > 0
                ? rect.Max(along) > target - clearance
                : rect.Min(along) < target + clearance;
            if (violates)
            {
                ok = false;
                if (!sink.Report("LabelTerminalZone", edgeId, null, () =>
                    Invariant($"Label extent [{labelAlong.Low}, {labelAlong.High}] is within 14 of the target at {target}.")))
                    return false;
            }
        }

        if (route.Edge.HasLabelSourceOffset)
        {
            bool matches;
            // A source offset can only be met on the first segment; any other carrier fails
            // outright without charging OffsetUnits.
            if (carrier == 0)
            {
                gate.Charge(OffsetUnits);
                var start = route.FirstSegment.AlongStart;
                var offset = ctx.Scene.D;
                // The label's near edge, in travel direction, must sit exactly D from the route's
                // start. For example, with Sign > 0, start 20 and D 8, rect.Min(along) must equal
                // 28.
                matches = segment.Sign > 0
                    ? rect.Min(along) == start + offset
                    : rect.Max(along) == start - offset;
            }
            else
            {
                matches = false;
            }

            if (!matches)
            {
                ok = false;
                if (!sink.Report("LabelSourceOffset", edgeId, null, () =>
                    carrier != 0
                        ? Invariant($"Label carrier is segment {carrier}, not the first segment.")
                        : Invariant($"Label near edge is not exactly D from the source at {route.FirstSegment.AlongStart}.")))
                    return false;
            }
        }

        return ok;
    }

    private static bool CheckFixed(
        RuleContext ctx,
        LabelPlacement label,
        ViolationSink sink)
    {
        var gate = ctx.Gate;
        var scene = ctx.Scene;
        var edgeId = label.EdgeId;
        var clearance = GeometryConstants.LabelClearance;
        var ok = true;

        foreach (var fixedRoute in scene.FixedRoutes)
        {
            // A fixed route whose bounds already keep the clearance from the label rect is skipped
            // without testing its segments one by one.
            if (MeteredGeometry.RectDistanceAtLeast(gate, label.Rect, fixedRoute.Bounds, clearance))
                continue;
            for (var i = 0; i < fixedRoute.SegmentInks.Length; i++)
            {
                // Each failing segment of the same fixed route is reported separately.
                if (!MeteredGeometry.DistanceAtLeast(gate, fixedRoute.SegmentInks[i], label.Shape, clearance))
                {
                    ok = false;
                    var index = i;
                    if (!sink.Report("LabelFixedRouteClearance", edgeId, fixedRoute.EdgeId, () =>
                        Invariant($"Fixed segment {index} is closer than 4 to the label.")))
                        return false;
                }
            }
        }

        foreach (var fixedArrow in scene.FixedArrows)
        {
            if (!MeteredGeometry.DistanceAtLeast(gate, fixedArrow.Triangle, label.Shape, clearance))
            {
                ok = false;
                // The related id is the arrow's first edge id, or null when the arrow lists none.
                var related = fixedArrow.EdgeIds.IsDefaultOrEmpty ? null : fixedArrow.EdgeIds[0];
                if (!sink.Report("LabelFixedArrowClearance", edgeId, related, () =>
                    "A fixed arrow is closer than 4 to the label."))
                    return false;
            }
        }

        foreach (var fixedLabel in scene.FixedLabels)
        {
            if (!MeteredGeometry.DistanceAtLeast(gate, fixedLabel.Shape, label.Shape, clearance))
            {
                ok = false;
                if (!sink.Report("LabelFixedLabelClearance", edgeId, fixedLabel.EdgeId, () =>
                    "A fixed label is closer than 4 to the label."))
                    return false;
            }
        }

        return ok;
    }
}
