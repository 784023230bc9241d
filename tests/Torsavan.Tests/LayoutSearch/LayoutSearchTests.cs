/*
 * Exercises the layout search entry points on one admitted chart: three nodes in two lanes joined
 * by two edges. Admit builds the JSON request and matching synthetic measurement records, then
 * admits them on R8's domain, failing the test with the rejection and its detail if admission
 * refuses. Each test runs the structural, two-stage or folded search on that context and checks
 * the outcome, the nodes' places inside their lanes and the work reported. Other tests check the
 * status that budget exhaustion or a pre-cancelled token ends with, or the exception that
 * malformed options raise.
 */
using System.Text.Json.Nodes;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Search;
using Torsavan.Layout.Solver;
using Xunit;
using SearchLayout = Torsavan.Layout.Search.Layout;

namespace Torsavan.Tests.LayoutSearch;

public class LayoutSearchTests
{
    /// <summary>
    /// Work allowance for every run here except the budget-ended case, which passes its own 20 000
    /// units.
    /// </summary>
    private const long Budget = 100_000_000;
    /// <summary>
    /// Named both on the measurement input and on each record, so the two conventions agree.
    /// </summary>
    private const string Measure = "test/measure/1";

    // The leaves' neighbourhood climb: the exhaustive walk of the offered space takes seconds.
    private static readonly SearchOptions Climb = SearchOptions.Default with { ForceMode = SearchMode.Neighbourhood };

    /// <summary>
    /// Structural options for the profile link-compact-lanes/5 with synthetic scripted sizes,
    /// shared by the successful and the cancelled structural runs.
    /// </summary>
    private static readonly StructuralOptions Five = StructuralOptions.Default with
    {
        Profile = "link-compact-lanes/5", SyntheticSizes = SyntheticScriptedNeedProvider.Text,
    };

    // A TopDown chart a -> b -> c of 100 x 50 nodes on a 960 x 540 slide, a and b in lane L1, c in lane L2
    // (vertical lanes in authored order, unless left unordered), admitted on R8's domain.
    private static AdmittedContext Admit(bool ordered = true)
    {
        (string Id, string Lane)[] nodes = [("a", "L1"), ("b", "L1"), ("c", "L2")];
        // Built fresh on each call because a JsonNode can have only one parent, and adding one
        // shared instance to several nodes would throw.
        JsonObject Text() => new() { ["text"] = "t", ["font"] = new JsonObject { ["family"] = "Arial", ["sizePt"] = 12 } };
        // Without ordered the lanes carry no authoredOrder, which is what makes the scope check
        // refuse with UndeterminedLaneOrder.
        JsonObject Lane(string id, int order) => ordered
            ? new() { ["id"] = id, ["authoredOrder"] = order, ["orientation"] = "Vertical" }
            : new() { ["id"] = id, ["orientation"] = "Vertical" };
        // Each node has kind "1", its lane id and an authored floor of 40 x 20, below the 100 x 50
        // size its measurement record gives.
        var request = new JsonObject
        {
            ["intent"] = new JsonObject
            {
                ["nodes"] = new JsonArray([.. nodes.Select(n => (JsonNode)new JsonObject
                {
                    ["id"] = n.Id, ["kind"] = "1", ["laneId"] = n.Lane, ["text"] = Text(),
                    ["sizePolicy"] = new JsonObject { ["kind"] = "authoredFloor", ["floor"] = new JsonObject { ["width"] = 40, ["height"] = 20 } },
                })]),
                ["lanes"] = new JsonArray(Lane("L1", 0), Lane("L2", 1)),
                ["edges"] = new JsonArray(
                    new JsonObject { ["id"] = "e1", ["from"] = "a", ["to"] = "b", ["direction"] = "Forward" },
                    new JsonObject { ["id"] = "e2", ["from"] = "b", ["to"] = "c", ["direction"] = "Forward" }),
                ["direction"] = "TopDown",
                ["obstacles"] = new JsonArray(),
                ["canvas"] = new JsonObject
                {
                    ["slideSize"] = new JsonObject { ["width"] = 960, ["height"] = 540 },
                    ["innerRect"] = new JsonObject { ["x"] = 20, ["y"] = 20, ["width"] = 920, ["height"] = 500 },
                },
            },
        };
        // One node record per chart node, each 100 x 50 with the same text and font as the
        // request, so the records match the intent node for node.
        var input = new SizeAndMeasurementInput
        {
            GeometryConvention = "test/geometry/1", MeasurementConvention = Measure, SizeConvention = "test/size/1",
            ValidationProfile = DomainChecker.ProfileId, Basis = MeasurementBasis.SyntheticTest,
            Records = [.. nodes.Select(n => new CarrierRecordInput
            {
                Kind = CarrierKind.Node, Id = n.Id, Width = 100, Height = 50, Text = "t", FontFamily = "Arial", FontSizePt = 12,
                Measured = new MeasuredText(10, 14, 1), MeasurementConvention = Measure, Basis = MeasurementBasis.SyntheticTest,
            })],
        };
        // The request is admitted from its serialised string.
        var outcome = ContextAdmission.Admit(request.ToJsonString(), input, DomainProfile.R8);
        // Admission failures surface in the test output as rejection and detail rather than as a
        // bare false.
        Assert.True(outcome.TryGetValue(out var context), $"{outcome.Rejection}: {outcome.Detail}");
        return context;
    }

