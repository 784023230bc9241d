/*
 * Checks a folded scene in two stages. First, the bands that hold nodes, taken in index order,
 * must have boxes strictly ordered along plan X. Second, each fold-turn fixed route must meet the
 * clearance and span conditions of the kind it classifies as. Check computes the band boxes once
 * through FoldBandBoxes and passes them to CheckTurn, which calls Classify. A false result from
 * the sink's Report ends the checks at once; otherwise failures accumulate, and a failing turn
 * also stops the scan when the sink stops at first.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

/// <summary>The fold checks: band order and non-overlap, and turn placement, clearance, and span.</summary>
internal static class FoldRules
{
    /// <summary>
    /// Meter units charged per band comparison, per turn classification, per span point and per
    /// end-around check.
    /// </summary>
    private const long BandOrderUnits = 2L;
    private const long TurnUnits = 8L;
    private const long SpanPointUnits = 3L;
    private const long EndAroundUnits = 10L;

    public static bool Check(RuleContext ctx, IChoiceView choices, ViolationSink sink, bool partial)
    {
        var scene = ctx.Scene;
        var plan = new PlanFrame(scene.Frame.Flow);
        var boxes = FoldBandBoxes.Compute(ctx, choices);
        var feasible = true;

        // Band order and non-overlap along plan X: each non-empty band's box strictly before the next one's.
        ctx.Gate.Charge(scene.Bands.Length, BandOrderUnits);
        // previous holds the last band that has nodes, so empty bands are skipped and the next
        // non-empty band is compared across the gap.
        var previous = -1;
        for (var band = 0; band < scene.Bands.Length; band++)
        {
            if (scene.Bands[band].Nodes.IsDefaultOrEmpty)
            {
                continue;
            }

            // The order is strict: boxes spanning plan X [0, 10] and [10, 20] touch at 10 and
            // fail, since 10 < 10 is false.
            if (previous >= 0
                && !(plan.XExtent(boxes[previous]).High < plan.XExtent(boxes[band]).Low))
            {
                feasible = false;
                // previous is reassigned after this, so the deferred message reads copies of the
                // two band indices.
                var before = previous;
                var after = band;
                if (!sink.Report(
                        "FoldBandOrder",
                        null,
                        FlowRuleGeometry.BandId(band),
                        () => "Band boxes " + FlowRuleGeometry.Text(before) + " and "
                              + FlowRuleGeometry.Text(after) + " are not strictly ordered along plan X."))
                {
                    return false;
                }
            }

            previous = band;
        }

        // Turns.
        var turnTicks = ctx.Gate.AdmitBulk(scene.FixedRoutes.Length, 1L);
        foreach (var fixedRoute in scene.FixedRoutes)
        {
            turnTicks.Tick();
            if (!fixedRoute.FoldTurn)
            {
                continue;
            }

            // A failing turn stops the scan only when the sink stops at first; otherwise every
            // turn is checked.
            if (!CheckTurn(ctx, plan, fixedRoute, boxes, sink, partial))
            {
                feasible = false;
                if (sink.StopAtFirst)
                {
                    return false;
                }
            }
        }

        return feasible;
    }

    /// <summary>The one turn classifier: the three valid kinds, or invalid.</summary>
    public static FoldTurnKind Classify(RuleContext ctx, PlanFrame plan, FixedRouteInk turn)
    {
        var scene = ctx.Scene;
        ctx.Gate.Charge(MeterGate.Add(TurnUnits, MeterGate.Multiply(turn.Points.Length, 6L)));

        // Band adjacency is decided before the points are examined. A turn must go from a band to
        // the very next one, such as band 3 to band 4; any other pair is Invalid.
        var fromBand = scene.Nodes[turn.FromNode].Band;
        var toBand = scene.Nodes[turn.ToNode].Band;
        if (toBand != fromBand + 1)
        {
            return FoldTurnKind.Invalid;
        }

        return FoldTurnShape.Classify(
            plan,
            turn.Points,
            turn.Source.FromSide,
            turn.Source.ToSide,
            scene.Bands[fromBand].Sign,
            scene.Bands[toBand].Sign,
            scene.Bands[toBand].Form);
    }

    private static bool CheckTurn(
        RuleContext ctx,
        PlanFrame plan,
        FixedRouteInk turn,
        ImmutableArray<ExactRect> boxes,
        ViolationSink sink,
        bool partial)
    {
        var scene = ctx.Scene;
        var gate = ctx.Gate;
        var kind = Classify(ctx, plan, turn);
        // An Invalid turn passes this method and raises no report from it.
        if (kind == FoldTurnKind.Invalid)
        {
            return true;
        }

        var leaving = scene.Nodes[turn.FromNode].Band;
        // Indexing leaving + 1 is valid because any kind other than Invalid means the target band
        // is leaving + 1.
        var fromBox = boxes[leaving];
        var toBox = boxes[leaving + 1];
        var feasible = true;

        if (kind == FoldTurnKind.EndAround)
        {
            gate.Charge(EndAroundUnits);
            var leavingSign = scene.Bands[leaving].Sign;
            // The second point's plan Y is the run's level. overshoot measures how far it lies
            // past the farther of the two bands' flow ends, in the direction of the leaving band's
            // sign.
            var plateau = plan.Y(turn.Points[1]);
            var fromFlowEnd = plan.YExtent(fromBox);
            var toFlowEnd = plan.YExtent(toBox);

            // Example with a positive sign: box Y highs of 40 and 55 and a plateau of 60 give an
            // overshoot of 5. With a negative sign, lows of 10 and 4 and a plateau of 1 give 4 − 1
            // = 3.
            var overshoot =
                leavingSign > 0
                    ? plateau - RouterDyadic.Max(fromFlowEnd.High, toFlowEnd.High)
                    : RouterDyadic.Min(fromFlowEnd.Low, toFlowEnd.Low) - plateau;
            string? failure = null;
            // An overshoot of zero or less fails in both modes. The upper bound of D +
            // SerpentineExtra applies only to complete checks.
            if (overshoot.Sign <= 0)
            {
                failure = "The end-around run is not beyond the farther band's flow end.";
            }
            else if (!partial && overshoot > scene.D + GeometryConstants.SerpentineExtra)
            {
                failure = "The end-around run is " + FlowRuleGeometry.Text(overshoot)
                          + " beyond the farther band's flow end, more than D + 1.5.";
            }

            if (failure is not null)
            {
                feasible = false;
                if (!sink.Report(
                        "FoldTurnClearance",
                        null,
                        turn.EdgeId,
                        () => failure))
                {
                    return false;
                }
            }
        }
        else if (kind == FoldTurnKind.Gutter)
        {
            // The gutter run is the rectangle spanned by points 1 and 2. It must stay at least the
            // corridor distance for D away from both band boxes.
            var corridor = GeometryConstants.CorridorDistance(scene.D);
            var gutter = ExactRect.FromPoints(turn.Points[1], turn.Points[2]);
            if (!MeteredGeometry.RectDistanceAtLeast(gate, gutter, fromBox, corridor)
                || !MeteredGeometry.RectDistanceAtLeast(gate, gutter, toBox, corridor))
            {
                feasible = false;
                if (!sink.Report(
                        "FoldTurnClearance",
                        null,
                        turn.EdgeId,
                        () => "The gutter run is closer than D + 0.75 to a band box."))
                {
                    return false;
                }
            }
        }

        // Complete checks also require every turn point's plan X to lie between the leaving box's
        // low X and the next box's high X. For example, boxes at [0, 10] and [20, 30] allow X from
        // 0 to 30.
        if (!partial)
        {
            gate.Charge(turn.Points.Length, SpanPointUnits);
            var xLimits = plan.XExtent(fromBox).Low;
            var xLimitsHigh = plan.XExtent(toBox).High;
            for (var index = 0; index < turn.Points.Length; index++)
            {
                var x = plan.X(turn.Points[index]);
                if (x < xLimits || x > xLimitsHigh)
                {
                    feasible = false;
                    var reported = index;
                    if (!sink.Report(
                            "FoldTurnSpan",
                            null,
                            turn.EdgeId,
                            () => "Turn point " + FlowRuleGeometry.Text(reported)
                                  + " lies outside the plan-X span of its two bands."))
                    {
                        return false;
                    }

                    // Only the first outlying point of a turn is reported.
                    break;
                }
            }
        }

        return feasible;
    }
}
