using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Rules;

/// <summary>
/// Shared flow-rule geometry: jog and same-row return classification, the
/// corridor stay-out test over exact intervals, stroke cross extents and
/// band-box rectangles from segments, fixed routes of fixed labels, the lane
/// two nodes share, and invariant-culture identifier text.
/// </summary>
internal static class FlowRuleGeometry
{
    /// <summary>Work units of one corridor clearance test.</summary>
    public const long CorridorUnits = 6;

    /// <summary>Work units of one cross extent with its inset.</summary>
    public const long ExtentUnits = 2;

    /// <summary>Work units per lane-item extent check.</summary>
    public const long LaneItemUnits = 10;

    /// <summary>Work units per node/label band-box rectangle.</summary>
    public const long BoxUnionUnits = 8;

    /// <summary>Whether the route is the construction's forward jog: a
    /// non-natural three-segment route with the flow axis at the outer two
    /// and a cross-axis middle.</summary>
    public static bool IsForwardJog(Scene scene, RouteShape route)
    {
        if (route.Edge.NaturalReturn || route.SegmentCount != 3)
        {
            return false;
        }

        Axis flow = scene.Frame.FlowAxis;
        ImmutableArray<RouteSegment> s = route.Segments;
        return s[0].Axis == flow && s[1].Axis != flow && s[2].Axis == flow;
    }

    /// <summary>Whether the route is the same-row return's exact shape:
    /// +flow, cross, -flow relative to the local sign, for a natural return.</summary>
    public static bool IsSameRowReturnShape(Scene scene, RouteShape route)
    {
        if (!route.Edge.NaturalReturn || route.SegmentCount != 3)
        {
            return false;
        }

        Axis flow = scene.Frame.FlowAxis;
        int localSign = route.Edge.LocalSign;
        ImmutableArray<RouteSegment> s = route.Segments;
        return s[0].Axis == flow && s[0].Sign == localSign
               && s[1].Axis != flow
               && s[2].Axis == flow && s[2].Sign == -localSign;
    }

    /// <summary>Whether the segment keeps at least the corridor distance from
    /// the given node or fixed label box.</summary>
    public static bool CorridorHolds(RouteSegment segment, ExactRect box, RouterDyadic distance)
    {
        Axis along = segment.Axis;
        // The along overlap uses closed intervals, so touching endpoints count as overlap and
        // still need the cross gap.
        bool overlap = ExactInterval.Of(box, along).MeetsClosed(segment.AlongInterval);
        if (!overlap)
        {
            // Disjoint along the segment: the box never comes close.
            return true;
        }

        Axis cross = along.Other();
        RouterDyadic track = segment.Track;
        RouterDyadic low = box.Min(cross);
        RouterDyadic high = box.Max(cross);
        // The gap is zero when the track lies within the box's cross span. Any positive distance
        // then fails.
        RouterDyadic gap = track < low ? low - track : track > high ? track - high : RouterDyadic.Zero;
        return gap >= distance;
    }

    /// <summary>The segment's stroke extent on the cross axis: its track
    /// widened by the half stroke for a flow-axis segment, or its along
    /// interval widened by the half stroke for a cross-axis one.</summary>
    public static ExactInterval StrokeCrossExtent(RouteSegment segment, Axis crossAxis)
    {
        RouterDyadic half = GeometryConstants.HalfStroke;
        // A segment that does not run along the cross axis spans its track on that axis. A
        // cross-axis segment spans its along interval.
        if (segment.Axis != crossAxis)
        {
            return new ExactInterval(segment.Track - half, segment.Track + half);
        }

        return new ExactInterval(segment.AlongLow - half, segment.AlongHigh + half);
    }

    /// <summary>The expanded stroke box of one route segment: the along interval
    /// expanded by the exact half stroke and the cross track by the exact half
    /// stroke, or half the fold terminal width when requested.</summary>
    public static ExactRect BandBoxRect(RouteSegment segment, bool terminal)
    {
        RouterDyadic half = GeometryConstants.HalfStroke;
        // With the terminal flag set, the box uses the fold terminal half width across the track;
        // the along extent still uses the half stroke.
        RouterDyadic track = terminal ? GeometryConstants.FoldTerminalHalfWidth : half;
        return ExactRect.FromAxes(
            segment.Axis,
            segment.AlongLow - half,
            segment.AlongHigh + half,
            segment.Track - track,
            segment.Track + track);
    }

