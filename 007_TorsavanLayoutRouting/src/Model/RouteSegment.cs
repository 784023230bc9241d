/*
 * Describes one axis-parallel piece of a route with its axis, direction sign and bend flags, and
 * derives along-axis bounds that are ordered whichever way the segment runs; TryCreate picks axis
 * and sign from two points.
 */
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>One axis-parallel segment of a route.</summary>
internal readonly record struct RouteSegment(
    int Index,
    ExactPoint Start,
    ExactPoint End,
    Axis Axis,
    int Sign,
    bool StartIsBend,
    bool EndIsBend)
{
    /// <summary>The fixed coordinate: the cross coordinate of the whole segment.</summary>
    public RouterDyadic Track => Start.Get(Axis.Other());
    public RouterDyadic AlongStart => Start.Get(Axis);
    public RouterDyadic AlongEnd => End.Get(Axis);
    /// <summary>
    /// Ordering by Sign keeps AlongLow at most AlongHigh, so Length is never negative.
    /// </summary>
    public RouterDyadic AlongLow => Sign > 0 ? AlongStart : AlongEnd;
    public RouterDyadic AlongHigh => Sign > 0 ? AlongEnd : AlongStart;
    public ExactInterval AlongInterval => new(AlongLow, AlongHigh);
    public RouterDyadic Length => AlongHigh - AlongLow;

    public static bool TryCreate(
        int index, ExactPoint start, ExactPoint end, bool startIsBend, bool endIsBend,
        out RouteSegment segment)
    {
        // For example, start (0,5) to end (0,2) fails this test, then takes the Y branch with sign
        // -1, giving AlongLow 2 and Length 3.
        if (start.Y == end.Y && start.X != end.X)
        {
            segment = new RouteSegment(index, start, end, Axis.X,
                end.X > start.X ? 1 : -1, startIsBend, endIsBend);
            return true;
        }

        if (start.X == end.X && start.Y != end.Y)
        {
            segment = new RouteSegment(index, start, end, Axis.Y,
                end.Y > start.Y ? 1 : -1, startIsBend, endIsBend);
            return true;
        }

        // Equal or diagonal endpoints produce no segment.
        segment = default;
        return false;
    }
}
