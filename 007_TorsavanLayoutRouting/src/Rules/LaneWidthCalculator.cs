/*
 * Computes how wide each lane must be along the frame's cross axis, and then places the lane
 * borders inside the pool. ComputeNeeds tracks, per lane, a reach: the largest distance from the
 * lane's group centre to its own node group and to each label or route stroke assigned to it, each
 * widened by an inset. Chosen edges, fixed routes and fixed labels all feed the reach arrays
 * through Contribute. The need is twice the reach, rounded up and never below the lane's header
 * minimum. TryComputeBorders takes these needs and spreads the pool's spare width across the
 * lanes.
 */
using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

internal static class LaneWidthCalculator
{
    private const long LaneUnits = 12;
    private const long BorderUnits = 8;

    public static ImmutableArray<RouterDyadic> ComputeNeeds(
        RuleContext ctx,
        IChoiceView choices)
    {
        var scene = ctx.Scene;
        var gate = ctx.Gate;
        var lanes = scene.Lanes;
        var laneCount = lanes.Length;
        if (laneCount == 0)
            return ImmutableArray<RouterDyadic>.Empty;

        // Charged once per lane here and again for the final pass, before any work is done.
        gate.Charge(laneCount, MeterGate.Add(1, LaneUnits));
        var reach = new RouterDyadic[laneCount];
        var centres = new RouterDyadic[laneCount];
        for (var i = 0; i < laneCount; i++)
        {
            var lane = lanes[i];
            // Empty lanes keep a default reach and centre; Contribute skips them, and the final
            // pass gives them only their header minimum.
            if (lane.IsEmpty)
                continue;
            var centre = lane.GroupCentre;
            var inset = GeometryConstants.LaneNodeInset;
            centres[i] = centre;
            // The starting reach covers the node group widened by LaneNodeInset. For example, with
            // centre 50, group [30, 60] and inset 5, the reach is max(25, 15) = 25.
            reach[i] = RouterDyadic.Max(
                centre - (lane.GroupCross.Low - inset),
                (lane.GroupCross.High + inset) - centre);
        }

        var across = scene.Frame.CrossAxis;
        var perPair = MeterGate.Add(
            MeterGate.Add(1, 2),
            MeterGate.Multiply(laneCount, 10));
        // Each edge id is admitted in bulk and ticked once, including ids whose choice is null and
        // is skipped.
        var admission = gate.AdmitBulk(choices.EdgeCount, 1);
        for (var id = 0; id < choices.EdgeCount; id++)
        {
            admission.Tick();
            var choice = choices.Get(id);
            if (choice is null)
                continue;
            var owner = FlowRuleGeometry.OwnerLane(
                scene,
                choice.Edge.FromNode,
                choice.Edge.ToNode);
            var label = choice.Label;
            if (label is not null)
            {
                gate.Charge(perPair);
                Contribute(
                    lanes,
                    reach,
                    centres,
                    owner,
                    ExactInterval.Of(label.Rect, across));
            }
            foreach (var segment in choice.Route.Segments)
            {
                gate.Charge(perPair);
                Contribute(
                    lanes,
                    reach,
                    centres,
                    owner,
                    FlowRuleGeometry.StrokeCrossExtent(segment, across));
            }
        }

        foreach (var fixedRoute in scene.FixedRoutes)
        {
            var owner = FlowRuleGeometry.OwnerLane(
                scene,
                fixedRoute.FromNode,
                fixedRoute.ToNode);
            foreach (var segment in fixedRoute.Segments)
            {
                gate.Charge(perPair);
                Contribute(
                    lanes,
                    reach,
                    centres,
                    owner,
                    FlowRuleGeometry.StrokeCrossExtent(segment, across));
            }
        }

        if (scene.FixedLabels.Length > 0)
        {
            var carriers = FlowRuleGeometry.FixedRouteOfLabels(ctx);
            for (var i = 0; i < scene.FixedLabels.Length; i++)
            {
                gate.Charge(perPair);
                // A fixed label with no carrying fixed route gets owner -1, so it only counts for
                // lanes whose band strictly contains its extent.
                var owner = carriers[i] < 0
                    ? -1
                    : FlowRuleGeometry.OwnerLane(
                        scene,
                        scene.FixedRoutes[carriers[i]].FromNode,
                        scene.FixedRoutes[carriers[i]].ToNode);
                Contribute(
                    lanes,
                    reach,
                    centres,
                    owner,
                    ExactInterval.Of(scene.FixedLabels[i].Rect, across));
            }
        }

        gate.Charge(laneCount, MeterGate.Add(1, LaneUnits));
        var builder = ImmutableArray.CreateBuilder<RouterDyadic>(laneCount);
        var assignment = 2;
        for (var i = 0; i < laneCount; i++)
        {
            var lane = lanes[i];
            if (lane.IsEmpty)
            {
                builder.Add(lane.HeaderMinimum);
                continue;
            }
            // The reach is measured from the centre, so the need is twice it, rounded up with
            // CeilingToMultipleOfPow2 at exponent -2 and then raised to at least HeaderMinimum.
            var even = (reach[i] + reach[i]).CeilingToMultipleOfPow2(-assignment);
            builder.Add(RouterDyadic.Max(even, lane.HeaderMinimum));
        }
        return builder.MoveToImmutable();
    }

