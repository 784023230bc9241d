using Torsavan.Layout.Routing.Exact;

namespace Torsavan.Layout.Routing.Geometry;

/// <summary>
/// The closed real interval [<see cref="Low"/>, <see cref="High"/>], exactly represented
/// over exact dyadics.
/// </summary>
internal readonly record struct ExactInterval(RouterDyadic Low, RouterDyadic High)
{
    public static ExactInterval FromInterval(Interval interval) =>
        new(RouterDyadic.FromFloat(interval.Low), RouterDyadic.FromFloat(interval.High));

    /// <summary>
    /// Equal ends are well formed and describe a single point.
    /// </summary>
    public bool IsWellFormed => Low <= High;

    public RouterDyadic Length => High - Low;

    /// <summary>
    /// Half() keeps the centre exact, so [1, 2] gives 1.5 with no rounding.
    /// </summary>
    public RouterDyadic Centre => (Low + High).Half();

    public bool Contains(RouterDyadic value) => Low <= value && value <= High;

    public bool Contains(ExactInterval other) => Low <= other.Low && other.High <= High;

    /// <summary>True when the intervals share at least one point (closed: touching counts).</summary>
    public bool MeetsClosed(ExactInterval other) => Low <= other.High && other.Low <= High;

    /// <summary>True when the intervals share a point of positive length.</summary>
    public bool OverlapsPositively(ExactInterval other) => Low < other.High && other.Low < High;

    /// <summary>
    /// True when this interval is strictly inside <paramref name="outer"/>'s interior: every
    /// point of this closed interval is a point of the open <paramref name="outer"/>.
    /// </summary>
    public bool StrictlyInside(ExactInterval outer) => outer.Low < Low && High < outer.High;

    /// <summary>
    /// A negative amount shrinks the interval and can leave it not well formed.
    /// </summary>
    public ExactInterval Expand(RouterDyadic amount) => new(Low - amount, High + amount);

    public static ExactInterval Of(ExactRect rect, Axis axis) => new(rect.Min(axis), rect.Max(axis));
}
