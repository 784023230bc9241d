/*
 * Checks one route against its own local rules in a fixed order: allowed port pair, endpoints on
 * ports, departure and arrival directions, segment lengths, then contact between non-adjacent
 * segments. Each rule charges the shared meter gate before testing. A failure clears the result
 * and goes to the sink, which may stop the whole check at once by returning false. Otherwise
 * checking continues, so one call can report several violations.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

/// <summary>
/// Rules R4 to R9: the local checks of a single route, each charged to the meter gate.
/// Returns whether the route satisfies every local rule; the sink receives each
/// violation found.
/// </summary>
internal static class RouteLocalRules
{
    public static bool Check(RuleContext ctx, RouteShape route, ViolationSink sink)
    {
        MeterGate gate = ctx.Gate;
        Scene scene = ctx.Scene;
        SceneEdge edge = route.Edge;
        bool passed = true;

        // R4: scan the allowed pairs
        bool pairAmong = false;
        // Charges one unit per pair examined and stops at the first match, so a match at the third
        // pair costs 3 and a missing pair costs the full list length.
        foreach (PortPair pair in route.Edge.PortPairs)
        {
            gate.Charge(1);
            if (pair.From == route.FromSide && pair.To == route.ToSide)
            {
                pairAmong = true;
                break;
            }
        }
        if (!pairAmong)
        {
            passed = false;
            // The message lambda runs only if the sink asks for it. A false return from the sink
            // ends the check immediately with false, a pattern every later rule repeats.
            if (!sink.Report("PortPairNotAllowed", route.EdgeId, null,
                    () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"The port pair ({route.FromSide}, {route.ToSide}) is not among the supplied pairs.")))
            {
                return false;
            }
        }

        gate.Charge(4); // R5: two endpoint comparisons plus two definedness tests
        ImmutableArray<ExactPoint> points = route.ExactPoints;
        // Indexing from both ends assumes the route has at least one point.
        ExactPoint first = points[0];
        ExactPoint last = points[^1];
        // An undefined side fails before Port is consulted, because of short-circuit evaluation.
        if (!route.FromSide.IsDefinedSide() || first != scene.Nodes[edge.FromNode].Port(route.FromSide))
        {
            passed = false;
            if (!sink.Report("EndpointAtPort", route.EdgeId, scene.Nodes[edge.FromNode].Id,
                    () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"The first point ({first.X}, {first.Y}) is not the {route.FromSide} port of the source.")))
            {
                return false;
            }
        }
        if (!route.ToSide.IsDefinedSide() || last != scene.Nodes[edge.ToNode].Port(route.ToSide))
        {
            passed = false;
            if (!sink.Report("EndpointAtPort", route.EdgeId, scene.Nodes[edge.ToNode].Id,
                    () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"The last point ({last.X}, {last.Y}) is not the {route.ToSide} port of the target.")))
            {
                return false;
            }
        }

        gate.Charge(4); // R6: direction and outward signs of the two end segments
        RouteSegment first0 = route.FirstSegment;
        RouteSegment last0 = route.LastSegment;
        // The first segment must run along the side's normal axis and point away from the node.
        if (!route.FromSide.IsDefinedSide()
            || first0.Axis != route.FromSide.NormalAxis()
            || first0.Sign != route.FromSide.OutwardSign())
        {
            passed = false;
            if (!sink.Report("DepartureDirection", route.EdgeId, null,
                    () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"The first segment does not leave the {route.FromSide} side outward.")))
            {
                return false;
            }
        }
        // The last segment's sign is compared with the negated outward sign, so it must travel
        // toward the node. For a side whose outward sign is +1, the required sign is -1.
        if (!route.ToSide.IsDefinedSide()
            || last0.Axis != route.ToSide.NormalAxis()
            || last0.Sign != -route.ToSide.OutwardSign())
        {
            passed = false;
            if (!sink.Report("ArrivalDirection", route.EdgeId, null,
                    () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"The last segment does not arrive at the {route.ToSide} side from outside.")))
            {
                return false;
            }
        }

        gate.Charge(3); // R7: the final segment's exact length
        RouterDyadic lastLength = last0.Length;
        if (lastLength < GeometryConstants.FinalSegmentMinimum)
        {
            passed = false;
            if (!sink.Report("FinalSegmentLength", route.EdgeId, null,
                    () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"The final segment is {lastLength} long, below 14.")))
            {
                return false;
            }
        }

        // A one-segment route skips the first-segment rule below, because that segment is also the
        // last and is already held to the final-segment minimum.
        int count = route.SegmentCount;
        if (count >= 2)
        {
            gate.Charge(3); // R8: the first segment's exact length
            RouterDyadic firstLength = first0.Length;
            if (firstLength < scene.D)
            {
                passed = false;
                if (!sink.Report("FirstSegmentLength", route.EdgeId, null,
                        () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"The first segment is {firstLength} long, below D = {scene.D}.")))
                {
                    return false;
                }
            }
        }

        // Only the segments strictly between the first and last are covered. With 4 segments, i
        // runs over 1 and 2; with 2 or fewer, the loop does not run.
        for (int i = 1; i <= count - 2; i++)
        {
            gate.Charge(MeterGate.Add(1, 3)); // R8: one interior segment's exact length
            RouteSegment segment = route.Segments[i];
            RouterDyadic length = segment.Length;
            if (length < GeometryConstants.InteriorSegmentMinimum)
            {
                passed = false;
                // Copying the loop variable matters because a for-loop variable is shared across
                // iterations. A lambda run later could otherwise see a different index.
                int index = i;
                if (!sink.Report("InteriorSegmentLength", route.EdgeId, null,
                        () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                            $"Segment {index} is {length} long, below 2.")))
                {
                    return false;
                }
            }
        }

        for (int i = 0; i < count; i++)
        {
            // Adjacent segments share an endpoint, so their rectangles always touch and are
            // skipped. With 4 segments, the pairs tested are (0,2), (0,3) and (1,3), each charged
            // 4.
            for (int j = i + 2; j < count; j++) // i+2 .. count-1: non-adjacent only
            {
                gate.Charge(4); // R9: the bounding rectangles of two non-adjacent segments
                RouteSegment si = route.Segments[i];
                RouteSegment sj = route.Segments[j];
                ExactRect ri = ExactRect.FromPoints(si.Start, si.End);
                ExactRect rj = ExactRect.FromPoints(sj.Start, sj.End);
                // Closed intersection counts mere touching of the two rectangles as contact.
                if (ri.IntersectsClosed(rj))
                {
                    passed = false;
                    int i1 = i;
                    int j1 = j;
                    if (!sink.Report("SelfContact", route.EdgeId, null,
                            () => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                $"Segments {i1} and {j1} meet.")))
                    {
                        return false;
                    }
                }
            }
        }

        // Reaching this line means the sink never asked to stop. The value is false if any rule
        // was reported along the way.
        return passed;
    }
}
