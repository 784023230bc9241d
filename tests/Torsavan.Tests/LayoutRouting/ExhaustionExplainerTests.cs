/*
 * Checks that when a routing session runs out of candidates, its stop names the cause as a reason
 * code prefix and, where one edge is to blame, that edge's id. Each case changes a routing scene
 * so that its edge cannot route, or so that edges route alone but not together.
 */
using Torsavan.Layout.Routing;
using Xunit;
using static Torsavan.Tests.LayoutRouting.RoutingScenes;

namespace Torsavan.Tests.LayoutRouting;

public class ExhaustionExplainerTests
{
    private static RoutingStop Exhaust(RoutingProblem problem)
    {
        // The meter is generous, so the stop comes from an exhausted search rather than from the
        // budget.
        Assert.False(new OrthogonalRouter().Start(problem, new Meter(100_000_000)).TryNext(out _, out var stop));
        Assert.Equal(RoutingStopKind.Exhausted, stop.Kind);
        return stop;
    }

    [Fact]
    public void AKeepoutAcrossTheOnlyCorridorIsExplainedForItsEdge()
    {
        // The keepout starts at y 90 and spans the lane's width, lying between A's bottom at 80
        // and B's top at 120.
        var stop = Exhaust(TwoStacked() with { Keepouts = [new Keepout("k", new Rect(0, 90, 200, 110))] });

        Assert.Equal("e1", stop.EdgeId);
        Assert.StartsWith("NoCorridorInDeclaredSpace: None of 0 complete route words passed the static rules", stop.Reason);
    }

    /// <summary>
    /// The edge offers only A's bottom to B's top, so occupying A's bottom leaves no port. The
    /// Offset scene forces a bend out of a decision node, and a 300-wide label is wider than the
    /// 200-wide lane.
    /// </summary>
    public static TheoryData<string, RoutingProblem, string> Causes => new()
    {
        { "occupied port", TwoStacked() with { Fixed = TwoStacked().Fixed with {
            OccupiedPorts = [new OccupiedPort("A", Side.Bottom, "f1", PortUse.Exit)] } }, "NoPortAvailable:" },
        { "decision bends", Offset(sourceKind: NodeKind.Decision), "DecisionBranchNotStraight:" },
        { "label too wide", TwoStacked(new LabelSize(300, 10)), "LabelNoRoomInDeclaredSpace:" },
    };

    [Theory]
    [MemberData(nameof(Causes))]
    public void TheMeasuredCauseIsNamed(string _, RoutingProblem problem, string code)
    {
        var stop = Exhaust(problem);

        Assert.Equal("e1", stop.EdgeId);
        Assert.StartsWith(code, stop.Reason);
    }

    [Fact]
    public void EdgesThatEachRouteButNotTogetherAreExplainedAsCoupled()
    {
        // Both edges join A to B with bends allowed; a null EdgeId marks a failure that belongs to
        // the pair rather than to one edge.
        var stop = Exhaust(ThreeStacked() with { Edges = [Edge("e1", "A", "B", straight: false), Edge("e2", "A", "B", straight: false)] });

        Assert.Null(stop.EdgeId);
        Assert.StartsWith("NoCoupledSolutionInDeclaredSpace:", stop.Reason);
    }
}
