/*
 * Checks routes and labels against a routing problem, producing a report that holds either an
 * invalid-problem failure or a list of rule violations. The tests feed hand-made routes into
 * SolutionChecker, confirm that the router's own first solution passes, and match each broken rule
 * to its RuleCodes constant.
 */
using Torsavan.Layout.Routing;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Rules;
using Xunit;
using static Torsavan.Tests.LayoutRouting.RoutingScenes;

namespace Torsavan.Tests.LayoutRouting;

public class SolutionCheckerTests
{
    private static CheckReport Check(RoutingProblem problem, RoutedEdge[] routes, PlacedLabel[] labels) =>
        SolutionChecker.CheckProblem(problem, [.. routes], [.. labels], new MeterGate(new Meter(100_000_000)));

    [Fact]
    public void ARouteThroughANodeAndAShareOfItsPortAreReportedWithTheirRuleCodes()
    {
        // e1 runs from A's bottom at (100, 80) down to C's top at y 200, through B's box between y
        // 120 and 160, and e2 starts at the same port along the same line.
        var report = Check(ThreeStacked(),
            [Route("e1", (100, 80), (100, 200)), Route("e2", (100, 80), (100, 120))], []);

        Assert.False(report.Accepted);
        Assert.Null(report.InvalidProblem);
        var found = report.Violations.Select(v => (v.Code, v.EdgeId, v.OtherId)).ToList();
        Assert.Contains((RuleCodes.NodeClearance, "e1", "B"), found);
        Assert.Contains((RuleCodes.PortExclusive, "e1", "e2"), found);
        Assert.Contains((RuleCodes.RouteClearance, "e1", "e2"), found);
        // The report is sorted by edge, code and other id, whatever order the rules ran in.
        Assert.Equal(found.OrderBy(v => v.EdgeId, StringComparer.Ordinal).ThenBy(v => v.Code, StringComparer.Ordinal)
            .ThenBy(v => v.OtherId, StringComparer.Ordinal), found);
    }

    [Fact]
    public void TheRoutersOwnSolutionIsAccepted()
    {
        var problem = TwoStacked(new LabelSize(20, 10));
        Assert.True(new OrthogonalRouter().Start(problem, new Meter(100_000_000)).TryNext(out var solution, out _));

        var report = Check(problem, [.. solution.Routes], [.. solution.Labels]);

        Assert.True(report.Accepted, string.Join("; ", report.Violations));
    }

    /// <summary>
    /// Each case breaks Offset, whose ports are (60, 80) on A and (140, 120) on B. The off-port
    /// route starts at x 50, and the label box covers y 95 to 105, across the jog at y 100.
    /// </summary>
    public static TheoryData<string, RoutedEdge[], PlacedLabel[], string> Breaches => new()
    {
        { "no route", [], [], RuleCodes.SolutionCompleteness },
        { "diagonal", [Route("e1", (60, 80), (140, 120))], [], RuleCodes.Orthogonal },
        { "off the port", [Route("e1", (50, 80), (50, 100), (140, 100), (140, 120))], [], RuleCodes.EndpointAtPort },
        { "label on the jog", [Route("e1", (60, 80), (60, 100), (140, 100), (140, 120))],
            [new PlacedLabel("e1", new Box(90, 95, 20, 10))], RuleCodes.ForwardJog },
    };

    [Theory]
    [MemberData(nameof(Breaches))]
    public void ABrokenRuleIsReportedUnderItsCode(string _, RoutedEdge[] routes, PlacedLabel[] labels, string code)
    {
        // The edge gets a label size only when a label is placed, so the label-free cases check an
        // unlabelled edge.
        var problem = Offset(label: labels.Length > 0 ? new LabelSize(20, 10) : null);

        Assert.Contains(Check(problem, routes, labels).Violations, v => v.Code == code);
    }

    [Fact]
    public void AnInvalidProblemIsReportedInsteadOfAnyViolation()
    {
        // The route itself would be a plain straight route, yet the problem fault replaces every
        // violation in the report.
        var report = Check(TwoStacked() with { DepartureLength = 10 }, [Route("e1", (100, 80), (100, 120))], []);

        Assert.Equal("InvalidDepartureLength", report.InvalidProblem?.Code);
        Assert.Empty(report.Violations);
    }
}
