/*
 * Builds one bounding rectangle per band by unioning, in order, node rectangles, the chosen
 * routes' segment cells and labels, banded fixed routes that are not fold turns, and the fixed
 * labels tied to such routes. Each pass charges the meter gate before doing its work. The shared
 * Add helper drops any rectangle whose band index is out of range. The result is indexed by band
 * and is read by the fold checks.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

/// <summary>The per-band box: each node's rectangle and every assigned route's cells.</summary>
internal static class FoldBandBoxes
{
    public static ImmutableArray<ExactRect> Compute(RuleContext ctx, IChoiceView choices)
    {
        var scene = ctx.Scene;
        var gate = ctx.Gate;
        var bandCount = scene.Bands.Length;
        gate.Charge(bandCount, MeterGate.Multiply(2L, 1L));

        var boxes = new ExactRect[bandCount];
        // has[b] marks whether band b already holds a rectangle, so the first one is stored as it
        // is rather than unioned with the default value.
        var has = new bool[bandCount];

        var nodeTicks = gate.AdmitBulk(scene.Nodes.Length, MeterGate.Add(1L, 8L));
        foreach (var node in scene.Nodes)
        {
            nodeTicks.Tick();
            Add(boxes, has, node.Band, node.Rect);
        }

        var edgeTicks = gate.AdmitBulk(choices.EdgeCount, 1L);
        for (var edge = 0; edge < choices.EdgeCount; edge++)
        {
            edgeTicks.Tick();
            var chosen = choices.Get(edge);
            // An edge with no choice adds nothing to any box.
            if (chosen is null)
            {
                continue;
            }

            var band = chosen.Edge.Band;
            var segments = chosen.Route.Segments;
            gate.Charge(MeterGate.Add(segments.Length, 1L), 8L);
            for (var index = 0; index < segments.Length; index++)
            {
                // Only the final segment is flagged, so BandBoxRect is told whether the segment
                // ends the route.
                var last = index == segments.Length - 1;
                Add(boxes, has, band, FlowRuleGeometry.BandBoxRect(segments[index], last));
            }

            var label = chosen.Label;
            if (label is not null)
            {
                Add(boxes, has, band, label.Rect);
            }
        }

        // Fixed routes that belong to a band and are not fold turns extend that band's box.
        foreach (var fixedRoute in scene.FixedRoutes)
        {
            // The charge comes before the skip, so every fixed route is metered, including the
            // ones left out.
            gate.Charge(MeterGate.Add(1L, MeterGate.Multiply(fixedRoute.Segments.Length, 8L)));
            // A negative band means the route belongs to no band. Fold turns are left out because
            // FoldRules checks them against these boxes.
            if (fixedRoute.Band < 0 || fixedRoute.FoldTurn)
            {
                continue;
            }

            var segments = fixedRoute.Segments;
            for (var index = 0; index < segments.Length; index++)
            {
                var last = index == segments.Length - 1;
                Add(boxes, has, fixedRoute.Band, FlowRuleGeometry.BandBoxRect(segments[index], last));
            }
        }

        // A fixed label belongs to its route's edge.
        if (scene.FixedLabels.Length > 0)
        {
            var source = FlowRuleGeometry.FixedRouteOfLabels(ctx);
            var labelTicks = gate.AdmitBulk(scene.FixedLabels.Length, MeterGate.Add(1L, 8L));
            for (var position = 0; position < scene.FixedLabels.Length; position++)
            {
                labelTicks.Tick();
                // A negative source entry means the label is not tied to any fixed route, so it
                // joins no box.
                if (source[position] < 0)
                {
                    continue;
                }

                var fixedRoute = scene.FixedRoutes[source[position]];
                if (fixedRoute.Band >= 0 && !fixedRoute.FoldTurn)
                {
                    Add(boxes, has, fixedRoute.Band, scene.FixedLabels[position].Rect);
                }
            }
        }

        // Bands that received nothing keep the default ExactRect in the result.
        return [.. boxes];
    }

    private static void Add(ExactRect[] boxes, bool[] has, int band, ExactRect rect)
    {
        if (band < 0 || band >= boxes.Length)
        {
            return;
        }

        // Example: a node rect and then a segment cell arrive for band 2; the first is stored and
        // sets has[2], and the second is unioned with it. A band of -1 or one at or past
        // boxes.Length returns earlier.
        boxes[band] = has[band] ? boxes[band].Union(rect) : rect;
        has[band] = true;
    }
}
