/*
 * Runs the scene-wide checks: row spacing within each band, lane tiling and widths for unfolded
 * laned scenes, and the fold checks for folded scenes. CheckPartial and CheckComplete run these in
 * the same order. They differ in the lane check, which tests bounds in one and exact recomputed
 * borders in the other, and in the partial flag given to FoldRules. Each check reports to the
 * shared sink, and a false Report result ends that check. Between checks, a failure ends the run
 * early only when the sink stops at first.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

/// <summary>The row-spacing, lane-prune, lane-width, and fold checks.</summary>
internal static class GlobalRules
{
    private const long RowGapUnits = 2L;
    private const long LaneCompareUnits = 4L;

    public static bool CheckPartial(RuleContext ctx, IChoiceView choices, ViolationSink sink)
    {
        var feasible = true;

        if (!CheckRowSpacing(ctx, choices, sink))
        {
            feasible = false;
            if (sink.StopAtFirst)
            {
                return false;
            }
        }

        if (ctx.Scene.IsUnfoldedLaned && !CheckLanePrune(ctx, choices, sink))
        {
            feasible = false;
            if (sink.StopAtFirst)
            {
                return false;
            }
        }

        // The fold check runs last, so its failure needs no early return.
        if (ctx.Scene.IsFolded && !FoldRules.Check(ctx, choices, sink, partial: true))
        {
            feasible = false;
        }

        return feasible;
    }

    public static bool CheckComplete(RuleContext ctx, IChoiceView choices, ViolationSink sink)
    {
        var feasible = true;

        if (!CheckRowSpacing(ctx, choices, sink))
        {
            feasible = false;
            if (sink.StopAtFirst)
            {
                return false;
            }
        }

        // On complete scenes, lanes must match the recomputed borders exactly, not merely fit
        // within them.
        if (ctx.Scene.IsUnfoldedLaned && !CheckLaneBorders(ctx, choices, sink))
        {
            feasible = false;
            if (sink.StopAtFirst)
            {
                return false;
            }
        }

        if (ctx.Scene.IsFolded && !FoldRules.Check(ctx, choices, sink, partial: false))
        {
            feasible = false;
        }

        return feasible;
    }

    private static bool CheckRowSpacing(RuleContext ctx, IChoiceView choices, ViolationSink sink)
    {
        var scene = ctx.Scene;
        // rows holds one interval per scene row, looked up through the row indices each band
        // lists.
        var rows = RowIntervals.Compute(ctx, choices);
        var feasible = true;

        ctx.Gate.Charge(scene.Bands.Length, 1L);
        foreach (var band in scene.Bands)
        {
            var bandRows = band.Rows;
            // A band with fewer than two rows has no gap to check.
            if (bandRows.Length < 2)
            {
                continue;
            }

            ctx.Gate.Charge(bandRows.Length - 1, RowGapUnits);
            for (var index = 0; index + 1 < bandRows.Length; index++)
            {
                var earlierInterval = rows[bandRows[index]];
                var laterInterval = rows[bandRows[index + 1]];

                // The later row stands between the earlier one and the band's flow end, so the gap
                // is the later row's distance from the earlier row toward that end.
                var gap = band.LocalSign > 0
                    ? laterInterval.Low - earlierInterval.High
                    : earlierInterval.Low - laterInterval.High;
                // Example with LocalSign > 0: an earlier row at [0, 20] and a later one at [30,
                // 50] give a gap of 10, which is reported when below RowSpacing. With a negative
                // sign, earlier [40, 60] and later [10, 30] give 40 − 30 = 10.
                if (gap < GeometryConstants.RowSpacing)
                {
                    feasible = false;
                    // The report names the later row of the pair.
                    var laterRow = scene.Rows[bandRows[index + 1]];
                    if (!sink.Report(
                            "RowSpacing",
                            null,
                            FlowRuleGeometry.RowId(laterRow),
                            () => "The gap to the previous row is " + FlowRuleGeometry.Text(gap) + ", below 16."))
                    {
                        return false;
                    }
                }
            }
        }

        return feasible;
    }

    private static bool CheckLanePrune(RuleContext ctx, IChoiceView choices, ViolationSink sink)
    {
        var scene = ctx.Scene;
        var lanes = scene.Lanes;
        var axis = scene.Frame.CrossAxis;
        // The pool's low and high ends along the cross axis are the bounds the lanes must tile.
        var poolLow = scene.Pool.Min(axis);
        var poolHigh = scene.Pool.Max(axis);
        var feasible = true;

        // The lanes still tile the pool's cross extent as given.
        ctx.Gate.Charge(MeterGate.Add(lanes.Length, 1L), LaneCompareUnits);
        for (var index = 0; index < lanes.Length; index++)
        {
            // Each lane must start where the previous one ends, and the first lane must start at
            // the pool's low edge.
            var expectedLow = index == 0 ? poolLow : lanes[index - 1].Cross.High;
            // Only the last lane's high end is tested against the pool. expectedHigh becomes
            // poolHigh when the last lane stops short or overruns; otherwise it equals the lane's
            // own high and always matches. Example: a pool of [0, 100] with lanes [0, 30], [30,
            // 70] and [70, 90] fails at the third lane.
            var expectedHigh = index == lanes.Length - 1 && lanes[index].Cross.High != poolHigh
                ? poolHigh
                : lanes[index].Cross.High;
            if (lanes[index].Cross.Low != expectedLow || expectedHigh != lanes[index].Cross.High)
            {
                feasible = false;
                var lane = lanes[index];
                if (!sink.Report(
                        "LaneWidths",
                        null,
                        lane.Id,
                        () => "The lanes do not tile the pool's cross extent at lane " + lane.Id + "."))
                {
                    return false;
                }
            }
        }

        // Each lane's need fits its width.
        var needs = LaneWidthCalculator.ComputeNeeds(ctx, choices);
        ctx.Gate.Charge(MeterGate.Add(lanes.Length, 1L), LaneCompareUnits);
        var sum = RouterDyadic.Zero;
        for (var index = 0; index < lanes.Length; index++)
        {
            // The sum includes lanes whose need already failed, so the pool bound below still sees
            // the full total.
            sum += needs[index];
            if (needs[index] > lanes[index].Cross.Length)
            {
                feasible = false;
                var lane = lanes[index];
                var need = needs[index];
                if (!sink.Report(
                        "LaneWidths",
                        null,
                        lane.Id,
                        () => "Lane need " + FlowRuleGeometry.Text(need) + " exceeds the lane width "
                              + FlowRuleGeometry.Text(lane.Cross.Length) + "."))
                {
                    return false;
                }
            }
        }

        // The sum bound: the lanes stack inside the pool's cross width.
        if (sum > poolHigh - poolLow)
        {
            feasible = false;
            var total = sum;
            if (!sink.Report(
                    "LaneWidths",
                    null,
                    null,
                    () => "The lane needs " + FlowRuleGeometry.Text(total)
                          + " exceed the pool's cross width."))
            {
                return false;
            }
        }

        return feasible;
    }

    /// <summary>The complete-scene lane borders: recomputed, compared edge by edge.</summary>
    private static bool CheckLaneBorders(RuleContext ctx, IChoiceView choices, ViolationSink sink)
    {
        var scene = ctx.Scene;
        var needs = LaneWidthCalculator.ComputeNeeds(ctx, choices);
        // When borders cannot be computed, one report without a lane id is made, and the check
        // fails whatever Report returns.
        if (!LaneWidthCalculator.TryComputeBorders(ctx, needs, out var borders))
        {
            sink.Report(
                "LaneWidths",
                null,
                null,
                () => "The lane needs exceed the pool's cross width.");
            return false;
        }

        var feasible = true;
        ctx.Gate.Charge(scene.Lanes.Length, LaneCompareUnits);
        for (var index = 0; index < scene.Lanes.Length; index++)
        {
            var lane = scene.Lanes[index];
            var low = borders[index];
            // Lane i spans borders[i] to borders[i + 1], so borders must hold one entry more than
            // there are lanes.
            var high = borders[index + 1];
            // Both ends must equal the recomputed values exactly; a lane that merely fits is still
            // reported.
            if (lane.Cross.Low == low && lane.Cross.High == high)
            {
                continue;
            }

            feasible = false;
            if (!sink.Report(
                    "LaneWidths",
                    null,
                    lane.Id,
                    () => "Lane borders [" + FlowRuleGeometry.Text(lane.Cross.Low) + ", "
                          + FlowRuleGeometry.Text(lane.Cross.High)
                          + "] differ from the recomputed [" + FlowRuleGeometry.Text(low) + ", "
                          + FlowRuleGeometry.Text(high) + "]."))
            {
                return false;
            }
        }

        return feasible;
    }
}