    /// <summary>One scene route per fixed label, in label order, or -1 where a
    /// label carries no fixed route. Routes are ordered once by edge id; a
    /// label's id binary searches them. Metered.</summary>
    public static int[] FixedRouteOfLabels(RuleContext ctx)
    {
        MeterGate gate = ctx.Gate;
        ImmutableArray<FixedLabelBox> labels = ctx.Scene.FixedLabels;
        ImmutableArray<FixedRouteInk> routes = ctx.Scene.FixedRoutes;
        gate.Charge(labels.Length, 1);

        int[] result = new int[labels.Length];
        if (labels.Length == 0)
        {
            return result;
        }

        if (routes.Length == 0)
        {
            Array.Fill(result, -1);
            return result;
        }

        // Longest-id scan plus one route order, then one binary search per
        // label.
        BulkAdmission bulk = gate.AdmitBulk(routes.Length, MeterGate.Add(1, 1));
        int maximumIdLength = 0;
        int[] order = new int[routes.Length];
        for (int index = 0; index < routes.Length; index++)
        {
            bulk.Tick();
            maximumIdLength = Math.Max(maximumIdLength, routes[index].EdgeId.Length);
            order[index] = index;
        }

        // The comparer breaks ties by index, so the order is deterministic. The sort cost is
        // measured with the longest id on both sides.
        MeteredSort.Sort(
            gate,
            order,
            new FixedRouteIdComparer(ctx.Scene),
            WorkUnits.StringCompare(maximumIdLength, maximumIdLength));

        for (int labelIndex = 0; labelIndex < labels.Length; labelIndex++)
        {
            string id = labels[labelIndex].EdgeId;
            gate.Charge(WorkUnits.BinarySearch(
                routes.Length, WorkUnits.StringCompare(id.Length, maximumIdLength)));
            int low = 0;
            int high = order.Length - 1;
            int found = -1;
            while (low <= high)
            {
                // This midpoint form avoids the overflow that low + high could cause.
                int middle = low + ((high - low) >> 1);
                // The comparison must be ordinal to match the comparer's order. When ids repeat,
                // whichever match the search hits first is used, not necessarily the lowest index.
                int comparison = string.CompareOrdinal(routes[order[middle]].EdgeId, id);
                if (comparison == 0)
                {
                    found = order[middle];
                    break;
                }

                if (comparison < 0)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            result[labelIndex] = found;
        }

        return result;
    }

    /// <summary>The single lane two nodes share; -1 unless both are placed in
    /// the same lane.</summary>
    public static int OwnerLane(Scene scene, int fromNode, int toNode)
    {
        int fromLane = scene.Nodes[fromNode].LaneIndex;
        int toLane = scene.Nodes[toNode].LaneIndex;
        // A negative LaneIndex means the node has no lane. Two lane-free nodes therefore share no
        // lane.
        return fromLane >= 0 && fromLane == toLane ? fromLane : -1;
    }

    /// <summary>Invariant dyadic text.</summary>
    public static string Text(RouterDyadic value)
    {
        return value.ToDecimalString();
    }

    /// <summary>Invariant integer text.</summary>
    public static string Text(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Invariant row identifier text.</summary>
    public static string RowId(SceneRow row)
    {
        return "band " + Text(row.Band) + " row " + Text(row.OrdinalInBand);
    }

    /// <summary>Invariant band identifier text.</summary>
    public static string BandId(int band)
    {
        return "band " + Text(band);
    }

    /// <summary>Orders fixed route indices by edge id, then by index.</summary>
    private sealed class FixedRouteIdComparer : IComparer<int>
    {
        private readonly Scene _scene;

        public FixedRouteIdComparer(Scene scene)
        {
            _scene = scene;
        }

        public int Compare(int x, int y)
        {
            int by = string.CompareOrdinal(_scene.FixedRoutes[x].EdgeId, _scene.FixedRoutes[y].EdgeId);
            return by != 0 ? by : x.CompareTo(y);
        }
    }
}
