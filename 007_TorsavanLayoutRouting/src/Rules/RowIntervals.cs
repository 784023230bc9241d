namespace Torsavan.Layout.Routing.Rules;

using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Metering;

/// <summary>Computes the forward-only flow-axis intervals used for strict row spacing.</summary>
/// <remarks>
/// The lifted rules define row spacing in exact centre coordinates so scaling, rounding, and tying
/// cannot hide a shorter row region or an output-order artefact. Fixed visible ink can similarly
/// prevent a later generated link from receiving its own empty forward lane; those fixed
/// interactions therefore extend rather than replace the positioned-node interval.
/// </remarks>
internal static class RowIntervals
{
    /// <summary>
    /// Each candidate or fixed edge in the sweeps below is charged one unit plus these item units
    /// per tick.
    /// </summary>
    private const long ItemUnits = 6L;

    /// <summary>Computes one interval per row.</summary>
    /// <param name="ctx">The validated scene and shared gate.</param>
    /// <param name="choices">The candidate routes; zero-unit structured proxies are valid.</param>
    /// <returns>The per-row interval, or the unchanged node interval when no eligible edge arrives.</returns>
    public static ImmutableArray<ExactInterval> Compute(RuleContext ctx, IChoiceView choices)
    {
        var scene = ctx.Scene;
        var gate = ctx.Gate;
        var frame = scene.Frame;
        var rows = scene.Rows;

        // Each row copy is one unit and each candidate edge is one plus the item units, so bulk construction,
        // copying into a builder, and finalization are all bounded before the per-edge sweep.
        gate.Charge(rows.Length, 1);
        // The intervals start at the positioned-node extent of each row, so a row with no eligible
        // edge returns that extent unchanged.
        var lows = new RouterDyadic[rows.Length];
        var highs = new RouterDyadic[rows.Length];
        for (var row = 0; row < rows.Length; row++)
        {
            lows[row] = rows[row].NodeFlowExtent.Low;
            highs[row] = rows[row].NodeFlowExtent.High;
        }

        // The sweep is admitted for all edges up front; every slot ticks, including empty slots
        // and slots without a label, so the cost does not depend on how many edges qualify.
        var routeScan = gate.AdmitBulk(choices.EdgeCount, MeterGate.Add(1L, ItemUnits));
        for (var edgeIndex = 0; edgeIndex < choices.EdgeCount; edgeIndex++)
        {
            routeScan.Tick();
            var choice = choices.Get(edgeIndex);
            // A null choice and a choice without a label both fall through here, so zero-unit
            // proxies without labels are skipped without further checks.
            var label = choice?.Label;
            if (label is null)
            {
                continue;
            }

            var edge = choice!.Edge;
            var route = choice.Route;
            // Only a single cross-axis segment between two nodes of one row widens that row;
            // returns and bent routes are left out.
            if (edge.NaturalReturn || route.SegmentCount != 1 || route.FirstSegment.Axis != frame.CrossAxis)
            {
                continue;
            }

            // A negative row index means the node sits in no row; it is skipped before the index
            // is used, so the arrays are never read at a negative position.
            var row = scene.Nodes[edge.FromNode].RowIndex;
            if (row < 0 || row != scene.Nodes[edge.ToNode].RowIndex)
            {
                continue;
            }

            // Min and max only ever widen the interval, never narrow it. For example, a node
            // extent of [10, 40] and a label spanning [8, 20] on the flow axis give [8, 40].
            lows[row] = RouterDyadic.Min(lows[row], label.Rect.Min(frame.FlowAxis));
            highs[row] = RouterDyadic.Max(highs[row], label.Rect.Max(frame.FlowAxis));
        }

        // Fixed ink is part of the same local occupancy as generated ink even though it is not an
        // edge choice. Otherwise a builder could place an unrelated generated edge's extra-row guard
        // through a visible fixed segment while satisfying only the positioned-node interval.
        if (scene.FixedLabels.Length > 0)
        {
            var fixedRouteOf = FlowRuleGeometry.FixedRouteOfLabels(ctx);
            var fixedSweep = gate.AdmitBulk(scene.FixedLabels.Length, MeterGate.Add(1L, ItemUnits));
            for (var fixedLabelIndex = 0; fixedLabelIndex < scene.FixedLabels.Length; fixedLabelIndex++)
            {
                fixedSweep.Tick();
                // A negative entry means the fixed label has no fixed route that could carry it.
                var routeIndex = fixedRouteOf[fixedLabelIndex];
                if (routeIndex < 0)
                {
                    continue;
                }

                var route = scene.FixedRoutes[routeIndex];
                // A fixed route has two points exactly when it has one segment, which mirrors the
                // segment-count test applied to generated routes.
                if (route.NaturalReturn || route.Points.Length != 2 || route.Segments[0].Axis != frame.CrossAxis)
                {
                    continue;
                }

                var row = scene.Nodes[route.FromNode].RowIndex;
                if (row < 0 || row != scene.Nodes[route.ToNode].RowIndex)
                {
                    continue;
                }

                var rect = scene.FixedLabels[fixedLabelIndex].Rect;
                lows[row] = RouterDyadic.Min(lows[row], rect.Min(frame.FlowAxis));
                highs[row] = RouterDyadic.Max(highs[row], rect.Max(frame.FlowAxis));
            }
        }

        // The builder is sized to the row count, so MoveToImmutable succeeds only because exactly
        // one entry is added per row.
        gate.Charge(rows.Length, 1);
        var result = ImmutableArray.CreateBuilder<ExactInterval>(rows.Length);
        for (var row = 0; row < rows.Length; row++)
        {
            result.Add(new ExactInterval(lows[row], highs[row]));
        }

        return result.MoveToImmutable();
    }
}
