using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

/// <summary>
/// Rules R16 and R18: the checks between two routes, port exclusivity and clearance
/// of segments and arrows, charged to the meter gate. Bounding-rectangle distances
/// are the cheap exact prefilter.
/// </summary>
internal static class RoutePairRules
{
    /// <summary>
    /// Both sentinels are negative so they can never be mistaken for a piece index, which is 0 or
    /// greater.
    /// </summary>
    private const int NoHit = -2;
    private const int ArrowPiece = -1;

    public static bool Check(RuleContext ctx, RouteShape a, RouteShape b, ViolationSink sink)
    {
        MeterGate gate = ctx.Gate;
        bool passed = true;

        // The test always charges 8, whether or not a shared port is found.
        gate.Charge(8); // R16: eight comparisons of the cross sign-pair test
        // Both ends of route a are checked against both ends of route b, so a shared port is
        // caught whether it is used as a source or a target.
        for (int ai = 0; ai < 2; ai++)
        {
            int nodeA = ai == 0 ? a.Edge.FromNode : a.Edge.ToNode;
            Side sideA = ai == 0 ? a.FromSide : a.ToSide;
            if ((nodeA == b.Edge.FromNode && sideA == b.FromSide)
                || (nodeA == b.Edge.ToNode && sideA == b.ToSide))
            {
                passed = false;
                string nodeId = ctx.Scene.Nodes[nodeA].Id;
                if (!sink.Report("PortExclusive", a.EdgeId, b.EdgeId,
                        () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"Both routes use the {sideA} port of node {nodeId}.")))
                {
                    return false;
                }
            }
        }

        RouterDyadic clearance = GeometryConstants.RouteClearance;

        // Segment and segment: the prefilter and the gated exact distances.
        if (MeteredGeometry.RectDistanceAtLeast(gate, a.Bounds, b.Bounds, clearance))
        {
            return passed;
        }
        bool found = false;
        // Once one close pair is found, both loops stop, so a route pair gets at most one segment
        // report.
        for (int i = 0; i < a.Inks.Length && !found; i++)
        {
            ConvexShape si = a.Inks[i];
            // The per-segment rectangle test skips that segment's inner loop entirely when it is
            // far from route b.
            if (MeteredGeometry.RectDistanceAtLeast(gate, si.Bounds, b.Bounds, clearance))
            {
                continue;
            }
            for (int j = 0; j < b.Inks.Length; j++)
            {
                if (!MeteredGeometry.DistanceAtLeast(gate, si, b.Inks[j], clearance))
                {
                    passed = false;
                    found = true;
                    int si1 = i;
                    int sj1 = j;
                    if (!sink.Report("RouteClearance", a.EdgeId, b.EdgeId,
                            () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                $"Segment {si1} is closer than 8 to the other route's segment {sj1}.")))
                    {
                        return false;
                    }
                    break; // one segment report per route pair
                }
            }
        }

        // Own arrow against the other route's pieces and its arrow, then the other
        // arrow against this route's pieces (R18).
        int hitOwn = ArrowHit(gate, a.Arrow, b, true);
        // The other arrow is only measured when the own arrow found nothing, so one arrow report
        // at most is produced and its gated cost is saved.
        int hitOther = hitOwn == NoHit ? ArrowHit(gate, b.Arrow, a, false) : NoHit;
        if (hitOwn != NoHit || hitOther != NoHit)
        {
            passed = false;
            bool ownArrow = hitOwn != NoHit;
            int hit = ownArrow ? hitOwn : hitOther;
            if (!sink.Report("ArrowClearance", a.EdgeId, b.EdgeId,
                    () => ownArrow
                        ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"The arrow is closer than 8 to the other route's {PieceName(hit)}.")
                        : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"The other route's arrow is closer than 8 to {PieceName(hit)}.")))
            {
                return false;
            }
        }

        return passed;
    }

    private static string PieceName(int piece) => piece == ArrowPiece
        ? "arrow"
        : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"segment {piece}");

    /// <summary>The index of the first piece of <paramref name="route"/> strictly
    /// closer than the clearance to <paramref name="arrow"/> (the arrow itself when
    /// <paramref name="includeArrow"/>), or NoHit; one gated distance per piece.</summary>
    private static int ArrowHit(MeterGate gate, ConvexShape arrow, RouteShape route, bool includeArrow)
    {
        RouterDyadic clearance = GeometryConstants.RouteClearance;
        if (MeteredGeometry.RectDistanceAtLeast(gate, arrow.Bounds, route.Bounds, clearance))
        {
            return NoHit;
        }
        for (int i = 0; i < route.Inks.Length; i++)
        {
            if (!MeteredGeometry.DistanceAtLeast(gate, arrow, route.Inks[i], clearance))
            {
                return i;
            }
        }
        // The arrow-to-arrow distance is measured on the first call only, so the pair of arrows is
        // never charged twice.
        if (includeArrow && !MeteredGeometry.DistanceAtLeast(gate, arrow, route.Arrow, clearance))
        {
            return ArrowPiece;
        }
        return NoHit;
    }
}
