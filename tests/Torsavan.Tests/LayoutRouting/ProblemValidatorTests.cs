/*
 * Validates routing problems before search, returning the first fault found as a code and, where
 * it applies, an edge id, or null when there is none. Each case starts from the two-stacked scene
 * and adds one fault. One test also confirms that the router session reports the same fault as an
 * InvalidProblem stop.
 */
using Torsavan.Layout.Routing;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Validation;
using Xunit;
using static Torsavan.Tests.LayoutRouting.RoutingScenes;

namespace Torsavan.Tests.LayoutRouting;

public class ProblemValidatorTests
{
    /// <summary>
    /// MeterGate wraps the test meter, so validation work is charged against a large allowance.
    /// </summary>
    private static ValidationFailure? Validate(RoutingProblem problem) =>
        ProblemValidator.Validate(problem, new MeterGate(new Meter(100_000_000)));

    private static RoutingProblem WithEdges(params RouterEdge[] edges) => TwoStacked() with { Edges = [.. edges] };

    [Fact]
    public void AnEdgeToAMissingNodeStopsTheSessionBeforeSearch()
    {
        var problem = WithEdges(Edge("e1", "A", "Z"));

        Assert.False(new OrthogonalRouter().Start(problem, new Meter(100_000_000)).TryNext(out _, out var stop));

        Assert.Equal((RoutingStopKind.InvalidProblem, "e1"), (stop.Kind, stop.EdgeId));
        Assert.StartsWith("UnknownReference: Edge 'e1' field To 'Z' names no node.", stop.Reason);
        var failure = Validate(problem);
        // Calling the validator directly yields the same code and edge that the session's stop
        // carried.
        Assert.Equal(("UnknownReference", "e1"), (failure?.Code, failure?.EdgeId));
    }

    /// <summary>
    /// One fault per case: a departure length of 10 in place of the scene's 14, an undefined flow
    /// value, a serpentine first band, node kind 4, A's top port moved from (100, 40) to (99, 40),
    /// B at y 88 leaving 8 between the rows, node centres at x 90 in place of the lane's middle at
    /// 100, a self loop, a two-edge cycle, and a label cross band spanning the whole lane.
    /// </summary>
    public static TheoryData<string, RoutingProblem, string> Faults => new()
    {
        { "departure", TwoStacked() with { DepartureLength = 10 }, "InvalidDepartureLength" },
        { "flow", TwoStacked() with { Flow = (FlowDirection)7 }, "UnknownEnumValue" },
        { "first band", TwoStacked() with { Bands = [new FoldBand(0, 1, BoundaryForm.Serpentine)] }, "InvalidBands" },
        { "node kind", TwoStacked() with { Nodes = [Node("A", 60, 40, kind: 4), Node("B", 60, 120)] }, "UnsupportedNodeKind" },
        { "port", TwoStacked() with { Nodes = [Node("A", 60, 40) with { Top = new Point(99, 40) }, Node("B", 60, 120)] }, "PortNotOnBox" },
        { "row spacing", TwoStacked() with { Nodes = [Node("A", 60, 40), Node("B", 60, 88)] }, "RowSpacingPrecondition" },
        { "lane centre", TwoStacked() with { Nodes = [Node("A", 50, 40), Node("B", 50, 120)] }, "LaneCentre" },
        { "self loop", WithEdges(Edge("e1", "A", "A")), "SelfLoop" },
        { "cycle", WithEdges(Edge("e1", "A", "B"), Edge("e2", "B", "A")), "Cycle" },
        { "cross band", WithEdges(Edge("e1", "A", "B", new LabelSize(20, 10)) with { LabelCrossBand = new Interval(0, 200) }),
            "LabelCrossBandMismatch" },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void TheFirstFaultIsReportedUnderItsCode(string _, RoutingProblem problem, string code)
    {
        Assert.Equal(code, Validate(problem)?.Code);
    }

    [Fact]
    public void AWellFormedProblemPasses()
    {
        // The same scene with a label and no added fault must produce no failure at all.
        Assert.Null(Validate(TwoStacked(new LabelSize(20, 10))));
    }
}