    public static bool TryComputeBorders(
        RuleContext ctx,
        ImmutableArray<RouterDyadic> needs,
        out ImmutableArray<RouterDyadic> borders)
    {
        var scene = ctx.Scene;
        var gate = ctx.Gate;
        var across = scene.Frame.CrossAxis;
        var laneCount = needs.Length;
        var outerLow = scene.Pool.Min(across);
        var outerHigh = scene.Pool.Max(across);
        // Charged once per lane plus one, to cover the border pass.
        gate.Charge(MeterGate.Add(laneCount, 1), MeterGate.Add(1, BorderUnits));

        var sum = RouterDyadic.Zero;
        foreach (var need in needs)
            sum += need;
        var slack = outerHigh - outerLow - sum;
        // If the needs already exceed the pool's cross extent, no layout is produced and borders
        // is set to an empty array.
        if (slack.Sign < 0)
        {
            borders = ImmutableArray<RouterDyadic>.Empty;
            return false;
        }

        var result = ImmutableArray.CreateBuilder<RouterDyadic>(laneCount + 1);
        var accumulated = RouterDyadic.Zero;
        for (var i = 0; i < laneCount; i++)
        {
            // Border i gets i/laneCount of the slack, floored on a quarter grid: floor(4·slack·i /
            // laneCount) at exponent -2. For example, with slack 10 and 4 lanes, lane 1 is offset
            // by floor(40 / 4) · 2^-2 = 2.5, and lane 0 always starts at outerLow. The division
            // runs only inside the loop, so zero lanes never divide.
            var offset = RouterDyadic.Create(
                RouterDyadic.FloorDivide(
                    slack * RouterDyadic.FromInt(4L * i),
                    laneCount),
                -2);
            result.Add(outerLow + accumulated + offset);
            accumulated += needs[i];
        }
        // The last border is pinned to the pool edge, so the last lane absorbs the rest of the
        // slack, including any flooring remainder. The result always holds laneCount + 1 entries.
        result.Add(outerHigh);
        borders = result.MoveToImmutable();
        return true;
    }

    private static void Contribute(
        ImmutableArray<SceneLane> lanes,
        RouterDyadic[] reach,
        RouterDyadic[] centre,
        int owner,
        ExactInterval extent)
    {
        // The extent is widened by LaneItemInset on both sides before distances are measured.
        var inset = GeometryConstants.LaneItemInset;
        var low = extent.Low - inset;
        var high = extent.High + inset;
        for (var lane = 0; lane < lanes.Length; lane++)
        {
            var band = lanes[lane];
            // An item counts for its owner lane, and also for any other lane whose band strictly
            // contains it.
            if (band.IsEmpty ||
                (lane != owner && !extent.StrictlyInside(band.Cross)))
                continue;
            var lanePoint = centre[lane];
            // Reach only grows. For example, with centre 50, extent [70, 74] and inset 2, the
            // widened range is [68, 76], giving max(-18, 26) = 26.
            reach[lane] = RouterDyadic.Max(
                reach[lane],
                RouterDyadic.Max(lanePoint - low, high - lanePoint));
        }
    }
}
