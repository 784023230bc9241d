/*
 * Finds, for each non-empty lane of an unfolded laned scene with at least two lanes, need values
 * above its base need that still make the lane-width calculation reproduce every current lane
 * border. Candidates come from solving for the need that yields the lane's present width, in
 * quarter units, plus two neighbours either side; each one is checked by recomputing all borders
 * with only that lane's need replaced.
 */
using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

/// <summary>
/// A lane need that keeps the layout unchanged, with the span around the lane's group centre that
/// such a need covers.
/// </summary>
internal readonly record struct LaneNeedTarget(
    int LaneIndex,
    RouterDyadic Need,
    RouterDyadic StaticNeed,
    RouterDyadic Centre,
    RouterDyadic Reach)
{
    public const long RecheckUnits = 13;

    public RouterDyadic Low => Centre - Reach;
    public RouterDyadic High => Centre + Reach;

    public RouterDyadic NeedWith(RouterDyadic low, RouterDyadic high)
    {
        RouterDyadic inset = GeometryConstants.LaneItemInset;
        RouterDyadic maxReach = RouterDyadic.Max(Centre - (low - inset), high + inset - Centre);
        // The item span, widened by the inset, is measured from the centre on its farther side;
        // twice that distance, rounded up to a quarter, is the need, but never below the static
        // need. Example: a farthest reach of 2.1 gives 4.2, rounded up to 4.25.
        return RouterDyadic.Max((maxReach + maxReach).CeilingToMultipleOfPow2(-2), StaticNeed);
    }

    /// <summary>
    /// True only when the span yields exactly this target's need, not merely a need that fits
    /// within it.
    /// </summary>
    public bool IsRealizedBy(RouterDyadic low, RouterDyadic high) => NeedWith(low, high) == Need;
}

internal static class LaneNeedTargets
{
    private const int WindowHalfWidth = 2;
    private const long WindowUnits = 8;
    private const long LaneCompareUnits = 4;

    public static ImmutableArray<LaneNeedTarget> Compute(RuleContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        Scene scene = ctx.Scene;
        MeterGate gate = ctx.Gate;
        ImmutableArray<SceneLane> lanes = scene.Lanes;
        int laneCount = lanes.Length;
        // Fewer than two lanes would make the laneCount - 1 divisor below zero.
        if (!scene.IsUnfoldedLaned || laneCount < 2)
            return ImmutableArray<LaneNeedTarget>.Empty;

        Axis cross = scene.Frame.CrossAxis;
        RouterDyadic poolExtent = scene.Pool.Max(cross) - scene.Pool.Min(cross);
        gate.Charge(MeterGate.Add(scene.Edges.Length, laneCount), 1);
        ImmutableArray<RouterDyadic> baseNeeds = LaneWidthCalculator.ComputeNeeds(ctx, new ChoiceSet(scene.Edges.Length));
        RouterDyadic baseLaneSum = RouterDyadic.Zero;
        gate.Charge(laneCount, 1);
        foreach (RouterDyadic need in baseNeeds) baseLaneSum += need;

        ImmutableArray<LaneNeedTarget>.Builder targets = ImmutableArray.CreateBuilder<LaneNeedTarget>();
        RouterDyadic[] trial = new RouterDyadic[laneCount];
        for (int laneIndex = 0; laneIndex < laneCount; laneIndex++)
        {
            SceneLane lane = lanes[laneIndex];
            gate.Charge(WindowUnits);
            if (lane.IsEmpty) continue;

            RouterDyadic otherNeedSum = baseLaneSum - baseNeeds[laneIndex];
            // Space left for this lane once every other lane's base need is subtracted from the
            // pool's cross extent.
            RouterDyadic offered = poolExtent - otherNeedSum;
            RouterDyadic denominator = RouterDyadic.FromInt(laneCount) * lane.Cross.Length - offered;
            BigInteger magnified = RouterDyadic.FloorDivide(
                denominator.MulPow2(WindowHalfWidth),
                new BigInteger(laneCount - 1));

            for (int offset = -WindowHalfWidth; offset <= WindowHalfWidth; offset++)
            {
                // Example: three lanes, lane length 10, pool extent 30 and other needs summing to
                // 12 give offered 18, denominator 12 and magnified floor(48 / 2) = 24, so the
                // candidates are 5.5, 5.75, 6, 6.25 and 6.5.
                RouterDyadic need = RouterDyadic.Create(magnified + offset, -WindowHalfWidth);
                // Needs not above the base need are skipped, since they cannot raise the lane's
                // width.
                if (need <= baseNeeds[laneIndex]) continue;
                gate.Charge(MeterGate.Multiply(laneCount, 2), 1);
                baseNeeds.CopyTo(trial);
                trial[laneIndex] = need;
                if (!Reproduces(ctx, ImmutableArray.Create(trial))) continue;

                gate.Charge(1);
                targets.Add(new LaneNeedTarget(
                    laneIndex,
                    need,
                    baseNeeds[laneIndex],
                    lane.GroupCentre,
                    need.Half()));
            }
        }

        gate.Charge(targets.Count, 1);
        return targets.ToImmutable();
    }

    private static bool Reproduces(RuleContext ctx, ImmutableArray<RouterDyadic> needs)
    {
        if (!LaneWidthCalculator.TryComputeBorders(ctx, needs, out ImmutableArray<RouterDyadic> borders))
            return false;

        ImmutableArray<SceneLane> lanes = ctx.Scene.Lanes;
        ctx.Gate.Charge(lanes.Length, LaneCompareUnits);
        // Borders has one more entry than lanes: lane i must span exactly borders[i] to borders[i
        // + 1].
        for (int laneIndex = 0; laneIndex < lanes.Length; laneIndex++)
            if (lanes[laneIndex].Cross.Low != borders[laneIndex] ||
                lanes[laneIndex].Cross.High != borders[laneIndex + 1])
                return false;
        return true;
    }
}
