/*
 * Drives OrthogonalRouter sessions on the stacked and offset scenes, pulling solutions with
 * TryNext until it returns false with a stop. The tests pin exact route points, label placement
 * and metrics, the stop repeated after exhaustion, and the stop raised when the meter refuses a
 * charge.
 */
using Torsavan.Layout.Routing;
using Xunit;
using static Torsavan.Tests.LayoutRouting.RoutingScenes;

namespace Torsavan.Tests.LayoutRouting;

public class OrthogonalRouterTests
{
    private static RoutingSession Start(RoutingProblem problem, long allowance = 100_000_000) =>
        new OrthogonalRouter().Start(problem, new Meter(allowance));

    [Fact]
    public void RoutesAStackedPairStraightAndCentresTheLabelOnTheRoute()
    {
        var session = Start(TwoStacked(new LabelSize(20, 10)));

        Assert.True(session.TryNext(out var solution, out _));

        var route = Assert.Single(solution.Routes);
        Assert.Equal(("e1", Side.Bottom, Side.Top), (route.EdgeId, route.FromSide, route.ToSide));
        // Both ports sit at x 60 + 80 / 2 = 100: A's bottom at y 40 + 40 = 80 and B's top at y
        // 120.
        Assert.Equal([new Point(100, 80), new Point(100, 120)], route.Points.ToArray());
        var label = Assert.Single(solution.Labels);
        Assert.Equal("e1", label.EdgeId);
        // A 20-wide label centred on the route at x 100 has its left edge at 90.
        Assert.Equal((90f, 20f, 10f), (label.Box.X, label.Box.Width, label.Box.Height));
        // The label's top may be anywhere from 80 to 110, which keeps its 10-unit height within
        // the 80 to 120 gap.
        Assert.InRange(label.Box.Y, 80f, 110f);
        // The last field, 40, is the route length 120 - 80.
        Assert.Equal(new RoutingMetrics(1, 0, 0, 0, "40"), solution.Metrics);
    }

    [Fact]
    public void BendsAnOffsetEdgeOnATrackMidwayBetweenTheRows()
    {
        Assert.True(Start(Offset()).TryNext(out var solution, out _));

        // A's bottom port is at x 20 + 40 = 60 and B's top port at x 140, and the horizontal track
        // runs at y 100, midway between 80 and 120.
        Assert.Equal([new Point(60, 80), new Point(60, 100), new Point(140, 100), new Point(140, 120)],
            Assert.Single(solution.Routes).Points.ToArray());
        // The length field traces as 20 + 80 + 20 = 120.
        Assert.Equal(new RoutingMetrics(3, 2, 2, 0, "120"), solution.Metrics);
    }

    [Fact]
    public void OnceTheSpaceIsExhaustedEveryLaterCallReturnsTheSameStop()
    {
        var session = Start(TwoStacked(new LabelSize(20, 10)));
        var found = 0;
        RoutingStop? stop;
        while (session.TryNext(out _, out stop)) found++;

        Assert.True(found > 0);
        Assert.Equal(RoutingStopKind.Exhausted, stop!.Kind);
        Assert.StartsWith("NoFurtherSolutionInDeclaredSpace:", stop.Reason);
        Assert.False(session.TryNext(out _, out var again));
        // The later call must hand back the very same stop instance, not just an equal one.
        Assert.Same(stop, again);
    }

    [Fact]
    public void AMeterThatRefusesAChargeStopsTheSessionAsBudgetOrCancelled()
    {
        // An allowance of 10 units runs out during validation, before any search.
        Assert.False(Start(TwoStacked(), allowance: 10).TryNext(out _, out var stop));

        Assert.Equal(RoutingStopKind.BudgetOrCancelled, stop.Kind);
        Assert.Contains("rejected during Validation", stop.Reason);
    }
}
