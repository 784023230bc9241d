/*
 * Tests the drawing validator and its related checks against small TopDown requests. Admit builds
 * a request and matching measurement records, choosing among three admission calls: loose bands,
 * slide obstacles, or neither. Drawing serialises node positions and routes into the drawing JSON
 * the validator parses, with every box 100 x 50 to match the records. Validate passes 14 and a
 * work allowance. Tests check that a conforming drawing passes, that each broken rule is named
 * with its object, and that a cyclic request is refused before the drawing is read. Others cover
 * ordering relations on box edges, usable rectangles around an obstacle, and label placement.
 */
using System.Text.Json.Nodes;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;
using Xunit;

namespace Torsavan.Tests.LayoutValidation;

public partial class LayoutValidationTests
{
    /// <summary>
    /// Used for both the input's and each record's measurement convention so they agree.
    /// </summary>
    private const string Convention = "test/measure/1";

    // A TopDown request of 100 x 50 nodes with 12 pt text "t" on a 960 x 540 slide whose inner rectangle is
    // the slide less 20 all round.
    private static AdmittedContext Admit((string Id, string Kind)[] nodes, (string Id, string From, string To)[] edges,
        JsonArray? obstacles = null, string? label = null, bool loose = false)
    {
        // A new object per node, since a JsonNode can belong to only one parent.
        JsonObject Text() => new() { ["text"] = "t", ["font"] = new JsonObject { ["family"] = "Arial", ["sizePt"] = 12 } };
        // Under loose the nodes named x... are loose, the rest stand in lane L.
        JsonObject Placed(string id, JsonObject node)
        {
            // Loose nodes get an authored top-left of (40, 40) and no lane; under loose every
            // other node joins lane L.
            if (loose && id.StartsWith('x')) node["loose"] = new JsonObject { ["authoredTopLeft"] = new JsonObject { ["x"] = 40, ["y"] = 40 } };
            else if (loose) node["laneId"] = "L";
            return node;
        }
        // Lane L exists only under loose; edges carry a 10 pt label object only when label is
        // given.
        var request = new JsonObject
        {
            ["intent"] = new JsonObject
            {
                ["nodes"] = new JsonArray([.. nodes.Select(n => (JsonNode)Placed(n.Id, new JsonObject
                {
                    ["id"] = n.Id, ["kind"] = n.Kind, ["text"] = Text(),
                    ["sizePolicy"] = new JsonObject { ["kind"] = "authoredFloor", ["floor"] = new JsonObject { ["width"] = 40, ["height"] = 20 } },
                }))]),
                ["lanes"] = loose ? new JsonArray(new JsonObject { ["id"] = "L", ["orientation"] = "Vertical" }) : new JsonArray(),
                ["edges"] = new JsonArray([.. edges.Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = e.Id, ["from"] = e.From, ["to"] = e.To, ["direction"] = "Forward",
                    ["label"] = label is null ? null : new JsonObject { ["text"] = label, ["font"] = new JsonObject { ["family"] = "Arial", ["sizePt"] = 10 } },
                })]),
                ["direction"] = "TopDown",
                ["obstacles"] = obstacles ?? new JsonArray(),
                ["canvas"] = new JsonObject
                {
                    ["slideSize"] = new JsonObject { ["width"] = 960, ["height"] = 540 },
                    ["innerRect"] = new JsonObject { ["x"] = 20, ["y"] = 20, ["width"] = 920, ["height"] = 500 },
                },
            },
        };
        // A label adds one EdgeLabel record per edge, keyed by the edge's id and measured 30 x 14,
        // after the 100 x 50 node records.
        var input = new SizeAndMeasurementInput
        {
            GeometryConvention = "test/geometry/1", MeasurementConvention = Convention, SizeConvention = "test/size/1",
            ValidationProfile = DomainChecker.ProfileId, Basis = MeasurementBasis.SyntheticTest,
            Records = [.. nodes.Select(n => new CarrierRecordInput
            {
                Kind = CarrierKind.Node, Id = n.Id, Width = 100, Height = 50, Text = "t", FontFamily = "Arial", FontSizePt = 12,
                Measured = new MeasuredText(10, 14, 1), MeasurementConvention = Convention, Basis = MeasurementBasis.SyntheticTest,
            }).Concat(label is null ? [] : edges.Select(e => new CarrierRecordInput
            {
                Kind = CarrierKind.EdgeLabel, Id = e.Id, Width = 30, Height = 14, Text = label, FontFamily = "Arial", FontSizePt = 10, Wrap = "NoWrap",
                Measured = new MeasuredText(20, 12, 1), MeasurementConvention = Convention, Basis = MeasurementBasis.SyntheticTest,
            }))],
        };
        // Loose admits on R7 with the loose-band binding; obstacles admit on R7 with the
        // slide-obstacle binding; otherwise the short overload is used.
        var outcome = loose ? ContextAdmission.Admit(request.ToJsonString(), input, DomainProfile.R7, null!, null!, null!, LooseBands.Binding)
            : obstacles is null
            ? ContextAdmission.Admit(request.ToJsonString(), input)
            : ContextAdmission.Admit(request.ToJsonString(), input, DomainProfile.R7, null!, SlideObstacles.Binding);
        // On refusal the assertion message carries the rejection and its detail.
        Assert.True(outcome.TryGetValue(out var context), $"{outcome.Rejection}: {outcome.Detail}");
        return context;
    }

    /// <summary>
    /// Defaults to 12 pt, the font size the admitted text declares; the font fault passes 10 to
    /// break that match.
    /// </summary>
    private static string Drawing((string Id, double X, double Y)[] nodes, params (string Id, string From, string FromSide, string To, string ToSide, (double X, double Y)[] Points)[] routes) =>
        Drawing(12, nodes, routes);

    /// <summary>
    /// Lanes and labels are written empty; tests that need them overwrite those arrays after
    /// parsing.
    /// </summary>
    private static string Drawing(double fontPt, (string Id, double X, double Y)[] nodes, params (string Id, string From, string FromSide, string To, string ToSide, (double X, double Y)[] Points)[] routes) =>
        new JsonObject
        {
            ["nodes"] = new JsonArray([.. nodes.Select(n => (JsonNode)new JsonObject
                { ["nodeId"] = n.Id, ["box"] = new JsonObject { ["x"] = n.X, ["y"] = n.Y, ["width"] = 100, ["height"] = 50 }, ["fontPt"] = fontPt })]),
            ["lanes"] = new JsonArray(),
            ["routes"] = new JsonArray([.. routes.Select(r => (JsonNode)new JsonObject
            {
                ["edgeId"] = r.Id,
                ["from"] = new JsonObject { ["side"] = r.FromSide, ["nodeId"] = r.From },
                ["to"] = new JsonObject { ["side"] = r.ToSide, ["nodeId"] = r.To },
                ["points"] = new JsonArray([.. r.Points.Select(p => (JsonNode)new JsonObject { ["x"] = p.X, ["y"] = p.Y })]),
            })]),
            ["labels"] = new JsonArray(),
        }.ToJsonString();

    /// <summary>
    /// Same 14 and 10 000 000 allowance for every call through this helper.
    /// </summary>
    private static ValidationOutcome Validate(AdmittedContext context, string drawing) =>
        AdomainValidator.Validate(context, drawing, 14f, 10_000_000, CancellationToken.None);

    [Fact]
    public void A_drawing_that_keeps_the_rules_is_validated()
    {
        // With 100 x 50 boxes, a's bottom centre is (150, 90) and b's top centre is (150, 140), so
        // the straight route joins them exactly.
        var context = Admit([("a", "1"), ("b", "2")], [("e", "a", "b")]);
        var outcome = Validate(context, Drawing([("a", 100, 40), ("b", 100, 140)],
            ("e", "a", "Bottom", "b", "Top", [(150, 90), (150, 140)])));
        Assert.True(outcome.IsValidated, outcome.ToString());
        Assert.Contains("identity", outcome.Validated!.ChecksRun);
        // The validated identity is a 64-character string.
        Assert.Equal(64, outcome.Validated.Identity.Length);
    }

    [Theory]
    [InlineData("end", ValidationRule.EndAtPlace, "e")]
    [InlineData("missing", ValidationRule.Identity, "b")]
    [InlineData("font", ValidationRule.Identity, "a")]
    [InlineData("outside", ValidationRule.InnerRectangle, "a")]
    [InlineData("diagonal", ValidationRule.RouteShape, "e")]
    public void A_drawing_that_breaks_a_rule_is_refused_naming_the_rule_and_its_objects(string fault, ValidationRule rule, string named)
    {
        // Faults: end stops at y 130, 10 short of b's top at 140; missing drops b; font draws at
        // 10 pt; outside puts a at x 0, left of the inner rectangle at 20; diagonal ends at x 140,
        // so the segment is not axis-aligned.
        var context = Admit([("a", "1"), ("b", "2")], [("e", "a", "b")]);
        (string, double, double)[] nodes = fault switch
        {
            "missing" => [("a", 100, 40)],
            "outside" => [("a", 0, 40), ("b", 100, 140)],
            _ => [("a", 100, 40), ("b", 100, 140)],
        };
        (double, double)[] points = fault switch
        {
            "end" => [(150, 90), (150, 130)],
            "outside" => [(50, 90), (50, 115), (150, 115), (150, 140)],
            "diagonal" => [(150, 90), (140, 140)],
            _ => [(150, 90), (150, 140)],
        };
        // The font fault changes the size for both nodes; the assertion looks only for a to be
        // named.
        var outcome = Validate(context, Drawing(fault == "font" ? 10 : 12, nodes, ("e", "a", "Bottom", "b", "Top", points)));
        Assert.False(outcome.IsValidated);
        Assert.Equal(FailureKind.Invalid, outcome.Failure!.Kind);
        // The rule and the named object must appear in the same violation.
        Assert.Contains(outcome.Failure.Violations, v => v.Rule == rule && v.Objects.Contains(named));
    }

    [Fact]
    public void A_request_outside_the_first_domain_is_refused_before_the_drawing_is_read()
    {
        // Edges e and f form the cycle a to b to a.
        var context = Admit([("a", "1"), ("b", "1")], [("e", "a", "b"), ("f", "b", "a")]);
        // The drawing is not JSON, yet the only rule reported is the cycle, so the domain check
        // runs before parsing.
        var outcome = Validate(context, "not json");
        Assert.Equal(FailureKind.OutsideDomain, outcome.Failure!.Kind);
        Assert.Equal(ValidationRule.UnsupportedCycle, Assert.Single(outcome.Failure.Rules));
    }

    /// <summary>
    /// A 100 x 50 box at 12 pt, the same size as every drawn node here.
    /// </summary>
    private static Torsavan.Layout.Validation.DrawnNode Node(float x, float y) => new("n", x, y, 100, 50, 12, null);

    /// <summary>
    /// Above is met when the first box's bottom reaches the second's top exactly: 0 + 50 = 50
    /// holds, while 10 + 50 = 60 does not. SameRow accepts a 0.5 offset but not 1.
    /// </summary>
    [Theory]
    [InlineData(OrderingRelation.Above, 0, 0, 0, 50, true)]
    [InlineData(OrderingRelation.Above, 0, 10, 0, 50, false)]
    [InlineData(OrderingRelation.Below, 0, 100, 0, 50, true)]
    [InlineData(OrderingRelation.LeftOf, 0, 0, 100, 0, true)]
    [InlineData(OrderingRelation.RightOf, 0, 0, 100, 0, false)]
    [InlineData(OrderingRelation.SameRow, 300, 0.5, 0, 0, true)]
    [InlineData(OrderingRelation.SameRow, 300, 1, 0, 0, false)]
    [InlineData(OrderingRelation.SameColumn, 0.25, 300, 0, 0, true)]
    public void Ordering_relations_are_met_on_the_exact_box_edges(OrderingRelation relation, float tx, float ty, float ax, float ay, bool met) =>
        Assert.Equal(met, OrderingCheck.Met(relation, Node(tx, ty), Node(ax, ay)));

    [Fact]
    public void Keepouts_leave_the_maximal_rectangles_clear_of_each_grown_obstacle()
    {
        // Obstacle spanning x 400 to 500 and y 200 to 300.
        var obstacle = new JsonArray(new JsonObject
        {
            ["id"] = "o1", ["bounds"] = new JsonObject { ["x"] = 400, ["y"] = 200, ["width"] = 100, ["height"] = 100 },
        });
        var context = Admit([("a", "1")], [], obstacle);
        var recount = UsableAreaValidator.Recompute(context, 1_000_000, CancellationToken.None);
        Assert.Null(recount.Refusal);
        // Four strips around the obstacle grown by its 8 pt clearance: left, right, above and below, none meeting it.
        Assert.Equal(4, recount.Rectangles.Length);
        // Grown by 8, the keepout spans x 392 to 508 and y 192 to 308; each rectangle must lie
        // wholly beyond one of those edges.
        foreach (var r in recount.Rectangles)
            Assert.True(r.MaxX <= Dyadic.FromInteger(392) || r.MinX >= Dyadic.FromInteger(508) || r.MaxY <= Dyadic.FromInteger(192) || r.MinY >= Dyadic.FromInteger(308), r.ToString());
        // Indices run 0 to 3 in the order the rectangles are returned.
        Assert.Equal(Enumerable.Range(0, 4), recount.Rectangles.Select(r => r.Index));
    }

    [Fact]
    public void A_usable_area_is_refused_when_the_declared_rectangle_is_not_the_recomputed_one()
    {
        var obstacle = new JsonArray(new JsonObject
        {
            ["id"] = "o1", ["bounds"] = new JsonObject { ["x"] = 400, ["y"] = 200, ["width"] = 100, ["height"] = 100 },
        });
        var context = Admit([("a", "1")], [], obstacle);
        var recount = UsableAreaValidator.Recompute(context, 1_000_000, CancellationToken.None);
        // A copy of the first recomputed rectangle with only its index changed to 1, so it no
        // longer matches the rectangle at that index.
        var declared = recount.Rectangles[0] with { Index = 1 };
        var (outcome, _, rectangle) = UsableAreaValidator.Validate(context, declared, Drawing([("a", 30, 30)]), 14f,
            DrawingConvention.V45R4, ValidationCapability.FirstDomain, 1_000_000, CancellationToken.None);
        // No rectangle is returned when the declaration fails.
        Assert.Null(rectangle);
        Assert.Equal(ValidationRule.UsableRectangleNotRecomputed, Assert.Single(outcome.Failure!.Rules));
    }

    [Theory]
    [InlineData(135, 125, null)]
    [InlineData(300, 300, "far")]
    [InlineData(151, 125, "on the ink")]
    public void Labels_sit_on_their_carrier(double x, double y, string? fault)
    {
        // The route runs straight down x 150 from y 90 to 190.
        var context = Admit([("a", "1"), ("b", "1")], [("e", "a", "b")], label: "yes");
        var drawing = JsonNode.Parse(Drawing([("a", 100, 40), ("b", 100, 190)], ("e", "a", "Bottom", "b", "Top", [(150, 90), (150, 190)])))!;
        drawing["labels"] = new JsonArray(new JsonObject
            { ["edgeId"] = "e", ["box"] = new JsonObject { ["x"] = x, ["y"] = y, ["width"] = 30, ["height"] = 14 }, ["fontPt"] = 10 });
        // A 30-wide label at x 135 spans 135 to 165, around the route at 150; at x 151 its left
        // edge is one point right of the route; at (300, 300) it is far from it.
        var outcome = Validate(context, drawing.ToJsonString());
        if (fault is null) Assert.True(outcome.IsValidated, outcome.ToString());
        else Assert.Contains(ValidationRule.LabelCarrier, outcome.Failure!.Rules);
    }
}
