namespace Torsavan.Layout.Routing;


/// <summary>
/// A chart-spanning header strip above a swim lane's row block, with its
/// bounds in graph coordinates (chart edges at the gutters' outer edges).
/// </summary>
/// <param name="LaneId">The lane the strip heads.</param>
/// <param name="Bounds">The strip's bounds in graph coordinates.</param>
public sealed record HeaderBand(string LaneId, Box Bounds);
