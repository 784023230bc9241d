/*
 * Tests the clearance of a label against another edge's route and against another label. Both
 * tests use GeometryConstants.LabelClearance through metered distance queries. Each breach goes to
 * the sink as a named violation carrying both edge ids.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

/// <summary>The label-versus-route and label-versus-label clearance substructures.</summary>
internal static class LabelPairRules
{
    /// <summary>The label stays at least 4 from everything of the other edge's route.</summary>
    public static bool CheckLabelVsRoute(
        RuleContext ctx,
        LabelPlacement label,
        RouteShape other,
        ViolationSink sink)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(other);
        ArgumentNullException.ThrowIfNull(sink);
        // The route must come from another edge, so a label is never checked against its own route
        // here.
        if (label.EdgeIndex == other.EdgeIndex)
        {
            throw new ArgumentException("The route must belong to a different edge than the label.", nameof(other));
        }

        var gate = ctx.Gate;
        var clearance = GeometryConstants.LabelClearance;

        // One rectangle distance admits the pair when the bounding rectangles are already far enough apart.
        if (MeteredGeometry.RectDistanceAtLeast(gate, label.Rect, other.Bounds, clearance))
        {
            return true;
        }

        var feasible = true;
        // On the slower path, each ink segment is tested against the label's shape rather than its
        // rectangle, and every segment that comes too close is reported by its index.
        for (var index = 0; index < other.Inks.Length; index++)
        {
            if (MeteredGeometry.DistanceAtLeast(gate, other.Inks[index], label.Shape, clearance))
            {
                continue;
            }

            feasible = false;
            // The index copy keeps the deferred message tied to this segment's number.
            var inkIndex = index;
            if (!sink.Report(
                    "LabelRouteClearance",
                    label.EdgeId,
                    other.EdgeId,
                    () => string.Create(
                        CultureInfo.InvariantCulture,
                        $"Segment {inkIndex} of the other route is closer than 4 to the label.")))
            {
                return false;
            }
        }

        // The arrow is tested even when segments have already failed, unless Report has asked to
        // stop.
        if (!MeteredGeometry.DistanceAtLeast(gate, other.Arrow, label.Shape, clearance))
        {
            feasible = false;
            if (!sink.Report(
                    "LabelArrowClearance",
                    label.EdgeId,
                    other.EdgeId,
                    () => "The other route's arrow is closer than 4 to the label."))
            {
                return false;
            }
        }

        return feasible;
    }

    /// <summary>The two lawful labels of their edges stay at least 4 apart.</summary>
    public static bool CheckLabelVsLabel(
        RuleContext ctx,
        LabelPlacement a,
        LabelPlacement b,
        ViolationSink sink)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(sink);

        if (MeteredGeometry.DistanceAtLeast(ctx.Gate, a.Shape, b.Shape, GeometryConstants.LabelClearance))
        {
            return true;
        }

        // Only one report is possible here, so the Report result is ignored and false is returned
        // either way.
        sink.Report(
            "LabelLabelClearance",
            a.EdgeId,
            b.EdgeId,
            () => "The labels are closer than 4.");
        return false;
    }
}