    /// <summary>
    /// Creation is asserted to succeed, which is what lets the result be dereferenced with the
    /// null-forgiving operator.
    /// </summary>
    private static NodeId N(string v) { Assert.True(NodeId.Create(v).TryGetValue(out var id)); return id!; }

    // Each node stands across the flow inside the bounds of its own lane.
    private static void InsideTheirLanes(MaterializedDrawing drawing)
    {
        // Sorted first, so the check does not depend on the order in which the drawing lists its
        // lanes.
        Assert.Equal(["L1", "L2"], drawing.Lanes.Select(l => l.Id.Value).Order());
        foreach (var (node, lane) in new[] { ("a", "L1"), ("b", "L1"), ("c", "L2") })
        {
            // Single also fails the test if a node is missing or drawn twice.
            var box = drawing.Nodes.Single(n => n.Id.Equals(N(node))).Box;
            var bounds = drawing.Lanes.Single(l => l.Id.Value == lane).Bounds;
            // Lanes are vertical, so only the horizontal span is compared: a box from x to x +
            // width must lie within the lane's x to x + width.
            Assert.True(box.X >= bounds.X && box.X + box.Width <= bounds.X + bounds.Width, $"{node} outside {lane}");
        }
    }

    [Fact]
    public void A_chart_in_two_lanes_is_searched_under_link_compact_lanes_5_and_drawn_within_the_work_ceiling()
    {
        // Run with the link-compact-lanes/5 options and the structural policy on the ordered
        // two-lane context.
        var result = StructuralLayout.Run(Admit(), Budget, CancellationToken.None, LayoutPolicy.Structural, Five);

        Assert.Equal(StructuralSearchOutcome.FirstValidInDeclaredOrder, result.Outcome);
        // The usable rectangle's structural run drew it, not the free layout after it.
        Assert.Equal(UsableRectangleStatus.Drawn, Assert.Single(result.UsableArea!.Rows).Status);
        // No free placement result is expected, since the structural run alone produced the
        // drawing.
        Assert.Null(result.FreePlacement);
        Assert.NotNull(result.Drawing);
        InsideTheirLanes(result.Materialized!);
        // One route for each of the two edges e1 and e2.
        Assert.Equal(2, result.Materialized!.Routes.Length);
        // At least one unit was spent and no more than the fixed work ceiling, which is below the
        // allowance passed in.
        Assert.InRange(result.Spent, 1, WorkCeiling.Units);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_structural_search_on_conserving_slices_reports_the_work_it_spent_not_its_allowance(bool isolated)
    {
        // Local builder for link-compact-lanes/4 options; it captures isolated from the theory
        // row, so both runs in a row share it and differ only in ConservingSlices.
        StructuralOptions Four(bool conserving) => StructuralOptions.Default with
        {
            Profile = "link-compact-lanes/4", SyntheticSizes = SyntheticScriptedNeedProvider.Text,
            ConservingSlices = conserving, IsolatedStructural = isolated,
        };

        // Each run gets its own freshly admitted context.
        var plain = StructuralLayout.Run(Admit(), Budget, CancellationToken.None, LayoutPolicy.Structural, Four(false));
        var conserving = StructuralLayout.Run(Admit(), Budget, CancellationToken.None, LayoutPolicy.Structural, Four(true));

        // No unit is cut short, so the replay runs nothing and spends nothing.
        Assert.NotNull(conserving.Drawing);
        // The two runs must report the same spend, so the conserving run spent nothing beyond the
        // plain one.
        Assert.Equal(plain.Spent, conserving.Spent);
    }

    [Theory]
    [InlineData(true, StructuralOutcome.InScope, "every check before the producer passed")]
    [InlineData(false, StructuralOutcome.RequestRefused, "UndeterminedLaneOrder")]
    public void The_scope_check_alone_answers_whether_the_structural_family_takes_the_chart(bool ordered, StructuralOutcome outcome, string detail)
    {
        // Scope is run without structural options, only the policy.
        var scope = StructuralLayout.RunScope(Admit(ordered), Budget, CancellationToken.None, LayoutPolicy.Structural);

        Assert.Equal(outcome, scope.Outcome);
        // StartsWith lets the detail carry more text after the expected prefix.
        Assert.StartsWith(detail, scope.Detail);
        // The policy name is the same whether the chart is taken or refused.
        Assert.Equal("structural/2", scope.Policy);
    }

    [Fact]
    public void The_two_stage_search_draws_the_chart_in_its_first_stage()
    {
        // Climb forces the neighbourhood mode rather than the exhaustive walk.
        var result = SearchLayout.Run(Admit(), Budget, CancellationToken.None, Climb);

        Assert.Equal(SearchStatus.LocalOptimum, result.Status);
        Assert.Equal(14f, result.DepartureLength);
        // A single stage means the second stage never ran.
        Assert.Equal(SearchMode.Neighbourhood, Assert.Single(result.Stages).Mode);
        InsideTheirLanes(result.Materialized!);
        Assert.NotNull(result.Vector);
    }

    [Fact]
    public void The_folded_search_binds_its_one_band_to_a_sub_column_per_lane()
    {
        // Every node is mapped to band 0; the other arguments are 1, the newspaper form and null.
        var plan = new FoldPlan(new[] { "a", "b", "c" }.Select(n => KeyValuePair.Create(N(n), 0)), 1, FoldForm.Newspaper, null);

        var result = FoldLayout.Run(Admit(), plan, Budget, CancellationToken.None, Climb);

        Assert.Equal(SearchStatus.LocalOptimum, result.Status);
        InsideTheirLanes(result.Materialized!);
        // Compared in order: the first sub-column is bound to L1 and the second to L2.
        Assert.Equal(["L1", "L2"], result.Fold!.Binding.SubColumns.Select(c => c.Lane!.Value));
        Assert.True(Assert.Single(result.SpaceBuilt));
    }

    [Theory]
    // 20000 units: the first stage's quota (a quarter) ends, then the second stage ends the whole budget.
    [InlineData(20_000L, false, SearchStatus.NoValidDrawing, NoValidReason.BudgetEnded, new[] { StageEnd.QuotaEnded, StageEnd.TotalBudgetEnded })]
    [InlineData(Budget, true, SearchStatus.Cancelled, null, new StageEnd[0])]
    public void A_search_out_of_budget_or_cancelled_stops_with_its_outcome(long budget, bool cancel, SearchStatus status,
        NoValidReason? reason, StageEnd[] ends)
    {
        // A token constructed with true starts already cancelled, so the cancelled row ends before
        // any stage records an end.
        var result = SearchLayout.Run(Admit(), budget, new CancellationToken(cancel), Climb);

        // Status and reason are compared together; the cancelled row expects no reason.
        Assert.Equal((status, reason), (result.Status, result.NoValidReason));
        // Stage ends in the order the stages ran: none for the cancelled row, two for the budget
        // row.
        Assert.Equal(ends, result.Stages.Select(s => s.End));
        Assert.Null(result.Materialized);
        // The reported spend never exceeds the allowance given.
        Assert.InRange(result.Spent, 0, budget);
    }

    [Fact]
    public void A_cancelled_structural_search_stops_as_cancelled_without_a_drawing()
    {
        // Cancelled before it starts, with the same structural options as the successful run.
        var result = StructuralLayout.Run(Admit(), Budget, new CancellationToken(true), LayoutPolicy.Structural, Five);

        Assert.Equal(StructuralSearchOutcome.Cancelled, result.Outcome);
        Assert.Null(result.Materialized);
    }

    [Theory]
    [InlineData(OptionsRefusal.UndefinedConvention)]
    [InlineData(OptionsRefusal.UndefinedSideRuleRevision)]
    [InlineData(OptionsRefusal.UndefinedMoveSet)]
    [InlineData(OptionsRefusal.UndefinedPolicy)]
    public void Options_holding_an_undefined_value_are_refused_by_name(OptionsRefusal refusal)
    {
        // Out-of-range values are cast into the enums (9 and 7) or set as revision 4, one per
        // refusal; the default arm covers UndefinedPolicy.
        var options = refusal switch
        {
            OptionsRefusal.UndefinedConvention => SearchOptions.Default with { Convention = (ConventionProfile)9 },
            OptionsRefusal.UndefinedSideRuleRevision => SearchOptions.Default with { SideRuleRevision = 4 },
            OptionsRefusal.UndefinedMoveSet => SearchOptions.Default with { Moves = (MoveSet)7 },
            _ => SearchOptions.Default with { Policy = (ComparisonPolicy)9 },
        };

        var refused = Assert.Throws<SearchOptionsRefusedException>(() => SearchLayout.Run(Admit(), Budget, CancellationToken.None, options));

        // The exception names the refusal matching the field that was set.
        Assert.Equal(refusal, refused.Refusal);
    }

    [Fact]
    public void A_convention_of_another_domain_than_the_contexts_is_refused()
    {
        // The context was admitted on R8, so asking for the R7 convention mismatches its domain.
        var options = SearchOptions.Default with { Convention = ConventionProfile.R7 };

        Assert.Throws<DomainProfileMismatchException>(() => SearchLayout.Run(Admit(), Budget, CancellationToken.None, options));
    }
}
